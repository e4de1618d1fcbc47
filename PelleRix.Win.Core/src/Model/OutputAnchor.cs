namespace PelleRix.Win.Core.Model;

/// <summary>
/// The pure decision half of app-output-anchor. Which physical device is the anchor; whether the
/// phone is mid-call; which apps belong to everything-else — none of it touches the OS.
/// </summary>
public static class OutputAnchor
{
    /// <summary>The everything-else setting that follows the user's previous device.</summary>
    public const string EverythingElsePrevious = "";

    /// <summary>The everything-else setting that follows the anchor.</summary>
    public const string EverythingElseAnchor = "anchor";

    /// <summary>Phone output held for less than this many seconds still counts as busy.</summary>
    public const double PhoneRingLimit = 90d;

    /// <summary>Transports that clock on their own — DAC, converter, cable, dock.</summary>
    public static readonly IReadOnlySet<string> WiredTransports = new HashSet<string>(StringComparer.Ordinal)
        { "usb", "hdmi", "displayport", "thunderbolt", "firewire", "pci" };

    /// <summary>Apple's own apps that play media; every other Apple process stays where it is.</summary>
    public static readonly IReadOnlySet<string> AppleMediaApps = new HashSet<string>(StringComparer.Ordinal)
    {
        "com.apple.safari", "com.apple.music", "com.apple.tv", "com.apple.podcasts",
        "com.apple.quicktimeplayerx", "com.apple.garageband10", "com.apple.logic10",
        "com.apple.ibooksx", "com.apple.news", "com.apple.photos", "com.apple.imovieapp",
    };

    /// <summary>Bundle suffixes that name a separate release of an app, not one of its helpers.</summary>
    private static readonly IReadOnlySet<string> ReleaseChannels = new HashSet<string>(StringComparer.Ordinal)
        { "canary", "beta", "dev", "nightly", "alpha", "preview", "insider", "insiders" };

    /// <summary>The usable devices, in one place: real outputs only — no aggregates, ours or anyone's.</summary>
    public static bool IsClockEligible(AnchorDevice d) =>
        d.IsOutput &&
        !d.IsAggregate &&
        !d.Uid.StartsWith("com.pellerix.app.agg.", StringComparison.Ordinal) &&
        (d.Transport == "built-in" || WiredTransports.Contains(d.Transport));

    /// <summary>
    /// The device to anchor on. Preference order: the user's pick (if eligible), the anchor already
    /// in use (if still around), then the built-in outputs (speakers before headphones), then a wired
    /// device. null → can't anchor, run as before.
    /// </summary>
    public static AnchorDevice? ChooseAnchor(
        IReadOnlyList<AnchorDevice> devices,
        string? current = null,
        string? preferred = null)
    {
        // The user's pick must pass the full eligibility test, so a pinned aggregate or a
        // non-wired device is passed over and the ranking below decides.
        if (!string.IsNullOrEmpty(preferred))
        {
            var pick = devices.FirstOrDefault(d => d.Uid == preferred && IsClockEligible(d));
            if (pick != null) return pick;
        }

        // Same filter as IsClockEligible minus the transport test, so built-in and wired outputs
        // can be ranked separately.
        var outs = devices.Where(d =>
            d.IsOutput &&
            !d.IsAggregate &&
            !d.Uid.StartsWith("com.pellerix.app.agg.", StringComparison.Ordinal)).ToList();
        var candidates = outs.Where(d => d.Transport == "built-in").ToList();

        // A current anchor is kept only when it is a built-in output; a wired one falls through to
        // the ranking below.
        if (current != null)
        {
            var kept = candidates.FirstOrDefault(d => d.Uid == current);
            if (kept != null) return kept;
        }

        // Built-in outputs — speakers before headphones — then wired transports.
        var p = candidates.FirstOrDefault(d => !d.Name.ToLowerInvariant().Contains("headphone", StringComparison.Ordinal));
        // Ranking by name: a built-in whose name lacks "headphone" wins over one that has it.
        if (p != null) return p;
        var first = candidates.FirstOrDefault();
        if (first != null) return first;

        // Wired devices are reached only when no built-in output exists at all.
        return outs.FirstOrDefault(d => WiredTransports.Contains(d.Transport));
    }

