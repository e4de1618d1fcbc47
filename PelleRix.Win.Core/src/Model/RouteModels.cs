using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.Core.Model;

/// Cumulative counters for one route. The service's health counters reset
/// whenever a route is rebuilt, so each sample is folded into a running total
/// per stable route key, and rebuilds are counted alongside.
public sealed record RouteCounters
{
    public ulong Glitches { get; init; }
    public ulong Overloads { get; init; }
    public ulong Rebuilds { get; init; }
    public ulong Limited { get; init; }

    public ulong Total => Glitches + Overloads + Rebuilds + Limited;

    /// "1 glitch" or "3 glitches", the one place the pluralisation lives so the
    /// status line and the action log cannot disagree.
    public string Text
    {
        get
        {
            static string N(ulong v, string one, string many) => $"{v} {(v == 1 ? one : many)}";
            var s = $"{N(Glitches, "glitch", "glitches")}, {N(Overloads, "overload", "overloads")}, {N(Rebuilds, "rebuild", "rebuilds")}";
            // The limiter part appears only when it is nonzero.
            if (Limited > 0) s += ", " + N(Limited, "limiter cycle", "limiter cycles");
            return s + " since reset";
        }
    }
}

public sealed class ShowCounters
{
    readonly Dictionary<string, RouteCounters> _counts = new();
    readonly Dictionary<string, (ulong shortCycles, ulong mismatches, ulong overloads, ulong limited)> _last = [];

    public IReadOnlyDictionary<string, RouteCounters> Counts => _counts;

    /// The service resets a route's counters when the route is rebuilt, so a
    /// fall in the reported value means a fresh count; the new value is then the
    /// whole of what accrued since, never a negative or a stale remainder.
    public static ulong Delta(ulong? previous, ulong now)
        => previous is not { } p ? 0 : (now < p ? now : now - p);

    public void Add(RouteHealthSample sample, string key)
    {
        // Short cycles and mismatches both fold into Glitches, each diffed against its own last
        // value.
        var hadLast = _last.TryGetValue(key, out var last);
        var c = _counts.TryGetValue(key, out var found) ? found : new RouteCounters();
        _counts[key] = c with
        {
            Glitches = c.Glitches + Delta(hadLast ? last.shortCycles : null, sample.ShortCycles)
                + Delta(hadLast ? last.mismatches : null, sample.Mismatches),
            Overloads = c.Overloads + Delta(hadLast ? last.overloads : null, sample.Overloads),
            Limited = c.Limited + Delta(hadLast ? last.limited : null, sample.Limited),
        };
        // Raw readings are stored, not deltas, because the next call diffs against them.
        _last[key] = (sample.ShortCycles, sample.Mismatches, sample.Overloads, sample.Limited);
    }

    public void AddRebuild(string key)
    {
        var c = _counts.TryGetValue(key, out var found) ? found : new RouteCounters();
        _counts[key] = c with { Rebuilds = c.Rebuilds + 1 };
        // A zero baseline makes the first sample after a rebuild count in full.
        _last[key] = (0, 0, 0, 0);
    }

    /// A started route begins with fresh service counters, so the next sample
    /// is measured from zero while the totals folded in so far are kept.
    public void RouteStarted(string key) => _last[key] = (0, 0, 0, 0);

    /// <summary>
    /// Only the totals are cleared; the last readings stay, so the next sample adds just what
    /// accrued since.
    /// </summary>
    public void Reset() => _counts.Clear();
}

/// One poll of a route's counters as the manager reads them, before there is any
/// notion of a glitch: the sampler turns successive ones into a verdict.
public readonly record struct RouteCounterReading(
    bool Running, ulong FramesRouted, uint Underruns, uint Overruns,
    double CaptureRate, double RenderRate, bool SourcePlaying,
    bool Bluetooth = false, string Clock = "");

/// Turns successive counter readings of each route into the health samples the
/// engine acts on.
public sealed class RouteHealthSampler
{
    readonly Dictionary<string, State> _states = [];

    public const double MinimumInterval = 0.9;

    public RouteHealthSample? Take(string key, RouteCounterReading reading, double now)
    {
        if (_states.TryGetValue(key, out var s))
        {
            // A reading that comes too soon is dropped without touching the state, so the interval
            // runs from the last accepted reading.
            if (now - s.Time < MinimumInterval) return null;
            // An underrun only counts while the source is playing; an overrun always does.
            bool underrun = reading.SourcePlaying && reading.Underruns > s.Underruns;
            bool overrun = reading.Overruns > s.Overruns;
            // At most one glitch per accepted reading, even when both counters rose.
            if (underrun | overrun) s.Glitches++;
        }
        else
        {
            // A first reading only sets the baseline and reports zero glitches.
            s = new State();
            _states[key] = s;
        }
        // Underruns are stored even while the source is silent, so those never count later.
        s.Underruns = reading.Underruns;
        s.Overruns = reading.Overruns;
        s.Time = now;
        return new(
            reading.CaptureRate,
            reading.RenderRate,
            s.Glitches,
            0,
            0,
            now,
            0,
            reading.Running ? reading.FramesRouted : null,
            0,
            reading.Bluetooth,
            reading.Clock);
    }

    /// A restarted route starts over with no history.
    public void Restart(string key) => _states.Remove(key);

    /// The routes still alive keep their state; the rest are dropped, and a route
    /// that comes back starts afresh.
    public void Keep(IReadOnlySet<string> keys)
    {
        foreach (var key in _states.Keys.Where(k => !keys.Contains(k)).ToList())
            _states.Remove(key);
    }

    sealed class State
    {
        public uint Underruns, Overruns;
        public ulong Glitches;
        public double Time;
    }
}
