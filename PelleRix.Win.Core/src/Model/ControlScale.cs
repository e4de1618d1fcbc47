using System.Globalization;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// The step a slider moves by and the decimals its figure reads.
/// </summary>
public static class ControlScale {
    /// <summary>
    /// How far a control must move for its figure to change by one step,
    /// in screen points.
    /// </summary>
    public const double PointsPerStep = 3.0;

    /// <summary>
    /// The window size the scale factor is measured against.
    /// </summary>
    public const double MinimumWindowWidth = 940, MinimumWindowHeight = 900;

    /// <summary>
    /// The ceiling of the scale factor.
    /// </summary>
    public const double MaximumFactor = 1.9;

    /// <summary>
    /// The decibel slider's steps, largest first.
    /// </summary>
    public static readonly float[] DbSteps = [1f, 0.5f, 0.25f, 0.1f];

    /// <summary>The balance control's steps, largest first.</summary>
    public static readonly float[] BalanceSteps = [0.05f, 0.02f, 0.01f];

    /// <summary>
    /// <paramref name="throwPoints"/> points of drag cover <paramref name="spanDB"/>
    /// dB: the finest step that still takes at least
    /// <see cref="PointsPerStep"/> points of drag.
    /// </summary>
    public static float DbStep(double throwPoints, double spanDB) {
        // Unusable sizes fall back to the coarsest step.
        if (!double.IsFinite(throwPoints) || !double.IsFinite(spanDB)
                || throwPoints <= 0 || spanDB <= 0) return DbSteps[0];
        double pointsPerDb = throwPoints / spanDB;
        float chosen = DbSteps[0];
        // Steps run largest first, so the last one that passes is the finest. For 200 points over
        // 24 dB: 8.33 points per dB gives 8.33 for 1, 4.17 for 0.5 and 2.08 for 0.25, which fails,
        // so the step is 0.5. If none passes, the coarsest stays.
        foreach (var s in DbSteps) if (pointsPerDb * s >= PointsPerStep) chosen = s;
        return chosen;
    }

    /// <summary>
    /// A balance control's step: the finest that still takes at least
    /// <see cref="PointsPerStep"/> points of drag over half the throw.
    /// </summary>
    public static float BalanceStep(double throwPoints) {
        if (!double.IsFinite(throwPoints) || throwPoints <= 0) return BalanceSteps[0];
        // Half the throw, since balance moves from the centre out to either end. A throw of 300
        // gives 150: 0.02 takes exactly 3.0 points and passes, 0.01 fails.
        double halfThrow = throwPoints / 2.0;
        float chosen = BalanceSteps[0];
        foreach (var s in BalanceSteps) if (halfThrow * s >= PointsPerStep) chosen = s;
        return chosen;
    }

    private static float Round(float v) => MathF.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>
    /// <paramref name="value"/> clamped into ±<paramref name="range"/>,
    /// snapped to the nearest whole number of steps and rounded to
    /// thousandths; a non-finite value is 0.
    /// </summary>
    public static float Snap(float value, float step, float range) {
        if (!float.IsFinite(value)) return 0f;
        float clamped = Math.Max(-range, Math.Min(range, value));
        // A zero, negative or NaN step leaves the clamped value unsnapped.
        if (!(step > 0)) return clamped;
        // For 3.3 with a step of 0.25: 13.2 rounds to 13, giving 3.25. The thousandths rounding
        // trims float noise from the multiply.
        return Round(Round(clamped / step) * step * 1000f) / 1000f;
    }

    /// <summary>How many decimals a slider's step warrants.</summary>
    public static int Decimals(float step) {
        if (step >= 1f) return 0;
        if (step >= 0.5f) return 1;
        if (step >= 0.25f) return 2;
        // Steps under 0.25, such as 0.1, read with one decimal.
        return 1;
    }

    /// <summary>
    /// A slider's dB figure: a leading + on gain, no sign at zero.
    /// <paramref name="unit"/> is appended as given.
    /// </summary>
    public static string DbText(float dB, float step, string unit = " dB") {
        // Rounding to thousandths first keeps float noise from asking for extra decimals.
        float value = float.IsFinite(dB) ? Round(dB * 1000f) / 1000f : 0f;
        // At least the decimals the step warrants, more when the value
        // itself needs them.
        int decimals = Math.Max(Decimals(step), NeededDecimals(value));
        float scale = (float)Math.Pow(10, decimals);
        float shown = Round(value * scale) / scale;
        string body = ((double)Math.Abs(shown)).ToString("F" + decimals.ToString(CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture);
        // A value that rounds to zero gets no sign, so -0.001 at step 1 reads "0 dB". A value of
        // 2.5 at step 1 reads "+2.5 dB".
        return (shown == 0f ? "" : shown > 0 ? "+" : "-") + body + unit;
    }

    /// <summary>
    /// The decimals a value needs to be shown: 0 at a whole number,
    /// 1 when one decimal suffices, otherwise 2.
    /// </summary>
    public static int NeededDecimals(float value) {
        for (int d = 0; d < 2; d++) {
            float scaled = value * (float)Math.Pow(10, d);
            // The tolerance absorbs float error, so 0.1f counts as one decimal.
            if (Math.Abs(scaled - Round(scaled)) < 0.005f) return d;
        }

        return 2;
    }

    /// <summary>
    /// The scale factor for a window of the given size: at least one,
    /// at most <see cref="MaximumFactor"/>, and 1 unless both dimensions
    /// are finite.
    /// </summary>
    public static double Factor(double width, double height) {
        if (!double.IsFinite(width) || !double.IsFinite(height)) return 1;
        double byWidth = width / MinimumWindowWidth;
        double byHeight = height / MinimumWindowHeight;
        // A 1410 × 1350 window gives 1.5. A 940 × 600 window gives 0.667, which is raised to 1.
        return Math.Max(1, Math.Min(MaximumFactor, Math.Min(byWidth, byHeight)));
    }
}
