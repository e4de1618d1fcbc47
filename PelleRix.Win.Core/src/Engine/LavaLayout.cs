/*
 * Geometry for a lava-lamp look: a glass rectangle centred in the frame and, for each band, one
 * blob. A blob's x drifts, its height follows a slow cosine rise and sink, and its size and squash
 * follow the band's level. The phase given to Blob is per band and is advanced by the caller.
 * LavaBlob turns the radius and squash into a core ellipse and a larger soft glow, SoftScale times
 * its size.
 */
namespace PelleRix.Win.Core.Engine;

/// One blob of the lamp: a core ellipse and a softer glow around it.
public readonly struct LavaBlob
{
    public LavaBlob(double x, double y, double radius, double squash)
    {
        X = x;
        Y = y;
        Radius = radius;
        Squash = squash;
    }

    public double X { get; }
    public double Y { get; }
    public double Radius { get; }
    public double Squash { get; }

    /// <summary>
    /// Squash above 1 flattens the ellipse by shrinking its vertical radius. Blob keeps squash
    /// within 0.75..1.25.
    /// </summary>
    public double CoreRadiusY => Radius / Squash;
    public double SoftRadiusX => Radius * LavaLayout.SoftScale;
    public double SoftRadiusY => Radius * LavaLayout.SoftScale / Squash;
}

public static class LavaLayout
{
    public const double SoftScale = 1.6;
    public const double GlassLine = 2;
    public const double GlassAlpha = 0.35;
    public const double BaseCorner = 8;
    public const int BaseBand = 2;

    /// <summary>
    /// The glass is 42% of the width, unless that would be wider than 62% of the height.
    /// </summary>
    public static double GlassWidth(double width, double height) =>
        Math.Min(width * 0.42, height * 0.62);

    public static double GlassHeight(double height) => height * 0.86;

    public static double GlassLeft(double width, double glassWidth) => width / 2 - glassWidth / 2;

    public static double GlassTop(double height, double glassHeight) => height / 2 - glassHeight / 2;

    public static double GlassCorner(double glassWidth) => glassWidth * 0.3;

    public static double GlassGrey(bool light) => light ? 0.35 : 0.85;

    /// <summary>
    /// Spaces the starting phases 2.399 apart, so neighbouring blobs start out of step.
    /// </summary>
    public static double InitialPhase(int band) => band * 2.399;

    public static double PhaseRate(double level) => 0.25 + 0.6 * level;

    public static double Frac(double x) => x - Math.Floor(x);

    /// Each band's blob rises and sinks through the glass on its own phase.
    public static LavaBlob Blob(
        int band, int bands, double phase, double level,
        double left, double top, double glassWidth, double glassHeight)
    {
        // The band's share of the way across, from 0 to 1. A single band gets 0.
        var across = band / (double)Math.Max(1, bands - 1);
        // Stays within 15%..85% of the glass width. Frac wraps the drift, so a blob drifting past
        // one side reappears on the other.
        var x = left + glassWidth * (0.15 + 0.7 * Frac(across + 0.07 * Math.Sin(phase * 0.5 + band)));
        // One full rise and sink takes about 22.2 units of phase (1 / 0.045). The band term
        // staggers the blobs.
        var cycle = Frac(phase * 0.045 + band * 0.031);
        var rise = 0.5 - 0.5 * Math.Cos(2 * Math.PI * cycle);
        // A rise of 0 puts the blob at 90% of the glass height, near the bottom, and a rise of 1
        // puts it at 12%.
        var y = top + glassHeight * (0.9 - 0.78 * rise);
        // With glassWidth 200 and level 1, the radius is 200 × 0.135 = 27, pulsing by ±10%.
        var radius = glassWidth * (0.045 + 0.09 * level) * (0.9 + 0.1 * Math.Sin(phase * 2));
        var squash = 1 + 0.25 * level * Math.Sin(phase * 3);
        return new LavaBlob(x, y, radius, squash);
    }

    public static double SoftAlpha(double level) => 0.1 + 0.12 * level;

    public static double CoreAlpha(double level) => 0.75 * (0.45 + 0.55 * level);

    /// The lamp's base below the glass.
    public static (double X, double Y, double Width, double Height) Base(
        double left, double top, double glassWidth, double glassHeight) =>
        (left - glassWidth * 0.1, top + glassHeight * 0.93, glassWidth * 1.2, glassHeight * 0.09);

    public static double BaseAlpha(double bass) => 0.25 + 0.4 * bass;
}
