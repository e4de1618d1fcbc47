/*
 * Pure geometry for a rainy forest: where each tree stands, how tall it is, how its tiered
 * triangle crown leans with a wind value, where each rain drop falls, and how the lightning sheet
 * and bolts are sized and faded. Nothing here keeps state, so the caller recomputes every frame
 * from an index, the frame size, a clock and audio levels. Each tree and drop gets its own variety
 * from CircuitLayout.Hash of its index plus a fixed offset, so the same index always gives the
 * same tree or drop.
 */
namespace PelleRix.Win.Core.Engine;

public static class ForestLayout
{
    public const double DefaultDetail = 0.6;
    public const double DefaultCount = 1;
    public const int Tiers = 4;
    public const int MaxTrees = 11;
    public const double TreeLineWidth = 1.2;

    /// <summary>
    /// Fractional part. It stays in [0, 1) for negative input too: Frac(-0.25) is -0.25 - (-1) =
    /// 0.75.
    /// </summary>
    public static double Frac(double x) => x - Math.Floor(x);

    /// <summary>
    /// Truncates and never goes below 1, so a quality of zero or below still yields one item.
    /// </summary>
    public static int Budget(double full, double quality = 1) => Math.Max(1, (int)(full * quality));

    public static double GroundY(double height) => height * 0.86;

    public static double Radius(double width, double height) =>
        Math.Max(10, Math.Min(width, height) * 0.46);

    /// <summary>
    /// Truncates the count: 1 gives 6 trees, and 1.9 also gives 6.
    /// </summary>
    public static int TreeCount(double count) => 5 + (int)count;

    /// <summary>
    /// A slow swing whose amplitude runs from 0.15 at mids 0 to 0.6 at mids 1, plus a small faster
    /// ripple of 0.1. The total magnitude stays at or below 0.7.
    /// </summary>
    public static double Wind(double clock, double mids) =>
        (0.15 + 0.45 * mids) * Math.Sin(clock * 1.1) + 0.1 * Math.Sin(clock * 3.7);

    /// <summary>
    /// The centre of slot k among equal slots, nudged by a hashed amount scaled by 6% of the width.
    /// With width 1000 and 6 trees, slot 0 is centred at about 83.3 before the nudge.
    /// </summary>
    public static double TreeX(int k, int trees, double width) =>
        width * (k + 0.5) / trees + (CircuitLayout.Hash(k) - 0.5) * width * 0.06;

    /// Each tree carries its own band.
    public static int TreeBand(int k, int bands) => (k * 5 + 2) % bands;

    /// <summary>
    /// A hashed share of the frame height, then scaled by 0.9 at level 0 up to 1.1 at level 1.
    /// </summary>
    public static double TreeHeight(int k, double height, double level) =>
        height * (0.32 + 0.22 * CircuitLayout.Hash(k + 50)) * (0.9 + 0.2 * level);

    /// Each tree leans a little its own way, so the forest does not sway as one.
    public static double Lean(double wind, int k) =>
        wind * (0.5 + 0.5 * CircuitLayout.Hash(k + 90));

    /// The top of the trunk, leaning with the wind.
    public static (double X, double Y) TrunkTop(double x, double ground, double treeHeight, double lean) =>
        (x + lean * treeHeight * 0.2, ground - treeHeight * 0.3);

    /// Tier triangle: left base, apex leaning with the wind, right base.
    public static (double LeftX, double LeftY, double TopX, double TopY,
                   double RightX, double RightY) Tier(
        int tier, double x, double ground, double treeHeight, double lean, double level)
    {
        // frac runs over 0, 0.25, 0.5 and 0.75 for the four tiers, so each higher tier sits higher
        // and is narrower. For tier 2 with treeHeight 100, the base is 50 above the ground, the
        // apex is 80 above it, and the half width is 15.4 × (0.9 + 0.3 × level).
        var frac = tier / (double)Tiers;
        var botY = ground - treeHeight * (0.2 + DefaultDetail * frac);
        var topY = botY - treeHeight * 0.3;
        var halfWidth = treeHeight * 0.22 * (1 - DefaultDetail * frac) * (0.9 + 0.3 * level);
        // Higher tiers lean further: the lean factor rises from 0.2 at the bottom tier to 0.575 at
        // the top one.
        var baseLean = lean * treeHeight * (0.2 + 0.5 * frac);
        // The base corners take half of the apex lean, so the triangle shears with the wind
        // instead of sliding sideways whole.
        return (x - halfWidth + baseLean * 0.5, botY,
                x + baseLean, topY,
                x + halfWidth + baseLean * 0.5, botY);
    }

    public static double TreeAlpha(double level) => 0.7 * (0.45 + 0.55 * level);

    /// <summary>
    /// Detail 0.6 at full quality gives 120 + 240 = 360 drops.
    /// </summary>
    public static int Drops(double detail, double quality = 1) => Budget(120 + 400 * detail, quality);

    /// <summary>
    /// Grows with real time at a rate of 1.2 plus 0.8 × loud. At loud 0.5, 10 seconds gives 10 ×
    /// 1.6 = 16.
    /// </summary>
    public static double Fall(double realTime, double loud) =>
        realTime * (TreeLineWidth + 0.8 * loud);

    public static double DropLength(double detail) => 8 + 14 * detail;

    /// Start and tail end of a drop. Every drop keeps its own column and speed.
    public static (double X, double Y, double TailX, double TailY) Drop(
        int k, double fall, double wind, double width, double ground, double detail)
    {
        // The drop's hashed column, shifted by the wind in proportion to how far the drop has
        // fallen. Frac keeps the column inside the width.
        var column = Frac(CircuitLayout.Hash(k) + wind * 0.05 * Frac(fall + CircuitLayout.Hash(k + 3)));
        // Each drop falls at its own hashed rate between 0.6 and 1.2 per unit of fall. Frac wraps
        // the drop back to the top once it reaches the ground.
        var phase = Frac(CircuitLayout.Hash(k + 1) + fall * (DefaultDetail + DefaultDetail * CircuitLayout.Hash(k + 2)));
        var x = column * width;
        var y = phase * ground;
        var length = DropLength(detail);
        // The tail lies below the head and slants with the wind.
        return (x, y, x + wind * length * 0.8, y + length);
    }

    public static bool SheetShows(double sheet) => sheet > 0.01;

    public static double SheetY(double height) => height * 0.1;

    public static double SheetReach(double radius) => radius * 1.8;

    public static double SheetAlpha(double sheet) => sheet * 0.8;

    /// <summary>
    /// Fades linearly from 1 at age 0 to 0 at 0.45, which matches ForestScene.BoltLife.
    /// </summary>
    public static double BoltFade(double age) => Math.Max(0.0, 1 - age / 0.45);
}
