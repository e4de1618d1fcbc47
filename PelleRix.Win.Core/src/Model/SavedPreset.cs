using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelleRix.Win.Core.Model;

/// <summary>A user-saved equalizer preset: a named snapshot of a curve (25 band gains, bass and preamp).</summary>
/// <remarks>It carries no Enabled flag. A preset describes a tone, not whether the EQ is on. Applying a
/// preset therefore keeps the live enabled state. A legacy "enabled" key in stored JSON is ignored.</remarks>
public sealed class SavedPreset
{
    /// <summary>The preset's identity.</summary>
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("gainsDB")] public float[] GainsDB { get; set; } = new float[EqualizerSetting.BandCount];
    /// <summary>Bass level the curve was saved at.</summary>
    [JsonPropertyName("bassDB")] public float BassDB { get; set; }
    /// <summary>Preamp the curve was saved at.</summary>
    [JsonPropertyName("preampDB")] public float PreampDB { get; set; }

    /// <summary>Copies the stored curve into a 25-band setting named after the preset, keeping the live
    /// enabled state.</summary>
    public EqualizerSetting AppliedTo(EqualizerSetting current)
    {
        // There are always 25 bands. A shorter stored array leaves the rest at 0 and extra entries
        // are ignored, so 10 stored gains give bands 10–24 at 0.
        var gains = new float[EqualizerSetting.BandCount];
        // A JSON null for gainsDB leaves GainsDB null, which is read here as empty.
        var stored = GainsDB ?? Array.Empty<float>();
        for (var index = 0; index < gains.Length && index < stored.Length; index++) gains[index] = stored[index];
        return new EqualizerSetting
        {
            Enabled = current.Enabled,
            GainsDB = gains,
            BassDB = BassDB,
            PreampDB = PreampDB,
            PresetName = Name,
        }.Normalized();
    }

    /// <summary>Deep copy. <see cref="GainsDB"/> is a mutable array, so the copy gets its own.</summary>
    public SavedPreset Clone() => new()
    {
        Id = Id,
        Name = Name,
        GainsDB = (GainsDB ?? Array.Empty<float>()).ToArray(),
        BassDB = BassDB,
        PreampDB = PreampDB,
    };

    /// <summary>Parses one persisted preset. An entry without a name is dropped. A missing id is replaced, so a
    /// preset saved before ids existed still gets one.</summary>
    public static SavedPreset? FromJson(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        // Only a JSON string counts as a name. A whitespace-only name drops the entry, but a kept
        // name is stored untrimmed.
        if (!element.TryGetProperty("name", out var nameValue)
            || nameValue.ValueKind != JsonValueKind.String) return null;
        var name = nameValue.GetString() ?? "";
        if (name.Trim().Length == 0) return null;

        var id = Guid.Empty;
        if (element.TryGetProperty("id", out var idValue) && idValue.ValueKind == JsonValueKind.String)
            Guid.TryParse(idValue.GetString(), out id);
        // An id that is absent or not a GUID gets a new random one on each parse.
        if (id == Guid.Empty) id = Guid.NewGuid();

        var gains = new float[EqualizerSetting.BandCount];
        if (element.TryGetProperty("gainsDB", out var gainsDB)
            && gainsDB.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in gainsDB.EnumerateArray())
            {
                if (index >= gains.Length) break;
                // Non-numeric items read as 0 instead of failing the whole preset.
                gains[index++] = Number(item);
            }
        }
        var bass = element.TryGetProperty("bassDB", out var bassValue) ? Number(bassValue) : 0f;
        var preamp = element.TryGetProperty("preampDB", out var preampValue) ? Number(preampValue) : 0f;
        // Run through EqualizerSetting.Normalized, as AppliedTo also does.
        var normalized = new EqualizerSetting { GainsDB = gains, BassDB = bass, PreampDB = preamp }.Normalized();
        return new SavedPreset
        {
            Id = id,
            Name = name,
            GainsDB = normalized.GainsDB,
            BassDB = normalized.BassDB,
            PreampDB = normalized.PreampDB,
        };
    }

    private static float Number(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? (float)number : 0f;
}
