/// <summary>
/// The result of the capture check draining its own route: whether the tap was
/// refused, whether the test tone's own process was found, how many frames
/// were routed, whether sound was heard, and any other failure.
///
/// Verdict is decided in this order: a refusal, then heard sound, then another
/// error, then a missing test sound; otherwise Waiting once at least 200 ms
/// (FramesRouted >= 9600) were routed, and "too soon to tell" below that.
/// </summary>
namespace PelleRix.Win.Core.Model;

public sealed record ProbeReading(
    bool TapRefused = false,
    bool OwnProcessFound = true,
    ulong FramesRouted = 0,
    bool HeardSound = false,
    string? OtherError = null)
{
    public const string OwnSoundNotStarted =
        "PelleRix's own test sound didn't start, so there was nothing to check with. " +
        "Make sure an output is connected, then check again.";

    public const string TooSoonToTell =
        "The check ended before macOS delivered any audio. Check again.";

    /// <summary>
    /// Refusal outranks heard sound, and heard sound outranks a reported error. A default reading
    /// gives TooSoonToTell.
    /// </summary>
    public PermissionState Verdict
    {
        get
        {
            if (TapRefused)        return PermissionState.Refused;
            if (HeardSound)        return PermissionState.Granted;
            if (OtherError is not null)           return PermissionState.Inconclusive(OtherError);
            if (!OwnProcessFound)                 return PermissionState.Inconclusive(OwnSoundNotStarted);
            // The threshold is inclusive: exactly 9600 frames already gives Waiting.
            if (FramesRouted >= Onboarding.MinFramesForVerdict) return PermissionState.Waiting;
            return PermissionState.Inconclusive(TooSoonToTell);
        }
    }
}
