namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Post-GAIN (pre-EQ) per-band bars of the targeted route, 0..1 each.
/// </summary>
public interface IPreEqSpectrum
{
    void SetSpectrumTarget(uint? routeId);
    /// <summary>False when no route is targeted or the engine is older than v4.</summary>
    bool ReadSpectrum(float[] levels);
}
