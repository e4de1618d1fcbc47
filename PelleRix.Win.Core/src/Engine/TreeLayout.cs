namespace PelleRix.Win.Core.Engine;

/// One branch, from where it leaves its parent to its end. Tip marks the outermost branches,
/// whose ends carry a small circle of TipRadius.
public readonly struct TreeSegment
{
    public TreeSegment(double x1, double y1, double x2, double y2, int band, bool tip, double tipRadius)
    {
        X1 = x1;
        Y1 = y1;
        X2 = x2;
        Y2 = y2;
        Band = band;
        Tip = tip;
        TipRadius = tipRadius;
    }

    public double X1 { get; }
    public double Y1 { get; }
    public double X2 { get; }
    public double Y2 { get; }
    public int Band { get; }
    public bool Tip { get; }
    public double TipRadius { get; }
}

/// <summary>
/// A tree that splits in two at every level: the trunk carries the lowest bands and the tips the
/// highest, the mids open the branches and the bass lets it grow.
/// </summary>
public static class TreeLayout
{
    /// Past ten levels the branches are below a pixel and the segments run into thousands.
    public const int MaxDepth = 10;
    /// The trunk's share of the reach.
    public const double Trunk = 0.45;
    /// Each level is at most this long against its parent.
    public const double Shrink = 0.66;

    /// <summary>
    /// Detail 0.6 with no bass gives 3 + 1 + 2 = 6 levels at count 1; bass from 2/3 up adds one.
    /// Each count past 1 adds a level, up to MaxDepth.
    /// </summary>
    public static int Depth(double detail, double bass, int count) =>
        Math.Max(1, Math.Min(MaxDepth, 3 + count + (int)(detail * 4) + (int)(Math.Clamp(bass, 0, 1) * 1.5)));

    /// <summary>
    /// The angle between a branch and each of its children: 0.3 to 0.7 rad, opened by the mids.
    /// </summary>
    public static double Spread(double mids, double clock) =>
        0.35 + 0.3 * Math.Clamp(mids, 0, 1) + 0.05 * Math.Sin(clock * 0.5);

    public static double Reach(double width, double height) =>
        Math.Max(10, Math.Min(width, height) * 0.46);

    /// <summary>
    /// The tree stands on a base 0.8 of the reach below (x, y). Lengths fall by at least Shrink a
    /// level from a trunk of Trunk × size, so the whole tree is under 1.33 × size tall and keeps
    /// within size of (x, y) across and up.
    /// </summary>
    public static List<TreeSegment> Build(
        double x, double y, double size, int depth, double spread, double clock, double bass, double[] levels)
    {
        var segments = new List<TreeSegment>();
        if (levels.Length == 0 || depth < 1) return segments;
        // The whole tree leans slowly to and fro; the base stays put.
        var sway = 0.08 * Math.Sin(clock * 0.7);
        var length = size * Trunk * (0.9 + 0.1 * Math.Clamp(bass, 0, 1));
        Grow(segments, x, y + size * 0.8, -Math.PI / 2 + sway, length, 0, 0, depth, spread, clock, levels);
        return segments;
    }

    /// One branch at `level`, the index-th of its level counted from the left, then its two children.
    private static void Grow(
        List<TreeSegment> into, double x, double y, double angle, double length,
        int level, int index, int depth, double spread, double clock, double[] levels)
    {
        var bands = levels.Length;
        // Bands climb the tree level by level and run left to right within a level.
        var across = (index + 0.5) / (1 << level);
        var band = Math.Min(bands - 1, (int)((level + across) / depth * bands));
        var bandLevel = Math.Clamp(levels[band], 0, 1);
        var endX = x + Math.Cos(angle) * length;
        var endY = y + Math.Sin(angle) * length;
        var tip = level == depth - 1;
        into.Add(new TreeSegment(x, y, endX, endY, band, tip, 1.5 + 3 * bandLevel));
        if (tip) return;
        // A loud band opens its children a little wider and lets them grow a little longer.
        var open = spread * (0.8 + 0.4 * bandLevel) + 0.04 * Math.Sin(clock * 1.3 + level);
        var next = length * Shrink * (0.85 + 0.15 * bandLevel);
        Grow(into, endX, endY, angle - open, next, level + 1, index * 2, depth, spread, clock, levels);
        Grow(into, endX, endY, angle + open, next, level + 1, index * 2 + 1, depth, spread, clock, levels);
    }

    /// More detail means more branches, so each is drawn thinner.
    public static double LineWidth(double detail, double level) => (1.8 - 0.8 * detail) * (0.7 + 0.9 * level);

    public static double LineAlpha(double level) => 0.85 * (0.45 + 0.55 * level);
}
