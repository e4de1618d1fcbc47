using System;
using System.Collections.Generic;
using System.Linq;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Endpoint volume as three optional parts: a <c>null</c> means that part is unknown and must
/// never be read back as zero.
/// </summary>
public readonly record struct EndpointVolume(float? Scalar, float? Decibels, bool Muted);

public static class WindowsTransport
{
    /// <summary>
    /// The transport name from an endpoint's bus enumerator (<c>BTHENUM</c>, <c>USB</c>, …).
    /// On-board audio on every platform shows its jack or a generic name; this is the one
    /// place Windows can name the bus, which makes it worth a label of its own.
    /// </summary>
    public static string Of(string enumeratorName, FormFactor formFactor)
    {
        // A null enumerator becomes empty and falls through to "virtual". Upper-casing makes
        // matching case-insensitive, so " BthEnum" becomes "BTHENUM", which maps to bluetooth.
        string bus = (enumeratorName ?? "").Trim().ToUpperInvariant();
        if (bus.StartsWith("BTH", StringComparison.Ordinal)) return "bluetooth";
        if (bus == "USB") return "usb";
        // On-board buses are split only by form factor: Hdmi gives "hdmi", anything else
        // "built-in".
        if (bus == "HDAUDIO" || bus == "INTELAUDIO" || bus == "ACPI")
            return formFactor == FormFactor.Hdmi ? "hdmi" : "built-in";
        if (bus == "DISPLAY") return "displayport";
        // Any bus not named above is labelled virtual.
        return "virtual";
    }
}

/// <summary>
/// Adapts the native engine's device list into the Windows surfaces'
/// <see cref="IDeviceFormatReader"/>: the mix format of every active output endpoint.
/// </summary>
public sealed class MixFormatReader : IDeviceFormatReader
{
    private readonly IAudioEngine _engine;

    public MixFormatReader(IAudioEngine engine) => _engine = engine;

    /// <summary>
    /// The mix format carries the sample rate and channel count only: the buffer size is not
    /// known until the device is opened, and the transport is not in the record.
    /// </summary>
    public DeviceFormatCapabilities Capabilities => DeviceFormatCapabilities.RateAndChannels;

    /// <summary>
    /// Keyed by endpoint id, so an endpoint the service does not list is simply absent —
    /// <see cref="DeviceFormatState.For"/> turns that into <c>NotReported</c> rather than a
    /// fabricated format. The sample rate and channel count are the two the mix format
    /// carries; the buffer size is not known until the device is opened.
    /// </summary>
    public IReadOnlyDictionary<string, DeviceFormat> ReadAll() => FromDevices(_engine.Devices());

    public static Dictionary<string, DeviceFormat> FromDevices(IEnumerable<DeviceInfo> devices)
    {
        var all = new Dictionary<string, DeviceFormat>();
        // Only active output endpoints are kept. A repeated id overwrites the earlier entry
        // instead of throwing.
        foreach (var device in devices)
            if (!device.IsInput && device.State == DeviceState.Active)
                all[device.Id] = new DeviceFormat(device.SampleRate, device.Channels,
                    0, false, 0, 0, 0, 0, "other", false);
        return all;
    }
}

/// <summary>
/// The output-format surfaces' one point of agreement with the captions next to "Outputs"
/// and their tooltip: what THIS device reports, nothing else. Kept here rather than in a
/// WPF converter so it is pinned by <see cref="DeviceFormatLabelTests"/> without the UI.
/// </summary>
public static class DeviceFormatCaption
{
    public const string NotReported = "Format not reported";

