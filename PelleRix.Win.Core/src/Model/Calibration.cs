namespace PelleRix.Win.Core.Model;

public sealed record SpeakerLatency(double Median, double Spread, int Clicks);

/// Why a speaker could not be measured: fewer than four clicks were heard above the background,
/// or four remain but the earliest and latest disagree by more than 5 ms.
public sealed record SpeakerCalibrationFailure(
    SpeakerCalibrationFailureKind Kind, int Heard, double Spread)
{
    /// Not enough clicks heard above the background: move the computer closer, turn the
    /// speaker up, or quiet the room. `heard` counts the clicks that matched.
    public static SpeakerCalibrationFailure TooFewClicks(int heard) =>
        new(SpeakerCalibrationFailureKind.TooFewClicks, heard, 0);

    /// The clicks were heard, but the earliest and latest arrivals disagree by more
    /// than 5 ms, so the measurement is not trustworthy.
    public static SpeakerCalibrationFailure Unsteady(double spread) =>
        new(SpeakerCalibrationFailureKind.Unsteady, 0, spread);

    /// The line shown to the user.
    public string Description => Kind switch
    {
        SpeakerCalibrationFailureKind.TooFewClicks =>
            $"heard {Heard} of {SpeakerCalibration.ClickCount} clicks: " +
            "move the computer closer, turn the speaker up, or quiet the room",
        SpeakerCalibrationFailureKind.Unsteady =>
            $"the clicks disagreed by {(long)Alignment.RoundAway(Spread * 1000)} ms: " +
            "try again in a quieter room",
        _ => "",
    };

    public override string ToString() => Description;
}

public sealed record SpeakerMeasureResult(SpeakerLatency? Latency, SpeakerCalibrationFailure? Failure)
{
    public bool IsSuccess => Latency is not null;
}

/// Recognise the train of clicks in a recording and say how late each attachment is heard.
public static class SpeakerCalibration
{
    public const int ClickCount = 6;
    public const double LeadIn = 0.8;
    public const float ClickLevel = 0.25f;
    public const double ClickLength = 0.002;
    public const double ClickFrequency = 3000;
    public const double Fade = 0.02;
    public const double MaxLatency = 1.0;
    /// Silence the held train keeps after the last click while the recording finishes.
    public const double Tail = 1.3;
    public const int MinimumClicks = 4;
    public const double MaximumSpread = 0.005;
    /// The normalised correlation a peak must reach to count as a click.
    public const float MinimumCorrelation = 0.4f;
    /// Offsets whose window energy is below this many times the median are not scored.
    public const float FloorRatio = 10;
    public const double MatchTolerance = 0.003;

    public const int MinSpeakerDelay = 0;
    public const int MaxSpeakerDelay = 1000;

    public static int ClampSpeakerDelay(int ms) => Math.Max(MinSpeakerDelay, Math.Min(ms, MaxSpeakerDelay));

    // ---- Signal ----

    /// The gaps between consecutive clicks, in seconds.
    ///
    /// The gaps are irregular, so a slipped and a genuine click are impossible to confuse.
    public static readonly IReadOnlyList<double> Gaps = [0.4, 0.46, 0.52, 0.58, 0.64];

    public static IReadOnlyList<double> ClickTimes
    {
        get
        {
            // Yields 0.8, 1.2, 1.66, 2.18, 2.76 and 3.40 s. The list is rebuilt on every access.
            var times = new List<double> { LeadIn };
            var time = LeadIn;
            foreach (var gap in Gaps)
            {
                time += gap;
                times.Add(time);
            }
            return times;
        }
    }

    /// The length of the held train: every click plus the settling tail.
    public static double TrainSeconds => ClickTimes[^1] + ClickLength + Tail;

    /// A click as generated: a Hann-windowed 3 kHz tone, scaled to a peak of one.
    public static float[] ClickTemplate(double rate)
    {
        if (!double.IsFinite(rate) || rate <= 0) return [];
        // At 48 kHz this is 96 samples; eight is the floor for very low rates.
        var length = Math.Max(8, (int)Alignment.RoundAway(ClickLength * rate));
        var output = new float[length];
        var peak = 0f;
        for (var index = 0; index < length; index++)
        {
            // Dividing by length − 1 puts both ends of the window at zero; length is at least 8,
            // so the divisor is never zero.
            var phase = index / (double)(length - 1);
            var window = 0.5 - 0.5 * Math.Cos(2 * Math.PI * phase);
            var sample = (float)(window * Math.Sin(2 * Math.PI * ClickFrequency * index / rate));
            output[index] = sample;
            peak = Math.Max(peak, Math.Abs(sample));
        }
        if (peak > 0)
            for (var index = 0; index < length; index++)
                output[index] /= peak;
        return output;
    }

