using System;

namespace PelleRix.Win.Core.Model
{
    /// <summary>
    /// What the About window says. Pure, so the wording is asserted over rather than eyeballed.
    /// </summary>
    public static class AboutInfo
    {
        /// <summary>The file the Licences control opens.</summary>
        public const string NoticesFileName = "THIRD-PARTY-NOTICES.txt";

        public const string Description = "PelleRix sends each app's sound to the speaker you choose, at the same time, with a 25-band equalizer per app.";

        public const string Privacy = "No account. No analytics.";

        public const string SellerLine = "Seller: AlsaTra";

        /// <summary>
        /// The PRODUCT version of this build, as text. Prefers the informational version
        /// (anything after a '+' dropped); falls back to the numeric assembly version
        /// shaped MAJOR.MINOR.BUILD, since .NET gives BUILD no zero floor.
        /// </summary>
        public static string VersionText(string informational, Version assemblyVersion)
        {
            if (!string.IsNullOrWhiteSpace(informational))
            {
                var text = informational;
                // .NET appends SourceLink provenance as "+<sha>" to the informational
                // version when the build stamped none of its own.
                int plus = text.IndexOf('+');
                // Everything from the first '+' on is dropped, e.g. "2.3.1+9f2c" gives "2.3.1".
                if (plus >= 0)
                {
                    text = text.Substring(0, plus);
                }
                text = text.Trim();
                // A value that was only whitespace or only a '+' suffix trims to empty and falls
                // through to the assembly version.
                if (text.Length > 0)
                {
                    return text;
                }
            }
            if (assemblyVersion != null)
            {
                // A two-part Version has Build -1, which this constructor rejects; lifting it to 0
                // turns 2.1 into "2.1.0".
                return new Version(assemblyVersion.Major, assemblyVersion.Minor,
                    Math.Max(assemblyVersion.Build, 0)).ToString();
            }
            // Reached only when neither source gives anything.
            return "unknown";
        }

        public static string VersionLine(string versionText)
        {
            return "Version " + versionText;
        }
    }
}
