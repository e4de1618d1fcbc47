namespace PelleRix.Win.Core.Model;

/// <summary>The channel-mode readings of one <see cref="ChannelMode"/>.</summary>
public static class ChannelModes {
    /// <summary>The menu reading: "Left", "Right", "Mono" or "Stereo".</summary>
    public static string Title(this ChannelMode m) => m switch {
        ChannelMode.Left => "Left",
        ChannelMode.Right => "Right",
        ChannelMode.Mono => "Mono",
        _ => "Stereo",
    };

    /// <summary>True for every mode that changes what the output plays.</summary>
    public static bool ChangesSound(this ChannelMode m) => Normalize(m) != ChannelMode.Stereo;

    /// <summary>The letter the routing card shows: L, R or M, none for stereo.</summary>
    public static string ChipLetter(this ChannelMode m) =>
        ChangesSound(m) ? Title(m)[..1] : "";

    /// <summary>
    /// The line appended to a speaker's menu tooltip: empty for stereo,
    /// " Plays Left only (…mono mix)." otherwise.
    /// </summary>
    public static string TooltipText(this ChannelMode m) =>
        ChangesSound(m) ? " Plays " + Title(m) + " only (a one-channel speaker plays the mono mix)." : "";

    /// <summary>
    /// A valid member of the enum: anything out of range or unset is the
    /// stereo default, so callers never guard the value themselves.
    /// </summary>
    public static ChannelMode Normalize(ChannelMode? m) => (m is { } v && Enum.IsDefined(v)) ? v : ChannelMode.Stereo;

    /// <summary>
    /// The stored reading: stereo is the default and is stored as null.
    /// </summary>
    public static ChannelMode? Stored(ChannelMode m) => Normalize(m) == ChannelMode.Stereo ? null : m;

    /// <summary>The number the native side takes for the mode.</summary>
    public static int NativeValue(this ChannelMode m) => Normalize(m) switch {
        ChannelMode.Left => 1,
        ChannelMode.Right => 2,
        ChannelMode.Mono => 3,
        _ => 0,
    };

    /// <summary>
    /// Applies the mode to interleaved samples; a buffer of fewer than
    /// two channels is untouched.
    /// </summary>
    public static void Apply(ChannelMode mode, float[] data, int channels) {
        ArgumentNullException.ThrowIfNull(data);
        // With one channel there is nothing to copy between, so any mode leaves it alone.
        if (channels < 2) return;
        // A trailing partial frame is left untouched. For example, 7 samples at 2 channels give 3
        // frames.
        int frames = data.Length / channels;
        // Only the first two channels of each frame are touched. Stereo and any undefined value
        // leave the buffer as it is.
        switch (mode) {
            case ChannelMode.Left:
                for (int f = 0; f < frames; f++) {
                    int b = f * channels;
                    data[b + 1] = data[b];
                }

                break;
            case ChannelMode.Right:
                for (int f = 0; f < frames; f++) {
                    int b = f * channels;
                    data[b] = data[b + 1];
                }

                break;
            case ChannelMode.Mono:
                for (int f = 0; f < frames; f++) {
                    int b = f * channels;
                    // The mean of the two channels, so a full-scale left with a silent right gives
                    // 0.5 on both.
                    float m = (data[b] + data[b + 1]) / 2f;
                    data[b] = m;
                    data[b + 1] = m;
                }

                break;
            default:
                break;
        }
    }

    /// <summary>The per-channel form: the same three modes.</summary>
    public static void Apply(ChannelMode mode, float[] left, float[] right) {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // With unequal lengths only the common frames change, and the longer array's tail is kept.
        int frames = Math.Min(left.Length, right.Length);
        switch (mode) {
            case ChannelMode.Left:
                for (int f = 0; f < frames; f++) right[f] = left[f];
                break;
            case ChannelMode.Right:
                for (int f = 0; f < frames; f++) left[f] = right[f];
                break;
            case ChannelMode.Mono:
                for (int f = 0; f < frames; f++) {
                    float m = (left[f] + right[f]) / 2f;
                    left[f] = m;
                    right[f] = m;
                }

                break;
            default:
                break;
        }
    }

    /// <summary>The menu and card order: stereo first, then the rest.</summary>
    public static readonly IReadOnlyList<ChannelMode> All = [
        ChannelMode.Stereo, ChannelMode.Left, ChannelMode.Right, ChannelMode.Mono,
    ];
}
