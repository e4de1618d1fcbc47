namespace PelleRix.Win.Core.Engine;

public static class StarfieldLayout
{
    /// <summary>
    /// At the far plane the stars fill this share of the radius; nearer, they spread by 1 / Z.
    /// </summary>
    public const double FarShare = 0.3;

    /// <summary>
    /// Half the diagonal, so stars reach the corners too; never under ten.
    /// </summary>
    public static double Radius(double width, double height) =>
        Math.Max(10, Math.Sqrt(width * width + height * height) / 2);

    public static double Scale(double radius) => radius * FarShare;

    /// The balance pulls the near stars toward one side, up to a tenth of the width.
    public static double Lean(double balance, double width) => balance * width * 0.1;

    /// <summary>
    /// How many of the stars are drawn: the given share of them, at least none and at most all.
    /// </summary>
    public static int Limit(int count, double share) =>
        Math.Max(0, Math.Min(count, (int)Math.Round(count * Math.Clamp(share, 0, 1))));

    /// <summary>
    /// The perspective projection. The lean grows as a star nears, so near stars shift more than
    /// far ones. The state restarts a star before it passes the radius, so with no lean every star
    /// lands within Radius of the centre.
    /// </summary>
    public static (double X, double Y) Project(StarfieldStar star, double cx, double cy, double lean, double scale) =>
        (cx + star.X / star.Z * scale + lean * (1 - star.Z), cy + star.Y / star.Z * scale);

    /// Still inside the circle of Radius once projected.
    internal static bool InView(StarfieldStar star) =>
        Math.Sqrt(star.X * star.X + star.Y * star.Y) * FarShare <= star.Z;

    public static bool OnScreen(double x, double y, double width, double height) =>
        x >= 0 && x <= width && y >= 0 && y <= height;

    /// <summary>
    /// Near stars are bigger: 0.6 px at the far plane up to 3 px near the eye, plus up to 1.2 px
    /// with the band's level.
    /// </summary>
    public static double DotRadius(double z, double level) => 0.6 + 2.4 * (1 - Math.Clamp(z, 0, 1)) + 1.2 * level;

    public static double Alpha(double level) => 0.55 + 0.45 * level;
}