    /// <summary>
    /// One state-machine cycle — what the loop does this tick to bring the anchor and the
    /// everything-else default in line. Everything it reads is a value: what the OS reports, what this
    /// session remembers, whether a phone call is up. Nothing it decides touches the OS.
    /// </summary>
    public static AnchorAction Plan(
        bool wanted,           // is an anchorable device connected?
        string? anchorUID,     // the device to anchor on (null → we build none, and stand down)
        string? current,       // the current default output (null → none)
        string? remembered,    // the user's everything-else pick this session
        string? anchoredTo,    // the device WE made the default last — what lets us see the user's own pick
        bool rememberedPresent,// is the remembered device still visible
        bool phoneBusy)
    {
        // Already on the anchor means nothing to do, even mid-call; a call only holds off a
        // switch.
        if (wanted && anchorUID != null)
        {
            if (current == anchorUID) return AnchorAction.None;
            if (phoneBusy) return AnchorAction.Wait;
            // Yield to whoever held the default before us — unless that was our own pick, then to
            // the user's remembered device.
            string? yield = current == anchoredTo ? remembered : current ?? remembered;
            return AnchorAction.Anchor(anchorUID, yield);
        }

        // Standing down with nothing remembered leaves the default alone.
        if (remembered == null) return AnchorAction.None;
        if (phoneBusy) return AnchorAction.Wait;
        // The default no longer sits where we put it: the user has moved it, so their choice
        // stands and ours is dropped.
        if (current == null || current != anchoredTo) return AnchorAction.Forget;
        if (!rememberedPresent) return AnchorAction.Forget;                          // remembered gone
        // Restore runs only when the default is still ours, the remembered device is visible and
        // it differs from the current default.
        if (current == remembered) return AnchorAction.Forget;
        return AnchorAction.Restore(remembered);
    }

    /// <summary>
    /// Everything else per the setting: the anchor (null), the previous device (remembered), or a
    /// pinned device — never the anchor itself, and only while it is still an output.
    /// </summary>
    public static AnchorDevice? EverythingElseTarget(
        string setting,
        string? remembered,
        string? anchorUID,
        IReadOnlyList<AnchorDevice> devices)
    {
        // Null here means "follow the anchor", and so does a target that would resolve to the
        // anchor itself.
        if (setting == EverythingElseAnchor) return null;
        // The previous setting resolves to the remembered device; any other value is read as a
        // pinned device UID.
        string? wanted = setting == EverythingElsePrevious ? remembered : setting;
        if (string.IsNullOrEmpty(wanted) || wanted == anchorUID) return null;
        // A pinned device that has gone or is no longer an output gives null.
        return devices.FirstOrDefault(d => d.Uid == wanted && d.IsOutput);
    }

