/// <summary>
/// The capture permission as the setup flow sees it. Only Granted means the
/// permission was confirmed; Inconclusive carries the reason it could not be.
/// </summary>
namespace PelleRix.Win.Core.Model;

/// <summary>
/// Value equality, so two Inconclusive states are equal only if their reasons also match.
/// </summary>
public sealed record PermissionState(PermissionKind Kind, string? Reason = null)
{
    /// <summary>
    /// Shared instances; comparing against them is by value, not by reference.
    /// </summary>
    public static readonly PermissionState Unknown = new(PermissionKind.Unknown);
    public static readonly PermissionState Checking = new(PermissionKind.Checking);
    public static readonly PermissionState Granted = new(PermissionKind.Granted);
    public static readonly PermissionState Waiting = new(PermissionKind.Waiting);
    public static readonly PermissionState Refused = new(PermissionKind.Refused);

    public static PermissionState Inconclusive(string why) =>
        new(PermissionKind.Inconclusive, why);

    public bool IsGranted => Kind == PermissionKind.Granted;
    public bool IsInconclusive => Kind == PermissionKind.Inconclusive;
}
