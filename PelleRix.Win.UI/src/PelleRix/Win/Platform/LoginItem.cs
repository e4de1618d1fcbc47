using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.Platform
{
    /// Launch at sign-in: the HKCU Run key where that mechanism applies, the Windows Startup settings page
    /// otherwise.
    public static class LoginItem
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);

        private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        /// GetCurrentPackageFullName rather than checking whether WindowsApps appears in the process path: the
        /// latter depends on the drive that install lives on.
        public static bool IsPackaged
        {
            get
            {
                try
                {
                    uint len = 0;
                    // With a zero length and a null buffer, an unpackaged process gets
                    // APPMODEL_ERROR_NO_PACKAGE. A packaged one gets a buffer-too-small code
                    // instead, which still counts as packaged here.
                    return GetCurrentPackageFullName(ref len, null) != APPMODEL_ERROR_NO_PACKAGE;
                }
                catch (EntryPointNotFoundException)
                {
                    // A kernel32 without this entry point cannot be running this process as a package.
                    return false;
                }
            }
        }

        public static LoginMechanism Mechanism => LoginItemPolicy.MechanismFor(IsPackaged);

        /// <summary>
        /// This fallback path is used only when the runtime cannot report the process path.
        /// </summary>
        private static string ExePath => Environment.ProcessPath
                                         ?? Path.Combine(AppContext.BaseDirectory, "PelleRix.Win.exe");

        /// true/false from the Run key; null when there is no mechanism this app can read.
        public static bool? IsEnabled()
        {
            if (Mechanism == LoginMechanism.StartupTask) return null;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: false);
                // A missing key or value, or one that IsOurs does not accept for this exe, reads
                // as false.
                return LoginItemPolicy.IsOurs(key?.GetValue("PelleRix") as string, ExePath);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // An unreadable Run key is reported as off, not as unknown.
                return false;
            }
        }

        /// Returns a message for the caller to show. Disabling removes only a value that is demonstrably ours.
        public static string SetEnabled(bool on)
        {
            if (Mechanism == LoginMechanism.StartupTask)
            {
                // Fall back to the Settings page, where the user can switch this on or off.
                try
                {
                    Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
                }
                catch (Exception)
                {
                    return "Open Windows Settings › Apps › Startup and switch PelleRix on or off there.";
                }
                return "Windows keeps this setting: switch PelleRix on or off in Settings › Apps › Startup (now open).";
            }

            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise, so enabling
                // works on a profile that has no Run key yet.
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
                if (on)
                    key!.SetValue("PelleRix", LoginItemPolicy.RunCommand(ExePath), RegistryValueKind.String);
                else if (LoginItemPolicy.IsOurs(key!.GetValue("PelleRix") as string, ExePath))
                    key.DeleteValue("PelleRix", throwOnMissingValue: false);
                return on ? "PelleRix will open when you sign in to Windows." : "PelleRix will no longer open when you sign in.";
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return "Couldn't change Open at Login: " + ex.Message;
            }
        }
    }
}
