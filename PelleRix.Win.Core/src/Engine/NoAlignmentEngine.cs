namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Reports what it cannot do and does nothing. Used when there is no native
/// engine to ask, so callers never have to special-case absence.
/// </summary>
public sealed class NoAlignmentEngine : IAlignmentEngine
{
    /// <summary>
    /// It holds no state, so one shared instance serves every caller.
    /// </summary>
    public static NoAlignmentEngine Instance { get; } = new();
    public AlignmentCapabilities Capabilities => AlignmentCapabilities.None;
    /// <summary>
    /// Always null here, so callers must handle a missing calibration path.
    /// </summary>
    public ICalibrationIO? Calibration => null;
}