    /// <summary>
    /// The caption rows, with only the lines the reader supports. A reader without the
    /// channel count yields <see cref="NotReported"/> — never a fabricated "1-ch" line —
    /// and a reader that does not know the buffer size yields no latency line at all, since
    /// that one is computed from it. The sample rate alone is not a caption: it already sits
    /// in the name parentheses, so repeating it here would say it twice.
    /// </summary>
    public static (string First, string? Second) Rows(DeviceFormat? format, DeviceFormatCapabilities capabilities)
    {
        // Without the RateAndChannels bit, even a present format shows only NotReported.
        if (format is null || (capabilities & DeviceFormatCapabilities.RateAndChannels) == 0)
            return (NotReported, null);
        // The call-mode line needs both the call-mode flag and the Transport capability. Otherwise
        // the plain format line is shown.
        string first = format.IsCallMode && (capabilities & DeviceFormatCapabilities.Transport) != 0
            ? format.CallModeLine
            : format.FormatLine;
        // Either the Buffer or the Latency bit is enough to show the latency line.
        bool hasLatency = (capabilities & (DeviceFormatCapabilities.Buffer | DeviceFormatCapabilities.Latency)) != 0;
        return (first, hasLatency ? format.LatencyLine : null);
    }

    public static string Help(DeviceFormat? format, string deviceName, DeviceFormatCapabilities capabilities)
    {
        if (format is null || (capabilities & DeviceFormatCapabilities.RateAndChannels) == 0)
            return $"{deviceName}: {NotReported}.";
        string sentence = format.Summary(deviceName);
        if ((capabilities & DeviceFormatCapabilities.Transport) != 0)
        {
            // The safety note is appended only when the reader knows the transport and the note is
            // not null.
            string? note = SampleRates.ShowSafetyNote(format.Transport);
            if (note is not null) sentence += " " + note;
        }
        return sentence;
    }
}

/// <summary>
/// The per-strip meter glow, evaluated in Core for the same reason as
/// <c>MeterGlowTest</c>: the visual is a threshold on the metered level and cannot show it.
/// </summary>
public sealed class MeterGlow
{
    private NativeMethods.MeterGlowState _state;

    public float Intensity => _state.intensity;
    public bool Hot => _state.hot != 0;
    public bool Clipped => _state.clipped != 0;
    /// <summary>
    /// A clipped strip counts as active even at zero intensity.
    /// </summary>
    public bool IsActive => _state.intensity > 0f || _state.clipped != 0;

    /// <summary>
    /// What the meter shows this frame: the glow intensity, collapsed to lit/unlit under
    /// Reduce Motion. Kept here so the conversion is evaluated in Core and tested, rather
    /// than living untested inside a WPF converter.
    /// </summary>
    public float Shown(bool reduceMotion) => reduceMotion ? (_state.intensity > 0f ? 1f : 0f) : _state.intensity;

    public void Update(float level, double seconds) =>
        NativeMethods.alloy_engine_meter_glow_update(ref _state, level, seconds);

    public void ClearClip() => NativeMethods.alloy_engine_meter_glow_clear_clip(ref _state);
}

/// <summary>One stereo level reading. Peak is derived, never stored: a stored peak is a
/// value that would have to agree with the pair, and nothing else computes it.</summary>
public readonly record struct StereoLevel(float Left, float Right)
{
    public float Peak => Math.Max(Left, Right);

    public static readonly StereoLevel Silent = new(0, 0);
}

/// <summary>
/// The master strip's level: the loudest included app. The strip shows BOTH channels, so
/// "loudest" is the loudest stereo level — the larger of the two channel peaks — and
/// taking it whole keeps the channels as one instant reading, never two different apps'
/// left and right channels stitched into a picture nothing produced.
/// </summary>
public static class MasterLevel
{
    public static StereoLevel Combine(IReadOnlyCollection<StereoLevel> apps)
    {
        // An empty set returns silence without calling native code.
        if (apps.Count == 0) return StereoLevel.Silent;
        // Both arrays are built in the same order, so index i holds the left and right channels of
        // the same app.
        var left = apps.Select(a => a.Left).ToArray();
        var right = apps.Select(a => a.Right).ToArray();
        NativeMethods.alloy_engine_master_combine(left, right, left.Length,
                                                 out float outLeft, out float outRight);
        return new StereoLevel(outLeft, outRight);
    }
}
