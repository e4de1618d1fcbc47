namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Fixed seed, so the same run of blooms plays out each time the look starts.
/// </summary>
public static class FlowersLayout
{
    public const ulong Seed = 2685821657736338717;
    public const double DefaultCount = 1.0;
    public const double FadeFloor = 0.01;
    /// Petals shorter than this are not drawn.
    public const double MinPetalLength = 0.5;
    public const int DaisyExtraPetals = 12;
    public const double OutlineWidth = 1.0;
    public const double HeartAlpha = 0.8;

    /// <summary>
    /// Count 1 gives 13 blooms, count 0 gives 8; the cast truncates toward zero.
    /// </summary>
    public static int Limit(double count) => 8 + (int)(count * 5);

    /// Chance a new bloom starts this tick. Loud passages fill the beds.
    public static double Chance(double dt, double loud) => dt * (HeartAlpha + 2 * loud);

    /// <summary>
    /// Floor of 10 keeps tiny surfaces drawable; 800x600 gives 0.46 * 600 = 276.
    /// </summary>
    public static double Radius(double width, double height) =>
        Math.Max(10, Math.Min(width, height) * 0.46);

    /// Fraction of a bloom's life spent.
    public static double Progress(double age, double life) => age / Math.Max(0.1, life);

    /// Opens over the first 30% of life.
    public static double Opening(double progress)
    {
        // Smoothstep: progress 0.15 gives t 0.5 and an opening of 0.5.
        var t = Math.Min(1, progress / 0.3);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Full until 75% of life, then linear to zero; progress 0.875 gives 0.5.
    /// </summary>
    public static double Fade(double progress) =>
        progress > 0.75 ? Math.Max(0, 1 - (progress - 0.75) / 0.25) : 1;

    /// <summary>
    /// A fully faded bloom still keeps 15% of its size.
    /// </summary>
    public static double Size(double radius, double level, double opening, double fade) =>
        radius * (0.1 + 0.1 * level) * opening * (0.15 + 0.85 * fade);

    /// The whole bed turns slowly while the music gives it clock.
    public static double Turn(double angle, double clock) => angle + clock * 0.15;

    public static int DaisyPetals(int petals) => DaisyExtraPetals + petals;

    public static double PetalAngle(double turn, int k, int count) =>
        turn + 2 * Math.PI * k / count;

    /// How broad a daisy petal is where it leaves the centre.
    public static double DaisyWidth(double length) => length * 0.12;

    public static double CentreRadius(double size) => size * 0.18 + 1;

    /// Petal from the centre to its tip, bulging to either side.
    public static PetalCurve? Petal(
        double x, double y, double angle, double length, double width, bool pointed = false)
    {
        // Written negated so a NaN length is rejected too.
        if (!(length > MinPetalLength)) return null;
        var (c, s) = (Math.Cos(angle), Math.Sin(angle));
        var pull = pointed ? 0.45 : 0.6;
        // Both control points sit on the axis at `pull` of the length and are pushed out to either
        // side. Pointed petals pull them nearer the centre and narrower.
        var cpx = x + c * length * pull;
        var cpy = y + s * length * pull;
        var side = width * (pointed ? 0.9 : 1.1);
        return new PetalCurve(
            x + c * length, y + s * length,
            cpx - s * side, cpy + c * side,
            cpx + s * side, cpy - c * side);
    }

    public static double FillAlpha(double level) => 0.55 * (0.45 + 0.55 * level);

    public static double OutlineAlpha(double level) => 0.6 * (0.45 + 0.55 * level);

    /// Dark blooms read on a white sky, pale blooms on a black one.
    public static double HeartGrey(bool light) => light ? 0.2 : 0.95;

    /// The look's own xorshift64 generator.
    public sealed class Rng
    {
        public ulong State;

        /// <summary>
        /// An xorshift state of zero stays zero forever, so a zero seed is replaced.
        /// </summary>
        public Rng(ulong seed) { State = seed == 0 ? 0x9E3779B97F4A7C15UL : seed; }

        public double Next()
        {
            State ^= State << 13;
            State ^= State >> 7;
            State ^= State << 17;
            // The top 53 bits fill a double's mantissa, giving a value in [0, 1).
            return (State >> 11) / (double)(1UL << 53);
        }

        public double Range(double lo, double hi) => lo + (hi - lo) * Next();

        /// <summary>
        /// Min guards against rounding up to n; n of zero or less gives 0.
        /// </summary>
        public int Int(int n) => n <= 0 ? 0 : Math.Min(n - 1, (int)(Next() * n));
    }
}
