using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelleRix.Win.Platform
{
    /// <summary>
    /// What an executable says about itself: the product name in its version block and its small
    /// (taskbar-size) icon. Both read the file in place; nothing is cached here.
    /// </summary>
    public static class ExeInfo
    {
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_SMALLICON = 0x1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFOW
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfoW(string pszPath, uint dwFileAttributes, ref SHFILEINFOW psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The version block's ProductName; null when the file has none or it is blank. A file that
        /// can't be read throws, and the callers count that as no product name.
        /// </summary>
        public static string? ProductName(string exePath)
            => FileVersionInfo.GetVersionInfo(exePath).ProductName is { } name && !string.IsNullOrWhiteSpace(name)
                ? name.Trim()
                : null;

        /// <summary>
        /// The shell's small icon for the file, frozen so any thread may draw it; null when the shell
        /// gives none. The icon handle is the caller's to destroy, so it is destroyed once copied.
        /// </summary>
        public static ImageSource? SmallIcon(string exePath)
        {
            var info = new SHFILEINFOW();
            if (SHGetFileInfoW(exePath, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFOW>(), SHGFI_ICON | SHGFI_SMALLICON) == IntPtr.Zero
                || info.hIcon == IntPtr.Zero)
                return null;
            try
            {
                var image = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            finally
            {
                DestroyIcon(info.hIcon);
            }
        }
    }
}
