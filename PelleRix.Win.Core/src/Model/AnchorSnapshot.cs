namespace PelleRix.Win.Core.Model;

/// <summary>One output-capable audio device, as the anchor client discovers it, physical hardware
/// included. Pure data so the pick logic is testable without an audio stack.</summary>
/// <param name="InputChannels">0 for an output-only device (the default).</param>
public sealed record AnchorDevice(
    uint Id,
    string Uid,
    string Name,
    int OutputChannels,
    string Transport,
    bool IsAggregate,
    int InputChannels = 0)
{
    /// <summary>
    /// A device can be both output and input; each flag only checks its own channel count.
    /// </summary>
    public bool IsOutput => OutputChannels > 0;
    public bool IsInput => InputChannels > 0;
}

/// <summary>One running audio process. <c>IsRunningOutput</c> is per process object, never per
/// PID. <c>IsExcluded</c> marks the client's own pid/bundle.</summary>
/// <param name="IsRunningInput">False for an output-only process (the default).</param>
public sealed record AnchorProcess(
    int Pid,
    string BundleID,
    string Name,
    bool IsRunningOutput,
    bool IsExcluded,
    bool IsRunningInput = false);

/// <summary>What the anchor state machine does next.</summary>
public readonly record struct AnchorAction(AnchorActionKind Kind, string? To = null, string? Remember = null)
{
    /// <summary>
    /// None, Wait and Forget carry no target. Anchor sets both To and Remember, and Restore sets
    /// only To.
    /// </summary>
    public static AnchorAction None => new(AnchorActionKind.None);
    public static AnchorAction Wait => new(AnchorActionKind.Wait);
    public static AnchorAction Forget => new(AnchorActionKind.Forget);
    public static AnchorAction Anchor(string to, string remember) => new(AnchorActionKind.Anchor, to, remember);
    public static AnchorAction Restore(string to) => new(AnchorActionKind.Restore, to);
}
