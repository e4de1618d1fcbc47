/*
 * Keeps the forest's lightning state: up to three bolts, each a polyline in 0..1 frame units, plus
 * a sheet-glow brightness and its horizontal centre. Each Step runs the flash gate, ages and
 * compacts the bolts, and fades the sheet. Only on a beat the gate admits does it add a bolt or
 * brighten the sheet. The renderer reads Sheet, SheetX, BoltCount and Bolt(i).
 */
namespace PelleRix.Win.Core.Engine;

public sealed class ForestBolt
{
    /// <summary>
    /// Room for the longest bolt: MakeBolt makes at most 14 segments, which need 15 points.
    /// </summary>
    public const int MaxPoints = 15;

    public int Count { get; internal set; }
    public double Age { get; internal set; }
    public int Band { get; internal set; }

    public double[] X { get; } = new double[MaxPoints];
    public double[] Y { get; } = new double[MaxPoints];
}

public sealed class ForestScene
{
    public const int MaxBolts = 3;
    public const double BoltLife = 0.45;
    public const double SheetFade = 0.18;
    public const double BoltGround = 0.82;

    public ForestFlashGate Gate { get; } = new();
    public double Sheet { get; private set; }
    public double SheetX { get; private set; } = 0.5;
    public int BoltCount => _boltCount;
    public ForestBolt Bolt(int i) => _bolts[i];

    private readonly OceanForestRandom _random;
    private int _boltCount;
    /// <summary>
    /// These three bolt objects are reused for the whole life of the scene. Live bolts always sit
    /// in the first _boltCount slots.
    /// </summary>
    private readonly ForestBolt[] _bolts = [new(), new(), new()];

    public ForestScene(ulong seed = OceanForestRandom.EngineSeed) { _random = new(seed); }

    public void Step(double dt, double realDt, double time, bool beatFired, double beatStrength,
                     bool reduceMotion, int bands = VisualSound.BandCount)
    {
        Gate.Update(realDt, time, beatFired, reduceMotion);
        // Bolts age by scene time dt, while the gate above runs on realDt.
        for (var i = 0; i < _boltCount; i++) _bolts[i].Age += dt;
        var kept = 0;
        for (var i = 0; i < _boltCount; i++)
            if (!(_bolts[i].Age > BoltLife))
            {
                // Swapping rather than overwriting keeps all three bolt objects in the array, so
                // the slot at _boltCount can always be refilled by MakeBolt.
                if (kept != i) (_bolts[kept], _bolts[i]) = (_bolts[i], _bolts[kept]);
                kept++;
            }
        _boltCount = kept;
        Sheet *= Math.Exp(-dt / SheetFade);
        if (!Gate.Admitted) return;
        // A strong beat (above 0.55) with room left adds a bolt; a beat of 0.8, for example, lifts
        // Sheet to at least 0.4. A weaker beat, or a strong one while three bolts are live, only
        // lights the sheet at a random x.
        if (beatStrength > 0.55 && _boltCount < MaxBolts)
        {
            MakeBolt(_bolts[_boltCount], bands);
            _boltCount++;
            Sheet = Math.Max(Sheet, 0.5 * beatStrength);
        }
        else if (beatStrength > 0.3)
        {
            Sheet = Math.Max(Sheet, 0.25 * beatStrength);
            SheetX = _random.Range(0.1, 0.9);
        }
    }

    private void MakeBolt(ForestBolt bolt, int bands)
    {
        var x = _random.Range(0.1, 0.9);
        var y = 0.0;
        bolt.X[0] = x;
        bolt.Y[0] = y;
        var segments = 9 + _random.Int(6);
        for (var i = 1; i <= segments; i++)
        {
            // The bolt descends in even steps and stops at 0.82 of the height. Each step jitters x
            // by up to ±0.06, clamped to 0.02..0.98.
            y = BoltGround * i / segments;
            x = Math.Min(0.98, Math.Max(0.02, x + _random.Range(-0.06, 0.06)));
            bolt.X[i] = x;
            bolt.Y[i] = y;
        }
        bolt.Count = segments + 1;
        // Centres the sheet glow on the bolt's end point.
        SheetX = x;
        bolt.Age = 0;
        bolt.Band = _random.Int(bands);
    }
}
