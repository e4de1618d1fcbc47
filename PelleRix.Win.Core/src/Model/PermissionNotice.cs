using System;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// Words for the banner, the setup guide, and the status line about app capture permission.
/// They stay together so the checklist, the banner, and the guide always match.
/// </summary>
public static class PermissionNotice
{
    /// <summary>Settings page with the microphone switch and the per-app consent list.</summary>
    public const string PrivacySettingsUri = "ms-settings:privacy-microphone";

    /// <summary>Written out for when the page cannot be opened.</summary>
    public const string PrivacySettingsPath = "Settings › Privacy & security › Microphone";

    /// <summary>Both switches a capturing app needs.</summary>
    public const string SwitchNames
        = "Microphone access and Let desktop apps access your microphone";

    /// <summary>More than this counts as someone having spoken, not room noise.</summary>
    public const float HeardLevel = 0.001f;

    public const string SetupGuideLabel = "SETUP GUIDE";
    public const string SetupGuideTip
        = "Step by step, with a check that notices when PelleRix can capture apps";
    public const string OpenSettingsLabel = "OPEN SETTINGS";
    public const string OpenSettingsTip
        = "Opens " + PrivacySettingsPath;
    public const string TryAgainLabel = "TRY AGAIN";
    public const string TryAgainTip
        = "Try to start the held-back apps now instead of waiting";
    public const string DismissLabel = "Dismiss";

    /// <summary>Shown while the capture heard something over the checking window.</summary>
    public const string GrantedText = "PelleRix is capturing apps.";

    /// <summary>The write-back sentence shown when capture was refused.</summary>
    public const string RefusedText
        = "An app could not be captured. Check Settings › Privacy & security › Microphone,"
        + " then check again.";

    /// <summary>Nothing is being captured at all, so there was nothing to hear.</summary>
    public const string NoRouteYetText
        = "Nothing routed yet. Send an app that is playing to a speaker on the console"
        + " and this updates by itself.";

    /// <summary>Something is captured but the tap has said nothing.</summary>
    public const string SilentRouteText
        = "An app is routed but no sound has come through yet. Play something in it"
        + " and this updates by itself.";

    /// <summary>
    /// Shown only when something was held back and its sound has not come through yet. The
    /// console is silent by default, so there is deliberately nothing here then.
    /// </summary>
    public static bool ShouldShow(int deniedCount, bool dismissed)
        => deniedCount > 0 && !dismissed;

    /// <summary>
    /// When Windows will not capture apps, say which app in plain words. It is the app people
    /// know, ahead of us. An unreadable name falls back to a plain "an app " rather than
    /// showing a process name.
    /// </summary>
    public static string BannerText(int deniedCount, string? firstName)
    {
        // Example: 3 denied with a name gives "Mail and 2 other apps", and 2 gives "Mail and 1
        // other app". With no usable name it is "3 apps". A count of 0 or 1 reads as a single app,
        // because ShouldShow keeps a count of 0 off screen.
        var who = deniedCount > 1
            ? (string.IsNullOrWhiteSpace(firstName)
                ? $"{deniedCount} apps"
                : $"{firstName.Trim()} and {deniedCount - 1} other app"
                    + (deniedCount - 1 == 1 ? "" : "s"))
            : (string.IsNullOrWhiteSpace(firstName) ? "An app" : firstName.Trim());
        // "its" pairs with a count of 0 or 1, so this must use the same threshold as the singular
        // branch above.
        var hold = deniedCount <= 1 ? "its" : "their";
        return $"{who} could not be captured, so PelleRix cannot move {hold} sound yet. "
             + "Windows privacy settings can block this: choose Open Settings and check that "
             + $"{SwitchNames} are on, then choose Try Again. "
             + "PelleRix also tries again by itself every 30 seconds.";
    }

    /// <summary>
    /// Turn what the capture has shown into the one status. Something heard means capturing
    /// works whatever happened before; something refused and nothing heard means the
    /// permission has not been granted; otherwise why there is nothing yet is said.
    /// </summary>
    /// <remarks>
    /// Taking the three numbers rather than the two snapshot types keeps the rule in a seam
    /// that needs no audio. <c>heardBefore</c> is the sticky memory, so a granted session
    /// stays granted even at the moment the tone stops.
    /// </remarks>
    public static PermissionState Verdict(
        int deniedCount,
        int routedCount,
        int heardCount,
        bool heardBefore)
    {
        // Heard is checked first. Swapping it with the refused check would show Refused while
        // sound is plainly coming through after a retry succeeded.
        if (heardBefore || heardCount > 0)
        {
            return PermissionState.Granted;
        }

        // A refusal outranks a silent route. A denied app with nothing heard means the permission,
        // not the app, is why nothing came through.
        if (deniedCount > 0)
        {
            return PermissionState.Refused;
        }

        // Only reached with nothing heard and nothing refused, so the only question left is
        // whether anything is routed at all.
        if (routedCount > 0)
        {
            return PermissionState.Inconclusive(SilentRouteText);
        }

        return PermissionState.Inconclusive(NoRouteYetText);
    }

    /// <summary>
    /// The muted line next to the button. It says rather than shows a mark, so the answer is
    /// in the panel as words too.
    /// </summary>
    public static string StatusText(PermissionState state, bool checking) => state.Kind switch
    {
        // Not an instant of waiting: the panel runs the check when it opens, and that is the
        // answer on the way up rather than the start of one.
        PermissionKind.Unknown => checking ? "Checking…" : "Not checked yet.",
        PermissionKind.Checking => "Checking…",
        PermissionKind.Granted => GrantedText,
        PermissionKind.Waiting => checking ? "Waiting… (checking again)" : "Waiting.",
        PermissionKind.Refused => RefusedText,
        PermissionKind.Inconclusive => state.Reason ?? "Could not tell yet.",
        _ => "Not checked yet.",
    };

    /// <summary>
    /// What colour the status line gets, by name. The Core has no WPF, so this hands back a
    /// name the panel turns into its own colour.
    /// </summary>
    public static string StatusBrushKey(PermissionKind kind) => kind switch
    {
        PermissionKind.Granted => "Green",
        PermissionKind.Refused => "Red",
        PermissionKind.Waiting or PermissionKind.Inconclusive => "Amber",
        _ => "Muted",
    };
}
