namespace PelleRix.Win.Core.Model;

/// <summary>
/// The console's solo (PFL) state: which app strips are soloed and which apps are treated as
/// safe (so their sound survives a solo) — pure, platform-free logic decided by tests.
///
/// <para>
/// Solo isolates inside the console, it does not move audio device-wide; it leaves main volume
/// and per-output volumes untouched; it only pulls down the sound the console is routing. It is
/// NOT a mute and NOT a scene.
/// </para>
/// <para>
/// <b>Solo and mute stack.</b> An output receives an app's sound only while the app is not muted
/// AND not silenced by a solo on another app. <c>SoloLevel.Of</c> therefore returns 0 for both a
/// muted app and a silenced app. Muting an app never changes its solo membership or its safe
/// status.
/// </para>
/// <para>
/// Nothing here drives the engine. Persistence across restarts is default-off and these models
/// are loaded fresh at launch.
/// </para>
/// </summary>
public sealed class SoloState
{
    /// <summary>
    /// Ordinal on keys that are lowered before every add and lookup, which is what makes matching
    /// case-insensitive.
    /// </summary>
    private readonly HashSet<string> _soloed = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _safeOverrides = new(StringComparer.Ordinal);

    /// <summary>An empty state: nothing soloed, no safe overrides.</summary>
    public SoloState() { }

    /// <summary>
    /// Rebuilds the state from persisted solo fields (the set of app keys that were soloed, and
    /// the "Solo safe" overrides keyed by app key). Keys are case-insensitive throughout the
    /// system, so they are normalized to lower case here. The caller still applies the "restore
    /// solo on launch" setting — this type just represents the rest.
    /// </summary>
    public SoloState(IEnumerable<string>? soloed, IReadOnlyDictionary<string, bool>? safeOverrides)
    {
        // Repeats that differ only in case collapse into one soloed entry.
        if (soloed is not null)
            foreach (var k in soloed) _soloed.Add(k.ToLowerInvariant());
        // Two keys differing only in case collapse into one, and the later one's value wins.
        if (safeOverrides is not null)
            foreach (var kv in safeOverrides) _safeOverrides[kv.Key.ToLowerInvariant()] = kv.Value;
    }

    /// <summary>App keys currently soloed (read-only view).</summary>
    public IReadOnlyCollection<string> Soloed => _soloed;

    /// <summary>App keys handed an explicit "Solo safe"/"Solo sensitive" decision (read-only).</summary>
    public IReadOnlyDictionary<string, bool> SafeOverrides => _safeOverrides;

    /// <summary>Whether anything is currently soloed.</summary>
    public bool IsActive => _soloed.Count > 0;

    /// <summary>An independent copy — for inspection/wiring without aliasing internal sets.</summary>
    public SoloState Clone() => new(_soloed, _safeOverrides);

    /// <summary>Whether this app is currently soloed.</summary>
    public bool IsSoloed(string appKey) => _soloed.Contains(appKey.ToLowerInvariant());

    /// <summary>
    /// Whether this app is treated as safe during a solo: the always-safe built-in rule first,
    /// then an explicit "Solo safe"/"Solo sensitive" decision, then the known-call list (default
    /// safe), otherwise sensitive.
    /// </summary>
    public bool IsSafe(string appKey)
    {
        var key = appKey.ToLowerInvariant();
        // The built-in rule comes before any override, so a stored false for such a key has no
        // effect.
        if (CallApps.IsAlwaysSafe(key)) return true;
        // With no override the call list decides; every other app is sensitive.
        return _safeOverrides.TryGetValue(key, out var isSafe) ? isSafe : CallApps.IsCallApp(key);
    }

    /// <summary>
    /// Whether an app should be silenced right now because OTHER apps are soloed: solo is active,
    /// this app isn't soloed, and it isn't safe. Mute is not looked at here; <c>SoloLevel.Of</c>
    /// combines the two.
    /// </summary>
    public bool Silences(string appKey) => IsActive && !IsSoloed(appKey) && !IsSafe(appKey);

    /// <summary>
    /// Toggles an app's solo membership. <paramref name="exclusive"/> is the modifier-click
    /// behavior: toggling an app soloes ONLY that app, or — if it was already the only soloed app
    /// — clears back to none. Otherwise it's a simple add/remove toggle. Returns true if the
    /// soloed set actually changed; toggling with an empty key changes nothing and returns false.
    /// </summary>
    public bool Toggle(string appKey, bool exclusive)
    {
        var key = appKey.ToLowerInvariant();
        // Checked after lower-casing; an empty key leaves the set untouched.
        if (key.Length == 0) return false;
        // Snapshot taken before the change, so the return value reflects the net effect.
        var before = new HashSet<string>(_soloed, StringComparer.Ordinal);
        if (exclusive)
        {
            // With exclusive on "a": {a, b} becomes {a}; {a} becomes {}; {} becomes {a}.
            bool wasOnly = before.Count == 1 && before.Contains(key);
            _soloed.Clear();
            if (!wasOnly) _soloed.Add(key);
        }
        else
        {
            // Remove returns false when the key was absent, which turns the toggle into an add.
            if (!_soloed.Remove(key)) _soloed.Add(key);
        }
        // Compares contents, not counts: exclusive "a" on {b} swaps one member for another and
        // still reports a change.
        return !_soloed.SetEquals(before);
    }

