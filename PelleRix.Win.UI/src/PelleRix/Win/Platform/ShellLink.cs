using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace PelleRix.Win.Platform
{
    /// <summary>
    /// Resolves a Windows shortcut (.lnk) to its target path, entirely locally.
    /// </summary>
    public static class ShellLink
    {
        // CLSID_ShellLink {00021401-0000-0000-C000-000000000046}
        private static readonly Guid ClsidShellLink = new("00021401-0000-0000-C000-000000000046");
        /// <summary>
        /// STGM_READ opens the .lnk read-only, so loading it never changes the shortcut file.
        /// </summary>
        private const int STGM_READ = 0;

        /// Prefer the UNC form of the target path. The stored path may still carry unexpanded
        /// environment variables; they are expanded below.
        private const uint SLGP_UNCPRIORITY = 0x2;

        /// <summary>
        /// The buffer is handed to GetPath with its own Capacity, so the buffer size and the stated
        /// size always agree.
        /// </summary>
        private const int PathCapacity = 1024;

        /// Returns null if the .lnk can't be resolved (missing, locked, malformed, or its target isn't
        /// a plain filesystem path) — callers fall back gracefully to whatever other app info they had.
        public static string? ResolveTarget(string lnkPath)
        {
            if (string.IsNullOrWhiteSpace(lnkPath)) return null;

            object? instance = null;
            try
            {
                // With throwOnError: false, a missing class registration gives null here instead
                // of an exception.
                var clsid = Type.GetTypeFromCLSID(ClsidShellLink, throwOnError: false);
                if (clsid is null) return null;

                instance = Activator.CreateInstance(clsid);
                if (instance is null) return null;

                ((IPersistFile)instance).Load(lnkPath.Trim(), STGM_READ);

                var path = new StringBuilder(PathCapacity);
                ((IShellLinkW)instance).GetPath(path, path.Capacity, IntPtr.Zero, SLGP_UNCPRIORITY);

                var resolved = path.ToString().Trim();
                if (resolved.Length == 0) return null;
                // A target path such as "%SystemRoot%\system32\mshta.exe" must resolve to the expanded
                // absolute path, or no live process path will ever match it.
                var expanded = Environment.ExpandEnvironmentVariables(resolved).Trim();
                // Expansion can still leave only whitespace, and that is treated the same as an
                // unresolved link.
                return expanded.Length == 0 ? null : expanded;
            }
            catch (Exception ex) when (ex is COMException or InvalidCastException or UnauthorizedAccessException or IOException or ArgumentException or NotSupportedException or MemberAccessException or InvalidComObjectException)
            {
                return null; // callers fall back to their other signals, same as any other resolution failure
            }
            finally
            {
                // The RCW is released even when loading or GetPath failed, so failed links do not
                // keep COM objects alive.
                if (instance is not null && System.Runtime.InteropServices.Marshal.IsComObject(instance))
                {
                    try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(instance); }
                    catch (ArgumentException) { /* genuinely not a COM object after all */ }
                }
            }
        }
    }
}
