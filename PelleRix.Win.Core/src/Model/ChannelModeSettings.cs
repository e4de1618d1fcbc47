namespace PelleRix.Win.Core.Model;

/// <summary>The channel-mode reading and writing of an <see cref="AppRoutePreference"/>.</summary>
public static class ChannelModeSettings {
    /// <summary>
    /// The channel mode of output <paramref name="uid"/>: the primary
    /// device's, an extra output's, or stereo for any other id.
    /// </summary>
    public static ChannelMode ChannelModeFor(this AppRoutePreference p, string uid) {
        ArgumentNullException.ThrowIfNull(p);
        // The primary device wins over an extra output with the same id. An empty primary id never
        // matches.
        if (!string.IsNullOrEmpty(p.DeviceUID)
                && string.Equals(uid, p.DeviceUID, StringComparison.OrdinalIgnoreCase))
            return ChannelModes.Normalize(p.DeviceChannelMode);
        // Ids match case-insensitively and the first match is used. Null extra outputs means there
        // are none.
        var extra = p.ExtraOutputs?.FirstOrDefault(x => string.Equals(x.Uid, uid, StringComparison.OrdinalIgnoreCase));
        return extra is null ? ChannelMode.Stereo : ChannelModes.Normalize(extra.ChannelMode);
    }

    /// <summary>
    /// Sets the channel mode of output <paramref name="uid"/>, stored as
    /// null for stereo. False when no such output is routed.
    /// </summary>
    public static bool SetChannelMode(this AppRoutePreference p, ChannelMode mode, string uid) {
        ArgumentNullException.ThrowIfNull(p);
        if (!string.IsNullOrEmpty(p.DeviceUID)
                && string.Equals(uid, p.DeviceUID, StringComparison.OrdinalIgnoreCase)) {
            // Stored as null for stereo, so the default is never written out.
            p.DeviceChannelMode = ChannelModes.Stored(mode);
            return true;
        }
        var extra = p.ExtraOutputs?.FirstOrDefault(x => string.Equals(x.Uid, uid, StringComparison.OrdinalIgnoreCase));
        if (extra is null) return false;
        extra.ChannelMode = ChannelModes.Stored(mode);
        return true;
    }
}
