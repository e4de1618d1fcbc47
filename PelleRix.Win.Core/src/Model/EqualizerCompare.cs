using System.Text.Json.Serialization;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// A/B compare for one device's equalizer. The stored setting is always the curve being heard;
/// <see cref="Other"/> is the slot not heard and <see cref="ShowingB"/> says which slot is heard.
/// </summary>
public sealed record EqualizerCompare(
    [property: JsonPropertyName("other")] EqualizerSetting Other,
    [property: JsonPropertyName("showingB")] bool ShowingB)
{
    /// <summary>Curves A and B; with no compare yet both are the heard curve.</summary>
    public static (EqualizerSetting A, EqualizerSetting B) Slots(EqualizerSetting heard, EqualizerCompare? compare) =>
        compare is null ? (heard, heard)
        : compare.ShowingB ? (compare.Other, heard) : (heard, compare.Other);

    public static bool SlotsDiffer(EqualizerSetting heard, EqualizerCompare compare) =>
        !compare.Other.SameAs(heard);

    /// <summary>
    /// Hear slot B (or A). Selecting B with no compare yet starts a second curve, B, as a copy of
    /// this one. Selecting the slot already heard changes nothing.
    /// </summary>
    public static (EqualizerSetting heard, EqualizerCompare compare) Selecting(bool b, EqualizerSetting heard, EqualizerCompare? compare)
    {
        compare ??= new EqualizerCompare(heard.Clone(), false);
        if (compare.ShowingB == b) return (heard, compare);
        return (compare.Other.Clone(), new EqualizerCompare(heard.Clone(), b));
    }

    /// <summary>Copies curve A over curve B, whichever is heard.</summary>
    public static (EqualizerSetting heard, EqualizerCompare compare) CopyingAToB(EqualizerSetting heard, EqualizerCompare? compare)
    {
        var (a, _) = Slots(heard, compare);
        bool showingB = compare?.ShowingB ?? false;
        return showingB
            ? (a.Clone(), new EqualizerCompare(a.Clone(), true))
            : (heard, new EqualizerCompare(a.Clone(), false));
    }
}
