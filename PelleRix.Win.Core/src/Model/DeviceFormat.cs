using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// The display-side description of a device's format: rate, channels, sample format, buffer and
// reported latency in frames, and the lines and sentences shown for it.
namespace PelleRix.Win.Core.Model;

public sealed record DeviceFormat
{
    // Below this rate a paired headset is on its phone profile. A sink streaming there sounds thin.
    public const double CallModeBelowRate = 44_100;

    const string Dash = "—";

    public double SampleRate { get; init; }
    public int Channels { get; init; }
    public int BitsPerChannel { get; init; }
    public bool IsFloat { get; init; }
    public int BufferFrames { get; init; }
    public int DeviceLatencyFrames { get; init; }
    public int SafetyOffsetFrames { get; init; }
    public int StreamLatencyFrames { get; init; }
    public string Transport { get; init; } = "other";
    public bool HasInput { get; init; }

    public DeviceFormat(double sampleRate, int channels, int bitsPerChannel = 0, bool isFloat = false, int bufferFrames = 0,
        int deviceLatencyFrames = 0, int safetyOffsetFrames = 0, int streamLatencyFrames = 0, string transport = "other",
        bool hasInput = false)
    {
        SampleRate = sampleRate;
        Channels = channels;
        BitsPerChannel = bitsPerChannel;
        IsFloat = isFloat;
        BufferFrames = bufferFrames;
        DeviceLatencyFrames = deviceLatencyFrames;
        SafetyOffsetFrames = safetyOffsetFrames;
        StreamLatencyFrames = streamLatencyFrames;
        Transport = transport;
        HasInput = hasInput;
    }

    // Total latency in frames. Negative components contribute nothing rather than subtracting.
    public int TotalLatencyFrames =>
        Math.Max(0, DeviceLatencyFrames) + Math.Max(0, SafetyOffsetFrames)
        + Math.Max(0, StreamLatencyFrames) + Math.Max(0, BufferFrames);

    // Null when the rate is unknown (so there is nothing to base a millisecond figure on).
    public double? LatencyMilliseconds =>
        SampleRate > 0 ? TotalLatencyFrames / SampleRate * 1000 : null;

    /// <summary>
    /// Transport names are compared exactly, so a case or spelling variant counts as not Bluetooth.
    /// </summary>
    public bool IsBluetooth => Transport is "bluetooth" or "bluetooth-le";

    /// <summary>
    /// An unknown rate of 0 is never call mode, even on a Bluetooth transport.
    /// </summary>
    public bool IsCallMode => IsBluetooth && SampleRate > 0 && SampleRate < CallModeBelowRate;

    // "44.1 kHz · Stereo · 32-bit float".
    const string Dot = " · ";

    // Display labels of the bands left flat at this rate, in band order.
    public IReadOnlyList<string> SkippedBandLabels
    {
        get
        {
            // At 16 kHz the cut-off is 7.2 kHz, which leaves 8k, 10k and 12.5k flat. At 44.1 kHz
            // no band is left flat.
            if (SampleRate <= 0) return Array.Empty<string>();
            var labels = new List<string>();
            for (var i = 0; i < EqualizerBands.Count; i++)
            {
                if (EqualizerBands.LeftFlat(EqualizerBands.Centres[i], SampleRate))
                    labels.Add(EqualizerBands.Labels[i]);
            }
            return labels;
        }
    }

    /// <summary>
    /// Rounds to one decimal of kHz: 44100 gives "44.1 kHz", 22050 gives "22.1 kHz" and 48000 gives
    /// "48 kHz". Zero or negative shows a dash.
    /// </summary>
    public static string RateText(double rate)
        => rate > 0 ? (Math.Round(rate / 1000 * 10, MidpointRounding.AwayFromZero) / 10).ToString("0.#", CultureInfo.InvariantCulture) + " kHz" : Dash;

    /// <summary>
    /// 1 and 2 get names, 3 and up get a count, and zero or negative shows "— ch".
    /// </summary>
    public static string ChannelText(int channels) => channels switch
    {
        >= 1 and 1 => "Mono",
        >= 1 and 2 => "Stereo",
        >= 1 => $"{channels} ch",
        _ => "— ch",
    };

    public string? FormatText => BitsPerChannel <= 0 ? null : IsFloat ? $"{BitsPerChannel}-bit float" : $"{BitsPerChannel}-bit";

    public string FormatLine
    {
        get
        {
            var parts = new List<string> { RateText(SampleRate), ChannelText(Channels) };
            if (FormatText is { } f) parts.Add(f);
            return string.Join(Dot, parts);
        }
    }

    static string Ms(double ms) => ms.ToString("0.0", CultureInfo.InvariantCulture);

    // "Buffer 512 · 20.3 ms" - buffer first.
    public string LatencyLine
    {
        get
        {
            var parts = new List<string>();
            if (BufferFrames > 0) parts.Add($"Buffer {BufferFrames}");
            // 464 device frames plus 512 buffer frames at 48 kHz is 976/48000 s, shown as "20.3
            // ms". A zero total is left out rather than shown as 0.0 ms.
            if (LatencyMilliseconds is { } rounded && TotalLatencyFrames > 0) parts.Add(Ms(rounded) + " ms");
            // With neither figure the line reads "Buffer —" rather than being empty.
            return parts.Count == 0 ? "Buffer —" : string.Join(Dot, parts);
        }
    }

    // "Call mode · 8 kHz Mono" - the wire format this device is on right now.
    public string CallModeLine => "Call mode · " + RateText(SampleRate) + " " + ChannelText(Channels);

    // How the boost picker explains a call-mode sink.
    public string CallModeDetail(string deviceName)
    {
        var text = deviceName + " switched to call quality (" + RateText(SampleRate) + " "
            + ChannelText(Channels).ToLowerInvariant() + ") because an app is using its microphone. Music sent to it sounds thin until the call ends";
        var skipped = SkippedBandLabels;
        // The verb follows the number of skipped bands: "band is" for one, "bands are" for more.
        return skipped.Count > 0
            ? text + "; the equalizer's " + string.Join(", ", skipped) + (skipped.Count == 1 ? " band is" : " bands are") + " left flat."
            : text + ".";
    }

    // The fuller sentence for a tooltip.
    public string Summary(string deviceName)
    {
        var line = deviceName + ": " + FormatLine + ". ";
        if (BufferFrames > 0) line += $"Buffer {BufferFrames} frames. ";
        if (LatencyMilliseconds is { } rounded && TotalLatencyFrames > 0)
            line += $"Reported output latency {Ms(rounded)} ms ({TotalLatencyFrames} frames: device {DeviceLatencyFrames}, " +
                $"safety offset {SafetyOffsetFrames}, stream {StreamLatencyFrames}, buffer {BufferFrames}). ";
        if (IsCallMode) line += CallModeDetail(deviceName);
        // Each added sentence ends in a space. Only spaces are trimmed, so the final period stays.
        return line.Trim(' ');
    }
}
