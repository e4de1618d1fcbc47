using System.Globalization;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// A range of sample rates an output device accepts.
/// </summary>
public readonly record struct RateRange(double Minimum, double Maximum)
{
    public static RateRange Single(double rate) => new(rate, rate);
}

public sealed record RateDevice(
    string Uid, string Name, bool Bluetooth, double Current,
    IReadOnlyList<RateRange> Ranges);

public enum RateAction { Set, Already, Bluetooth, Unsupported }

public sealed record RatePlanItem(
    string Uid, string Name, double Current, RateAction Action);

/// <summary>
/// Set every output device to one rate (48k by default). Planning is
/// side-effect-free: each device gets one action for the target rate,
/// so it stays testable off-Windows.
/// </summary>
public static class SampleRates
{
    public const double ShowRate = 48_000;

    /// <summary>
    /// Each range bound gets 0.5 Hz of slack, so 47999.6 fits a 48000-only range. An empty range
    /// list never supports a rate, which plans the device as Unsupported.
    /// </summary>
    public static bool Supports(double rate, IEnumerable<RateRange> ranges) =>
        ranges.Any(r => r.Minimum - 0.5 <= rate && rate <= r.Maximum + 0.5);

    /// <summary>
    /// Check order matters. A Bluetooth device already within 0.5 Hz of the target counts as
    /// Already, and Bluetooth is tested before the ranges, so it never gets Set even when its
    /// ranges allow the target.
    /// </summary>
    public static List<RatePlanItem> Plan(IEnumerable<RateDevice> devices, double target = ShowRate) =>
        devices.Select(d => new RatePlanItem(
            d.Uid, d.Name, d.Current,
            Math.Abs(d.Current - target) < 0.5 ? RateAction.Already
            : d.Bluetooth ? RateAction.Bluetooth
            : Supports(target, d.Ranges) ? RateAction.Set
            : RateAction.Unsupported)).ToList();

    /// <summary>
    /// 48000 to "48k". A rate that isn't a round 1 kHz-grid value shows
    /// one decimal (44100 is "44.1k", 88200 is "88.2k"); float noise is
    /// rounded away rather than shown. Non-finite or non-positive reads "?".
    /// </summary>
    public static string Label(double rate)
    {
        if (!double.IsFinite(rate) || rate <= 0) return "?";
        var khz = rate / 1000;
        var nearest = Math.Round(khz, MidpointRounding.AwayFromZero);
        // The tolerance is 50 Hz. 47999.7 gives 47.9997 kHz, which rounds to 48 and shows "48k".
        // 44100 is 0.1 kHz from 44, so it shows "44.1k".
        return Math.Abs(khz - nearest) < 0.05
            ? $"{(int)nearest}k"
            : khz.ToString("0.0", CultureInfo.InvariantCulture) + "k";
    }

    /// <summary>
    /// Bluetooth is never show-safe, so a Bluetooth transport always
    /// yields the warning note.
    /// </summary>
    public static string? ShowSafetyNote(string transport) =>
        (transport == "bluetooth" || transport == "bluetooth-le")
        ? "Bluetooth: not show-safe (adds delay, can drop out, drops to " +
          "call quality when a mic opens)."
        : null;

    /// <summary>
    /// Owns the wording of the all-outputs rate outcome. <paramref name="failed"/>
    /// lists device names the hardware refused.
    /// </summary>
    public static string Summary(
        IReadOnlyList<RatePlanItem> items, IReadOnlyCollection<string>? failed = null)
    {
        failed ??= Array.Empty<string>();
        var target = Label(ShowRate);
        var parts = new List<string>();
        // Failures match by name, so a failed name hides every Set item with that name from
        // "Switched". That name shows only under "Failed".
        var set = items.Where(i => i.Action == RateAction.Set && !failed.Contains(i.Name))
            .Select(i => $"{i.Name} {Label(i.Current)} → {target}").ToList();
        if (set.Count > 0) parts.Add("Switched: " + string.Join(", ", set));
        var already = items.Where(i => i.Action == RateAction.Already).Select(i => i.Name).ToList();
        if (already.Count > 0) parts.Add($"Already {target}: " + string.Join(", ", already));
        // Bluetooth entries come before Unsupported ones in this list.
        var frozen = items.Where(i => i.Action == RateAction.Bluetooth)
            .Select(i => $"{i.Name} (Bluetooth, {Label(i.Current)})")
            .Concat(items.Where(i => i.Action == RateAction.Unsupported)
                .Select(i => $"{i.Name} (no {target}, {Label(i.Current)})")).ToList();
        if (frozen.Count > 0) parts.Add("Cannot change: " + string.Join(", ", frozen));
        if (failed.Count > 0) parts.Add("Failed: " + string.Join(", ", failed));
        // This branch needs an empty item list and no failures.
        return parts.Count == 0
            ? $"Set All Outputs to {target}: no outputs"
            : $"Set All Outputs to {target}. {string.Join(". ", parts)}.";
    }
}
