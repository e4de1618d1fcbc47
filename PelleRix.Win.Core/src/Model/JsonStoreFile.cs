using System;
using System.IO;

namespace PelleRix.Win.Core.Model;

// The shared JSON store lifecycle: read, move an unreadable file aside once, write atomically.
// A file that exists but can't be read is never overwritten; a missing file is not an error.
public static class JsonStoreFile
{
    public enum ReadResult { Absent, Failed, Read }

    public static ReadResult Read(string path, Action<string>? log, string what, out string? text)
    {
        text = null;
        if (!File.Exists(path)) return ReadResult.Absent;
        try { text = File.ReadAllText(path); return ReadResult.Read; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"{what}: could not read {path}: {e.Message}");
            return ReadResult.Failed;
        }
    }

    // Moves the file to the name Settings.UnreadablePath gives; an existing aside file is never
    // replaced, so a failed move returns false.
    public static bool MoveAside(string path, Action<string>? log, string what)
    {
        var aside = Settings.UnreadablePath(path);
        try { File.Move(path, aside, overwrite: false); log?.Invoke($"{what}: unreadable file moved to {aside}"); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"{what}: could not move the unreadable file aside: {e.Message}");
            return false;
        }
    }

    // Writes to a temp file and moves it over the target, so a failed write leaves the old file.
    public static bool WriteAtomic(string path, string text, Action<string>? log, string what)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"{what}: could not save {path}: {e.Message}");
            return false;
        }
    }
}
