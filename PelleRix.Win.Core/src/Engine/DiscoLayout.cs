namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Where the ball draws: nine rows of twenty-two facets, turning with the bass.
/// </summary>
public static class DiscoLayout
{
    public const int Rows = 9;
    public const int Columns = 22;

    /// <summary>Just under half the shorter side, never under ten.</summary>
    public static double Radius(double width, double height) => Math.Max(10, Math.Min(width, height) * 0.46);
    /// <summary>The ball's own radius, a little under half of the whole.</summary>
    public static double BallRadius(double radius) => radius * 0.45;
    /// <summary>Just above the middle, by fifteen hundredths of the radius.</summary>
    public static double CentreY(double middleY, double radius) => middleY - (radius * 0.15);

    /// <summary>How far the facet bands turn: always, and faster with the bass.</summary>
    public static double Advance(double turn, double dt, double bass) => turn + dt * (0.3 + 0.9 * bass);

    /// <summary>A row's latitude: swept from the top of the ball at minus a quarter turn to the bottom at plus.</summary>
    public static double Latitude(int row) => ((row + 0.5) / Rows * Math.PI) - (Math.PI / 2);

    /// <summary>Each row has its own radius: the ball is widest at the equator and closes towards the poles.</summary>
    public static double RingRadius(double ballRadius, double latitude) => ballRadius * Math.Cos(latitude);
    /// <summary>And its own height.</summary>
    public static double FacetY(double centreY, double ballRadius, double latitude) => centreY - (ballRadius * Math.Sin(latitude));

    /// <summary>Just under a full row of the nine.</summary>
    public static double FacetHalfHeight(double ballRadius) => ballRadius * Math.PI / Rows * 0.42;

    /// <summary>A facet's band is its longitude: 22 across a full turn.</summary>
    public static double Longitude(int column, double turn) => ((2 * Math.PI * column / Columns) + turn);

    /// <summary>Sign gives which face points at the player: positive is the front.</summary>
    public static double Facing(double longitude) => Math.Cos(longitude);

    /// <summary>A facet turned from the player is not drawn.</summary>
    public static bool Shows(double facing) => facing > 0.05;

    /// <summary>Where a facet sits across.</summary>
    public static double FacetX(double centreX, double ringRadius, double longitude) => centreX + (ringRadius * Math.Sin(longitude));
    /// <summary>A facet a little narrower than its slot, less when it turns away.</summary>
    public static double FacetHalfWidth(double ringRadius, double facing) => ringRadius * Math.PI / Columns * 0.85 * facing;

    /// <summary>A facet's band: rows by columns.</summary>
    public static int Band(int row, int column, int bands) => ((row * Columns) + column) % bands;

    /// <summary>A lit facet: 45% at its quietest, 85% at full.</summary>
    public static double FacetAlpha(double level) => 0.85 * (0.45 + 0.55 * level);

    /// <summary>The body's grey: bright on light, dark otherwise.</summary>
    public static double BodyGrey(bool light) => light ? 0.75 : 0.16;

    /// <summary>The chain hangs from the top of the body.</summary>
    public static double ChainBottom(double centreY, double ballRadius) => centreY - ballRadius;
}
