namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Plays the calibration click train on one output and records it through the microphone.
/// </summary>
public interface ICalibrationIO
{
    /// <summary>False when the microphone permission was refused.</summary>
    bool MicrophoneAllowed { get; }
    /// <summary>Null when there is no usable microphone.</summary>
    string? MicrophoneName { get; }
    /// <summary>Throws <see cref="OperationCanceledException"/> when cancelled.</summary>
    Task<CalibrationTake> PlayAndRecordAsync(string outputUid, CancellationToken ct);
}
