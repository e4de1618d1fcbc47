using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public sealed partial class ConsoleModel
{
    // --- The Set Up panel's lists and actions. Every gesture below uses the store's own mutations,
    //     the save line lands in the log, and Reconcile + Refresh keep the strip rows in step.

    /// <summary>The app keys the settings file remembers.</summary>
    public IReadOnlyList<string> ConfiguredAppKeys => Settings.File.Routes.Select(r => r.AppKey).ToList();

    /// <summary>The running, unprotected apps as identities the set-up surfaces can offer.</summary>
    public IReadOnlyList<AppIdentity> RunningAppIdentities()
        => _apps.Where(a => !a.IsProtected && a.Key.Length > 0)
            .Select(a => new AppIdentity(a.Key, a.Name.Length > 0 ? a.Name : a.Key, a.ExePath.Length > 0 ? a.ExePath : null))
            .ToList();

    /// <summary>Connected playback devices, the Windows-default one first, then by name.</summary>
    public IReadOnlyList<DeviceInfo> SetUpOutputs() => _devices
        .Where(d => !d.IsInput && d.State == DeviceState.Active)
        .OrderByDescending(d => d.IsDefault)
        .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    /// <summary>
    /// Any running app with the key counts, protected ones included.
    /// </summary>
    bool SetUpIsAppOpen(string key) => _apps.Any(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
    /// <summary>An output's display name: "System Default" for the default output, otherwise the
    /// device's name, or the UID itself when the device is unknown.</summary>
    string SetUpOutputName(string uid) => uid == "@system-default"
        ? "System Default"
        : _devices.FirstOrDefault(d => string.Equals(d.Id, uid, StringComparison.OrdinalIgnoreCase))?.Name ?? uid;

    /// <summary>Remembers the app and sets its only output. Returns a sentence when the app could not be
    /// remembered (the 100-app cap, or a protected key), or when the app is not running.</summary>
    public string? SetUpApp(AppIdentity app, string outputUid)
    {
        // An empty key or output does nothing and returns no sentence.
        if (app.Key.Length == 0 || string.IsNullOrEmpty(outputUid)) return null;
        // Refused when the key itself is protected or a running app with it is.
        if (AppIdentities.IsProtectedKey(app.Key) || IsProtectedApp(app.Key))
            return AppIdentities.FailureText(new AppDropResult(app, AppDropFailure.Protected));
        // Setting an app up also takes it off the hidden list.
        Settings.File.UserHidden.RemoveAll(h => string.Equals(h, app.Key, StringComparison.OrdinalIgnoreCase));
        var pref = Settings.Preference(app.Key);
        if (pref == null)
        {
            pref = new AppRoutePreference { AppKey = app.Key, DisplayName = app.Name };
            if (!Settings.Upsert(pref))   // 100 apps already remembered: the cap-reached line
            {
                // Commits even on refusal, so the hidden-list removal above is saved and shown.
                Commit();
                return $"PelleRix already remembers 100 apps. Forget one in the Not running tray, then set up {app.Name}.";
            }
        }
        pref.DeviceUID = outputUid;                 // the one output
        pref.DeviceName = SetUpOutputName(outputUid);
        pref.ExtraOutputs = null;                   // the old extras are cleared
        if (pref.DisplayName.Length == 0) pref.DisplayName = app.Name;
        Commit(app.Key);
        // Saved, but not running: the tray notice says where it went.
        if (!SetUpIsAppOpen(app.Key)) return AppIdentities.TrayNotice(app.Name);
        return null;
    }

    /// <summary>A dropped app: a failure maps to one sentence; success follows the planner's action.</summary>
    public string? ConnectDroppedApp(AppDropResult dropped, string targetUid)
    {
        // A failed drop or a missing app maps to one sentence.
        if (!dropped.Ok || dropped.App == null) return AppIdentities.FailureText(dropped);
        var app = dropped.App;
        if (IsProtectedApp(app.Key))
            return AppIdentities.FailureText(new AppDropResult(app, AppDropFailure.Protected));

        var outputs = SetUpOutputs();
        var existing = Settings.Preference(app.Key);
        // The planner gets whether the app is known, the drop target, the personal or Windows
        // default, and the first connected output as a fallback.
        var (action, outputUid) = SetUpPlanner.Plan(existing != null, targetUid,
            Routes.PersonalDefaultOutputId ?? Engine.DefaultDeviceId(), outputs.FirstOrDefault()?.Id);
        switch (action)
        {
            case SetUpAction.AddOutput:             // known app onto a speaker: adds that speaker
                // AddOutput returns false when the speaker is already there, and then nothing is
                // committed.
                if (existing != null && outputUid != null && existing.AddOutput(outputUid, SetUpOutputName(outputUid)))
                    Commit(app.Key);
                return null;
            case SetUpAction.Create:                // set up with one output
                if (outputUid != null) return SetUpApp(app, outputUid);
                return null;
            case SetUpAction.NoOutput:              // a new app with nowhere to go
                return "There is no speaker to send it to. Connect one, then drag the app in again.";
            default:
                return null;
        }
    }

    // --- The permission round: held-back strips say Could not start and offer Try Again.

    /// <summary>How many shown strips are currently in the Could not start state.</summary>
    public int DeniedStripCount => Strips.Count(s => s.IsDenied);
    /// <summary>The name the permission banner quotes. Null when nothing is denied.</summary>
    public string? FirstDeniedName => Strips.FirstOrDefault(s => s.IsDenied)?.Name;
    /// <summary>The banner's visible state; once nothing is denied the dismissal is forgotten, so a
    /// later denial shows the banner again.</summary>
    public bool PermissionBannerVisible()
    {
        int denied = DeniedStripCount;
        // With nothing denied, the dismissal is reset, so the next denial shows the banner again.
        if (denied == 0) PermissionBannerDismissed = false;
        return PermissionNotice.ShouldShow(denied, PermissionBannerDismissed);
    }

    /// <summary>The banner's Check button: counts denied, routed and audible strips and asks for a verdict.</summary>
    public PermissionState CheckPermission()
    {
        // Loud means routed and above 0.001 level.
        int denied = 0, routed = 0, loud = 0;
        foreach (var s in Strips)
        {
            if (s.IsDenied) denied++;
            if (s.IsRouted)
            {
                routed++;
                if (s.Level > PermissionNotice.HeardLevel) loud++;
            }
        }
        var verdict = PermissionNotice.Verdict(denied, routed, loud, _permissionHeard);
        // Sticky: once granted, later checks are told sound was heard.
        if (verdict.IsGranted) _permissionHeard = true;
        return verdict;
    }

    /// <summary>Try again for every held-back strip at once.</summary>
    public void TryAgainAll()
    {
        PermissionBannerDismissed = false;                     // a new try clears the old dismissal
        var keys = Strips.Where(s => s.IsDenied).Select(s => s.Key).ToList();
        foreach (var key in keys) Routes.ClearDenied(key);
        Log($"permission: try again for {keys.Count} held-back app(s)");
        Reconcile();
        Refresh();
    }

    /// <summary>Opens the microphone privacy settings page; a refused launch is logged, never thrown.</summary>
    public void OpenPrivacySettings()
    {
        // Only these three exception types are caught and logged; any other still propagates.
        try
        {
            Process.Start(new ProcessStartInfo
            { FileName = "ms-settings:privacy-microphone", UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        { Log($"permission: could not open ms-settings:privacy-microphone: {e.Message}"); }
    }

    // --- First-run setup guide: one completed version number, saved next to the app's settings.

    /// <summary>The completed setup-guide version, read from the file on first ask.</summary>
    public int OnboardingCompletedVersion => _onboardingCompleted ??= OnboardingStore.Load(OnboardingStore.DefaultPath(), Log);

    /// <summary>Whether this launch opens the guide automatically.</summary>
    public bool ShouldShowSetupGuide(bool launchedAtLogin)
        => Onboarding.ShouldShow(OnboardingCompletedVersion, launchedAtLogin, Settings.File.Routes.Count);

    /// <summary>Marks the guide completed and saves it.</summary>
    public void CompleteOnboarding()
    {
        // The completed version is always 1.
        _onboardingCompleted = Onboarding.CurrentVersion;
        OnboardingStore.Save(OnboardingStore.DefaultPath(), Onboarding.CurrentVersion, Log);
    }

    /// <summary>The name of the default output device, where the test chime plays.</summary>
    public string? ChimeOutputName => Devices.FirstOrDefault(d => d.IsDefault)?.Name;

    /// <summary>Plays the bundled chime on the default output. Returns false and logs one line when
    /// Windows refuses the player.</summary>
    public bool PlayTestChime()
    {
        try
        {
            // The previous player is stopped and disposed before a new one starts.
            _chimePlayer?.Stop();
            _chimePlayer?.Dispose();
            var player = new System.Media.SoundPlayer(new MemoryStream(TestTone.ChimeWav(), writable: false));
            player.Play();                                  // asynchronous: the window never blocks on it
            _chimePlayer = player;
            Log("setup guide: test chime played on the default output");
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or TimeoutException)
        { Log($"setup guide: test chime could not play: {e.Message}"); return false; }
    }

    // --- Personalisation: per-strip colour and link group, saved in the settings file.

    /// <summary>A strip key's persisted style.</summary>
    public StripStyle StripStyleFor(string appKey) => StripStyle.For(Settings.File.Strips, appKey);

    public void SetStripColour(StripEntry strip, StripColour? colour)
        => WriteStyle(strip.Key, StripStyleFor(strip.Key).WithColour(colour));

    /// <summary>Puts this strip in (or takes it out of) a link group and resets the link-move tracker.</summary>
    public void SetLink(StripEntry strip, int? group)
    {
        // LinkGroups.Valid normalises the group. The tracker resets because group membership
        // changed.
        WriteStyle(strip.Key, StripStyleFor(strip.Key).WithLink(LinkGroups.Valid(group)));
        _linkMove.Reset();
    }

    void WriteStyle(string appKey, StripStyle style)
    {
        // False means nothing changed: no save and no event.
        if (!StripStyle.Store(Settings.File.Strips, appKey, style)) return;
        Settings.Save(Log);
        Changed(StripStylesChangedName);
    }

    bool ClearStripStyle(string appKey)
    {
        // Not saved here; Forget's Commit writes the file.
        if (!StripStyle.Store(Settings.File.Strips, appKey, new StripStyle(null, null))) return false;
        _linkMove.Reset();
        Changed(StripStylesChangedName);
        return true;
    }

    /// <summary>The other strips sharing <paramref name="strip"/>'s link group. Empty when the strip is
    /// not linked at all.</summary>
    public IReadOnlyList<StripEntry> LinkPartners(StripEntry strip)
    {
        // An unlinked strip has no partners.
        if (StripStyleFor(strip.Key).Link == null) return Array.Empty<StripEntry>();
        var byKey = new Dictionary<string, StripEntry>(StringComparer.OrdinalIgnoreCase);
        // Partners can be strips that are not running, since ConsoleEntries includes the tray.
        foreach (var e in ConsoleEntries()) byKey.TryAdd(e.Key, e);
        var partners = LinkGroups.Partners(strip.Key, byKey.Keys.ToList(), Settings.File.Strips);
        var result = new List<StripEntry>(partners.Count);
        foreach (var k in partners) if (byKey.TryGetValue(k, out var e)) result.Add(e);
        return result;
    }

    /// <summary>Every strip the console knows about, shown and not running, one entry per app.</summary>
    public IReadOnlyList<StripEntry> ConsoleEntries()
    {
        var shown = new Dictionary<string, StripEntry>(StringComparer.OrdinalIgnoreCase);
        // Existing entries are reused, so partners are the bound objects where they exist.
        foreach (var s in Strips.Concat(NotRunning)) shown.TryAdd(s.Key, s);
        var hidden = Settings.UserHidden;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<StripEntry>();
        void Add(string key, string name)
        {
            // Empty, hidden and repeated keys are skipped. Running apps are added first, so their
            // names win.
            if (key.Length == 0 || hidden.Contains(key) || !seen.Add(key)) return;
            result.Add(shown.TryGetValue(key, out var existing) ? existing
                       : new StripEntry { Key = key, Name = name, Muted = Settings.Preference(key)?.Muted == true });
        }
        foreach (var a in _apps.Where(a => !a.IsProtected).OrderByDescending(a => a.IsPlaying).ThenBy(a => a.Name))
            Add(a.Key, a.Name);
        foreach (var p in Settings.File.Routes) Add(p.AppKey, p.DisplayName.Length > 0 ? p.DisplayName : p.AppKey);
        return result;
    }

    /// <summary>Linked volume: sets this strip's own volume as <see cref="SetVolumeDB"/> does, then lets
    /// the link-move tracker move the other faders in the same link group. One settings write and one
    /// Reconcile for the whole group; <paramref name="alone"/> moves this fader only.</summary>
    public void SetVolumeDBLinked(StripEntry strip, float dB, bool alone)
    {
        // Volume is read on both sides of SetVolumeDB, so the tracker gets the stored change after
        // clamping.
        var before = Settings.Preference(strip.Key)?.Volume ?? 1f;
        SetVolumeDB(strip, dB);
        var after = Settings.Preference(strip.Key)?.Volume ?? 1f;
        if (alone || StripStyleFor(strip.Key).Link is not int group) { _linkMove.Reset(); return; }  // moved alone, or not linked at all
        var partners = LinkPartners(strip);
        if (partners.Count == 0) return;
        var byKey = new Dictionary<string, StripEntry>(StringComparer.OrdinalIgnoreCase);
        var members = new List<(string Key, float Level)>(partners.Count);
        // Each partner key is counted once.
        foreach (var p in partners) if (byKey.TryAdd(p.Key, p))
            members.Add((p.Key, Settings.Preference(p.Key)?.Volume ?? 1f));
        var riders = _linkMove.Follow(strip.Key, group, before, after, members, DateTime.UtcNow);
        bool any = false;
        foreach (var (key, level) in riders)
        {
            if (!byKey.TryGetValue(key, out var pstrip)) continue;
            // A partner without a preference gets one, with System Default as its route.
            var pref = EnsurePreference(pstrip);
            EnsureRoute(pref);
            pref.Volume = level;
            any = true;
        }
        if (!any) return;
        // One save and one reconcile for the whole group. The row refresh is deferred to the link
        // timer.
        Settings.Save(Log);
        Reconcile();
        ScheduleLinkRefresh();
    }

    // --- Linked mute: every partner's preference is ensured and set to the same mute before this
    //     strip takes it through SetMuted. Alone: partners are untouched.
    public void SetMutedLinked(StripEntry strip, bool muted, bool alone)
    {
        // Partners are changed first without their own save. SetMuted then saves the whole file
        // and commits once.
        if (!alone)
            foreach (var p in LinkPartners(strip))
                if (p.Muted != muted)
                {
                    var pref = EnsurePreference(p);
                    EnsureRoute(pref);
                    pref.Muted = muted;
                }
        SetMuted(strip, muted);
    }

    static readonly TimeSpan LinkRefreshDelay = TimeSpan.FromMilliseconds(150);

    /// <summary>One refresh follows a linked fader ride by <see cref="LinkRefreshDelay"/>.</summary>
    void ScheduleLinkRefresh()
    {
        // Created once on the model's dispatcher.
        if (_linkRefreshTimer == null)
        {
            _linkRefreshTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher) { Interval = LinkRefreshDelay };
            _linkRefreshTimer.Tick += LinkRefreshDue;
        }
        // A running timer is not restarted, so rides within 150 ms share one refresh instead of
        // pushing it back.
        if (!_linkRefreshTimer.IsEnabled) _linkRefreshTimer.Start();
    }

    void LinkRefreshDue(object? sender, EventArgs e)
    {
        // Stopped first, so each start gives one refresh.
        _linkRefreshTimer?.Stop();
        Refresh();
    }

    /// <summary>Makes the chosen device the strip's first output; null means System Default. Returns
    /// true when a settings write happened.</summary>
    public bool SetFirstOutput(StripEntry strip, string? deviceId)
    {
        string deviceName = "System Default";
        if (deviceId != null)
        {
            var device = Devices.FirstOrDefault(d => string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase));
            // The device was unplugged: refresh so the picker drops it, and write nothing.
            if (device == null) { Refresh(); return false; }   // the chosen output got unplugged
            deviceId = device.Id;
            deviceName = device.Name;
        }
        var pref = Settings.Preference(strip.Key);
        // No preference and System Default chosen is already in effect.
        if (pref == null && deviceId == null) return false;    // default already in effect: no write, no log
        pref ??= EnsurePreference(strip);
        switch (TrayMixerLogic.SetFirstOutput(pref, deviceId, deviceName))
        {
            case FirstOutputChange.Unchanged: return false;
            case FirstOutputChange.ClearRoute:
                // ClearRoute drops the whole preference, so the app plays where Windows sends it.
                Settings.Remove(strip.Key);
                Log($"{strip.Name} -> system default");
                break;
            default: Log($"{strip.Name} -> {deviceName}"); break;
        }
        Commit(strip.Key);
        return true;
    }
}
