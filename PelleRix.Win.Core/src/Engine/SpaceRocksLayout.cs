namespace PelleRix.Win.Core.Engine;

public static class SpaceRocksLayout
{
    /// <summary>
    /// Corner v of a rock in pixels; v == Sides is corner 0 again, which closes the outline. Each
    /// corner sits at 75% to 100% of the radius, fixed by the rock's seed, so a rock keeps its
    /// jagged shape as it turns. The radius is a fraction of the shorter side, so rocks stay round
    /// on a wide view.
    /// </summary>
    public static (double X, double Y) Vertex(ref SpaceRock rock, int v, double width, double height)
    {
        var sides = Math.Max(1, rock.Sides);
        var corner = v % sides;
        var angle = rock.Angle + 2 * Math.PI * corner / sides;
        var radius = rock.R * Math.Min(width, height) * (0.75 + 0.25 * CircuitLayout.Hash(rock.Seed, corner));
        return (rock.X * width + Math.Cos(angle) * radius, rock.Y * height + Math.Sin(angle) * radius);
    }

    /// The ship's nose-to-centre length in pixels, swelling with the bass.
    public static double ShipSize(double bass) => 10 + 8 * bass;

    /// <summary>
    /// Corner 0 is the nose, pointing along the angle; corners 1 and 2 are the tail, swept back
    /// 2.5 rad either side and a little nearer the centre.
    /// </summary>
    public static (double X, double Y) ShipCorner(int corner, double cx, double cy, double angle, double size)
    {
        var (turn, reach) = corner switch
        {
            0 => (angle, size),
            1 => (angle + 2.5, size * 0.7),
            _ => (angle - 2.5, size * 0.7),
        };
        return (cx + Math.Cos(turn) * reach, cy + Math.Sin(turn) * reach);
    }

    /// Dark lines read on a white sky, pale lines on a black one.
    public static double LineGrey(bool light) => light ? 0.2 : 0.9;
}
