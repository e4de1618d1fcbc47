namespace PelleRix.Win.Core.Engine;

/// <summary>
/// The design's seam over the shared engine. Today it exposes only what the interop slice
/// reaches (<see cref="IAudioEngine"/>) plus capability gating so handle-less callers
/// degrade cleanly.
/// </summary>
public sealed class AlignmentEngineAdapter : IAlignmentEngine
{
    private readonly IAudioEngine _engine;

    /// <summary>
    /// Fixed at construction and false by default, so a caller that never passes it never
    /// advertises clock master.
    /// </summary>
    private readonly bool _clockMasterWired;

    /// <summary>
    /// <paramref name="clockMasterWired"/> is the consuming process's solicited
    /// acknowledgement that it services the clock-master start rendezvous. ApiVersion only
    /// proves the export exists; a host that exports begin_clock_master but never opens the
    /// GO gate would spin the parked starter to its 2 s timeout and return nothing while
    /// the lane rolls. Only a host that has called SetClockMasterRemote(true) may advertise
    /// SupportsClockMaster.
    /// </summary>
    public AlignmentEngineAdapter(IAudioEngine engine, bool clockMasterWired = false)
    {
        _engine = engine;
        _clockMasterWired = clockMasterWired;
    }

    /// <summary>
    /// Capabilities derived from the handle's live API version. A lower version can only mean
    /// fewer capabilities, never garbage. SupportsClockMaster additionally requires the
    /// consuming process to have acked the rendezvous (see constructor).
    /// </summary>
    public AlignmentCapabilities Capabilities
    {
        get
        {
            var latency = _engine.ApiVersion >= 3;
            // The five flags are positional. The second and fourth are always false; the first and
            // third follow API version 3 or later; the last also needs the host's acknowledgement.
            return new AlignmentCapabilities(
                latency,
                false,
                latency,
                false,
                latency && _clockMasterWired);
        }
    }

    /// <summary>File-backed calibration I/O is not surfaced on this path.</summary>
    public ICalibrationIO Calibration => null!;
}
