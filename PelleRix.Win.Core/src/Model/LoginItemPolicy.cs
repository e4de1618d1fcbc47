namespace PelleRix.Win.Core.Model
{
    public static class LoginItemPolicy
    {
        public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string RunValueName = "PelleRix";
        public const string StartupTaskId = "PelleRixAtLogin";
        public const string StartupSettingsUri = "ms-settings:startupapps";
        /// <summary>
        /// Packaged builds use the startup task; unpackaged builds use the Run key.
        /// </summary>
        public static LoginMechanism MechanismFor(bool packaged) => packaged ? LoginMechanism.StartupTask : LoginMechanism.RunKey;

        /// The value written to the Run key: the executable quoted, so a path with
        /// spaces still runs and nothing after it is read as an argument.
        public static string RunCommand(string exePath) => "\"" + exePath.Trim().Trim('"') + "\"";

        /// Whether a Run value is this app. Paths are compared without regard to case.
        public static bool IsOurs(string? value, string exePath)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string trimmed = value.Trim();
            string path;
            // A quoted value takes the text between the quotes, or the rest if unclosed. An
            // unquoted value takes only the text before the first space.
            if (trimmed.StartsWith('"'))
            {
                int close = trimmed.IndexOf('"', 1);
                path = close > 0 ? trimmed.Substring(1, close - 1) : trimmed.Substring(1);
            }
            else path = trimmed.Split(' ')[0];
            // Full paths are compared, so relative or ".." forms still match. A malformed path
            // counts as not ours rather than throwing.
            try { return string.Equals(Path.GetFullPath(path), Path.GetFullPath(exePath.Trim().Trim('"')), StringComparison.OrdinalIgnoreCase); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        }
    }
}
