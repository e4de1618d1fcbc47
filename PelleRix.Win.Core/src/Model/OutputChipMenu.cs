using System.Globalization;

namespace PelleRix.Win.Core.Model;

/// <summary>Which closed feature owns a speaker-chip row's action. The action names the owner too, so an
/// adapter raises a route without asking any other feature whether the text meant this one.</summary>
public sealed class OutputChipFeatures
{
    public ISpeakerDelayFeature? Delay { get; set; }
    public IBassSplitFeature? BassSplit { get; set; }
    public IChannelSendFeature? ChannelSend { get; set; }

    /// <summary>The adapter's assembly of the installed chip features; tests build their own plans.</summary>
    public static OutputChipFeatures Current { get; } = new();
}

/// <summary>One row of the speaker chip's menu body, below the section header. OutputChipMenu owns
/// this short copy so every adapter shows the same truth.</summary>
public sealed record ChipMenuRow(
    string Header,
    ChipMenuAction Action,
    bool Checked = false,
    BassSplitChoice? Split = null,
    // The channel send this row BECOMES when picked. A send is a conversion, not a gain:
    // there is no value to enter and no level to restore, so the mode rides the action.
    string? Mode = null,
    // A delay row acts on ONE speaker — the one its section headed — so the apply handler
    // receives this UID rather than infer a current device; names are display-only.
    string? SpeakerUid = null,
    // The decision rows beneath an EXPANDABLE row — the bass split's low/high sides each open
    // into corner rows. The adapter nests these as a submenu.
    IReadOnlyList<ChipMenuRow>? Children = null);

/// <summary>
/// The speaker chip's menu plan: which rows it shows, what each does, and the text of its values.
/// </summary>
public static class OutputChipMenu
{
    public const string DelayHeader = "Delay…";
    public const string BassHeader = "Bass…";
    public const string SplitHeader = "Bass split (sub)";
    public const string FullRangeHeader = "Full range";
    public const string LowHeader = "Low only (sub) below";
    public const string HighHeader = "High only above";
    public const string SendHeader = "Send to this speaker";

    public static IReadOnlyList<ChipMenuRow> Plan(string appKey, string chipUid, OutputChipFeatures features)
    {
        var rows = new List<ChipMenuRow>();

        // The delay row appears only when the delay feature maps this chip to a speaker. Its UID
        // rides the row.
        var owner = features.Delay?.SpeakerFor(chipUid);
        if (!string.IsNullOrEmpty(owner))
            rows.Add(new ChipMenuRow(DelayHeader, ChipMenuAction.OpenDelay, SpeakerUid: owner));

        // The bass entry is always shown, whatever features are installed.
        rows.Add(new ChipMenuRow(BassHeader, ChipMenuAction.OpenBass));

        if (features.BassSplit is { } split)
        {
            var current = split.Split(appKey, chipUid);
            var children = new List<ChipMenuRow>
            {
                new(FullRangeHeader, ChipMenuAction.SetSplit, Checked: current == null),
                new(LowHeader, ChipMenuAction.None, Checked: false, Children: Corners(low: true, current)),
                new(HighHeader, ChipMenuAction.None, Checked: false, Children: Corners(low: false, current)),
            };
            rows.Add(new ChipMenuRow(SplitHeader, ChipMenuAction.None, Checked: false, Children: children));
        }

        if (features.ChannelSend is { } send)
        {
            // The stored mode is parsed first, so an unknown stored word checks the Stereo row.
            var now = ChannelSend.Parse(send.Mode(appKey, chipUid));
            rows.Add(new ChipMenuRow(SendHeader, ChipMenuAction.None,
                Children: ChannelSend.Modes
                    .Select(m => new ChipMenuRow(ChannelSend.Title(m), ChipMenuAction.SetSend,
                        Checked: m == now, Mode: m))
                    .ToList()));
        }

        return rows;
    }

    /// <summary>The ladder as rows, the checkmark on the held one.</summary>
    private static IReadOnlyList<ChipMenuRow> Corners(bool low, BassSplitChoice? now) =>
        BassSplitChoice.Corners
            .Select(hz => new BassSplitChoice(low, hz))
            .Select(c => new ChipMenuRow(
                $"{(int)c.Hz} Hz", ChipMenuAction.SetSplit, Checked: now == c, Split: c))
            .ToList();

    // MARK: - Bass entry

    /// <summary>
    /// The bass-entry chip's draft, committed — a copy of the equalizer setting with the new bass. A
    /// bass move touches no other band, so a preset is NOT silently discarded: only Flat's own name
    /// falls away the moment flat stops being true (because "Flat" with +2.5 dB sitting in it is the
    /// lie this row exists to show).
    /// </summary>
    public static EqualizerSetting WithBass(EqualizerSetting current, float dB)
    {
        var setting = current.Clone();
        setting.BassDB = EqualizerSetting.Snap(dB);
        // Only the name "Flat" is dropped. Any other preset name survives a bass move.
        if (setting.PresetName == "Flat" && !setting.IsFlat)
            setting.PresetName = null;
        return setting;
    }

    /// <summary>
    /// 0.0 renders "0 dB", never "−0 dB": formatting leaks -0.0 otherwise. The precision follows the
    /// value, never a convention — 2.0 reads as 2, 7.5 as 7.5, and 1.23 keeps both its decimals. A
    /// round-to-tenths display is a lie about the one number this panel writes into the alignment.
    /// </summary>
    public static string BassText(float dB)
    {
        var value = EqualizerSetting.Snap(dB);
        // Catches −0.0 and tiny residues, so the minus branch below never renders zero.
        if (Math.Abs(value) < 0.0005f) return "0 dB";
        var magnitude = Math.Abs(value);
        // Whole values get no decimals, halves get one, anything else gets two: 2 gives "+2 dB",
        // 7.5 gives "+7.5 dB", 1.23 gives "+1.23 dB".
        var places = Math.Abs(magnitude - MathF.Round(magnitude)) < 0.0005f ? "F0"
            : Math.Abs((magnitude * 2f) - MathF.Round(magnitude * 2f)) < 0.0005f ? "F1" : "F2";
        // Negatives use the Unicode minus sign, not a hyphen. Invariant culture keeps the decimal
        // point a dot.
        return (value > 0f ? "+" : "−") + magnitude.ToString(places, CultureInfo.InvariantCulture) + " dB";
    }

    // MARK: - Speaker delay

    /// <summary>
    /// The typed ms, clamped 0-1000; what does not parse is ignored and the draft left alone.
    /// </summary>
    public static int ParseDelay(string? typed, int current) =>
        long.TryParse((typed ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? (int)Math.Clamp(value, SpeakerCalibration.MinSpeakerDelay, SpeakerCalibration.MaxSpeakerDelay)
            : current;
}
