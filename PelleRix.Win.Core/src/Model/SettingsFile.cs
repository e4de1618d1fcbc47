using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.Core.Model;

/// <summary>One output device on a route — the whole picture of THAT device, with its
/// own settings.</summary>
public sealed class RouteOutput
{
    [JsonPropertyName("uid")] public string Uid { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";

    /// <summary>THIS device's level — independent of the route and of every other device
    /// on it. Null = unity.</summary>
    [JsonPropertyName("volume")] public float? Volume { get; set; }

    /// <summary>This device's own EQ. Null = flat.</summary>
    [JsonPropertyName("equalizer")] public EqualizerSetting? Equalizer { get; set; }

    /// <summary>This device's two-result EQ comparison.</summary>
    [JsonPropertyName("equalizerCompare")] public EqualizerCompare? Compare { get; set; }

    /// <summary>This device's layout. Null = stereo.</summary>
    [JsonPropertyName("channelMode")] public ChannelMode? ChannelMode { get; set; }

    /// <summary>This device's crossover.</summary>
    [JsonPropertyName("crossover")] public Crossover? Crossover { get; set; }

    /// <summary>The directly applied gain: null or non-finite is unity, otherwise clamped
    /// to 0...1.</summary>
    [JsonIgnore] public float EffectiveVolume => Volume is { } v && float.IsFinite(v) ? Math.Clamp(v, 0, 1) : 1;
    [JsonIgnore] public EqualizerSetting EffectiveEqualizer => Equalizer ?? EqualizerSetting.Flat;

    /// <summary>
    /// The equalizer is cloned so that editing the copy's curve never changes the original's.
    /// </summary>
    public RouteOutput Clone() => new()
    {
        Uid = Uid, Name = Name, Volume = Volume, Equalizer = Equalizer?.Clone(),
        ChannelMode = ChannelMode, Crossover = Crossover,
        // A fresh comparison object, so the clone never shares it with the original.
        Compare = Compare is { } c ? new EqualizerCompare(c.Other, c.ShowingB) : null,
    };
}

/// <summary>A per-app routing entry: which application plays through which device, at
/// what level. Every field beyond the primary ones is optional on decode: an older file
/// that predates a field yields its pre-feature behaviour.</summary>
public sealed class AppRoutePreference
{
    /// <summary>The sentinel device uid: a route whose DeviceUID is this string follows the
    /// system default.</summary>
    public const string SystemDefaultUID = "@system-default";

    /// <summary>The display label that accompanies <see cref="SystemDefaultUID"/> in
    /// DeviceName.</summary>
    public const string SystemDefaultName = "System Default";

    /// <summary>An app routes to at most this many devices at once.</summary>
    public const int MaxOutputs = 100;
    public const float MaxVolume = 4f;