    /// <summary>
    /// Does a process belong to an app? The app itself, or one of its helpers (app id + "." + more);
    /// a release channel such as ".beta" is a separate app, not a helper.
    /// </summary>
    public static bool Belongs(string processBundleID, string appBundleID)
    {
        var process = processBundleID.ToLowerInvariant();
        var app = appBundleID.ToLowerInvariant();
        // An empty app id owns nothing, so a blank id cannot swallow every process.
        if (app.Length == 0) return false;
        if (process == app) return true;
        if (!process.StartsWith(app + ".", StringComparison.Ordinal)) return false;
        // Only the segment right after the app id is tested. With hypothetical ids,
        // "com.x.app.helper.beta" belongs to "com.x.app", while "com.x.app.beta" does not.
        var next = process[(app.Length + 1)..]
            .Split('.', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? "";
        return !ReleaseChannels.Contains(next);
    }

    /// <summary>Any non-Apple app may be routed; of Apple's, only the media apps.</summary>
    public static bool AutoRoutable(string bundleID)
    {
        var id = bundleID.ToLowerInvariant();
        // Only the com.apple. prefix is restricted; any other id passes, including ones that
        // merely look like Apple's.
        if (!id.StartsWith("com.apple.", StringComparison.Ordinal)) return true;
        foreach (var app in AppleMediaApps)
            if (Belongs(id, app)) return true;
        return false;
    }

    /// <summary>
    /// The apps that play through everything-else, sorted: routable, not excluded, not the phone,
    /// playing now (or live), and not covered by a saved app. Helper processes fold onto their app.
    /// </summary>
    public static List<string> EverythingElse(
        IReadOnlyList<AnchorProcess> processes,
        IReadOnlyList<string> savedBundleIDs,
        IReadOnlySet<string> live,
        Exclusions exclusions)
    {
        // Every filter runs before AppOf folds helpers, so an excluded app cannot act as a parent
        // for its helpers.
        var candidates = processes.Where(p =>
            !p.IsExcluded &&
            p.BundleID.Length > 0 &&
            !exclusions.Excludes(p.BundleID, p.Pid) &&
            !Exclusions.IsPhone(p.BundleID, p.Name) &&
            AutoRoutable(p.BundleID)).ToList();
        // All ids are lowercased here, so both `live` and the results are matched and returned in
        // lowercase.
        var ids = candidates.Select(p => p.BundleID.ToLowerInvariant()).ToList();
        var saved = savedBundleIDs.Select(s => s.ToLowerInvariant()).ToList();

        // The shortest candidate id this one belongs to — the app behind a helper.
        string AppOf(string id)
        {
            var app = id;
            foreach (var other in ids)
                if (other.Length < app.Length && Belongs(id, other)) app = other;
            return app;
        }

        var playing = new HashSet<string>(StringComparer.Ordinal);
        var apps = new HashSet<string>(StringComparer.Ordinal);
        foreach (var process in candidates)
        {
            var app = AppOf(process.BundleID.ToLowerInvariant());
            apps.Add(app);
            if (process.IsRunningOutput) playing.Add(app);
        }

        var result = new List<string>();
        foreach (var app in apps)
        {
            if (!playing.Contains(app) && !live.Contains(app)) continue;
            // Matching runs both ways: a saved app covers its helpers, and a saved helper covers
            // its app.
            if (saved.Any(s => Belongs(app, s) || Belongs(s, app))) continue;
            result.Add(app);
        }
        // Ordinal sort keeps the list stable across ticks whatever the hash-set order.
        result.Sort(StringComparer.Ordinal);
        return result;
    }

    /// <summary>Busy while the phone takes input, or while its output has run for under PhoneRingLimit seconds.</summary>
    public static bool PhoneBusy(bool input, double? outputFor)
    {
        if (input) return true;
        // No output duration means no ringing, so output alone never keeps the phone busy.
        if (outputFor is not double seconds) return false;
        // For example, 30 s of output is still busy, while 90 s or more is not.
        return seconds < PhoneRingLimit;
    }

    /// <summary>
    /// The master volume as a linear gain 0…1: muted or a zero scalar is silence; decibels win when
    /// known; otherwise the scalar, squared; nothing known → full.
    /// </summary>
    public static float MasterGain(float? scalar, float? decibels, bool muted)
    {
        if (muted) return 0f;
        // A zero scalar forces silence even when decibels are known and would give a non-zero
        // gain.
        if (scalar is float s && float.IsFinite(s) && s <= 0f) return 0f;
        if (decibels is float db && float.IsFinite(db))
            return Math.Max(0f, Math.Min(1f, (float)Math.Pow(10d, db / 20d)));
        if (scalar is float v && float.IsFinite(v))
            return Math.Max(0f, Math.Min(1f, v * v));
        return 1f;
    }

    /// <summary>The gain relative to a baseline, 0…1; no usable baseline → full.</summary>
    public static float RelativeMaster(float gain, float? baseline)
    {
        if (!float.IsFinite(gain)) return 1f;
        if (baseline is not float b || !float.IsFinite(b) || b <= 0f) return 1f;
        // For example, gain 0.25 over baseline 0.5 gives 0.5. Gain above the baseline clamps to 1.
        return Math.Max(0f, Math.Min(1f, gain / b));
    }

    /// <summary>The master factor for a destination: the anchor itself and unanchored play stay at full.</summary>
    public static float MasterFactor(bool anchored, uint destinationID, uint anchorID, float master)
    {
        // The anchor and unanchored play are never scaled here; only the followers take the master
        // factor.
        if (!anchored || destinationID == anchorID) return 1f;
        if (!float.IsFinite(master)) return 1f;
        return Math.Max(0f, Math.Min(master, 1f));
    }

    /// <summary>As above, by UID (compared case-insensitively).</summary>
    public static float MasterFactor(bool anchored, string? destinationUID, string? anchorUID, float master)
    {
        // A null anchor UID means full. A null destination with a non-null anchor does not match,
        // so it is scaled.
        if (!anchored || anchorUID == null ||
            string.Equals(destinationUID, anchorUID, StringComparison.OrdinalIgnoreCase)) return 1f;
        if (!float.IsFinite(master)) return 1f;
        return Math.Max(0f, Math.Min(master, 1f));
    }
}
