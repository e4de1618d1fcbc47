/*
 * Defines the strip accents and their colour maths, the per-app strip style, the text shown for a
 * style, and the link-group gain rules. StripColours maps each accent to a name, a lowercase wire
 * value, two hex shades and a brush key, and measures hue, saturation and contrast on "#RRGGBB"
 * strings. StripStyle is an immutable pair of an optional colour and a link group; it decodes
 * tolerantly from JSON and is stored in a dictionary under a lowercased app key, and a plain style
 * removes the entry. LinkGroups finds a strip's partners and moves their gains by the leader's
 * change in dB. LinkMoveTracker keeps each partner's starting gain across one drag.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Linq;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// A non-standard accent a sender applies to its own strip, or the names a receiver
/// gives that accent locally.
/// </summary>
public static class StripColours
{
    public const double MinimumHueDistance = 30;

    public const double NeutralSaturation = 0.25;

    public const double MinimumContrast = 3;

    /// <summary>
    /// Undefined enum values throw here, so RawValue, BrushKey and the labels that go through Name
    /// throw for them too.
    /// </summary>
    public static string Name(StripColour c) => c switch
    {
        StripColour.Violet => "Violet",
        StripColour.Magenta => "Magenta",
        StripColour.Rose => "Rose",
        StripColour.Lime => "Lime",
        StripColour.Slate => "Slate",
        _ => throw new System.ArgumentOutOfRangeException(nameof(c))
    };

    /// <summary>The wire form.</summary>
    public static string RawValue(StripColour c) => Name(c).ToLowerInvariant();

    /// <summary>
    /// The match is ordinal and exact on the lowercase wire form: "violet" gives Violet, but
    /// "Violet" gives null. Null or unknown input gives null, which lets Decode drop just the
    /// colour.
    /// </summary>
    public static StripColour? Parse(string? raw)
    {
        if (raw is null)
        {
            return null;
        }
        foreach (var candidate in All)
        {
            if (string.Equals(RawValue(candidate), raw, System.StringComparison.Ordinal))
            {
                return candidate;
            }
        }
        return null;
    }

    public static string NightHex(StripColour c) => c switch
    {
        StripColour.Violet => "#A77BFF",
        StripColour.Magenta => "#DB6BE6",
        StripColour.Rose => "#FF70C0",
        StripColour.Lime => "#B4E04F",
        StripColour.Slate => "#A3AEBB",
        _ => throw new System.ArgumentOutOfRangeException(nameof(c))
    };

    public static string SkyHex(StripColour c) => c switch
    {
        StripColour.Violet => "#6B3FD4",
        StripColour.Magenta => "#9A30A6",
        StripColour.Rose => "#B02484",
        StripColour.Lime => "#5A7A0C",
        StripColour.Slate => "#5B6776",
        _ => throw new System.ArgumentOutOfRangeException(nameof(c))
    };

    public static bool IsNeutral(StripColour c) => c == StripColour.Slate;

    /// <summary>
    /// For example, Violet gives "StripViolet".
    /// </summary>
    public static string BrushKey(StripColour c) => "Strip" + Name(c);

    /// <summary>
    /// Parse walks this list in order, so an accent missing from it can never be parsed.
    /// </summary>
    public static readonly IReadOnlyList<StripColour> All =
    [
        StripColour.Violet, StripColour.Magenta, StripColour.Rose, StripColour.Lime, StripColour.Slate
    ];

    // Colours a receiver must never paint a strip with, or a sender's choice
    // could read as a meter state (the leak trim, Input Lock) or an alert state.
    public static readonly IReadOnlyList<string> ReservedNight =
        ["#4DA3FF", "#3DDC84", "#FF7A7A", "#FF3C33", "#3CF2FF", "#D4AF37", "#FFB547"];

    public static readonly IReadOnlyList<string> ReservedSky =
        ["#0066CC", "#0B6A39", "#B8233A", "#C71C1C", "#00616F", "#B8860B", "#8A4E00"];

    public static readonly IReadOnlyList<string> SurfacesNight = ["#12151A", "#07090B"];
    public static readonly IReadOnlyList<string> SurfacesSky = ["#F8F9FB", "#DDE2E7"];

    /// <summary>
    /// HSV hue in degrees, from 0 up to but not including 360. It is null for an unparsable string,
    /// and for greys, which have no hue.
    /// </summary>
    public static double? Hue(string? hex)
    {
        if (Rgb(hex) is not var (r, g, b))
        {
            return null;
        }
        double max = System.Math.Max(r, System.Math.Max(g, b));
        double min = System.Math.Min(r, System.Math.Min(g, b));
        double delta = max - min;
        if (!(delta > 0))
        {
            return null;
        }
        // C# % keeps the sign, so this can be negative. For "#FF00FF": max is r, (0 - 1) / 1 % 6 =
        // -1, times 60 is -60, and the next step turns that into 300.
        double h = max == r ? (g - b) / delta % 6
                 : max == g ? (b - r) / delta + 2
                 : (r - g) / delta + 4;
        h *= 60;
        return h < 0 ? h + 360 : h;
    }

    /// <summary>
    /// HSV saturation from 0 to 1. It is 0 for an unparsable string and for black, where max is 0
    /// and the division is skipped.
    /// </summary>
    public static double Saturation(string? hex)
    {
        if (Rgb(hex) is not var (r, g, b))
        {
            return 0;
        }
        double max = System.Math.Max(r, System.Math.Max(g, b));
        double min = System.Math.Min(r, System.Math.Min(g, b));
        return max > 0 ? (max - min) / max : 0;
    }

    /// <summary>
    /// The shorter way round the circle, from 0 to 180. For 350 and 10: d = 340, and the result is
    /// min(340, 20) = 20.
    /// </summary>
    public static double HueDistance(double a, double b)
    {
        double d = System.Math.Abs(a - b) % 360;
        return System.Math.Min(d, 360 - d);
    }

    /// <summary>
    /// The sRGB transfer curve, taking a 0–1 channel to linear light.
    /// </summary>
    private static double Linear(double v) => v <= 0.04045 ? v / 12.92 : System.Math.Pow((v + 0.055) / 1.055, 2.4);

    /// <summary>
    /// An unparsable string scores 0, the same as black.
    /// </summary>
    private static double Luminance(string? hex)
    {
        if (Rgb(hex) is not var (r, g, b))
        {
            return 0;
        }
        return 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);
    }

    /// <summary>
    /// The ratio runs from 1 to 21 and does not depend on argument order. White against black gives
    /// (1 + 0.05) / (0 + 0.05) = 21.
    /// </summary>
    public static double Contrast(string? a, string? b)
    {
        double la = Luminance(a), lb = Luminance(b);
        return (System.Math.Max(la, lb) + 0.05) / (System.Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// Takes exactly six hex digits, with an optional leading '#'. "#3CF" and "#A77BFFAA" give
    /// null. The digit check runs first, so six digits always fit in a uint.
    /// </summary>
    public static (double R, double G, double B)? Rgb(string? hex)
    {
        if (hex is null)
        {
            return null;
        }
        string h = hex.StartsWith('#') ? hex[1..] : hex;
        if (h.Length != 6 || h.Any(c => !System.Uri.IsHexDigit(c)))
        {
            return null;
        }
        if (!uint.TryParse(h, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
        {
            return null;
        }
        // Each channel is scaled to 0–1. For "A77BFF", r = 0xA7 / 255 ≈ 0.655.
        return ((v >> 16 & 0xFF) / 255.0, (v >> 8 & 0xFF) / 255.0, (v & 0xFF) / 255.0);
    }
}

/// <summary>One app's appearance on the console. The default is a plain strip.</summary>
public sealed record StripStyle
{
    /// <summary>
    /// Every construction path, including Decode and WithLink, passes the link through Valid, so a
    /// link outside 1–8 becomes null. The colour is not checked.
    /// </summary>
    public StripStyle(StripColour? colour = null, int? link = null)
    {
        Colour = colour;
        Link = LinkGroups.Valid(link);
    }

    public StripColour? Colour { get; }

    public int? Link { get; }

    /// <summary>True for the default: no colour and not linked.</summary>
    public bool IsPlain => Colour is null && Link is null;

    /// <summary>
    /// Tolerant: an unknown colour or a link outside 1...8 drops just that part;
    /// a receiver must never reject a state block over one unfamiliar value.
    /// </summary>
    public static StripStyle? Decode(JsonNode? node)
    {
        // Anything that is not a JSON object gives null rather than a plain style.
        if (node is not JsonObject o)
        {
            return null;
        }

        StripColour? colour = null;
        // Only a JSON string is considered. A number or an unknown name leaves the colour null.
        if (o["colour"] is JsonValue v && v.TryGetValue<string>(out var raw))
        {
            colour = StripColours.Parse(raw);
        }

        int? link = null;
        // A value that does not read as an int leaves link null, and an int outside 1–8 becomes
        // null through Valid.
        if (o["link"] is JsonValue lv && lv.TryGetValue<int>(out var n))
        {
            link = LinkGroups.Valid(n);
        }

        return new StripStyle(colour, link);
    }

    /// <summary>
    /// Absent parts are omitted, so a plain style writes {} and Decode reads it back as plain.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (Colour is { } c)
        {
            o["colour"] = StripColours.RawValue(c);
        }
        if (Link is { } n)
        {
            o["link"] = n;
        }
        return o;
    }

    /// <summary>
    /// Each With method returns a new record and leaves this one unchanged.
    /// </summary>
    public StripStyle WithColour(StripColour? colour) => new StripStyle(colour, Link);

    public StripStyle WithLink(int? link) => new StripStyle(Colour, link);

    /// <summary>Missing key: a strip is plain until told otherwise.</summary>
    public static StripStyle For(IReadOnlyDictionary<string, StripStyle> map, string appKey)
        => map.TryGetValue(appKey.ToLowerInvariant(), out var style) ? style : new StripStyle();

    /// <summary>Returns whether the dictionary changed; a plain style removes the entry.</summary>
    public static bool Store(IDictionary<string, StripStyle> map, string appKey, StripStyle style)
    {
        // Keys are lowercased here and in For and Partners, so keys that differ only in case share
        // one entry.
        string key = appKey.ToLowerInvariant();
        if (key.Length == 0)
        {
            return false;
        }
        bool had = map.TryGetValue(key, out var existing);
        // Plain styles are never stored, so the map holds only styles with something set, and For
        // supplies a fresh plain style for any missing key.
        if (style.IsPlain)
        {
            if (!had)
            {
                return false;
            }
            map.Remove(key);
            return true;
        }
        // Record equality compares Colour and Link, so storing an equal style reports no change.
        if (had && existing == style)
        {
            return false;
        }
        map[key] = style;
        return true;
    }
}

/// <summary>
/// Builds user-facing strings for a strip. For example, Label("Music", Violet and Link 2) gives
/// "Music, Violet, Link 2".
/// </summary>
public static class StripStyleText
{
    /// <summary>The one summary both the card and a second window read, colour then link.</summary>
    public static string Label(string appName, StripStyle style)
    {
        var parts = new List<string> { appName };
        if (style.Colour is { } c)
        {
            parts.Add(StripColours.Name(c));
        }
        if (style.Link is { } n)
        {
            parts.Add($"Link {n}");
        }
        return string.Join(", ", parts);
    }

    public static string ColourKeyTip(string appName, StripColour? colour)
        => colour is { } c
            ? $"Strip colour: {StripColours.Name(c)}. Click to change."
            : $"Give {appName} a strip colour";

    public static string LinkedHelp(string text, int? link)
        => link is { } n ? $"{text}. Linked (Link {n}): its partners move with it; hold Ctrl to move this one alone" : text;

    public static string MuteTip(string appName, bool muted, bool linked)
    {
        string tip = muted ? $"Unmute {appName}" : $"Mute {appName}";
        return linked ? tip + " and its linked strips (Ctrl-click: this one alone)" : tip;
    }

    public static string LinkTitle(int group, IReadOnlyList<string> otherNames)
    {
        if (otherNames.Count == 0)
        {
            return $"Link {group}";
        }
        // At most three names are shown. Five names give "Link 2 (A, B, C, +2)".
        var shown = otherNames.Take(3).ToList();
        string more = otherNames.Count > shown.Count ? $", +{otherNames.Count - shown.Count}" : "";
        return $"Link {group} ({string.Join(", ", shown)}{more})";
    }

    public static string LinkKeyTip(int group, IReadOnlyList<string> partnerNames)
    {
        string names = partnerNames.Count == 0 ? "no other strip yet" : string.Join(", ", partnerNames);
        return $"Link {group}: moves and mutes with {names}. Hold Ctrl to move or mute this strip alone.";
    }
}

/// <summary>
/// Tells one fader drag from the next. Owns memory only: the bases of the
/// partners so they land back where their own drags left them.
/// </summary>
public sealed class LinkMoveTracker
{
    /// <summary>
    /// Follow calls less than this far apart count as one drag.
    /// </summary>
    public static readonly System.TimeSpan Gap = System.TimeSpan.FromSeconds(0.6);

    private string? _leader;
    private int _group;
    /// <summary>
    /// The leader's gain when the current drag began. Every partner moves by the dB change measured
    /// from this value.
    /// </summary>
    private float _leaderFrom;
    private System.DateTime _last;
    /// <summary>
    /// Each partner's gain the first time it is seen in the current drag. Ids match
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, float> _bases = new(System.StringComparer.OrdinalIgnoreCase);

    public bool Active => _leader is not null;

    /// <summary>
    /// Clearing _leader forces the next Follow call to start a new drag.
    /// </summary>
    public void Reset()
    {
        _leader = null;
        _bases.Clear();
    }

    public List<(string Id, float Gain)> Follow(
        string leaderKey,
        int group,
        float from,
        float to,
        IEnumerable<(string Id, float From)> partners,
        System.DateTime now)
    {
        // A drag continues only for the same leader (case-insensitive) and the same group, within
        // Gap of the last call. It also ends if the clock has gone backwards.
        bool sameDrag = _leader is not null
            && string.Equals(_leader, leaderKey, System.StringComparison.OrdinalIgnoreCase)
            && _group == group
            && now - _last < Gap
            && now >= _last;
        // A new drag takes the leader's from value as its reference. Later calls in the same drag
        // ignore their from argument.
        if (!sameDrag)
        {
            _leader = leaderKey;
            _group = group;
            _leaderFrom = from;
            _bases.Clear();
        }
        var moved = new List<(string Id, float Gain)>();
        // A partner's basis is taken once per drag and reused, not its current gain. So a partner
        // that hits the floor or the cap gets its offset back when the leader returns.
        foreach (var (id, current) in partners)
        {
            if (!_bases.TryGetValue(id, out var basis))
            {
                basis = current;     // the strip's own untouched level
                _bases[id] = basis;
            }
            float follow = LinkGroups.Follow(basis, _leaderFrom, to);
            // Partners whose gain would change by no more than 0.0001 are left out of the result.
            if (System.MathF.Abs(follow - current) > 0.0001f)
            {
                moved.Add((id, follow));
            }
        }
        // The gap is measured from the previous call, so a slow continuous drag stays one drag.
        _last = now;
        return moved;
    }
}

public static class LinkGroups
{
    public const int Count = 8;

    public const float FloorDB = -60;

    public const float SilentGain = 0.001f;

    /// <summary>
    /// Null and values outside 1–Count give null.
    /// </summary>
    public static int? Valid(int? n)
        => n is { } value && value >= 1 && value <= Count ? value : null;

    /// <summary>
    /// Gains at or below 0.001, and NaN, give the -60 dB floor, which is exactly 20·log10(0.001). A
    /// gain of 0.5 gives about -6.02 dB.
    /// </summary>
    public static float Decibels(float gain)
        => !(gain > SilentGain) ? FloorDB : System.Math.Max(FloorDB, 20 * System.MathF.Log10(gain));

    /// <summary>
    /// What a partner becomes when the leader's gain moves from
    /// <paramref name="leaderFrom"/> to <paramref name="leaderTo"/>, carrying its
    /// own offset added or subtracted in dB rather than scaled.
    /// </summary>
    public static float Follow(float baseGain, float leaderFrom, float leaderTo)
    {
        // Base 0.5 is about -6.02 dB. If the leader goes from 1 to 0.5, that adds -6.02 dB, making
        // -12.04 dB, or a gain of 0.25. At or below the floor the result is 0, and it is capped at
        // AppRoutePreference.MaxVolume.
        float db = Decibels(baseGain) + (Decibels(leaderTo) - Decibels(leaderFrom));
        return db <= FloorDB ? 0 : System.Math.Min(AppRoutePreference.MaxVolume, System.MathF.Pow(10, db / 20));
    }

    /// <summary>
    /// Returns an empty list when the id has no stored style or no link. Otherwise it returns the
    /// other ids in the same group, in the order and casing of ids. The id itself is skipped by its
    /// lowercase key.
    /// </summary>
    public static List<string> Partners(string id, IEnumerable<string> ids, IReadOnlyDictionary<string, StripStyle> styles)
    {
        string key = id.ToLowerInvariant();
        if (!styles.TryGetValue(key, out var own) || own.Link is not { } group)
        {
            return [];
        }
        var result = new List<string>();
        foreach (var other in ids)
        {
            string otherKey = other.ToLowerInvariant();
            if (otherKey == key || !styles.TryGetValue(otherKey, out var style))
            {
                continue;
            }
            if (style.Link == group)
            {
                result.Add(other);
            }
        }
        return result;
    }
}
