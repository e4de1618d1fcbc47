namespace PelleRix.Win.Core.Engine;

/// <summary>What the alignment side of the engine can do, and its calibration path if any.</summary>
public interface IAlignmentEngine
{
    AlignmentCapabilities Capabilities { get; }
    ICalibrationIO? Calibration { get; }
}