    /// The frame each click starts on, for a recording that began at the train's first frame.
    public static int[] ClickFrames(double rate) =>
        [.. ClickTimes.Select(time => (int)Alignment.RoundAway(time * rate))];

    /// The signal a synthetic speaker plays: the clicks with a short ramp at each end of
    /// the train so it does not start or stop in the middle of a wave.
    public static float[] ClickTrain(double rate)
    {
        if (!double.IsFinite(rate) || rate <= 0) return [];
        var frames = (int)Alignment.RoundAway(TrainSeconds * rate);
        var train = new float[frames];
        var template = ClickTemplate(rate);
        foreach (var at in ClickFrames(rate))
            for (var index = 0; index < template.Length; index++)
                if (at + index < frames) train[at + index] = template[index] * ClickLevel;
        // At most half the train, so the fade-in and fade-out never overlap. At 48 kHz this is 960
        // frames, and the first and last samples become zero.
        var ramp = Math.Min(frames / 2, (int)Alignment.RoundAway(Fade * rate));
        if (ramp > 0)
            for (var index = 0; index < ramp; index++)
            {
                var gain = (float)index / ramp;
                train[index] *= gain;
                train[frames - 1 - index] *= gain;
            }
        return train;
    }

    // ---- Matching ----

    /// The time of every click recognised in a recording, in seconds from its start.
    ///
    /// The template is swept across every offset of the recording and normalised by the
    /// window's own energy, so a local peak is tall in proportion to how much of the
    /// window a click fills rather than to how loud it happens to be.
    public static double[] DetectArrivals(
        float[] recording, float[] template, double rate, int expected)
    {
        var length = template.Length;
        // The template must exceed two samples and the recording must exceed the template by more
        // than two, because peak picking below reads the correlation one offset either side of
        // every peak.
        if (length <= 2 || recording.Length <= length + 2 || !(rate > 0) || expected <= 0) return [];
        var templateEnergy = 0f;
        foreach (var sample in template) templateEnergy += sample * sample;
        if (!(templateEnergy > 0)) return [];
        var offsets = recording.Length - length + 1;

        // Slide a window over the recording one sample at a time, keeping a running total
        // of the squared samples in it rather than re-summing that for every offset.
        var energy = new float[offsets];
        double total = 0;
        // Summed in double so rounding drift stays small over a long recording; only the stored
        // values are float.
        for (var sample = 0; sample < length; sample++) total += (double)recording[sample] * recording[sample];
        energy[0] = (float)Math.Max(0, total);
        for (var start = 1; start < offsets; start++)
        {
            double dropping = recording[start - 1], arriving = recording[start + length - 1];
            total += arriving * arriving - dropping * dropping;
            // The running total can drift slightly below zero after many subtractions; clamping
            // keeps the square root below from returning NaN.
            energy[start] = (float)Math.Max(0, total);
        }
        // Only offsets well above the median window energy are scored; there the dot
        // product of the window and the template is normalised by both their energies.
        var sorted = (float[])energy.Clone();
        Array.Sort(sorted);
        // The 1e-12 lower bound means an all-silent recording, whose median energy is zero, still
        // leaves zero-energy windows unscored, so the division below never divides by zero.
        var floor = Math.Max(sorted[sorted.Length / 2] * FloorRatio, 1e-12f);
        var correlation = new float[offsets];
        for (var start = 0; start < offsets; start++)
            if (energy[start] >= floor)
            {
                var dot = 0f;
                for (var index = 0; index < length; index++)
                    dot += recording[start + index] * template[index];
                correlation[start] = dot / MathF.Sqrt(energy[start] * templateEnergy);
            }

        var candidates = new List<(int Offset, float Match)>();
        for (var start = 1; start < offsets - 1; start++)
        {
            var here = correlation[start];
            // Requiring at least the left neighbour but strictly more than the right makes a flat
            // top of equal values count once, at its rightmost offset.
            if (here < MinimumCorrelation || here < correlation[start - 1]
                || here <= correlation[start + 1]) continue;
            candidates.Add((start, here));
        }
        // Strongest first; equal strengths fall back to the earlier offset, so the picks are
        // deterministic.
        candidates.Sort((first, second) =>
            second.Match != first.Match ? second.Match.CompareTo(first.Match) : first.Offset.CompareTo(second.Offset));

        var shortest = Gaps.Min();
        // Half the shortest gap, e.g. 0.4 × 0.5 × 48000 = 9600 frames: a weaker peak that close to
        // a kept one is treated as the same click.
        var spacing = Math.Max(1, (int)Alignment.RoundAway(shortest * 0.5 * rate));
        var picked = new List<int>();
        foreach (var candidate in candidates)
        {
            // Candidates arrive strongest first, so the strongest well-separated peaks are the
            // ones kept.
            if (picked.Count >= expected) break;
            var alone = true;
            foreach (var held in picked)
                if (Math.Abs(held - candidate.Offset) < spacing) { alone = false; break; }
            if (alone) picked.Add(candidate.Offset);
        }
        // Picks are returned in time order, not strength order.
        picked.Sort();
        var arrivals = new double[picked.Count];
        for (var index = 0; index < picked.Count; index++)
        {
            var here = picked[index];
            double before = correlation[here - 1], at = correlation[here], after = correlation[here + 1];
            var denominator = before - 2 * at + after;
            // Fits a parabola through the three correlation values, e.g. 0.6, 0.9, 0.8 gives a
            // denominator of -0.4 and a nudge of +0.25 samples; it is clamped so the estimate
            // never leaves its own sample's half-width.
            var nudge = denominator != 0 ? 0.5 * (before - after) / denominator : 0;
            nudge = Math.Max(-0.5, Math.Min(nudge, 0.5));
            arrivals[index] = (here + nudge) / rate;
        }
        return arrivals;
    }

