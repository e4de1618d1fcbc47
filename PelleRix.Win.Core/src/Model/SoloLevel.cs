namespace PelleRix.Win.Core.Model;

/// <summary>
/// The level an app→output pair should have with solo and mute applied: 0 when the app is muted
/// or silenced by a solo on another app, so every place that can silence an app agrees on one
/// definition. Pure and platform-free.
/// </summary>
public static class SoloLevel
{
    /// <summary>
    /// The effective level for this app→output pair:
    /// 0 if the app is muted or silenced by a solo on another app, otherwise the app's volume
    /// times the pair's output volume.
    /// </summary>
    public static float Of(AppRoutePreference pref, string deviceUid, string? defaultOutputUid, SoloState solo)
    {
        // Mute and solo both give 0 before any volume is read.
        if (pref.IsMuted || solo.Silences(pref.AppKey)) return 0.0F;
        return pref.Volume * OutputVolume(pref, deviceUid, defaultOutputUid);
    }

    /// <summary>The per-(app, output) volume for this pair, defaulting to 1 (full) when not assigned.</summary>
    private static float OutputVolume(AppRoutePreference pref, string deviceUid, string? defaultOutputUid)
    {
        foreach (var output in pref.Outputs)
        {
            // "@system-default" entries follow the current default output; with no default known
            // they match nothing.
            var uid = output.Uid == "@system-default" ? defaultOutputUid : output.Uid;
            // Device uids compare ignoring case, and the first matching entry wins.
            if (uid is not null && string.Equals(uid, deviceUid, System.StringComparison.OrdinalIgnoreCase))
                return output.EffectiveVolume;
        }
        return 1.0F;   // unset output = full (spec: empty block = 100%)
    }
}
