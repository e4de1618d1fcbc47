using System.IO;
using System.Runtime.InteropServices;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.Platform
{
    public static class InstalledApps
    {
        // This runs on a worker thread, OFF the UI thread, against machine-wide filesystem state that
        // another program (an installer, a user creating a shortcut) can rewrite mid-walk. An unhandled
        // exception escaping the thread delegate would terminate the whole process, so every fault
        // produces SOMETHING to return, and even that something is guarded.
        //
        // If the thread cannot be created or started, `done` is completed right here instead, so that
        // nothing awaiting the returned task waits forever.
        public static Task<List<AppIdentity>> ScanAsync(IReadOnlyList<AppIdentity> alsoInclude)
        {
            // The list is copied on the calling thread, so the worker and both fallback paths read
            // one snapshot and never touch the caller's list later.
            var extra = alsoInclude.ToList();
            // Continuations are queued elsewhere instead of running inline on this short-lived STA
            // scan thread when the result is set.
            var done = new TaskCompletionSource<List<AppIdentity>>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                var thread = new Thread(() =>
                {
                    List<AppIdentity> scanned;
                    try
                    {
                        scanned = Scan(extra);
                    }
                    catch (Exception)
                    {
                        // The top-level guard. "failed safe" on this detector must mean "always returned
                        // something" — so the absolute last resort is the user's own apps, never nothing.
                        scanned = SafeMerge(extra);
                    }
                    // TrySetResult cannot throw if the task is already complete, so nothing can
                    // escape the thread delegate here.
                    done.TrySetResult(scanned);
                })
                { IsBackground = true, Name = "PelleRix app scan" };
                // The apartment state must be set before Start; setting it after the thread has
                // started throws InvalidOperationException.
                thread.SetApartmentState(ApartmentState.STA); // Shell.Application and the .lnk COM objects need it
                thread.Start();
            }
            catch (Exception ex) when (ex is OutOfMemoryException or ThreadStartException or InvalidOperationException or PlatformNotSupportedException)
            {
                done.TrySetResult(SafeMerge(extra));
            }
            return done.Task;
        }

        // How far under the Start Menu roots to look for shortcuts. Vendor suites sit a folder or two
        // down — "Microsoft 365/OneDrive.lnk", "Adobe/Adobe Photoshop.lnk" — so 3 covers the structure
        // that actually exists.
        private const int MaxLevel = 3;

        private static List<AppIdentity> Scan(List<AppIdentity> extra)
        {
            var found = new List<AppIdentity>();

            try { AddShortcuts(found); }
            catch (Exception) { /* one misbehaving source must not cost every other one */ }

            try { AddPackagedApps(found); }
            catch (Exception) { /* Shell.Application unavailable or uncooperative */ }

            // The caller's own entries are added last, so they are still present even when both
            // scanned sources fail.
            found.AddRange(extra);
            return SafeMerge(found);
        }

        // Merge runs arbitrary identity logic, so this carries its own backstop: if merging fails,
        // the unmerged list is returned as it is.
        private static List<AppIdentity> SafeMerge(List<AppIdentity> apps)
        {
            try { return AppIdentities.Merge(apps); }
            catch (Exception) { return apps; }
        }

        /// Shortcuts live in the common Start Menu (all users) and the user's own. A .lnk knows the target
        /// exe path, which Shell.Application's "Name" doesn't — so the two sources together cover what
        /// neither covers alone.
        private static void AddShortcuts(List<AppIdentity> found)
        {
            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            };
            var links = new List<string>();
            foreach (var root in roots)
                if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                    Walk(new DirectoryInfo(root), 1, links);

            // The trailing separator keeps a folder such as "Windows\InstallerCache" from matching
            // the prefix. When the Windows folder is unknown this is empty, and the check below is
            // skipped.
            var installer = Environment.GetFolderPath(Environment.SpecialFolder.Windows) is { Length: > 0 } win
                ? Path.Combine(win, "Installer") + Path.DirectorySeparatorChar
                : "";

            foreach (var link in links)
            {
                var target = ShellLink.ResolveTarget(link);
                // The string checks run first, so File.Exists only touches the disk for .exe
                // targets outside the Installer folder.
                if (string.IsNullOrWhiteSpace(target)) continue;
                if (!string.Equals(Path.GetExtension(target), ".exe", StringComparison.OrdinalIgnoreCase)) continue;
                if (installer.Length > 0 && target.StartsWith(installer, StringComparison.OrdinalIgnoreCase)) continue;
                if (!File.Exists(target)) continue;
                var shortcutName = Path.GetFileNameWithoutExtension(link);
                if (AppIdentities.IsLikelyNotAnApp(shortcutName, target)) continue;

                // The exe's own FileVersionInfo.ProductName is the strongest available signal for "what
                // is this a tool of" — better than guessing from the shortcut's filename alone.
                found.Add(AppIdentities.ForExe(target, ExeInfo.ProductName, shortcutName));
            }
        }

        /// <summary>
        /// The root is level 1. With MaxLevel 3, .lnk files are read from the root, its children
        /// and its grandchildren, and subfolders are listed only while level &lt; 3, so recursion
        /// stops there.
        /// </summary>
        private static void Walk(DirectoryInfo dir, int level, List<string> into)
        {
            FileInfo[] links;
            DirectoryInfo[] subdirs;
            try
            {
                links = dir.GetFiles("*.lnk");
                subdirs = level < MaxLevel ? dir.GetDirectories() : Array.Empty<DirectoryInfo>();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                // A protected or malformed subfolder (installers sometimes leave these) would otherwise
                return; // fail only its own subtree, not the whole walk
            }

            foreach (var f in links)
            {
                if ((f.Attributes & FileAttributes.Hidden) != 0) continue;
                // The extension is checked exactly as well, so a file counts only when it really
                // ends in ".lnk", whatever else the search pattern matched.
                if (!string.Equals(f.Extension, ".lnk", StringComparison.OrdinalIgnoreCase)) continue;
                into.Add(f.FullName);
            }
            foreach (var d in subdirs)
            {
                // Junctions and other reparse points are not followed, so the walk cannot loop
                // back on itself or leave the Start Menu tree.
                if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.ReparsePoint)) != 0) continue;
                Walk(d, level + 1, into);
            }
        }

        /// UWP / MSIX apps expose no executable (a .lnk there resolves to nothing or to the AppX host),
        /// so the shell's own enumeration is the only way to see them. Late-bound, so no COM shell
        /// references are needed at build time. Entries are added with the package family as key and
        /// without a target path.
        private static void AddPackagedApps(List<AppIdentity> found)
        {
            var type = Type.GetTypeFromProgID("Shell.Application", throwOnError: false);
            if (type is null) return;

            // These are declared outside the try so the finally can release whatever was obtained
            // before a failure, in reverse order of creation.
            object? shell = null, folder = null, items = null;
            try
            {
                shell = Activator.CreateInstance(type);
                if (shell is null) return;
                folder = ((dynamic)shell).NameSpace("shell:AppsFolder");
                if (folder is null) return;
                items = ((dynamic)folder).Items();
                if (items is null) return;

                // Count is read once. An exception from any item ends the loop, but entries
                // already added stay in found.
                var count = (int)((dynamic)items).Count;
                for (var i = 0; i < count; i++)
                {
                    // Each item is released in its own finally, so per-item RCWs do not build up
                    // across a long list.
                    object? item = null;
                    try
                    {
                        item = ((dynamic)items).Item(i);
                        if (item is null) continue;
                        object? name = ((dynamic)item).Name;
                        object? path = ((dynamic)item).Path;
                        var displayName = name as string;
                        // Entries with no package family in their Path are skipped; the shortcut
                        // walk covers apps that have an exe.
                        if (AppIdentities.PackageFamilyFromAumid(path as string) is not { } packageFamily) continue;
                        if (string.IsNullOrWhiteSpace(displayName)) continue;
                        // The family is lowercased, so keys built from differently cased AUMIDs
                        // compare equal.
                        found.Add(new AppIdentity(packageFamily.ToLowerInvariant(), displayName.Trim(), null));
                    }
                    finally { Release(item); }
                }
            }
            finally { Release(items); Release(folder); Release(shell); }
        }

        // Late-bound RCWs are released explicitly rather than left to finalizer timing.
        private static void Release(object? comObject)
        {
            if (comObject is null || !Marshal.IsComObject(comObject)) return;
            try { Marshal.FinalReleaseComObject(comObject); }
            catch (ArgumentException) { /* not actually a COM object after all */ }
        }
    }
}