    /// <summary>
    /// Clears every solo. Returns whether anything was soloed, so the caller knows whether to
    /// announce it.
    /// </summary>
    public bool Clear()
    {
        // Nothing soloed: returns false and changes nothing.
        if (_soloed.Count == 0) return false;
        _soloed.Clear();
        return true;
    }

    /// <summary>Silently removes an app from the soloed set (deletion bookkeeping; not announced).</summary>
    public bool Remove(string appKey) => _soloed.Remove(appKey.ToLowerInvariant());

    /// <summary>
    /// Sets an app's "Solo safe"/"Solo sensitive" mark. Pass true to let it through the solo,
    /// false to keep it under the sensitivity rules.
    ///
    /// <b>Revertible:</b> setting an app back to its known default (a known call app marked
    /// safe, or anything else marked sensitive) drops the override entirely, so there is no sticky
    /// per-app flag to surprise you later. Returns true if the effective safe status changed; the
    /// always-safe built-in needs no record and returns false.
    /// </summary>
    public bool SetSafe(string appKey, bool safe)
    {
        var key = appKey.ToLowerInvariant();
        // Empty keys and built-in safe apps never get a record.
        if (key.Length == 0 || CallApps.IsAlwaysSafe(key)) return false;
        bool wasSafe = IsSafe(key);
        // The default is the call-list verdict: marking a known call app safe, or any other app
        // sensitive, removes the record instead of storing it.
        if (safe == CallApps.IsCallApp(key))
            _safeOverrides.Remove(key);   // back to the default — forget the decision
        else
            _safeOverrides[key] = safe;
        // Compares the effective status, so setting an app to what it already is returns false.
        return IsSafe(key) != wasSafe;
    }
}

/// <summary>
/// The known call / video-meeting apps — matched CASE-INSENSITIVELY on the app key (exactly, or
/// as a prefix followed by "." — covers helpers/variants), never on display names. A soloed app
/// on this list is treated as safe by default (its sound stays audible through a solo). Any app
/// can be flipped either way with "Solo safe" / "Solo sensitive".
/// </summary>
public static class CallApps
{
    /// <summary>App keys treated as calls by default during a solo.</summary>
    public static readonly IReadOnlyList<string> Known = new[]
    {
        // Zoom
        "us.zoom.xos",
        // Microsoft Teams (classic + new)
        "com.microsoft.teams2", "com.microsoft.teams",
        // Discord
        "com.hnc.discord",
        // FaceTime
        "com.apple.facetime",
        // Slack (huddles)
        "com.tinyspeck.slackmacgap",
        // WhatsApp
        "net.whatsapp.whatsapp",
        // Skype
        "com.skype.skype",
        // Cisco Webex
        "com.cisco.webexmeetingsapp", "cisco-systems.spark",
        // Signal
        "org.whispersystems.signal-desktop",
        // Apple Messages
        "com.apple.ichat",
        // Google Meet
        "com.google.meet",
        // RingCentral
        "com.ringcentral.glip",
        // GoTo
        "com.goto.gotomeeting",
    };

    /// <summary>Whether the app is a known call app, or always safe.</summary>
    public static bool IsCallApp(string appKey)
    {
        var key = appKey.ToLowerInvariant();
        // A key matches exactly or with a "." right after the known key: "us.zoom.xos.helper"
        // matches, "us.zoom.xosx" does not.
        foreach (var bid in Known)
            if (key == bid || key.StartsWith(bid + ".", StringComparison.Ordinal)) return true;
        // Always-safe apps count as call apps too, so their default verdict is safe.
        return IsAlwaysSafe(key);
    }

    /// <summary>
    /// Built-in rule for apps that are ALWAYS safe during a solo and (like the known-call list)
    /// need no per-app record. Matched case-insensitively as a substring of the app key, so an
    /// app's helper processes match too.
    /// </summary>
    public static bool IsAlwaysSafe(string appKey)
    {
        var key = appKey.ToLowerInvariant();
        // A plain substring test on the lowered key, so the text may sit anywhere in it.
        return key.Contains("alloysip", StringComparison.Ordinal);
    }
}
