/*
 * Judges the health of audio routes from successive counter samples and decides when a degraded
 * route should be healed. Each RouteHealthSample carries cumulative counters and rates for one
 * route. RouteHealth.Classify compares it with the previous sample to yield a level.
 * RouteHealthTracker keeps the last sample per key, tracks how long a route has been bad and
 * rate-limits heals per key. Callers feed samples through Record and prune stale keys with Keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelleRix.Win.Core.Model;

public sealed record RouteHealthSample
{
    public double TapRate { get; init; }
    public double DeviceRate { get; init; }
    public ulong ShortCycles { get; init; }
    public ulong Mismatches { get; init; }
    public ulong Overloads { get; init; }
    public ulong Limited { get; init; }
    public ulong? Cycles { get; init; }
    public uint BufferFrames { get; init; }
    public bool Bluetooth { get; init; }
    public string Clock { get; init; } = "";
    public double Time { get; init; }

    public RouteHealthSample(double tapRate, double deviceRate, ulong shortCycles,
        ulong mismatches, ulong overloads, double time, ulong limited = 0,
        ulong? cycles = null, uint bufferFrames = 0, bool bluetooth = false, string clock = "")
    {
        TapRate = tapRate;
        DeviceRate = deviceRate;
        ShortCycles = shortCycles;
        Mismatches = mismatches;
        Overloads = overloads;
        Limited = limited;
        Cycles = cycles;
        BufferFrames = bufferFrames;
        Bluetooth = bluetooth;
        Clock = clock;
        Time = time;
    }

    /// <summary>
    /// Only a Bluetooth route whose device rate is positive and at most CallModeMaxRate counts; for
    /// example, 16000 Hz is call mode and 48000 Hz is not.
    /// </summary>
    public bool InCallMode => Bluetooth && DeviceRate > 0 && DeviceRate <= RouteHealth.CallModeMaxRate;

    /// <summary>
    /// A gap above 0.5 is needed, so 48000 vs 44100 differs but 48000.2 vs 48000 does not; a zero
    /// rate on either side never counts.
    /// </summary>
    public bool RatesDiffer => TapRate > 0 && DeviceRate > 0 &&
        Math.Abs(TapRate - DeviceRate) > 0.5;

    public string Summary
    {
        get
        {
            // The clock suffix is added only when Clock is non-empty.
            var clock = Clock.Length == 0 ? "" : $", clock: {Clock}";
            return $"tap {(long)Math.Round(TapRate, MidpointRounding.AwayFromZero)} Hz, device {(long)Math.Round(DeviceRate, MidpointRounding.AwayFromZero)} Hz, " +
                $"buffer {BufferFrames} frames, short cycles {ShortCycles}, mismatches {Mismatches}, overloads {Overloads}{clock}";
        }
    }
}

public static class RouteHealth
{
    public const double Lookback = 10.0;
    public const double HealAfter = 10.0;
    public const double HealCooldown = 300.0;
    public const double CallModeMaxRate = 32_000;
    public const string CallModeExplanation = "Bluetooth headset in call mode (its microphone is in use): music quality is reduced";

    /// <summary>
    /// Strictly greater, so a counter that stays the same or falls back to a lower value is not
    /// counted as a rise.
    /// </summary>
    public static bool Rose(ulong before, ulong now) => now > before;

    public static RouteHealthLevel Classify(RouteHealthSample? previous, RouteHealthSample current,
        double? lastIncrease = null)
    {
        if (previous is null) return RouteHealthLevel.Good;
        // Identical non-null Cycles in two samples mean the cycle counter stalled, which ranks as
        // Dropping ahead of the other counter checks.
        if (previous.Cycles is { } a && current.Cycles is { } b && a == b) return RouteHealthLevel.Dropping;
        if (Rose(previous.ShortCycles, current.ShortCycles) || Rose(previous.Mismatches, current.Mismatches))
            return RouteHealthLevel.Dropping;
        if (Rose(previous.Overloads, current.Overloads)) return RouteHealthLevel.Unsteady;
        // A rate mismatch alone is tolerated; it is Unsteady only within Lookback of the last
        // counter increase.
        if (current.RatesDiffer && lastIncrease is double t && current.Time - t <= Lookback)
            return RouteHealthLevel.Unsteady;
        return RouteHealthLevel.Good;
    }
}

public sealed class RouteHealthTracker
{
    private sealed record Entry(RouteHealthSample Last, RouteHealthLevel Level,
        double? BadSince, double? LastIncrease);

    /// <summary>
    /// Keyed by route: the last sample, its level, when it turned bad and when a counter last rose.
    /// </summary>
    private Dictionary<string, Entry> _entries = new();
    /// <summary>
    /// The time each key was last told to heal, used to enforce HealCooldown.
    /// </summary>
    private Dictionary<string, double> _healedAt = new();

    public IReadOnlyDictionary<string, RouteHealthLevel> Levels =>
        _entries.ToDictionary(e => e.Key, e => e.Value.Level);

    public RouteHealthLevel? Level(string key) =>
        _entries.TryGetValue(key, out var entry) ? entry.Level : null;

    public void Keep(IReadOnlySet<string> keys, double now)
    {
        _entries = _entries.Where(e => keys.Contains(e.Key)).ToDictionary(e => e.Key, e => e.Value);
        // Heal times older than HealCooldown are dropped, because they can no longer block a heal.
        _healedAt = _healedAt
            .Where(e => now - e.Value < RouteHealth.HealCooldown)
            .ToDictionary(e => e.Key, e => e.Value);
    }

    public IReadOnlySet<string> CallModeKeys =>
        _entries.Where(e => e.Value.Last.InCallMode).Select(e => e.Key).ToHashSet();

    public sealed record Update(RouteHealthLevel Level, RouteHealthLevel PreviousLevel,
        bool ShouldHeal, bool EnteredCallMode);

    public Update Record(RouteHealthSample sample, string key)
    {
        _entries.TryGetValue(key, out var entry);
        var before = entry?.Level ?? RouteHealthLevel.Good;
        var increase = entry?.LastIncrease;
        // The increase time is updated before Classify, so a rise in this sample gives Classify a
        // gap of zero against Lookback.
        if (entry is { Last: var last } && (
                RouteHealth.Rose(last.ShortCycles, sample.ShortCycles) ||
                RouteHealth.Rose(last.Mismatches, sample.Mismatches) ||
                RouteHealth.Rose(last.Overloads, sample.Overloads)))
        {
            increase = sample.Time;
        }
        var raw = RouteHealth.Classify(entry?.Last, sample, increase);
        // Call mode reports at least Unsteady even when the counters are clean.
        var level = raw == RouteHealthLevel.Good && sample.InCallMode
            ? RouteHealthLevel.Unsteady : raw;
        var enteredCallMode = sample.InCallMode && !(entry?.Last.InCallMode ?? false);
        // The start of the bad period carries over while the raw level stays bad outside call
        // mode; a good sample or call mode resets it to null.
        double? badSince = raw != RouteHealthLevel.Good && !sample.InCallMode
            ? (entry?.BadSince ?? sample.Time) : null;
        var shouldHeal = false;
        // For example, bad from t=0 heals at t=10 and badSince becomes 10. At t=20 it is still
        // bad, but the heal at 10 is within the 300 cooldown, so no heal happens.
        if (badSince is { } since && sample.Time - since >= RouteHealth.HealAfter)
        {
            if (!_healedAt.TryGetValue(key, out var at) || sample.Time - at >= RouteHealth.HealCooldown)
            {
                shouldHeal = true;
                _healedAt[key] = sample.Time;
                badSince = sample.Time;
            }
        }
        _entries[key] = new Entry(sample, level, badSince, increase);
        return new Update(level, before, shouldHeal, enteredCallMode);
    }
}