    /// <summary>
    /// The JSON key stays "bundleID" even though the property is AppKey. DecodeRoutes checks for
    /// the key by that name.
    /// </summary>
    [JsonPropertyName("bundleID")] public string AppKey { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    /// <summary>
    /// This is either a real device uid, SystemDefaultUID, or empty when the route has no primary
    /// device. AddOutput fills the empty slot first.
    /// </summary>
    [JsonPropertyName("deviceUID")] public string DeviceUID { get; set; } = "";
    [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = "";
    /// <summary>
    /// When the key is absent the level is 1, so an entry written without it plays at full level.
    /// </summary>
    [JsonPropertyName("volume")] public float Volume { get; set; } = 1;
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;

    /// <summary>
    /// MuteMode.Never forces EffectiveSilence to None, whatever Silence holds.
    /// </summary>
    [JsonPropertyName("muteMode")] public MuteMode? MuteMode { get; set; }

    /// <summary>The secondary targets, each with its OWN gain and its OWN device settings.
    /// No older file wrote this key, so a newer file still loads cleanly.</summary>
    [JsonPropertyName("extraOutputs")] public List<RouteOutput>? ExtraOutputs { get; set; }

    /// <summary>The primary device's equalizer. Null = flat.</summary>
    [JsonPropertyName("equalizer")] public EqualizerSetting? Equalizer { get; set; }

    /// <summary>The primary device's OWN level — independent of every other device on the
    /// route. Null = 1.0.</summary>
    [JsonPropertyName("deviceVolume")] public float? DeviceVolume { get; set; }

    /// <summary>The primary device's two-result EQ comparison.</summary>
    [JsonPropertyName("equalizerCompare")] public EqualizerCompare? Compare { get; set; }

    /// <summary>The PRIMARY device's layout — null is stereo.</summary>
    [JsonPropertyName("deviceChannelMode")] public ChannelMode? DeviceChannelMode { get; set; }

    /// <summary>The primary device's crossover.</summary>
    [JsonPropertyName("deviceCrossover")] public Crossover? DeviceCrossover { get; set; }

    /// <summary>Silences the whole route without losing the volume or device. Null =
    /// audible, the pre-mute behaviour.</summary>
    [JsonPropertyName("muted")] public bool? Muted { get; set; }

    /// <summary>This app's balance, -1 to +1. Stored as written; clamped at the read by
    /// <see cref="EffectiveBalance"/>. Null = centre.</summary>
    [JsonPropertyName("balance")] public float? Balance { get; set; }

    /// <summary>How this route is silenced. Null = Attenuate, the pre-change behaviour.</summary>
    [JsonPropertyName("silence")] public SilenceMode? Silence { get; set; }

    /// <summary>Sidechain ducking for this route. Null = off.</summary>
    [JsonPropertyName("duck")] public bool? Duck { get; set; }

    /// <summary>True only when the route is explicitly muted.</summary>
    [JsonIgnore] public bool IsMuted => Muted == true;

    /// <summary>How this route is SILENCED — None when the mute mode is Never or the
    /// preference says None, otherwise Attenuate (also whenever the preference is absent),
    /// so every existing file reads exactly as before.</summary>
    [JsonIgnore] public SilenceMode EffectiveSilence => MuteMode == PelleRix.Win.Core.Model.MuteMode.Never || Silence == SilenceMode.None
        ? SilenceMode.None
        : SilenceMode.Attenuate;

    /// <summary>The balance as applied: clamped at the read, centre when absent or
    /// non-finite.</summary>
    [JsonIgnore] public float EffectiveBalance => Balance is { } b && float.IsFinite(b) ? Math.Clamp(b, -1, 1) : 0;

    /// <summary>True when the primary device is the system-default sentinel.</summary>
    [JsonIgnore] public bool FollowsSystemDefault => DeviceUID == SystemDefaultUID;

    /// <summary>The route's full output set — the primary device first, then the extras. The
    /// single place the engine and the files look, so the two can never disagree about what
    /// an entry sounds like.</summary>
    [JsonIgnore]
    public List<RouteOutput> Outputs
    {
        // A new list is built on every read. The primary's entry is a fresh RouteOutput, so
        // writing to it does not change the route. The extras are the same objects held in
        // ExtraOutputs, so edits to them do stick.
        get
        {
            // Empty and duplicate uids (case-insensitive) are skipped; the extras stop at
            // MaxOutputs.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            List<RouteOutput> output = [];
            // The primary device: always first, always present when there is one.
            if (!string.IsNullOrEmpty(DeviceUID) && seen.Add(DeviceUID))
                output.Add(new RouteOutput
                {
                    Uid = DeviceUID, Name = DeviceName, Volume = DeviceVolume,
                    Equalizer = Equalizer, Compare = Compare,
                    ChannelMode = DeviceChannelMode, Crossover = DeviceCrossover,
                });
            foreach (RouteOutput x in ExtraOutputs ?? [])
            {
                // The primary counts toward the cap. A primary plus 150 extras yields 1 + 99
                // outputs.
                if (output.Count >= MaxOutputs) break;
                // The first occurrence of a uid wins. An extra that repeats the primary's uid is
                // skipped.
                if (!string.IsNullOrEmpty(x.Uid) && seen.Add(x.Uid)) output.Add(x);
            }
            return output;
        }
    }

    /// <summary>THIS device's equalizer — the primary device's lives on the route itself, its
    /// extras each carry their own. Matched by uid, never position.</summary>
    public EqualizerSetting EqualizerFor(string uid) =>
        string.Equals(uid, DeviceUID, StringComparison.OrdinalIgnoreCase)
            ? Equalizer ?? EqualizerSetting.Flat
            : ExtraOutputs?.FirstOrDefault(o => string.Equals(o.Uid, uid, StringComparison.OrdinalIgnoreCase))?.Equalizer
              ?? EqualizerSetting.Flat;

    /// <summary>
    /// Returns false, and changes nothing, when the uid matches neither the primary nor any extra.
    /// </summary>
    public bool SetEqualizer(string uid, EqualizerSetting setting)
    {
        // Clamp once, here, so the value the console shows and the value every device
        // receives are the same numbers.
        EqualizerSetting s = setting.Normalized();
        // The stored preset name is always the caller's, whatever Normalized leaves on its result.
        s.PresetName = setting.PresetName;
        if (string.Equals(uid, DeviceUID, StringComparison.OrdinalIgnoreCase)) { Equalizer = s; return true; }
        // Only the first extra with that uid, compared case-insensitively, is updated.
        RouteOutput? x = ExtraOutputs?.FirstOrDefault(x => string.Equals(x.Uid, uid, StringComparison.OrdinalIgnoreCase));
        if (x is null) return false;
        x.Equalizer = s;
        return true;
    }

    /// <summary>One curve across every device on the route, each device with its own copy.</summary>
    public void SetEqualizerEverywhere(EqualizerSetting setting)
    {
        EqualizerSetting s = setting.Normalized();
        s.PresetName = setting.PresetName;
        // Each device gets its own clone, so a later per-device edit never shows up on the other
        // devices.
        Equalizer = s.Clone();
        foreach (RouteOutput x in ExtraOutputs ?? []) x.Equalizer = s.Clone();
    }

    /// <summary>Is anything on this route actually shaping the sound.</summary>
    [JsonIgnore] public bool HasActiveEqualizer => Outputs.Any(o => o.EffectiveEqualizer.IsActive);

    /// <summary>Append another device; false when at the cap or already present — so a
    /// click on a full route is a no-op, never a silenced route.</summary>
    public bool AddOutput(string uid, string name)
    {
        // Both checks run on the deduplicated, capped Outputs list. A uid already present in any
        // letter case is refused.
        if (Outputs.Any(o => string.Equals(o.Uid, uid, StringComparison.OrdinalIgnoreCase)) || Outputs.Count >= MaxOutputs) return false;
        // An app's first device always becomes the primary rather than an extra.
        if (string.IsNullOrEmpty(DeviceUID)) { DeviceUID = uid; DeviceName = name; return true; }
        (ExtraOutputs ??= []).Add(new RouteOutput { Uid = uid, Name = name });
        return true;
    }

    /// <summary>Remove a device, promoting the next output when it was the primary — the route
    /// itself survives either way, so removing one device never unroutes an app.</summary>
    public void RemoveOutput(string uid)
    {
        // Removing the primary promotes the first extra, together with its level, equalizer,
        // comparison, layout and crossover.
        if (string.Equals(uid, DeviceUID, StringComparison.OrdinalIgnoreCase))
        {
            RouteOutput? next = ExtraOutputs?.FirstOrDefault();
            if (next is not null)
            {
                // The promoted entry is taken out of the extras before it becomes the primary, so
                // it is never listed twice.
                ExtraOutputs!.RemoveAt(0);
                DeviceUID = next.Uid; DeviceName = next.Name; DeviceVolume = next.Volume;
                Equalizer = next.Equalizer; Compare = next.Compare;
                DeviceChannelMode = next.ChannelMode; DeviceCrossover = next.Crossover;
            }
            else
            {
                // With no extras left, the route stays but has an empty DeviceUID, so Outputs
                // returns an empty list.
                DeviceUID = ""; DeviceName = ""; DeviceVolume = null; Equalizer = null;
                Compare = null; DeviceChannelMode = null; DeviceCrossover = null;
            }
            return;
        }
        // Every extra with this uid, in any case, is removed. An unknown uid is a no-op.
        ExtraOutputs?.RemoveAll(o => string.Equals(o.Uid, uid, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>The app's on-disk settings shape. Members marked JsonIgnore are carried by
/// the settings reader and writer rather than by the serializer.</summary>
public sealed class SettingsFile
{
    /// <summary>
    /// A file that has no version key reads as version 1.
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("routes")] public List<AppRoutePreference> Routes { get; set; } = [];
    [JsonPropertyName("paused")] public bool Paused { get; set; }
    [JsonPropertyName("theme")] public string? Theme { get; set; }
    [JsonPropertyName("userHidden")] public List<string> UserHidden { get; set; } = [];
    [JsonPropertyName("glowFollowsMusic")] public bool GlowFollowsMusic { get; set; } = true;
    /// <summary>
    /// The value is expected to be one of the two constants below. It defaults to random and is not
    /// checked here.
    /// </summary>
    [JsonPropertyName("glowColours")]
    public string GlowColours { get; set; } = GlowColoursRandom;
    public const string GlowColoursRandom = "random";
    public const string GlowColoursGold = "gold";

    /// <summary>The visuals screen — OFF on a fresh install.</summary>
    [JsonPropertyName("visualsEnabled")] public bool VisualsEnabled { get; set; }
    [JsonPropertyName("visualsShapes")]
    public Dictionary<string, string> VisualsShapes { get; set; } = new(StringComparer.Ordinal);
    [JsonPropertyName("visualsMode")] public string? VisualsMode { get; set; }
    [JsonPropertyName("visualsPalette")] public string? VisualsPalette { get; set; }
    [JsonPropertyName("narrowStrips")] public bool NarrowStrips { get; set; }
    [JsonPropertyName("playerStyle")] public string? PlayerStyle { get; set; }
    [JsonPropertyName("visualsFollowGlow")] public bool VisualsFollowGlow { get; set; }
    [JsonPropertyName("visualsTheme")] public string? VisualsTheme { get; set; }
    [JsonPropertyName("visualsPerformance")] public string? VisualsPerformance { get; set; }
    [JsonPropertyName("visualsSource")] public string? VisualsSource { get; set; }
    /// <summary>
    /// A file that lacks any of these keys gets the defaults shown rather than zero.
    /// </summary>
    [JsonPropertyName("visualsSensitivity")] public double VisualsSensitivity { get; set; } = 1;
    [JsonPropertyName("visualsCycle")] public bool VisualsCycle { get; set; } = true;
    [JsonPropertyName("launchSound")] public bool LaunchSound { get; set; } = true;
    [JsonPropertyName("launchLogo")] public bool LaunchLogo { get; set; } = true;

    /// <summary>How many figures on the visuals screen — default 1.</summary>
    [JsonPropertyName("visualsCount")] public double VisualsCount { get; set; } = 1;

    [JsonPropertyName("visualsDetail")] public double VisualsDetail { get; set; } = 0.6;
    [JsonPropertyName("visualsSymmetry")] public double VisualsSymmetry { get; set; } = 6;
    [JsonPropertyName("visualsSpeed")] public double VisualsSpeed { get; set; } = 1;
    [JsonPropertyName("visualsGlow")] public double VisualsGlow { get; set; } = 0.5;

    /// <summary>
    /// The serializer skips every JsonIgnore member from here down. They are kept only if the
    /// settings reader and writer handle them.
    /// </summary>
    [JsonIgnore] public bool RememberSolo { get; set; }
    [JsonIgnore] public DuckSettings Duck { get; set; }

    /// <summary>
    /// These two start as null on a new instance, while EverythingElse and ClockMaster start as
    /// empty strings.
    /// </summary>
    [JsonIgnore] public string AnchorPrevious { get; set; }
    [JsonIgnore] public string AnchoredTo { get; set; }
    [JsonIgnore] public bool AnchorMovedSystemOutput { get; set; }
    /// <summary>The lock's own visibility flag — OFF on a fresh install.</summary>
    [JsonIgnore] public bool ShowLock { get; set; }
    /// <summary>The route clock's face.</summary>
    [JsonIgnore] public RouteClockMode RouteClockMode { get; set; }
    /// <summary>Rebindable workspace keys. <c>Null</c> means the built-in defaults.</summary>
    [JsonIgnore] public Dictionary<HotKeyAction, KeyChord>? HotKeys { get; set; }
    /// <summary>A malformed hotKeys value, kept as opaque data so writing the current
    /// effective setting does not erase the person's entry.</summary>
    [JsonIgnore] public JsonNode? HotKeysUnreadable { get; set; }
    /// <summary>
    /// Callers that need the keys actually in use read this rather than HotKeys, which is null when
    /// the defaults apply.
    /// </summary>
    [JsonIgnore] public Dictionary<HotKeyAction, KeyChord> EffectiveHotKeys => HotKeys ?? HotKeyRules.Defaults();
    /// <summary>The output-alignment switch plus the per-output delays, keyed by output uid.</summary>
    [JsonIgnore] public bool AlignOutputs { get; set; } = true;
    /// <summary>
    /// Delays are looked up by exact uid, so a uid that differs only in case finds no delay.
    /// </summary>
    [JsonIgnore] public Dictionary<string, int> SpeakerDelays { get; set; } = new(StringComparer.Ordinal);

    [JsonIgnore] public bool AnchorOutput { get; set; } = true;

    [JsonIgnore] public string EverythingElse { get; set; } = "";

    [JsonIgnore] public string ClockMaster { get; set; } = "";
    /// <summary>
    /// Scenes carried here use the same ConsoleScene type that SceneFile encodes.
    /// </summary>
    [JsonIgnore] public List<ConsoleScene> Scenes { get; set; } = [];

    [JsonIgnore] public Dictionary<string, bool> SoloSafe { get; set; } = new(StringComparer.Ordinal);
    [JsonIgnore] public List<string> Soloed { get; set; } = [];
    [JsonIgnore] public Dictionary<string, StripStyle> Strips { get; set; } = new(StringComparer.Ordinal);
}
