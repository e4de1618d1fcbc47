using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelleRix.Win.Core.Model
{
    /// <summary>An app that can be captured: its key, the name a person recognises, and its executable path.</summary>
    public sealed record AppIdentity(string Key, string Name, string Path)
    {
        /// <summary>
        /// Keys from KeyForExe are already lowercase; Id lowercases keys built any other way.
        /// </summary>
        public string Id => Key.ToLowerInvariant();
    }

    /// <summary>The outcome of recognising a dropped file.</summary>
    public sealed record AppDropResult(AppIdentity App, AppDropFailure Failure)
    {
        /// <summary>
        /// A Protected result still carries its App, so the message can name it, yet Ok stays
        /// false.
        /// </summary>
        public bool Ok => App != null && Failure == AppDropFailure.None;
    }

    /// <summary>
    /// What PelleRix knows about an app it can capture: a stable key, the name a person
    /// recognises, and how to recognise the actual app process.
    /// </summary>
    /// <remarks>
    /// Windows captures from a PROCESS, so an identity here is an executable path. Two kinds
    /// of app have to be told apart on it:
    ///
    /// - A Microsoft Store app runs from <c>C:\Program Files\WindowsApps\&lt;package&gt;\…</c>;
    ///   its package FAMILY is the key.
    /// - A classic program is keyed by its file name.
    /// </remarks>
    public static class AppIdentities
    {
        /// <summary>
        /// IsAcceptedPath compares these without regard to case.
        /// </summary>
        public static readonly IReadOnlyList<string> AcceptedExtensions = new[] { ".exe", ".lnk" };

        /// <summary>The prefix of the PHONE's own processes, which are never an app a person owns.</summary>
        public const string PhonePrefix = "alloysip";

        /// <summary>
        /// Executables that belong to Windows' own audio or to this app and must never be routed.
        /// </summary>
        public static readonly IReadOnlyList<string> SystemExecutables = new[]
        {
            "audiodg.exe", "svchost.exe", "explorer.exe", "csrss.exe", "winlogon.exe",
            "pellerix.win.exe", "pellerix.exe",
        };

        public static bool IsAcceptedPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            // Trimmed first, because a trailing space would stay in the extension and fail the
            // match.
            string ext = Path.GetExtension(path.Trim());
            return AcceptedExtensions.Any(a => string.Equals(a, ext, StringComparison.OrdinalIgnoreCase));
        }

        private static string[] Segments(string path)
        {
            // Both separators count, and empty pieces are dropped. E.g. "C:\Apps\\x.exe" gives
            // "C:", "Apps", "x.exe".
            return path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string FileName(string path)
        {
            string[] segments = Segments(path.Trim());
            return segments.Length == 0 ? "" : segments[segments.Length - 1];
        }

        private static string FileNameWithoutExtension(string path)
        {
            string name = FileName(path);
            int dot = name.LastIndexOf('.');
            // dot > 0 keeps a leading-dot name whole. E.g. "a.b.exe" gives "a.b", while ".cfg"
            // stays ".cfg".
            return dot > 0 ? name.Substring(0, dot) : name;
        }

        /// <summary>
        /// "5319275A.WhatsAppDesktop_2.2615.4.0_x64__cv1g1gvanyjgm" → "5319275A.WhatsAppDesktop_cv1g1gvanyjgm".
        /// A full name is exactly Name_Version_Architecture_ResourceId_PublisherId; only the
        /// two ends the family is built from can be read without parsing anything else.
        /// </summary>
        public static string PackageFamilyFromFullName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return null;
            }
            string[] parts = fullName.Trim().Split('_');
            // Any other number of underscore-separated parts returns null rather than being
            // misread.
            if (parts.Length != 5)
            {
                return null;
            }
            string name = parts[0];
            string publisher = parts[4];
            // The ResourceId (parts[3]) may be empty, as the "__" in the example shows; name,
            // version, architecture and publisher may not.
            if (name.Length == 0 || publisher.Length == 0 || parts[1].Length == 0 || parts[2].Length == 0)
            {
                return null;
            }
            return name + "_" + publisher;
        }

        /// <summary>"WhatsApp_cv1g1gvanyjgm!App" → "WhatsApp_cv1g1gvanyjgm" (null without the package, the ID, or a valid family).</summary>
        public static string PackageFamilyFromAumid(string aumid)
        {
            if (string.IsNullOrWhiteSpace(aumid))
            {
                return null;
            }
            string trimmed = aumid.Trim();
            int bang = trimmed.IndexOf('!');
            // No '!' at all, or a '!' in first place, leaves no family to read.
            if (bang <= 0)
            {
                return null;
            }
            string family = trimmed.Substring(0, bang);
            string[] parts = family.Split('_');
            // The family must be exactly Name_PublisherId, with both parts non-empty.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                return null;
            }
            return family;
        }

        /// <summary>The package family an executable runs from, by reading its WindowsApps path, or null for any other program.</summary>
        public static string PackageFamilyOfPath(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return null;
            }
            string[] segments = Segments(exePath);
            // WindowsApps\<full name>\..., with at least the executable's own file after it.
            for (int i = 0; i < segments.Length - 2; i++)
            {
                if (string.Equals(segments[i], "WindowsApps", StringComparison.OrdinalIgnoreCase))
                {
                    return PackageFamilyFromFullName(segments[i + 1]);
                }
            }
            return null;
        }

        /// <summary>
        /// The key under which an executable is captured and remembered: the package family
        /// for a packaged app, the file name otherwise. Lower cased so entries do not
        /// duplicate over case alone.
        /// </summary>
        public static string KeyForExe(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                // An empty key is what FromPath treats as not an app.
                return "";
            }
            string family = PackageFamilyOfPath(exePath);
            // E.g. "C:\Program Files\App\Player.EXE" gives "player.exe".
            return family != null ? family.ToLowerInvariant() : FileName(exePath).ToLowerInvariant();
        }

        /// <summary>
        /// The name an app shows: its version block's product name, then the caller's own
        /// name (a shortcut's file name), then the executable's file name without its
        /// extension.
        /// </summary>
        public static string DisplayName(string exePath, string productName, string fallback = null)
        {
            if (!string.IsNullOrWhiteSpace(productName))
            {
                return productName.Trim();
            }
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback.Trim();
            }
            return FileNameWithoutExtension(exePath);
        }

        /// <summary>True for processes that must never be captured, wherever the list is consulted.</summary>
        public static bool IsProtectedKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }
            // The key is trimmed and lowercased, and SystemExecutables is all lowercase, so the
            // comparisons ignore case.
            string lower = key.Trim().ToLowerInvariant();
            if (Exclusions.Standard.IsProtected(lower))
            {
                return true;
            }
            if (SystemExecutables.Contains(lower))
            {
                return true;
            }
            // Any key starting with the phone prefix is protected, including names that only begin
            // with it.
            return lower.StartsWith(PhonePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads identity from an executable: <paramref name="productName"/> reads
        /// the version block at a path; a failure there counts as no product name.
        /// </summary>
        public static AppIdentity ForExe(string exePath, Func<string, string> productName,
                                         string fallbackName = null)
        {
            string path = exePath.Trim();
            string product = null;
            // Any exception from the reader counts as no product name, so an unreadable version
            // block still yields an identity.
            try
            {
                product = productName(path);
            }
            catch (Exception)
            {
                product = null;
            }
            return new AppIdentity(KeyForExe(path), DisplayName(path, product, fallbackName), path);
        }

        /// <summary>
        /// Recognises a dropped file: a <c>.exe</c> directly, a shortcut that resolves to one, or
        /// anything else, which is said plainly rather than quietly swallowed.
        /// </summary>
        public static AppDropResult FromPath(string path, Func<string, string> resolveShortcut,
                                             Func<string, string> productName)
        {
            if (!IsAcceptedPath(path))
            {
                return new AppDropResult(null, AppDropFailure.NotAnApp);
            }
            string full = path.Trim();
            string target = full;
            string label = null;
            // A shortcut is accepted only if it resolves to an .exe. A throwing resolver, an empty
            // result or any other target is not an app.
            if (string.Equals(Path.GetExtension(full), ".lnk", StringComparison.OrdinalIgnoreCase))
            {
                string resolved = null;
                try
                {
                    resolved = resolveShortcut(full);
                }
                catch (Exception)
                {
                    resolved = null;
                }
                if (string.IsNullOrWhiteSpace(resolved)
                    || !string.Equals(Path.GetExtension(resolved.Trim()), ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return new AppDropResult(null, AppDropFailure.NotAnApp);
                }
                target = resolved.Trim();
                // The shortcut's own name becomes the display fallback, ahead of the executable's
                // file name.
                label = FileNameWithoutExtension(full);
            }

            AppIdentity app = ForExe(target, productName, label);
            // An empty key can be neither stored nor matched, so it counts as not an app.
            if (app.Key.Length == 0)
            {
                return new AppDropResult(null, AppDropFailure.NotAnApp);
            }
            // A protected app is still returned, so FailureText can name it.
            return IsProtectedKey(app.Key)
                ? new AppDropResult(app, AppDropFailure.Protected)
                : new AppDropResult(app, AppDropFailure.None);
        }

        public static string FailureText(AppDropResult result)
        {
            switch (result.Failure)
            {
                case AppDropFailure.NotAnApp:
                    return "That isn't an app PelleRix can read.";
                case AppDropFailure.Protected:
                    return (result.App?.Name ?? "That app")
                        + " is part of Windows' own audio and can't be routed.";
                default:
                    // A successful result has no failure text.
                    return "";
            }
        }

        /// <summary>
        /// True for shortcuts and executables that are not an app worth routing: uninstallers,
        /// readmes and system helper tools.
        /// </summary>
        public static bool IsLikelyNotAnApp(string shortcutName, string exePath)
        {
            string name = (shortcutName ?? "").ToLowerInvariant();
            string file = FileName(exePath ?? "").ToLowerInvariant();
            // An uninstaller or a readme carries one of these names.
            if (name.Contains("uninstall") || name.Contains("remove ") || name.Contains("readme"))
            {
                return true;
            }
            // Uninstaller executables are recognised by file name even when the shortcut name says
            // nothing.
            if (file.StartsWith("unins", StringComparison.Ordinal)
                || file.StartsWith("uninst", StringComparison.Ordinal))
            {
                return true;
            }
            if (file == "msiexec.exe" || file == "rundll32.exe" || file == "hh.exe"
                || file == "cmd.exe" || file == "powershell.exe" || file == "wscript.exe")
            {
                return true;
            }
            return false;
        }

        /// <summary>Keeps the first occurrence of each non-empty key, then sorts by name and key.</summary>
        public static List<AppIdentity> Merge(IEnumerable<AppIdentity> found)
        {
            // Duplicates are found without regard to case and the first one wins, so the caller's
            // order decides which entry survives.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var merged = new List<AppIdentity>();
            foreach (AppIdentity app in found)
            {
                if (app.Key.Length > 0 && seen.Add(app.Key))
                {
                    merged.Add(app);
                }
            }
            merged.Sort((a, b) =>
            {
                // Names compare by culture without regard to case; equal names fall back to the
                // key, which is unique here, so the order is fully determined.
                int byName = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                return byName != 0 ? byName : string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
            return merged;
        }

        /// <summary>
        /// The choices the picker offers: everything found except what is already set up, what must
        /// never be captured, and anything that does not match the search text.
        /// </summary>
        public static List<AppIdentity> Filter(IEnumerable<AppIdentity> installed,
                                               IEnumerable<string> configuredKeys, string query)
        {
            // Configured keys match without regard to case. A blank query keeps every app that is
            // neither taken nor protected.
            var taken = new HashSet<string>(configuredKeys, StringComparer.OrdinalIgnoreCase);
            string q = (query ?? "").Trim();
            // The result keeps the order of the list given.
            return installed.Where(app => !taken.Contains(app.Key)
                                          && !IsProtectedKey(app.Key)
                                          && (q.Length == 0
                                              || app.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
                .ToList();
        }

        /// <summary>Where a newly added app lives now, said plainly rather than implied.</summary>
        public static string TrayNotice(string name)
        {
            return name + " is set up. It waits in the Not running tray at the bottom and switches to "
                + "its speaker by itself when it plays.";
        }
    }

    /// <summary>
    /// Decides what adding an app does to its outputs, as a pure rule.
    /// </summary>
    public static class SetUpPlanner
    {
        /// <summary>
        /// Decides the outcome of adding an app and, for <see cref="SetUpAction.AddOutput"/>
        /// and <see cref="SetUpAction.Create"/>, which device to use: an already-set-up app
        /// adds the target when one is given and otherwise does nothing; a new app is created
        /// on the target, else the system default, else the first device, and is not created
        /// when none of these is known.
        /// </summary>
        public static (SetUpAction action, string uid) Plan(bool alreadySetUp, string targetUid,
                                                            string defaultUid, string firstUid)
        {
            if (alreadySetUp)
            {
                // An app that is already set up is never recreated; without a target nothing
                // changes.
                return !string.IsNullOrEmpty(targetUid)
                    ? (SetUpAction.AddOutput, targetUid)
                    : (SetUpAction.None, null);
            }
            // Priority: the explicit target, then the system default, then the first device.
            string chosen = !string.IsNullOrEmpty(targetUid) ? targetUid
                : !string.IsNullOrEmpty(defaultUid) ? defaultUid
                : !string.IsNullOrEmpty(firstUid) ? firstUid
                : null;
            return chosen == null ? (SetUpAction.NoOutput, null) : (SetUpAction.Create, chosen);
        }
    }
}
