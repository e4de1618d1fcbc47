using System.Collections.Generic;

namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Rocks drifting across the view and a ship at its centre that turns with the mids and fires on
/// the beat. Positions and speeds are fractions of the view, so the state needs no size.
/// </summary>
public sealed class SpaceRocksState
{
    public const int MaxShots = 12;
    public const double ShotSpeed = 0.6;
    public const double ShotLife = 1.5;

    /// Rocks in the order they came in; the renderer reads the list where it stands.
    public List<SpaceRock> Rocks { get; } = new(16);
    public List<SpaceShot> Shots { get; } = new(MaxShots);
    /// Radians, y down, 0 pointing right.
    public double ShipAngle { get; private set; }

    private readonly OceanForestRandom _random = new(OceanForestRandom.EngineSeed);

    /// <summary>
    /// Count 1 keeps up to 8 rocks in view. At most one rock comes in per step, more often when
    /// loud, so the view fills over a few seconds.
    /// </summary>
    private static int Limit(double count) => 4 + (int)(count * 4);

    public void Step(double dt, int bands, bool beatFired, double mids, double loud, double count)
    {
        if (Rocks.Count < Limit(count) && _random.Next() < dt * (1 + 2 * loud))
        {
            Rocks.Add(NewRock(bands));
        }
        // Kept within one turn, so a long run does not lose precision.
        ShipAngle = Math.IEEERemainder(ShipAngle + dt * (0.4 + 1.6 * mids), 2 * Math.PI);
        if (beatFired && Shots.Count < MaxShots)
        {
            // Shots move in fractions of the view, so on a wide view they fly a little flatter
            // than the nose points.
            Shots.Add(new SpaceShot
            {
                X = 0.5, Y = 0.5,
                Vx = Math.Cos(ShipAngle) * ShotSpeed, Vy = Math.Sin(ShipAngle) * ShotSpeed,
                Age = 0, Life = ShotLife, Band = _random.Int(bands),
            });
        }

        // Rocks drift faster with the music and wrap at the edges, so one leaving on the left comes
        // back on the right.
        var pace = 1 + loud;
        for (var i = 0; i < Rocks.Count; i++)
        {
            var r = Rocks[i];
            r.X = Wrap(r.X + r.Vx * dt * pace);
            r.Y = Wrap(r.Y + r.Vy * dt * pace);
            r.Angle += r.Spin * dt;
            Rocks[i] = r;
        }
        for (var i = 0; i < Shots.Count; i++)
        {
            var s = Shots[i];
            s.X += s.Vx * dt;
            s.Y += s.Vy * dt;
            s.Age += dt;
            Shots[i] = s;
        }
        // Shots do not wrap: one that leaves the view or outlives its life is gone.
        Shots.RemoveAll(s => s.Age >= s.Life || s.X < 0 || s.X > 1 || s.Y < 0 || s.Y > 1);

        // A shot inside a rock's radius takes the rock with it; a new rock comes in later. The
        // test is in view fractions, so on a wide view the hit area is a little narrow.
        for (var i = Shots.Count - 1; i >= 0; i--)
        {
            var s = Shots[i];
            var hit = Rocks.FindIndex(r => (s.X - r.X) * (s.X - r.X) + (s.Y - r.Y) * (s.Y - r.Y) < r.R * r.R);
            if (hit < 0) continue;
            Rocks.RemoveAt(hit);
            Shots.RemoveAt(i);
        }
    }

    /// <summary>
    /// A rock comes in on the left or the top edge, which wrapping makes the same as the right or
    /// the bottom, heading any way.
    /// </summary>
    private SpaceRock NewRock(int bands)
    {
        var onLeft = _random.Next() < 0.5;
        var heading = _random.Range(0, 2 * Math.PI);
        var speed = _random.Range(0.03, 0.09);
        return new SpaceRock
        {
            X = onLeft ? 0 : _random.Next(),
            Y = onLeft ? _random.Next() : 0,
            Vx = Math.Cos(heading) * speed,
            Vy = Math.Sin(heading) * speed,
            R = _random.Range(0.03, 0.08),
            Angle = _random.Range(0, 2 * Math.PI),
            Spin = _random.Range(-1, 1),
            // 7 to 11 sides.
            Sides = 7 + _random.Int(5),
            Band = _random.Int(bands),
            Seed = _random.Int(int.MaxValue),
        };
    }

    private static double Wrap(double x) => x - Math.Floor(x);
}
