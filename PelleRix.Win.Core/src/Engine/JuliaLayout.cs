/*
 * Builds a point cloud of a Julia set by inverse iteration. The point is mapped back through z →
 * ±sqrt(z − c) with a random sign, so after a short warm-up the points lie on the set's boundary.
 * The length of c follows the bass, and its angle follows the clock and mids. Each point is then
 * rotated by Spin, scaled to screen units and tagged with a band from its angle. A new fixed-seed
 * JuliaRandom is made for every Build, so the same inputs give the same dots.
 */
using System.Collections.Generic;

namespace PelleRix.Win.Core.Engine;

/// The look's own xorshift64 generator.
public sealed class JuliaRandom
{
    private ulong _state;

    public JuliaRandom(ulong seed) => _state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;

    /// <summary>
    /// Xorshift64 step. The top 53 bits become a double in [0, 1).
    /// </summary>
    public double Next()
    {
        _state ^= _state << 13;
        _state ^= _state >> 7;
        _state ^= _state << 17;
        return (_state >> 11) / (double)(1UL << 53);
    }
}

public static class JuliaLayout
{
    public const double DefaultDetail = 0.6;
    public const int Warmup = 20;
    /// A floor, so the set stays visible at low quality.
    public const int MinPoints = 150;
    public const ulong Seed = 1234;

    public const double PlaceAngle = -Math.PI / 2;

    /// <summary>
    /// Detail 0.6 at full quality gives 600 + 1560 = 2160 points. Quality 0.05 would give 108,
    /// which MinPoints lifts to 150.
    /// </summary>
    public static int Points(double detail, double quality = 1) =>
        Math.Max(MinPoints, Math.Max(1, (int)((600 + 2600 * detail) * quality)));

    public static double Reach(double width, double height) =>
        Math.Max(10, Math.Min(width, height) * 0.46);

    public static double Scale(double reach) => reach / 1.5;

    public static double Turn(double clock, double mids) => clock * 0.22 + mids * 1.4;

    /// The c the set is drawn at, carrying the bass.
    public static double Size(double bass) => 0.7885 * (0.96 + 0.08 * bass);

    /// <summary>
    /// PlaceAngle and π/2 cancel out, so the spin is just clock × 0.08.
    /// </summary>
    public static double Spin(double clock) => clock * 0.08 + PlaceAngle + Math.PI / 2;

    /// Each point's angle picks its band.
    public static int Band(double angle, int bands) =>
        Math.Min(bands - 1, Math.Max(0, (int)((angle + Math.PI) / (2 * Math.PI) * bands)));

    public static double DotSize(double level) => 0.8 + 2.2 * level;

    public static double FillAlpha(double level) => 0.45 + 0.55 * level;

    public static void Build(
        List<JuliaDot> into, double[] levels, double detail, double scale,
        double clock, double mids, double bass)
    {
        into.Clear();
        var bands = levels.Length;
        // With no levels there is no band to tag a point with, so the list stays empty.
        if (bands == 0) return;

        var count = Points(detail);
        var turn = Turn(clock, mids);
        var u = Size(bass);
        var cu = u * Math.Cos(turn);
        var cv = u * Math.Sin(turn);

        var rng = new JuliaRandom(Seed);
        // The start point is arbitrary. The first Warmup iterations are thrown away while the
        // orbit settles onto the set.
        double a = 0.5, b = 0.25;
        var spin = Spin(clock);
        var ca = Math.Cos(spin);
        var sa = Math.Sin(spin);

        for (var i = 0; i < count + Warmup; i++)
        {
            // sqrt of the point minus c
            var dx = a - cu;
            var dy = b - cv;
            var r = Math.Sqrt(dx * dx + dy * dy);
            // This is the principal square root taken from polar form. The real part is sqrt((r +
            // dx) / 2), and the imaginary part is sqrt((r − dx) / 2) given the sign of dy. Max(0)
            // absorbs tiny negative values from rounding.
            var newA = Math.Sqrt(Math.Max(0, (r + dx) / 2));
            var newB = Math.Sqrt(Math.Max(0, (r - dx) / 2));
            if (dy < 0) newB = -newB;
            // The random sign picks one of the two preimages. Without it the orbit would follow
            // only one branch and trace just part of the set.
            if (rng.Next() < 0.5) { newA = -newA; newB = -newB; }
            a = newA;
            b = newB;
            if (i < Warmup) continue;

            // Atan2 gives an angle in −π..π, which Band spreads evenly over 0..bands−1.
            var band = Band(Math.Atan2(b, a), bands);
            // Rotates by the spin angle before scaling to the screen.
            var rx = a * ca - b * sa;
            var ry = a * sa + b * ca;
            into.Add(new JuliaDot(band, rx * scale, ry * scale, DotSize(levels[band])));
        }
    }
}
