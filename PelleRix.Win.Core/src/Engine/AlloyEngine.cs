namespace PelleRix.Win.Core.Engine;

/// <summary>
/// What an alignment engine can do for a room.
/// </summary>
public sealed record AlignmentCapabilities(
    bool SpeakerDelay,
    bool AutomaticSync,
    bool RouteClock,
    bool Calibration,
    bool ClockMaster)
{
    /// <summary>
    /// One shared instance with every capability off, so Any is false.
    /// </summary>
    public static AlignmentCapabilities None { get; } =
        new(SpeakerDelay: false, AutomaticSync: false, RouteClock: false, Calibration: false, ClockMaster: false);

    public bool Any => SpeakerDelay || AutomaticSync || RouteClock || Calibration || ClockMaster;
}

/// <summary>
/// What came back from one play-and-record pass across the room.
/// </summary>
public sealed record CalibrationTake(float[] Recording, double RecordingRate, double TrainOffsetSeconds, string? Problem)
{
    /// <summary>A take the room failed, carrying the reason.</summary>
    public static CalibrationTake Failed(string problem) => new([], 0, 0, problem);
}