    /// What each heard click lands at relative to when it was emitted, for the alignment
    /// that lines up the most clicks.
    ///
    /// Every pairing of an arrival with an emitted click within the allowed latency is
    /// tried as a candidate; the one that brings the most clicks within tolerance wins,
    /// and on a tie the smaller latency wins.
    public static List<double> Match(
        IReadOnlyList<double> arrivals, IReadOnlyList<double> emitted, double maxLatency = MaxLatency)
    {
        var best = new List<double>();
        var bestSpread = double.PositiveInfinity;
        foreach (var arrival in arrivals)
        foreach (var time in emitted)
        {
            var latency = arrival - time;
            // An arrival before its emission cannot be that click, and anything beyond the allowed
            // latency is ignored.
            if (latency < 0 || latency > maxLatency) continue;
            var aligned = new List<double>();
            foreach (var position in emitted)
            {
                var nearest = double.PositiveInfinity;
                foreach (var candidate in arrivals)
                    if (Math.Abs(candidate - position - latency) < Math.Abs(nearest - position - latency))
                        nearest = candidate;
                if (double.IsFinite(nearest) && Math.Abs(nearest - position - latency) <= MatchTolerance)
                    aligned.Add(nearest - position);
            }
            // bestSpread holds the winning latency, so on equal counts the smaller latency wins.
            if (aligned.Count > best.Count || (aligned.Count == best.Count && latency < bestSpread))
            {
                best = aligned;
                bestSpread = latency;
            }
        }
        return best;
    }

    /// How long a sound takes to come back through one device: the median of the
    /// per-click latencies, with the spread between the earliest and the latest.
    public static SpeakerLatency? Latency(IEnumerable<double> perClick)
    {
        var values = perClick.Where(double.IsFinite).ToList();
        if (values.Count == 0) return null;
        values.Sort();
        var earliest = values[0];
        var latest = values[^1];
        var middle = values.Count / 2;
        // Even counts average the two middle values, e.g. 0.10, 0.11, 0.12, 0.13 gives 0.115.
        var median = values.Count % 2 == 1 ? values[middle] : (values[middle - 1] + values[middle]) / 2;
        return new SpeakerLatency(median, latest - earliest, values.Count);
    }

    public static SpeakerMeasureResult Measure(
        IReadOnlyList<double> arrivals, IReadOnlyList<double> emitted)
    {
        var matched = Match(arrivals, emitted);
        // Fewer than MinimumClicks matches, or no finite value among them, is reported as too few
        // clicks with the matched count.
        var latency = matched.Count >= MinimumClicks ? Latency(matched) : null;
        if (latency is null)
            return new SpeakerMeasureResult(null, SpeakerCalibrationFailure.TooFewClicks(matched.Count));
        // Rejects runs whose earliest and latest matched latencies differ by more than 5 ms.
        if (latency.Spread > MaximumSpread)
            return new SpeakerMeasureResult(null, SpeakerCalibrationFailure.Unsteady(latency.Spread));
        return new SpeakerMeasureResult(latency, null);
    }

