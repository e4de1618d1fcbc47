namespace PelleRix.Win.Core.Engine;

/// <summary>
/// One star. X and Y are across and down in -1..1, Z its depth from 1 (the far plane) down toward
/// the eye. This is a mutable value type, like <see cref="OceanFoam"/>: update elements through
/// the array or by ref.
/// </summary>
public struct StarfieldStar
{
    public double X;
    public double Y;
    public double Z;
    public int Band;
}

/// <summary>
/// A fixed set of stars flying at the eye, faster with the bass. A star that leaves the view or
/// comes too near starts again at the far plane, so the set never runs dry.
/// </summary>
public sealed class StarfieldState
{
    public const int Stars = 300;
    /// Nearer than this a star would be drawn huge, so it starts again.
    public const double Near = 0.02;

    private readonly StarfieldStar[] _stars = new StarfieldStar[Stars];
    private readonly OceanForestRandom _random = new(OceanForestRandom.EngineSeed);

    public StarfieldState()
    {
        // The first stars are spread through the depth rather than all at the far plane. From 0.45
        // out, a star anywhere in -1..1 is already inside the view.
        for (var i = 0; i < _stars.Length; i++) Start(ref _stars[i], _random.Range(0.45, 1));
    }

    public int Count => _stars.Length;

    public StarfieldStar this[int index] => _stars[index];

    /// <summary>
    /// Depth falls by 0.12 a second in silence, 0.82 with full bass and loudness.
    /// </summary>
    public void Step(double dt, double bass, double loud)
    {
        var speed = 0.12 + 0.5 * bass + 0.2 * loud;
        for (var i = 0; i < _stars.Length; i++)
        {
            ref var star = ref _stars[i];
            star.Z -= dt * speed;
            if (star.Z <= Near || !StarfieldLayout.InView(star)) Start(ref star, 1);
        }
    }

    private void Start(ref StarfieldStar star, double z)
    {
        star.X = _random.Range(-1, 1);
        star.Y = _random.Range(-1, 1);
        star.Z = z;
        star.Band = _random.Int(VisualSound.BandCount);
    }
}
