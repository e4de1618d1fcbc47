namespace PelleRix.Win.Core.Model;

/// <summary>
/// Ballistics for the band meter: what the bars and the falling caps
/// do between one snapshot and the next.
/// </summary>
public sealed class BandMeterBallistics {
    /// <summary>How long a cap rests before it starts to fall.</summary>
    public const double HoldSeconds = 1.0;

    /// <summary>
    /// What each bar keeps of itself after a second, with no new
    /// material.
    /// </summary>
    public const float BarRetentionPerSecond = 0.02f;

    /// <summary>What a falling cap keeps of itself per second.</summary>
    public const float PeakRetentionPerSecond = 0.1f;

    /// <summary>Below this a band is not lit at all.</summary>
    public const float ZeroFloor = 0.00001f;

    private readonly double[] _peakAge;

    /// <summary>Ballistics for <paramref name="count"/> bands, all at rest.</summary>
    public BandMeterBallistics(int count = 25) {
        // A count below one still gives one band, so every array has at least one slot and the
        // loops below always run.
        Count = Math.Max(1, count);
        Bars  = new float[Count];
        Peaks = new float[Count];
        _peakAge = new double[Count];
    }

    /// <summary>The number of bands this is state for.</summary>
    public int Count { get; }

    /// <summary>The lit amount of each band, 0 dark to 1 full scale.</summary>
    public float[] Bars { get; }

    /// <summary>The cap of each band.</summary>
    public float[] Peaks { get; }

    /// <summary>True when no bar and no cap is lit.</summary>
    public bool IsIdle {
        get {
            for (int i = 0; i < Count; i++)
                if (Bars[i] > 0f || Peaks[i] > 0f) return false;
            return true;
        }
    }

    /// <summary>
    /// Advances the ballistics over <paramref name="dt"/> seconds.
    /// </summary>
    public void Step(ReadOnlySpan<float> levels, double dt) {
        // A negative or non-finite step counts as no time at all: nothing decays and no cap ages.
        double d  = double.IsFinite(dt) ? Math.Max(0.0, dt) : 0.0;
        // Retention is raised to the elapsed time, so the fall rate does not depend on the frame
        // rate. Over 0.5 s a bar keeps 0.02^0.5 ≈ 0.141 of itself.
        float retainBars = MathF.Pow(BarRetentionPerSecond,  (float)d);
        float retainPeak = MathF.Pow(PeakRetentionPerSecond, (float)d);

        for (int i = 0; i < Count; i++) {
            // Bands past the end of the levels read as silence, and levels past the band count are
            // ignored.
            float x = i < levels.Length ? levels[i] : 0f;
            if (!float.IsFinite(x) || x < 0f) x = 0f;
            if (x > 1f)                       x = 1f;

            // The bar rises at once and falls at a fixed rate per second.
            Bars[i] = MathF.Max(x, Bars[i] * retainBars);

            // Reaching or passing the cap moves it up and restarts its hold.
            if (x >= Peaks[i]) {
                Peaks[i] = x;
                _peakAge[i] = 0.0;
            } else {
                _peakAge[i] += d;
                if (_peakAge[i] > HoldSeconds)
                    Peaks[i] *= retainPeak;
                // A cap is never drawn below its own bar.
                if (Peaks[i] < Bars[i]) Peaks[i] = Bars[i];
            }

            // Decayed all the way, the ball is not there: do not draw
            // a flat bar or a cap pinned just above the baseline.
            if (Bars[i] < ZeroFloor)  Bars[i]  = 0f;
            if (Peaks[i] < ZeroFloor) Peaks[i] = 0f;
        }
    }

    /// <summary>All state back to rest.</summary>
    public void Reset() {
        Array.Clear(Bars);
        Array.Clear(Peaks);
        Array.Clear(_peakAge);
    }

    /// <summary>
    /// A level on the meter's 60 dB scale, for the renderer.
    /// </summary>
    /// <remarks>
    /// Clamped at both ends, and a level at or below the floor (or NaN)
    /// is a dark band rather than a NaN fraction.
    /// </remarks>
    public static float Fraction(float level) {
        // Written as a negated comparison so that NaN also lands here and gives 0.
        if (!(level > ZeroFloor)) return 0f;
        double dB = 20.0 * Math.Log10(level);
        // Maps -60 dB to 0 and 0 dB to 1. A level of 0.1 is -20 dB, which is (−20 + 60) / 60 ≈
        // 0.667.
        return (float)Math.Max(0.0, Math.Min(1.0, (dB + 60.0) / 60.0));
    }
}
