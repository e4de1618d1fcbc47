using System.Collections.Generic;

namespace PelleRix.Win.Core.Engine;

/// The tick the look's `advance` performs: each band's phase moves on with
/// the band's level. Pure, so it is tested without a renderer or a clock.
public sealed class LavaState
{
    private readonly double[] _phase;

    public LavaState() : this(VisualSound.BandCount) { }

    public LavaState(int bands)
    {
        // A negative band count gives no phases.
        _phase = new double[Math.Max(0, bands)];
        for (var i = 0; i < _phase.Length; i++) _phase[i] = LavaLayout.InitialPhase(i);
    }

    public int Count => _phase.Length;

    public double Phase(int band) => _phase[band];

    /// Levels follow the band count the visual was last built for.
    public void Step(double dt, IReadOnlyList<double> shown)
    {
        for (var i = 0; i < _phase.Length; i++)
        {
            // Bands beyond the shown levels keep moving at the silent rate; extra levels are
            // ignored.
            var level = i < shown.Count ? shown[i] : 0;
            _phase[i] += dt * LavaLayout.PhaseRate(level);
        }
    }
}
