namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Where the circuit draws: sixteen lanes, rows running away from the eye,
/// and a projection under the magenta horizon.
/// </summary>
public static class CircuitLayout
{
    public const int Lanes = 16;

    public const int DepthRows = 22;

    public const double DefaultDetail = 0.6;

    /// <summary>Where the magenta horizon line sits: 38% of the view from the top.</summary>
    public static double Horizon(double height) => height * 0.38;

    /// <summary>How far the rows advance, in rows: always, and more with the bass.</summary>
    public static double Advance(double flight, double dt, double bass) => flight + dt * (0.25 + 0.5 * bass);

    /// <summary>The fractional part.</summary>
    public static double Frac(double x) => x - Math.Floor(x);

    /// <summary>The whole-circuit sway, with the mids.</summary>
    public static double Bank(double clock, double mids) => 0.06 * Math.Sin(clock * 0.23) * (0.5 + mids);

    /// <summary>The slow horizontal drift.</summary>
    public static double Drift(double clock) => 0.12 * Math.Sin(clock * 0.11);

    /// <summary>A lane across: minus one at the left edge.</summary>
    public static double Across(int lane) => lane / (double)Lanes * 2 - 1;

    /// <summary>A lane's band: every second band, round and round.</summary>
    public static int LaneBand(int k, int bands) => k * 2 % bands;

    /// <summary>A row's band: every third band, one place further along.</summary>
    public static int RowBand(int k, int bands) => ((k * 3) + 1) % bands;

    /// <summary>A row's depth: 0 at the player, 1 at the horizon.</summary>
    public static double RowDepth(int k, double flight) => Frac(k / (double)DepthRows - Frac(flight));

    /// <summary>A row's identity, by which a chip keeps its lane down the screen.</summary>
    public static long RowId(int k, double flight) => ((long)Math.Floor(k / (double)DepthRows - flight) * 7) + k;

    /// <summary>A point pushed through the perspective projection.</summary>
    public static (double X, double Y) Project(double u, double v, double centreX, double width, double height, double bank, double drift)
    {
        // The scale runs from 0.06 at v = 0 to 1 at v = 1. With a height of 1000, v = 0 lands at y
        // ≈ 969 and v = 1 at y ≈ 415.
        var scale = 0.06 + (v * 0.94);
        var horizon = Horizon(height);
        var x = centreX + ((u + drift) * width * 0.9 / scale * 0.12);
        var y = horizon + ((height - horizon) * (0.06 / scale) * 0.95) + bank * (u + drift) * height * 0.3;
        return (x, y);
    }

    /// <summary>One key mixed into a fraction between nought and one.</summary>
    public static double Hash(long n)
    {
        var z = unchecked((ulong)n * 0x9E3779B97F4A7C15UL);
        z = unchecked((z ^ (z >> 29)) * 0xBF58476D1CE4E5B9UL);
        // The top 53 bits are divided by 2^53, so the result lies in [0, 1).
        return ((z ^ (z >> 32)) >> 11) / 9007199254740992d;
    }

    /// <summary>Two keys folded into one before the mix.</summary>
    public static double Hash(long a, long b) => Hash(unchecked((a * 73856093L) ^ (b * 19349663L)));

    /// <summary>A quarter of all lane-rows carry a chip.</summary>
    public static bool HasChip(long rowId, int lane) => Hash(rowId, lane) < 0.25;

    /// <summary>Which band drives a chip.</summary>
    public static int ChipBand(int lane, long rowId, int bands) => (int)(Hash(lane, rowId) * bands) % bands;

    /// <summary>A chip's height from its band's level: three tenths of the width to nearly two widths.</summary>
    public static double ChipHeight(double width, double level) => width * (0.3 + 1.6 * level);

    /// <summary>The traces fade with the detail tag.</summary>
    public static double TraceAlpha(double detail) => DefaultDetail * (1 - 0.3 * detail);

    /// <summary>The sky holds at 18% and brightens with the music, to 43%.</summary>
    public static double SkyAlpha(double loud) => 0.18 + 0.25 * loud;

    /// <summary>The glow follows the same shape at 20% to 50%.</summary>
    public static double GlowAlpha(double loud) => 0.2 + 0.3 * loud;
}
