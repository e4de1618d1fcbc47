/*
 * Permission check states. Unknown is zero, so it is the default value.
 */
namespace PelleRix.Win.Core.Model;

public enum PermissionKind
{
    Unknown, Checking, Granted, Waiting, Refused, Inconclusive,
}
