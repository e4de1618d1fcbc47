using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// One device's equalizer: 25 band gains, a bass shelf and a preamp, all in dB within ±12.
/// Mutable: callers edit a copy (<see cref="Clone"/>) and hand it back.
/// </summary>
public sealed class EqualizerSetting
{
    public const int BandCount = 25;
    public const float RangeDB = 12f;

    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [JsonPropertyName("preampDB")] public float PreampDB { get; set; }
    [JsonPropertyName("bassDB")] public float BassDB { get; set; }
    [JsonPropertyName("gainsDB")] public float[] GainsDB { get; set; } = new float[BandCount];
    [JsonPropertyName("presetName")] public string? PresetName { get; set; }

    /// <summary>A new flat setting on every access, so a caller may change what it gets.</summary>
    public static EqualizerSetting Flat => new();

    /// <summary>The presets this setting knows by itself; the engine's own come on top.</summary>
    public static IEnumerable<string> PresetNames { get; } = ["Flat"];

    /// <summary>Clamped to ±12 dB and kept to hundredths, so 1.23 keeps both its decimals.</summary>
    public static float Snap(float dB) => ControlScale.Snap(dB, 0.01f, RangeDB);

    /// <summary>Exactly 25 gains, every value snapped; the preset name is kept.</summary>
    public EqualizerSetting Normalized()
    {
        var gains = new float[BandCount];
        var stored = GainsDB ?? [];
        for (var i = 0; i < gains.Length && i < stored.Length; i++) gains[i] = Snap(stored[i]);
        return new EqualizerSetting { Enabled = Enabled, PreampDB = Snap(PreampDB), BassDB = Snap(BassDB), GainsDB = gains, PresetName = PresetName };
    }

    /// <summary>Deep copy: the gains array is the copy's own.</summary>
    public EqualizerSetting Clone() => new()
    {
        Enabled = Enabled,
        PreampDB = PreampDB,
        BassDB = BassDB,
        GainsDB = (GainsDB ?? []).ToArray(),
        PresetName = PresetName,
    };

    /// <summary>No band, no bass and no preamp: the curve changes nothing.</summary>
    [JsonIgnore] public bool IsFlat => BassDB == 0 && PreampDB == 0 && (GainsDB ?? []).All(g => g == 0);

    /// <summary>Is it actually shaping the sound.</summary>
    [JsonIgnore] public bool IsActive => Enabled && !IsFlat;

    /// <summary>A flat curve with no name was never chosen, so it saves as nothing.</summary>
    [JsonIgnore] public bool IsWorthSaving => !IsFlat || PresetName is not null;

    /// <summary>The same curve; the name is not compared.</summary>
    public bool SameAs(EqualizerSetting other) =>
        Enabled == other.Enabled && PreampDB == other.PreampDB && BassDB == other.BassDB
        && (GainsDB ?? []).SequenceEqual(other.GainsDB ?? []);
}
