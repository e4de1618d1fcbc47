using System.Text.Json;
namespace PelleRix.Win.Core.Model;

/// <summary>
/// Lenient readers for the keys the app writes for PFL solo (soloed app keys, the per-app safe
/// flags, the "restore solo on launch" setting) and for the settings lock.
///
/// Each helper takes the root element of settings.json and returns a safe default when its key
/// is absent or wrongly typed. Pure (worker-safe) — decided by tests.
/// </summary>
public static class SoloSettingsReader
{
    /// <summary>
    /// Persisted soloed app keys ("soloed"). Lower-cased to match the rest of the
    /// system's case-insensitive app handling; missing key or a non-array value → empty.
    /// </summary>
    public static List<string> Soloed(JsonElement root)
    {
        var result = new List<string>();
        if (!TryGet(root, "soloed", out var array) || array.ValueKind != JsonValueKind.Array)
            return result;
        foreach (var el in array.EnumerateArray())
        {
            // Non-string and empty members are skipped one by one rather than emptying the list,
            // and repeats are kept.
            if (el.ValueKind == JsonValueKind.String && el.GetString() is { Length: > 0 } key)
                result.Add(key.ToLowerInvariant());
        }
        return result;
    }

    /// <summary>
    /// Persisted "Solo safe"/"Solo sensitive" overrides, app key → safe ("soloSafe").
    /// Only entries that parse as real booleans count — truthy tokens are deliberately not
    /// tolerated here, so a re-typed value can never silently flip an app's safe status.
    /// Missing key or a non-object value → empty.
    /// </summary>
    public static Dictionary<string, bool> SoloSafe(JsonElement root)
    {
        var result = new Dictionary<string, bool>(StringComparer.Ordinal);
        if (!TryGet(root, "soloSafe", out var map) || map.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var prop in map.EnumerateObject())
        {
            // Entries that are not true or false are skipped one by one; keys differing only in
            // case collapse, the later winning.
            if (prop.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                result[prop.Name.ToLowerInvariant()] = prop.Value.GetBoolean();
        }
        return result;
    }

    /// <summary>Persisted "restore solo on launch" — default OFF; only a literal true counts.</summary>
    public static bool RememberSolo(JsonElement root) => Flag(root, "rememberSolo");

    /// <summary>
    /// Persisted "settings lock" ("showLock") — default OFF. Only a literal true counts, so a
    /// missing key or a hand-edited value can never start the console with its settings held.
    /// </summary>
    public static bool ShowLockFlag(JsonElement root) => Flag(root, "showLock");

    private static bool Flag(JsonElement root, string key) =>
        TryGet(root, key, out var value) && value.ValueKind == JsonValueKind.True;

    private static bool TryGet(JsonElement root, string key, out JsonElement value)
    {
        value = default;
        // The kind check comes first because TryGetProperty throws on an element that is not an
        // object.
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out value);
    }
}
