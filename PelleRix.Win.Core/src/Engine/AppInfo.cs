/*
 * Immutable record describing an app session; IsPlaying requires an Active state and a peak above
 * zero.
 */
namespace PelleRix.Win.Core.Engine;

public sealed record AppInfo(
    string Key,
    string Name,
    string? ExePath,
    string? IconPath,
    uint RootPid,
    uint SessionPid,
    SessionState State,
    bool IsProtected,
    int SessionCount,
    float Peak)
{
    public bool IsPlaying => State == SessionState.Active && Peak > 0f;
}
