namespace PelleRix.Win.Core.Engine;

public static class LaserLayout
{
    /// Sits just above the bottom edge, so the beams rise from it.
    public static double OriginY(double height) => height * 0.96;

    public static double Radius(double width, double height) =>
        Math.Max(10, Math.Min(width, height) * 0.46);

    /// <summary>
    /// A single band divides by 1 and sits at 0.
    /// </summary>
    public static double Across(int band, int bands) =>
        band / (double)Math.Max(1, bands - 1);

    /// <summary>
    /// The fan spans 0.1π to 0.9π.
    /// </summary>
    public static double Spread(double across) => Math.PI * (0.1 + 0.8 * across);

    public static double Sweep(double clock) => 0.25 * Math.Sin(clock * 1.4);

    /// Each beam sways on its own slow phase, so the fan is never static.
    public static double Angle(int band, int bands, double clock) =>
        Math.PI + Spread(Across(band, bands)) + Sweep(clock) * Math.Sin(band * 0.4 + clock);

    /// Pan leans the whole fan to one side, by up to 80% at the outermost beams.
    public static double SideGain(double x, double balance)
    {
        // Outside [0, 1], x is clamped; balance is not. Balance 1 gives 0.2 at x 0 and 1.8 at x 1.
        var clamped = Math.Min(1, Math.Max(0, x));
        return 1 + balance * (2 * clamped - 1) * 0.8;
    }

    /// <summary>
    /// Silence still draws 25% of the full length.
    /// </summary>
    public static double Length(double radius, double level, double across, double balance) =>
        radius * 2.4 * (0.25 + 0.75 * level) * SideGain(across, balance);

    public static (double X, double Y) Tip(double ox, double oy, double length, double angle) =>
        (ox + Math.Cos(angle) * length, oy + Math.Sin(angle) * length);

    public static double LineWidth(double level) => 1.8 * (0.7 + 0.9 * level);

    public static double LineAlpha(double level) => 0.9 * (0.45 + 0.55 * level);

    /// A small glowing head at the origin, swelling with the bass.
    public static double HeadRadius(double bass) => 6 + 10 * bass;
}
