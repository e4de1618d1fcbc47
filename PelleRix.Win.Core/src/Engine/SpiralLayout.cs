namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Arms winding out from the centre. Each arm runs through every band in turn, band 0 at the
/// centre and the last band at the rim, so each arm carries the whole palette.
/// </summary>
public static class SpiralLayout
{
    /// How many times an arm winds round between the centre and the rim.
    public const double Turns = 3;

    /// <summary>
    /// Rounded half away from zero and held to 2..12, as the mandala's spokes are.
    /// </summary>
    public static int Arms(double symmetry) =>
        Math.Max(2, Math.Min(12, (int)Math.Round(symmetry, MidpointRounding.AwayFromZero)));

    /// <summary>
    /// Steps per band on each arm: 8 to 56 with detail, cut to the budget shared by every band and
    /// arm, never below 4. Detail 0.6 gives 36; 33 bands of 12 arms in a budget of 8000 get 20.
    /// </summary>
    public static int Steps(double detail, int bands, int arms, int budget) =>
        Math.Max(4, Math.Min(8 + (int)(detail * 48), budget / Math.Max(1, bands * arms)));

    public static double Reach(double width, double height) =>
        Math.Max(10, Math.Min(width, height) * 0.46);

    /// <summary>
    /// The angle wound so far. Band i covers the i-th share of the turns, so step `steps` of one
    /// band lands on step 0 of the next and the bands join into one line.
    /// </summary>
    public static double Theta(int band, int bands, int k, int steps) =>
        Turns * 2 * Math.PI * (band + k / (double)Math.Max(1, steps)) / Math.Max(1, bands);

    /// <summary>
    /// One pass of the sample window per arm, each arm starting a tenth further on, so the arms do
    /// not ripple in step.
    /// </summary>
    public static double WavePosition(double angle, int arm) => angle / (Turns * 2 * Math.PI) + arm * 0.1;

    /// <summary>
    /// The wave read at a position counted in whole windows: the window repeats, so 1.25 reads the
    /// same as 0.25, and samples are blended between their neighbours. An empty wave reads 0.
    /// </summary>
    public static double WaveAt(IReadOnlyList<double> wave, double position)
    {
        var count = wave.Count;
        if (count == 0 || !double.IsFinite(position)) return 0;
        var at = (position - Math.Floor(position)) * count;
        // Min guards against the fraction rounding up to the whole window.
        var i = Math.Min(count - 1, (int)at);
        // The last sample blends into the first, as the window repeats.
        var next = wave[(i + 1) % count];
        return wave[i] + (next - wave[i]) * (at - i);
    }

    /// <summary>A point on one arm, turning slowly with the clock.</summary>
    public static (double X, double Y) Point(
        double cx, double cy, double reach, double angle, int arm, int arms,
        double clock, double level, double waveSample)
    {
        // Along runs from 0 at the centre to 1 at the rim.
        var along = angle / (Turns * 2 * Math.PI);
        var turn = angle + 2 * Math.PI * arm / Math.Max(1, arms) + clock * 0.3;
        // The wave and a slow ripple move the arm by up to 8% of the reach at full level. With
        // samples within ±1 that is at most 0.05 + 0.85 + 0.08, so a point stays inside the reach.
        var ripple = 0.03 * Math.Sin(angle * 3 - clock * 2);
        var radius = reach * (0.05 + 0.85 * along + level * (0.05 * waveSample + ripple));
        return (cx + Math.Cos(turn) * radius, cy + Math.Sin(turn) * radius);
    }

    public static double LineWidth(double level) => 1.6 * (0.7 + 0.9 * level);

    public static double LineAlpha(double level) => 0.85 * (0.45 + 0.55 * level);
}
