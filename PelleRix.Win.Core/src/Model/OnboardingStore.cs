using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelleRix.Win.Core.Model;

/// <summary>onboarding.json sits beside settings.json (<c>Settings.DefaultPath()</c> decides the
/// folder).</summary>
public static class OnboardingStore
{
    public const string FileName = "onboarding.json";

    public static string DefaultPath()
        => Path.Combine(Path.GetDirectoryName(Settings.DefaultPath()) ?? ".", FileName);

    /// <summary>The stored version, or <c>null</c> when unreadable (malformed, or no usable
    /// number). Pure, for the tests.</summary>
    public static int? Decode(string text)
    {
        try
        {
            // Valid JSON that is not an object, such as an array or a bare number, counts as
            // unreadable, the same as malformed text.
            if (JsonNode.Parse(text) is not JsonObject o) return null;
            return Onboarding.DecodeCompletedVersion(o["onboardingCompletedVersion"]);
        }
        catch (JsonException) { return null; }
        catch (ArgumentException) { return null; }
    }

    public static string Encode(int version)
    {
        // Negative versions are stored as 0, e.g. -3 becomes 0.
        return new JsonObject { ["onboardingCompletedVersion"] = Math.Max(0, version) }.ToJsonString(Indented);
    }

    /// <summary>Missing, unreadable, or wrong-shaped → 0, the safe default. Read errors are
    /// logged, not thrown.</summary>
    public static int Load(string path, Action<string>? log = null)
    {
        if (!File.Exists(path)) return 0;
        // Decode handles bad JSON itself, so only file-access errors reach the catch below.
        try { return Decode(File.ReadAllText(path)) ?? 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"onboarding: could not read {path}: {e.Message}");
            return 0;
        }
    }

    /// <summary>Write via temp + atomic move, moving an unreadable existing file aside first
    /// (<c>Settings.UnreadablePath</c>) so it can never be overwritten and lost. Best-effort.</summary>
    public static bool Save(string path, int version, Action<string>? log = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            // Only an existing file that fails to decode is moved aside; a readable one is simply
            // replaced. With overwrite: false, an existing aside file makes the move throw, so
            // Save returns false without writing.
            if (File.Exists(path) && Decode(File.ReadAllText(path)) is null)
            {
                var aside = Settings.UnreadablePath(path);
                File.Move(path, aside, overwrite: false);
                log?.Invoke($"onboarding: unreadable file moved to {aside}");
            }
            // Writing to a temp file and then moving it over the target means a failed write
            // leaves the old file as it was.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, Encode(version));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"onboarding: could not save {path}: {e.Message}");
            return false;
        }
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