    /// The hold-back that brings every speaker's sound in together, keyed by
    /// attachment uid, in rounded whole milliseconds. The latest-arriving speaker is
    /// never delayed at all; every earlier one is delayed by the difference.
    public static Dictionary<string, int> Delays(IReadOnlyDictionary<string, double> latencies)
    {
        // Non-finite latencies get no entry at all.
        var measured = latencies.Where(kv => double.IsFinite(kv.Value)).ToList();
        var delays = new Dictionary<string, int>(StringComparer.Ordinal);
        if (measured.Count == 0) return delays;
        var slowest = measured.Max(kv => kv.Value);
        foreach (var (key, latency) in measured)
        {
            // The slowest speaker gets 0; e.g. latencies 0.120 s and 0.085 s give the faster one
            // (0.120 − 0.085) × 1000 = 35 ms.
            var value = Alignment.RoundAway((slowest - latency) * 1000);
            // Bounded before the int cast so a huge difference cannot overflow it.
            delays[key] = ClampSpeakerDelay((int)Math.Max(MinSpeakerDelay, Math.Min(value, MaxSpeakerDelay)));
        }
        return delays;
    }

    /// When each click of the train is emitted, given the offset at which the train starts.
    public static List<double> Emitted(double offset) => [.. ClickTimes.Select(time => offset + time)];

    /// The microphone to listen with: the built-in input if there is one, otherwise the
    /// default input, otherwise any input that is not bluetooth, virtual or an aggregate.
    public static AnchorDevice? ChooseMicrophone(
        IEnumerable<AnchorDevice> devices, uint defaultInputId)
    {
        var candidates = devices.Where(d => d.IsInput && !d.IsAggregate
            && !d.Uid.StartsWith("com.pellerix.app.agg.", StringComparison.Ordinal)
            && !d.Transport.StartsWith("bluetooth", StringComparison.Ordinal)
            && d.Transport != "virtual" && d.Transport != "aggregate").ToList();
        // A built-in input is preferred even over the default input.
        var builtIn = candidates.FirstOrDefault(d => d.Transport == "built-in");
        if (builtIn is not null) return builtIn;
        // An id of 0 means no default input was given.
        if (defaultInputId != 0)
        {
            var chosen = candidates.FirstOrDefault(d => d.Id == defaultInputId);
            if (chosen is not null) return chosen;
        }
        return candidates.FirstOrDefault();
    }

    // ---- Measurement ----

    /// The result for the caption next to the proposal. `delays` is in milliseconds;
    /// `names` is keyed the same way and holds each attachment's name.
    public static string Summary(
        IReadOnlyDictionary<string, int> delays, IReadOnlyDictionary<string, string> names)
    {
        string Name(string key) => names.TryGetValue(key, out var name) ? name : key;
        int DelayOf(string key) => delays[key];
        var keys = delays.Keys.ToList();
        // Smallest hold-back first; equal delays are ordered by display name, which falls back to
        // the uid.
        keys.Sort((a, b) =>
        {
            var comparison = DelayOf(a).CompareTo(DelayOf(b));
            return comparison != 0 ? comparison : string.CompareOrdinal(Name(a), Name(b));
        });
        return $"Calibrated: {string.Join(", ", keys.Select(k => $"{Name(k)} {DelayOf(k)} ms"))}";
    }

    /// Speaker hold-back amounts by attachment uid (decoded from a `speaker_delays` object).
    /// Never applied to microphone attachments.
    public static Dictionary<string, int> DecodeSpeakerDelays(System.Text.Json.Nodes.JsonNode? node)
    {
        var delays = new Dictionary<string, int>(StringComparer.Ordinal);
        if (node is not System.Text.Json.Nodes.JsonObject o) return delays;
        foreach (var kv in o)
        {
            if (kv.Key.Length == 0) continue;
            if (kv.Value is not System.Text.Json.Nodes.JsonValue v ||
                !v.TryGetValue<double>(out var value) ||
                !double.IsFinite(value) ||
                value != Math.Floor(value)) continue;
            // Only whole numbers reach here; bounding first keeps the int cast in range. Zero and
            // negative values end up at 0 and are not stored, so a missing key means no hold-back.
            var ms = ClampSpeakerDelay((int)Math.Max(-1_000_000_000, Math.Min(value, 1_000_000_000)));
            if (ms > 0) delays[kv.Key] = ms;
        }
        return delays;
    }

    /// Parse a speaker hold-back field: a number of milliseconds, optionally followed by "ms",
    /// rounded and clamped to 0..=1000. Returns `null` when the text is blank or not a number.
    public static int? ParseDelayDraft(string? text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.EndsWith("ms", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[..^2].TrimEnd();
        if (trimmed.Length == 0) return null;
        // Invariant culture makes "1.5" parse in any locale; Float also accepts exponents such as
        // "1e2". Infinite results are rejected.
        if (!double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value)) return null;
        var rounded = Alignment.RoundAway(Math.Max(-1_000_000_000, Math.Min(value, 1_000_000_000)));
        // Out-of-range entries clamp rather than fail, e.g. "-5" gives 0 and "2000ms" gives 1000.
        return ClampSpeakerDelay((int)rounded);
    }
}
