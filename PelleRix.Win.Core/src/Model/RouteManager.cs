/*
 * Keeps the audio engine's live routes (one app's process tree sent to one output device) in step
 * with the user's route preferences and an automatic "everything else" plan. Reconcile is the main
 * pass. It plans how Windows' default output is held, works out the applicable pairs, asks the
 * engine which fit the live-route budget, updates matching routes in place, builds new or
 * replacement routes, retires unwanted ones and drops failed ones. It then finishes a pending hold
 * and advances retiring routes. Ducking and the held output's master volume each multiply every
 * live route's base gain. TickDuck and RefreshMaster reapply gains between passes.
 */
using PelleRix.Win.Core.Engine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelleRix.Win.Core.Model;

/// Reconciles app routes against the engine.
public sealed class RouteManager
{
    /// <summary>
    /// Passed to the engine's PlanWithinBudget in Reconcile; pairs it does not grant become
    /// DeferredKeys.
    /// </summary>
    public const int LiveRouteBudget = 100;
    /// <summary>
    /// Longest a retiring route keeps playing while its replacement has not yet routed a frame.
    /// </summary>
    public static readonly TimeSpan HandoverTimeout = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Fade wait added to the route's own delay to form its fade deadline in AdvanceRetiring.
    /// </summary>
    public static readonly TimeSpan FadeTimeout = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// After CreateRoute fails, Reconcile skips that pair until this much time has passed, unless
    /// ClearDenied lifts it first.
    /// </summary>
    public static readonly TimeSpan DeniedBackoff = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Consulted by DuckFactorOf so that an app it marks protected is treated as protected even if
    /// the caller did not say so.
    /// </summary>
    private static readonly Exclusions StandardExclusions = Exclusions.Standard;

    private readonly IAudioEngine _engine;
    private readonly Settings _settings;
    private readonly Action<string> _log;
    /// <summary>
    /// Time of the previous TickDuck. When null, the next tick advances by Duck.Tick instead of by
    /// the real gap.
    /// </summary>
    private DateTime? _duckLastTick;

    /// Every noteworthy thing the router does (build, tear down, failure), newest last.
    public IReadOnlyList<RouteEvent> Events => _events;

    /// Called with the kind, text and time of every noted event.
    public Action<EventLogKind, string, DateTime>? Noted { get; set; }

    /// <summary>
    /// Kept in the settings file rather than in this object. Paused, suspended and locked each make
    /// Reconcile quiescent, which retires every live route.
    /// </summary>
    public bool IsPaused { get => _settings.File.Paused; set => _settings.File.Paused = value; }
    /// <summary>
    /// Besides making Reconcile quiescent, this makes Retire destroy routes at once without a
    /// handover or fade, and stops UpdateAnchor from planning.
    /// </summary>
    public bool IsSuspended { get; set; }

    /// <summary>
    /// Makes Reconcile quiescent, blocks a hold of Windows' output, and turns the duck trigger off.
    /// </summary>
    public bool IsLocked { get; set; }

    /// <summary>
    /// Read straight from settings; SetShowLock is the only writer in this class.
    /// </summary>
    public bool ShowLockOn => _settings.File.ShowLock;

    /// The one path that changes the setting.
    public bool SetShowLock(bool on, DateTime now)
    {
        // An unchanged value returns false, so no event is noted.
        if (on == _settings.File.ShowLock) return false;
        _settings.File.ShowLock = on;
        Note(now, EventWording.ShowLock(on), kind: EventLogKind.System);
        return true;
    }

    /// <summary>
    /// The show-lock rules live in ShowLock; these members only feed it the current setting.
    /// </summary>
    public bool AllowsAnchorAction(AnchorActionKind action) => ShowLock.Allows(action, ShowLockOn);
    public bool AllowsAutomaticRebuild => ShowLock.AllowsAutomaticRebuild(ShowLockOn);
    /// <summary>
    /// Reconcile uses this to decide which automatic apps stay in the plan this pass.
    /// </summary>
    public List<string> AutoAppsThisPass(IEnumerable<string> fresh, IEnumerable<string> previous)
        => ShowLock.AutoApps(fresh, previous, ShowLockOn);

    /// <summary>
    /// Keyed by KeyOf(appKey, deviceId), compared without regard to case.
    /// </summary>
    public IReadOnlyDictionary<string, LiveRoute> Live => _live;
    /// <summary>
    /// An anchor switch in progress counts as one retiring item, alongside the routes waiting to
    /// hand over or fade.
    /// </summary>
    public int RetiringCount => _retiring.Count + (_anchorSwitch is null ? 0 : 1);
    /// <summary>
    /// Created once in the constructor; MutedOf asks it which apps solo silences.
    /// </summary>
    public SoloState Solo { get; }

    /// Applicable pairs that did not fit the live-route budget this pass. They wait, named here, and
    /// are built in a later Reconcile pass once a place is free.
    public IReadOnlyList<string> DeferredKeys { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Live routes keyed like Live. A key leaves here when its route is retired, removed or dropped
    /// after failing.
    /// </summary>
    private readonly Dictionary<string, LiveRoute> _live = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Routes taken out of _live that are still playing until their handover and fade finish.
    /// </summary>
    private readonly List<RetiringRoute> _retiring = [];
    /// <summary>
    /// Pair key to the time before which Reconcile will not try to build that pair again.
    /// </summary>
    private readonly Dictionary<string, DateTime> _denied = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bounded at 200 entries by Note.
    /// </summary>
    private readonly List<RouteEvent> _events = [];

    // MARK: - Ducking
    // The dip and its return are one factor applied on top of every live route's base gain.

    /// What the trigger gain is on now, in dB (negative = quieter). 0 = not ducking.
    public float DuckDB { get; private set; }
    /// <summary>
    /// Refreshed only about every quarter second in TickDuck. It is false whenever ducking is
    /// disabled or the manager is paused, suspended or locked.
    /// </summary>
    public bool DuckTriggerActive { get; private set; }

    /// Seconds since the trigger was last read; it is read again every 0.25 s.
    private double _duckSinceLook = double.PositiveInfinity;

    /// Whether ducking needs the trigger's attention at all.
    public bool DuckWanted => DuckConfig.Enabled || DuckDB < 0f;

    /// <summary>
    /// With no duck section in settings, falls back to a disabled configuration at the default
    /// depth. Each read may build a new instance.
    /// </summary>
    public DuckSettings DuckConfig => _settings.File.Duck ?? new DuckSettings(false, null, DuckSettings.DefaultDepthDB);

    /// The configured trigger changed; read it afresh rather than waiting out the hold.
    public void DuckConfigChanged()
    {
        // Infinity makes the next TickDuck read the trigger at once, since it is at least the
        // quarter-second threshold. Clearing the last tick makes that tick's step Duck.Tick.
        _duckSinceLook = double.PositiveInfinity;
        _duckLastTick = null;
    }

    /// <summary>
    /// Returns 1 (no change) unless the preference opts into ducking and Duck.MayDuck allows the
    /// app. Otherwise it returns the multiplier for the current DuckDB.
    /// </summary>
    private float DuckFactorOf(AppRoutePreference pref, bool isProtected = false)
    {
        // Protection is the caller's flag or membership of the standard exclusions; either one can
        // stop the duck.
        if (!(pref.Duck ?? false) || !Duck.MayDuck(pref.AppKey, isProtected || StandardExclusions.IsProtected(pref.AppKey), DuckConfig))
            return 1f;
        return Duck.Factor(DuckDB);
    }

    /// Advances the duck level; returns true when it starts, stops or reaches its target.
    public bool TickDuck(Func<IReadOnlyList<AppInfo>> readApps, DateTime now)
    {
        var config = DuckConfig;
        // Real time since the last tick. The first tick, and the first after DuckConfigChanged,
        // use Duck.Tick.
        double elapsed = _duckLastTick is { } last ? (now - last).TotalSeconds : Duck.Tick;
        // The step is capped at 0.1 s, so a 2-second stall moves the slew by only 0.1 s. A zero or
        // backward clock gap uses Duck.Tick.
        double step = elapsed > 0 ? Math.Min(elapsed, 0.1) : Duck.Tick;
        _duckLastTick = now;
        _duckSinceLook += step;
        // The threshold sits just under 0.25 so that steps which should add up to a quarter second
        // still trigger a read despite floating-point rounding.
        if (_duckSinceLook >= 0.249999999)
        {
            _duckSinceLook = 0;
            // readApps is only called on these quarter-second reads. Disabled, paused, suspended
            // or locked forces the trigger off, so the level slews back to 0.
            DuckTriggerActive = config.Enabled && !IsPaused && !IsSuspended && !IsLocked && Duck.TriggerActive(config.Triggers, readApps());
        }
        // The target depends only on whether the trigger is active and on the configured depth;
        // Slew moves DuckDB toward it by at most what this step allows.
        float target = Duck.TargetDB(DuckTriggerActive, config.DepthDB);
        float next = Duck.Slew(DuckDB, target, step);
        // No movement means no gain change, so live routes are left untouched.
        if (next == DuckDB) return false;
        // Notable when ducking starts (0 to non-zero), stops (non-zero to 0), or lands on the
        // target. For example, 0 to -1.5 is notable, while -1.5 to -3 toward -6 is not.
        bool notable = (DuckDB == 0f) != (next == 0f) || next == target;
        DuckDB = next;
        ApplyDuck();
        return notable;
    }

    /// <summary>
    /// Recomputes every live route's gain from its stored FaderGain, the current master factor and
    /// the duck factor, so no applicable pair is needed. The engine is called only for routes whose
    /// gain changed. Used by TickDuck and by UpdateMaster when applying.
    /// </summary>
    private void ApplyDuck()
    {
        foreach (var live in _live.Values)
        {
            // FaderGain was stored by the last Reconcile, so only the master and duck parts can
            // differ here.
            live.BaseGain = live.FaderGain * MasterFactorOf(live.DeviceId);
            var pref = _settings.Preference(live.AppKey);
            // A route whose app has no stored preference gets no ducking.
            float gain = live.BaseGain * (pref is null ? 1f : DuckFactorOf(pref));
            if (gain != live.Gain)
            {
                // Only gain changes here; balance and mute are passed back as they stand.
                _engine.SetLevels(live.RouteId, gain, live.Balance, live.Muted);
                live.Gain = gain;
            }
        }
    }

    /// <summary>
    /// Fader gain times the held output's master factor, before ducking.
    /// </summary>
    private float BaseGainOf(ApplicablePair p) => FaderGainOf(p) * MasterFactorOf(p.Device.Id);

    /// <summary>
    /// Unlike ApplyDuck, this passes the app's own protected flag to DuckFactorOf.
    /// </summary>
    private float GainOf(ApplicablePair p) => BaseGainOf(p) * DuckFactorOf(p.Preference, p.App.IsProtected);

    /// <summary>
    /// 1 means no change. UpdateMaster sets it, and ResetAnchorState puts it back to 1.
    /// </summary>
    public float MasterLevel { get; private set; } = 1f;
    /// <summary>
    /// The automatic everything-else preferences from the last pass. Reconcile empties this at the
    /// start of each pass and refills it only when not quiescent.
    /// </summary>
    private List<AppRoutePreference> _autoPrefs = [];
    /// <summary>
    /// Apps seen by the last UpdateAnchor; ReleaseDefaultOutput plans with these.
    /// </summary>
    private IReadOnlyList<AppInfo> _lastApps = Array.Empty<AppInfo>();
    /// <summary>
    /// Pairs granted in the last pass. RestoreLevelsAfterSwitch uses them to recompute full levels.
    /// </summary>
    private readonly Dictionary<string, ApplicablePair> _lastPairs = new(StringComparer.OrdinalIgnoreCase);

    // --- Holding Windows' output. While it is held, apps not otherwise routed are sent to the
    // chosen "everything else" output.

    public bool ControlsDefaultOutput => _defaultOutput is not null;

    /// Is Windows' output being held right now.
    public bool IsAnchored { get; private set; }

    /// Where it is held, whenever it is.
    public AnchorDevice? AnchorDeviceNow { get; private set; }

    /// The person's own default output: while anchored, the one held for them; otherwise the
    /// live default.
    public string? PersonalDefaultOutputId { get; private set; }

    /// <summary>
    /// Null means holding Windows' output is not possible; UpdateAnchor then clears IsAnchored.
    /// </summary>
    private IDefaultOutputControl? _defaultOutput;

    /// <summary>
    /// The personal output found by the last completed PlanAnchor. It is null when planning
    /// returned early or did not run, and Reconcile then falls back to its defaultDeviceId.
    /// </summary>
    private string? _planDefault;

    /// <summary>
    /// App keys in the current automatic plan, lowercased so they compare ordinally.
    /// </summary>
    public IReadOnlySet<string> AutoRoutedApps =>
        _autoPrefs.Select(p => p.AppKey.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);

    public bool AnchorOutput => _settings.File.AnchorOutput;
    public string EverythingElse => _settings.File.EverythingElse;

    public bool AnchorSwitching => _anchorSwitch is not null;

    /// <summary>
    /// The output treated as the person's own while a hold is in place; it feeds
    /// PersonalDefaultOutputId and EverythingElsePrefs.
    /// </summary>
    private string? _heldPersonalUID;
    /// <summary>
    /// When an active phone app was first seen; null while there is none.
    /// </summary>
    private DateTime? _phoneOutputSince;

    public bool SetAnchorOutput(bool on, DateTime now)
    {
        if (on == _settings.File.AnchorOutput) return false;
        _settings.File.AnchorOutput = on;
        // Clearing the retry time lets a hold be tried on the very next pass.
        _anchorRetryAfter = DateTime.MinValue;
        Note(now, "hold Windows output on built-in speakers: " + (on ? "on" : "off"));
        return true;
    }

    /// "" = previous output; "anchor" = built-in speakers; else an output UID. A UID is
    /// named with its name so the diagnostics say what changed rather than a hex string.
    public bool SetEverythingElse(string value, DateTime now)
    {
        if (value == _settings.File.EverythingElse) return false;
        _settings.File.EverythingElse = value;
        // A UID is shown by its device name when the control lists it, and otherwise as the raw
        // value.
        var label = value switch
        {
            "" => "previous output",
            "anchor" => "built-in speakers",
            _ => _defaultOutput?.OutputDevices().FirstOrDefault(d => d.Uid == value)?.Name ?? value,
        };
        Note(now, "everything else plays on: " + label);
        return true;
    }

    /// <summary>
    /// Master scaling applies only while anchored and while a held output is saved in settings.
    /// </summary>
    private bool MasterActive => IsAnchored && _settings.File.AnchoredTo != null;

    /// What multiplies a live route's fader gain for the held output's master volume.
    private float MasterFactorOf(string deviceId) => OutputAnchor.MasterFactor(MasterActive, deviceId, AnchorDeviceNow?.Uid, MasterLevel);

    /// <summary>
    /// Anchoring is not attempted before this time. It is set 30 s ahead after a failed hold, or 60
    /// s ahead after three holds within a minute.
    /// </summary>
    private DateTime _anchorRetryAfter = DateTime.MinValue;
    /// <summary>
    /// Times of successful holds within the last minute, used to spot something else moving
    /// Windows' output.
    /// </summary>
    private readonly List<DateTime> _anchorChanges = [];
    /// <summary>
    /// The output whose volume acts as the master; null when nothing is watched.
    /// </summary>
    private string? _volumeWatchedUid;
    /// <summary>
    /// Master gain read when watching began; RelativeMaster measures the current gain against it.
    /// It is only kept when positive.
    /// </summary>
    private float? _masterBaseline;

    /// <summary>
    /// Set when an anchor switch settles. The host reads and clears it through
    /// TakeReconcileRequest.
    /// </summary>
    private bool _reconcileRequested;

    /// <summary>
    /// Keep is the output to remember as the person's own; Previous is the physical default when
    /// the hold was planned.
    /// </summary>
    private sealed record PendingAnchor(AnchorDevice Device, string? Keep, string? Previous);

    /// <summary>
    /// Set by PlanAnchor and consumed by FinishAnchor near the end of the same Reconcile.
    /// UpdateAnchor clears it at the start of each pass.
    /// </summary>
    private PendingAnchor? _pendingAnchor;

    /// A hold being switched in: live routes stay muted while Windows' output moves.
    private AnchorSwitch? _anchorSwitch;
    /// <summary>
    /// Bumped by each new switch, each release and each reset. AdvanceAnchorSwitch only applies a
    /// switch whose Id still equals it.
    /// </summary>
    private int _anchorSwitchId;

    /// Routes are muted across a switch of Windows' output: a quiet spell first, then the switch,
    /// then a settle before their levels come back.
    public static readonly TimeSpan AnchorQuiet = TimeSpan.FromMilliseconds(40);
    /// <summary>
    /// Wait after the switch before levels come back and a reconcile is requested.
    /// </summary>
    public static readonly TimeSpan AnchorSettle = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Delay before trying again after Windows did not take the anchor output.
    /// </summary>
    public static readonly TimeSpan AnchorRetry = TimeSpan.FromSeconds(30);

    public RouteManager(IAudioEngine engine, Settings settings, Action<string> log)
    {
        _engine = engine;
        _settings = settings;
        _log = log;
        // The soloed app is restored from settings only when RememberSolo is on; otherwise solo
        // starts empty.
        Solo = new SoloState(settings.File.RememberSolo ? settings.File.Soloed : null, settings.File.SoloSafe);
    }

    /// Muted by the user, silenced by solo, or held quiet during an output switch.
    private bool MutedOf(AppRoutePreference pref) => pref.IsMuted || Solo.Silences(pref.AppKey) || _anchorSwitch is not null;

    /// <summary>
    /// The app part is lowercased and the device id kept as is, so KeyOf("Player", "dev1") gives
    /// "player|dev1". ClearDenied and IsDenied match on this "app|" prefix.
    /// </summary>
    public static string KeyOf(string appKey, string deviceId) => appKey.ToLowerInvariant() + "|" + deviceId;

    /// <summary>
    /// Keeps only the newest 200 events by dropping the oldest, then logs the text and raises Noted
    /// with the kind.
    /// </summary>
    private void Note(DateTime now, string text, EventLogKind kind = EventLogKind.Route)
    {
        _events.Add(new RouteEvent(now, text));
        if (_events.Count > 200) _events.RemoveAt(0);
        _log(text);
        Noted?.Invoke(kind, text, now);
    }

    /// <summary>
    /// Preference volume times the output's effective volume, e.g. 0.5 × 0.8 = 0.4.
    /// </summary>
    private static float FaderGainOf(ApplicablePair p) => p.Preference.Volume * p.Output.EffectiveVolume;

    /// <summary>
    /// A live route may be kept and adjusted only if the root process, the silence setting and the
    /// output UID are unchanged. Any other difference means it is rebuilt.
    /// </summary>
    private static bool Matches(LiveRoute live, ApplicablePair p) =>
        live.RootPid == p.App.RootPid
        && live.Silence == p.Preference.EffectiveSilence
        && string.Equals(live.OutputUid, p.Output.Uid, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The order matters. The hold plan comes first so that the personal output and IsAnchored are
    /// current. Pairs are built and budgeted next, then routes are built, retired and checked. The
    /// pending hold and the retiring routes come last, so the switch mutes the routes as they now
    /// stand.
    /// </summary>
    public void Reconcile(
        IReadOnlyList<AppInfo> apps,
        IReadOnlyList<DeviceInfo> devices,
        string? defaultDeviceId,
        DateTime now)
    {
        // Any of these empties the wanted set, so every live route below is retired with the
        // matching reason.
        bool quiescent = IsPaused || IsSuspended || IsLocked;
        UpdateAnchor(apps, now);
        // While anchored, the held personal output stands for the user's default. Otherwise the
        // planner's reading is used, then the caller's default.
        string? personal = IsAnchored ? _heldPersonalUID : (_planDefault ?? defaultDeviceId);
        PersonalDefaultOutputId = personal;
        var previousAuto = _autoPrefs;
        _autoPrefs = [];
        // Explicit preferences resolved against the current apps and devices; empty when
        // quiescent.
        var fresh = quiescent ? [] : Settings.Applicable(_settings.File.Routes, apps, devices, personal);
        if (!quiescent)
        {
            // Holds the previous pass's automatic app keys and is passed to EverythingElsePrefs as
            // its live set.
            var manual = previousAuto.Select(p => p.AppKey.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
            // The distinct app keys that already have an explicit pair, so the everything-else
            // plan leaves them out.
            var everythingElse = EverythingElsePrefs(apps, devices, fresh.Select(p => p.Preference.AppKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), manual);
            // Show lock: nothing new enters the automatic plan on its own; what was already there
            // stays as long as it is still wanted.
            var keep = AutoAppsThisPass(everythingElse.Select(p => p.AppKey.ToLowerInvariant()), previousAuto.Select(p => p.AppKey.ToLowerInvariant())).ToHashSet(StringComparer.Ordinal);
            // With show lock on, only apps that were already automatic and are still wanted stay.
            // Otherwise the new everything-else list replaces the old one.
            _autoPrefs = ShowLockOn ? previousAuto.Where(p => keep.Contains(p.AppKey.ToLowerInvariant())).ToList() : everythingElse;
            fresh.AddRange(Settings.Applicable(_autoPrefs, apps, devices, personal));
        }
        // For each pair by index, the engine is told whether it is already live and whether its
        // app is playing; it returns the indices it grants.
        var liveFlags = fresh.Select(p => _live.ContainsKey(p.Key)).ToArray();
        var audible = fresh.Select(p => p.App.IsPlaying).ToArray();
        var granted = new HashSet<int>(_engine.PlanWithinBudget(liveFlags, audible, LiveRouteBudget));
        var wanted = new List<ApplicablePair>();
        var deferred = new List<string>();
        // Order is preserved, so DeferredKeys lists refused pairs in plan order.
        for (int i = 0; i < fresh.Count; i++)
        {
            if (granted.Contains(i)) wanted.Add(fresh[i]);
            else deferred.Add(fresh[i].Key);
        }
        _lastPairs.Clear();
        foreach (var p in wanted) _lastPairs[p.Key] = p;
        // Noted only when the number deferred changes, so a steady over-budget state is not logged
        // on every pass.
        if (deferred.Count != DeferredKeys.Count)
            Note(now, EventWording.Budget(deferred.Count, LiveRouteBudget), kind: EventLogKind.System);
        DeferredKeys = deferred;
        // Keys kept or built this pass; any live key outside it is retired below.
        var wantedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rebuilt = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in wanted)
        {
            wantedKeys.Add(pair.Key);
            // A matching live route is updated in place instead of being rebuilt.
            if (_live.TryGetValue(pair.Key, out var live) && Matches(live, pair))
            {
                UpdateLevels(live, pair);
                // The delay is clamped by RouteOptions and only pushed when it moves by 5 ms or
                // more. For example, 0.012 s against a live 0.010 s causes no call.
                double dWant = new RouteOptions(WantedDelay(pair), true).ClampedDelaySeconds;
                if (Math.Abs(dWant - live.DelaySeconds) >= 0.005)
                {
                    _engine.SetDelay(live.RouteId, dWant);
                    live.DelaySeconds = dWant;
                }
                bool wantDrift = WantedDrift(pair);
                if (wantDrift != live.DriftCompensation)
                {
                    _engine.SetRouteClock(live.RouteId, wantDrift);
                    live.DriftCompensation = wantDrift;
                }
                continue;
            }
            // A denied pair waits out its backoff. A non-matching live route for it stays as it is
            // meanwhile.
            if (_denied.TryGetValue(pair.Key, out var retryAfter) && now < retryAfter) continue;

            var eq = pair.Preference.EqualizerFor(pair.Output.Uid);
            var options = new RouteOptions(WantedDelay(pair), WantedDrift(pair));
            var result = _engine.CreateRoute(
                pair.App.RootPid, pair.Device.Id,
                pair.Preference.EffectiveSilence, GainOf(pair), pair.Preference.EffectiveBalance, MutedOf(pair.Preference), eq,
                options,
                out var id);
            // On failure the pair is denied for DeniedBackoff and an error is noted. Any old live
            // route keeps playing.
            if (result != EngineResult.Ok)
            {
                _denied[pair.Key] = now + DeniedBackoff;
                Note(now, EventWording.CouldNotRoute(pair.App.Name, pair.Device.Name,
                    $"{result}; trying again in {DeniedBackoff.TotalSeconds:0} s"), kind: EventLogKind.Error);
                continue;
            }
            // Success lifts any earlier denial for the pair.
            _denied.Remove(pair.Key);

            var replacement = new LiveRoute
            {
                Key = pair.Key,
                RouteId = id,
                AppKey = pair.Preference.AppKey,
                RootPid = pair.App.RootPid,
                DeviceId = pair.Device.Id,
                AppName = pair.App.Name,
                DeviceName = pair.Device.Name,
                OutputUid = pair.Output.Uid,
                Silence = pair.Preference.EffectiveSilence,
                Gain = GainOf(pair),
                BaseGain = BaseGainOf(pair),
                FaderGain = FaderGainOf(pair),
                Balance = pair.Preference.EffectiveBalance,
                Muted = MutedOf(pair.Preference),
                Equalizer = eq.Clone(),
                BuiltAt = now,
                DelaySeconds = options.ClampedDelaySeconds,
                DriftCompensation = options.DriftCompensation,
            };
            // A non-null live route here did not match. It is retired with the new route's id, so
            // it keeps playing until the replacement routes a frame.
            if (live != null)
            {
                // A changed root process reads as a restart; any other mismatch is reported as
                // changed outputs.
                Retire(live, live.RootPid != pair.App.RootPid ? "the app restarted" : "outputs changed", id, now);
                rebuilt[pair.Key] = id;
            }
            // The replacement takes the key at once; the old route now lives only in the retiring
            // list.
            _live[pair.Key] = replacement;
            var mode = ChannelModeSettings.ChannelModeFor(pair.Preference, pair.Output.Uid);
            var crossover = CrossoverSettings.CrossoverFor(pair.Preference, pair.Output.Uid);
            // The output split is only set on a new route when it is not plain stereo or has a
            // crossover.
            if (mode != ChannelMode.Stereo || crossover is not null)
            {
                _engine.SetOutputSplit(id, mode, crossover);
                replacement.ChannelMode = mode;
                replacement.Crossover = crossover;
            }
            Note(now, live != null
                ? EventWording.Rebuilt(pair.App.Name, pair.Device.Name, live.RootPid != pair.App.RootPid ? "the app restarted" : "outputs changed")
                : EventWording.Routed(pair.App.Name, pair.Device.Name));
        }

        // Keys are copied first because retired entries are removed while iterating.
        foreach (var key in _live.Keys.ToList())
        {
            if (wantedKeys.Contains(key)) continue;
            var live = _live[key];
            // Quiescent reasons are checked in order: paused, then sleep, then locked. Otherwise
            // an active device gives "no longer wanted" and a missing or inactive one gives
            // "device gone", which Retire destroys at once.
            var reason = quiescent
                ? (IsPaused ? "paused" : IsSuspended ? "sleep" : "locked")
                : (devices.Any(d => d.Id == live.DeviceId && d.State == DeviceState.Active) ? "no longer wanted" : "device gone");
            Retire(live, reason, null, now);
            _live.Remove(key);
        }

        // Health pass over what remains live, including routes built this pass.
        foreach (var key in _live.Keys.ToList())
        {
            var live = _live[key];
            // Reuse a status read within the last second.
            var status = live.LastStatus is not null && now - live.LastStatusAt < TimeSpan.FromSeconds(1)
                ? live.LastStatus
                : _engine.Status(live.RouteId);
            live.LastStatus = status;
            // A missing or failed route is destroyed without a fade. The short 3-second denial
            // lets a later pass rebuild it.
            if (status is null || status.State == RouteState.Failed)
            {
                Note(now, EventWording.Dropped(live.AppName, live.DeviceName,
                    "stopped: " + (status?.LastError.ToString() ?? "gone") + "; rebuilding"), kind: EventLogKind.Error);
                _engine.DestroyRoute(_live[key].RouteId);
                _live.Remove(key);
                _denied[key] = now + TimeSpan.FromSeconds(3);
            }
        }

        // Runs after routes are settled, so a new switch mutes the current set. AdvanceRetiring
        // then also advances any switch.
        FinishAnchor(now);
        AdvanceRetiring(now);
    }

    /// <summary>
    /// Pushes to the engine only what changed: gain, balance and mute together, then the equalizer,
    /// then the channel mode and crossover. It also refreshes the stored fader and base gains that
    /// ApplyDuck relies on.
    /// </summary>
    private void UpdateLevels(LiveRoute live, ApplicablePair p)
    {
        live.FaderGain = FaderGainOf(p);
        live.BaseGain = BaseGainOf(p);
        float gain = GainOf(p);
        float balance = p.Preference.EffectiveBalance;
        bool muted = MutedOf(p.Preference);
        // All three travel in one SetLevels call, so a change to any of them resends the rest.
        if (gain != live.Gain || balance != live.Balance || muted != live.Muted)
        {
            _engine.SetLevels(live.RouteId, gain, balance, muted);
            live.Gain = gain;
            live.Balance = balance;
            live.Muted = muted;
        }
        var eq = p.Preference.EqualizerFor(p.Output.Uid);
        if (!eq.SameAs(live.Equalizer))
        {
            _engine.SetEqualizer(live.RouteId, eq);
            live.Equalizer = eq.Clone();
        }
        var mode = ChannelModeSettings.ChannelModeFor(p.Preference, p.Output.Uid);
        var crossover = CrossoverSettings.CrossoverFor(p.Preference, p.Output.Uid);
        if (mode != live.ChannelMode || crossover != live.Crossover)
        {
            _engine.SetOutputSplit(live.RouteId, mode, crossover);
            live.ChannelMode = mode;
            live.Crossover = crossover;
        }
    }

    /// <summary>
    /// Uses the per-device speaker delay from settings, or 0 when the device has none.
    /// </summary>
    private double WantedDelay(ApplicablePair p)
    {
        _settings.File.SpeakerDelays.TryGetValue(p.Device.Id, out int legacy);
        return Alignment.TotalDelay(0, legacy);
    }

    /// <summary>
    /// The clock reference is ClockMaster when set, and otherwise the held output saved in
    /// settings.
    /// </summary>
    private bool WantedDrift(ApplicablePair p) =>
        RouteClock.DriftOn(RouteClock.ChooseForRoute(
            _settings.File.RouteClockMode, p.Device.Id, null,
            string.IsNullOrEmpty(_settings.File.ClockMaster) ? _settings.File.AnchoredTo : _settings.File.ClockMaster, null));

    /// <summary>
    /// Sleep, a vanished device or a suspended manager destroy the route at once. Any other reason
    /// queues it to wait for its replacement and then fade.
    /// </summary>
    private void Retire(LiveRoute live, string reason, uint? replacement, DateTime now)
    {
        if (reason == "sleep" || reason == "device gone" || IsSuspended)
        {
            _engine.DestroyRoute(live.RouteId);
            Note(now, EventWording.Dropped(live.AppName, live.DeviceName, reason));
            return;
        }
        _retiring.Add(new RetiringRoute
        {
            Route = live,
            Reason = reason,
            ReplacementRouteId = replacement,
            HandoverDeadline = now + HandoverTimeout,
        });
    }

    /// Handover is complete once the replacement has routed a frame, has died, or has taken too long.
    public static bool HandoverComplete(ulong replacementFrames, bool replacementActive, DateTime now, DateTime deadline) =>
        replacementFrames > 0 || !replacementActive || now >= deadline;

    /// <summary>
    /// Each retiring route goes through two phases. First it waits until the replacement is ready,
    /// or immediately when there is none, then starts a fade. Then it waits until the fade ends,
    /// the route fails or disappears, or the deadline passes, and is destroyed. The anchor switch
    /// is advanced first.
    /// </summary>
    public void AdvanceRetiring(DateTime now)
    {
        AdvanceAnchorSwitch(now);
        // The list is copied because finished entries are removed while iterating.
        foreach (var r in _retiring.ToList())
        {
            if (!r.Fading)
            {
                bool ready;
                // A missing status counts as no frames and not active, so the handover completes
                // at once.
                if (r.ReplacementRouteId is { } replacementId)
                {
                    var status = _engine.Status(replacementId);
                    ready = HandoverComplete(status?.FramesRouted ?? 0,
                        status is not null && status.State != RouteState.Failed && status.State != RouteState.Stopped,
                        now, r.HandoverDeadline);
                }
                else ready = true;
                if (ready)
                {
                    _engine.FadeOutRoute(r.Route.RouteId);
                    r.Fading = true;
                    // The fade deadline includes the route's delay. With a 0.2 s delay it falls
                    // 0.3 + 0.2 = 0.5 s after the fade starts.
                    r.FadeDeadline = now + FadeTimeout + TimeSpan.FromSeconds(r.Route.DelaySeconds);
                }
                continue;
            }
            var post = _engine.Status(r.Route.RouteId);
            // Keeps waiting only while the status exists, has not faded out, has not failed and
            // the deadline has not passed.
            if (post is not null && !post.IsFadedOut && post.State != RouteState.Failed && !(now >= r.FadeDeadline)) continue;
            _engine.DestroyRoute(r.Route.RouteId);
            _retiring.Remove(r);
            Note(now, EventWording.Dropped(r.Route.AppName, r.Route.DeviceName, r.Reason));
        }
    }

    /// The control over Windows' default output; setting it resets all holding state.
    public IDefaultOutputControl? DefaultOutput
    {
        get => _defaultOutput;
        // Replacing the control clears all in-memory hold state, including any switch in progress,
        // whose muted levels are restored.
        set
        {
            _defaultOutput = value;
            ResetAnchorState();
        }
    }

    /// <summary>
    /// Drops a pending hold, cancels any switch (restoring levels) and plans with the hold
    /// unwanted, so the planner may give Windows its previous output back. Volume watching then
    /// ends.
    /// </summary>
    public void ReleaseDefaultOutput(DateTime now)
    {
        if (_defaultOutput is null) return;
        _pendingAnchor = null;
        // Bumping the id stops an in-flight switch from applying its hold.
        _anchorSwitchId++;
        CancelAnchorSwitch();
        PlanAnchor(false, _lastApps, now);
        WatchVolume(null);
    }

    /// <summary>
    /// Rereads the held output's volume and reapplies gains; returns true when the master factor
    /// changed.
    /// </summary>
    public bool RefreshMaster() => UpdateMaster(apply: true);

    /// <summary>
    /// Returns the flag and clears it, so each request is acted on once.
    /// </summary>
    public bool TakeReconcileRequest()
    {
        bool requested = _reconcileRequested;
        _reconcileRequested = false;
        return requested;
    }

    /// <summary>
    /// Clears in-memory state only. The hold recorded in the settings file is left for the planner
    /// to reconcile.
    /// </summary>
    private void ResetAnchorState()
    {
        IsAnchored = false;
        AnchorDeviceNow = null;
        MasterLevel = 1f;
        PersonalDefaultOutputId = null;
        _heldPersonalUID = null;
        _pendingAnchor = null;
        CancelAnchorSwitch();
        _anchorSwitchId++;
        _phoneOutputSince = null;
        _anchorRetryAfter = DateTime.MinValue;
        _anchorChanges.Clear();
        _volumeWatchedUid = null;
        _masterBaseline = null;
        _reconcileRequested = false;
    }

    /// <summary>
    /// Writes the three saved hold fields together and saves settings.
    /// </summary>
    private void SetAnchorState(string? previous, string? anchoredTo, bool movedSystemOutput)
    {
        _settings.File.AnchorPrevious = previous;
        _settings.File.AnchoredTo = anchoredTo;
        _settings.File.AnchorMovedSystemOutput = movedSystemOutput;
        _settings.Save(_log);
    }

    /// <summary>
    /// Records the apps and clears last pass's pending hold and plan default before planning again.
    /// </summary>
    private void UpdateAnchor(IReadOnlyList<AppInfo> apps, DateTime now)
    {
        _lastApps = apps;
        _pendingAnchor = null;
        _planDefault = null;
        // Without a control nothing can be held, so the manager reports not anchored.
        if (_defaultOutput is null)
        {
            IsAnchored = false;
            AnchorDeviceNow = null;
            return;
        }
        // While suspended or mid-switch the current hold state stands and nothing is planned.
        if (IsSuspended || _anchorSwitch is not null) return;
        // A hold is wanted only when the setting is on and the manager is neither paused nor
        // locked.
        PlanAnchor(_settings.File.AnchorOutput && !IsPaused && !IsLocked, apps, now);
    }

    /// <summary>
    /// Reads the outputs and Windows' current default, picks the anchor target, and lets
    /// OutputAnchor.Plan choose an action. An Anchor action that is allowed is staged for
    /// FinishAnchor and returns early. Every other path ends by setting IsAnchored, the held
    /// personal output, the plan default and the watched volume from what Windows reports.
    /// </summary>
    private void PlanAnchor(bool wanted, IReadOnlyList<AppInfo> apps, DateTime now)
    {
        if (_defaultOutput is null) return;
        var all = _defaultOutput!.OutputDevices();
        var physicalDefault = _defaultOutput!.DefaultOutputId();
        var target = OutputAnchor.ChooseAnchor(all, physicalDefault, _settings.File.ClockMaster);
        var previous = _settings.File.AnchorPrevious;
        bool phoneActive = apps.Any(a => Exclusions.IsPhone(a.Key, a.Name) && a.State == SessionState.Active);
        // Keeps the first-seen time while a phone app stays active and clears it once none is.
        _phoneOutputSince = phoneActive ? _phoneOutputSince ?? now : null;
        bool phoneBusy = OutputAnchor.PhoneBusy(false,
            _phoneOutputSince is { } since ? (now - since).TotalSeconds : null);
        var action = OutputAnchor.Plan(wanted, target?.Uid, physicalDefault,
            previous, _settings.File.AnchoredTo,
            IsRoutable(previous), phoneBusy);
        string? personal = physicalDefault;
        switch (action.Kind)
        {
        case AnchorActionKind.Anchor:
            // Staged only when show lock allows it, the target matches, and the retry time has
            // passed. IsAnchored is set before Windows moves. The early return leaves _planDefault
            // null and the volume not yet watched.
            if (AllowsAnchorAction(AnchorActionKind.Anchor) && target is not null && target.Uid == action.To && now >= _anchorRetryAfter)
            {
                _pendingAnchor = new PendingAnchor(target, action.Remember, physicalDefault);
                IsAnchored = true;
                AnchorDeviceNow = target;
                // The remembered output is used as the personal one if it is still a listed
                // output; otherwise the physical default is used.
                _heldPersonalUID = IsRoutable(action.Remember) ? action.Remember : physicalDefault!;
                return;
            }
            break;
        case AnchorActionKind.Restore:
            // Restoring is only tried when the output to restore is still listed.
            if (all.FirstOrDefault(d => d.Uid == action.To) is { } restore)
            {
                if (_defaultOutput!.SetDefaultOutput(restore.Uid))
                {
                    personal = _defaultOutput!.DefaultOutputId();
                    // Windows is read back, and the saved hold is cleared only when it really took
                    // the output.
                    if (personal == action.To)
                    {
                        SetAnchorState(null, null, false);
                        Note(now, "Windows output given back to " + restore.Name);
                    }
                    else Note(now, "Windows did not take " + restore.Name + " back as its output; trying again");
                }
                else Note(now, "could not give Windows' output back to " + restore.Name);
            }
            break;
        case AnchorActionKind.Forget:
            // Forgetting clears the saved hold without moving Windows' output.
            if (AllowsAnchorAction(AnchorActionKind.Forget))
            {
                SetAnchorState(null, null, false);
                Note(now, "stopped holding Windows' output (it was changed, or your output is gone)");
            }
            break;
        case AnchorActionKind.None:
        case AnchorActionKind.Wait:
            break;
        }
        // Anchored only when a hold is wanted and Windows' default already is the target.
        bool anchored = wanted && target is not null && personal == target.Uid;
        IsAnchored = anchored;
        AnchorDeviceNow = anchored ? target : null;
        var held = _settings.File.AnchorPrevious;
        // While anchored, the saved previous output counts as personal if still routable;
        // otherwise the physical default does.
        _heldPersonalUID = anchored && IsRoutable(held) ? held! : personal;
        _planDefault = personal;
        WatchVolume(MasterActive ? target?.Uid : null);

        // True only for a UID among the listed devices that is an output.
        bool IsRoutable(string? uid) =>
            uid is not null && all.Any(d => d.Uid == uid && d.IsOutput);
    }

    /// <summary>
    /// With no live routes the hold is applied at once. Otherwise a switch starts that mutes every
    /// live route for the quiet spell.
    /// </summary>
    private void FinishAnchor(DateTime now)
    {
        if (_pendingAnchor is not { } pending) return;
        _pendingAnchor = null;

        // Nothing of ours is live, so there is nothing to mute or hold.
        if (_live.Count == 0) { ApplyAnchor(pending, now); return; }

        _anchorSwitchId++;
        // The new switch takes the bumped id, so a later release or reset invalidates it.
        _anchorSwitch = new AnchorSwitch { Pending = pending, Id = _anchorSwitchId, QuietUntil = now + AnchorQuiet };
        foreach (var live in _live.Values)
        {
            // Only unmuted routes are touched; gain and balance are resent unchanged.
            if (!live.Muted) { _engine.SetLevels(live.RouteId, live.Gain, live.Balance, true); live.Muted = true; }
        }
    }

    /// <summary>
    /// The quiet phase ends by applying the hold and starting the settle. The settle phase ends by
    /// clearing the switch, restoring levels and requesting a reconcile.
    /// </summary>
    private void AdvanceAnchorSwitch(DateTime now)
    {
        if (_anchorSwitch is not { } s) return;
        if (s.SettleUntil is { } settleUntil)
        {
            if (now < settleUntil) return;
            _anchorSwitch = null;
            RestoreLevelsAfterSwitch();
            _reconcileRequested = true;
            return;
        }
        if (now < s.QuietUntil) return;
        // The settle is set even when the hold is skipped below, so routes still wait out the
        // settle before unmuting.
        s.SettleUntil = now + AnchorSettle;
        // Applied only if this switch is still current and the hold is still wanted and allowed.
        if (s.Id == _anchorSwitchId && _defaultOutput is not null && _settings.File.AnchorOutput && !IsPaused && !IsLocked && !IsSuspended)
            ApplyAnchor(s.Pending, now);
    }

    private void CancelAnchorSwitch()
    {
        if (_anchorSwitch is null) return;
        _anchorSwitch = null;
        RestoreLevelsAfterSwitch();
    }

    /// <summary>
    /// Routes with a pair from the last pass get their full levels back. The others only get their
    /// mute state, taken from their stored preference or else the automatic one.
    /// </summary>
    private void RestoreLevelsAfterSwitch()
    {
        foreach (var live in _live.Values)
        {
            if (_lastPairs.TryGetValue(live.Key, out var p)) { UpdateLevels(live, p); continue; }
            var pref = _settings.Preference(live.AppKey) ?? _autoPrefs.FirstOrDefault(p => string.Equals(p.AppKey, live.AppKey, StringComparison.OrdinalIgnoreCase));
            // A route with no preference found ends up unmuted.
            bool mute = pref is not null && MutedOf(pref);
            if (mute != live.Muted) { _engine.SetLevels(live.RouteId, live.Gain, live.Balance, mute); live.Muted = mute; }
        }
    }

    /// <summary>
    /// Saves the new hold before moving Windows, then reads the default back. If Windows did not
    /// take it, the saved state is put back, a retry is scheduled in 30 s, and the real default
    /// becomes the personal output.
    /// </summary>
    private void ApplyAnchor(PendingAnchor pending, DateTime now)
    {
        if (_defaultOutput is not { } control) return;
        var target = pending.Device;
        var previous = _settings.File.AnchorPrevious;
        var anchoredTo = _settings.File.AnchoredTo;
        bool movedSystemOutput = _settings.File.AnchorMovedSystemOutput;
        SetAnchorState(pending.Keep, target.Uid, false);
        if (!control.SetDefaultOutput(target.Uid)
            || control.DefaultOutputId() != target.Uid)
        {
            SetAnchorState(previous, anchoredTo, movedSystemOutput);
            _anchorRetryAfter = now + AnchorRetry;
            IsAnchored = false;
            AnchorDeviceNow = null;
            _heldPersonalUID = control.DefaultOutputId();
            PersonalDefaultOutputId = _heldPersonalUID;
            WatchVolume(null);
            Note(now, $"Windows did not take {target.Name} as its output; trying again in {AnchorRetry.TotalSeconds:0} s");
            return;
        }
        // Names the kept output, or "none" when there is none or it is not listed.
        string to = pending.Keep is { } keep ? control.OutputDevices().FirstOrDefault(d => d.Uid == keep)?.Name ?? "none" : "none";
        Note(now, $"Windows output held on {target.Name} for routing (your output: {to})");
        // Holds within the last 60 s are counted. With holds at 0, 20 and 50 s, the third one
        // trips the limit and delays the next try until 110 s.
        _anchorChanges.RemoveAll(t => now - t >= TimeSpan.FromSeconds(60));
        _anchorChanges.Add(now);
        if (_anchorChanges.Count >= 3)
        {
            _anchorRetryAfter = now + TimeSpan.FromSeconds(60);
            _anchorChanges.Clear();
            Note(now, "Windows' output keeps being changed by something else; holding off for a minute");
        }
        WatchVolume(target.Uid);
    }

    /// <summary>
    /// Builds automatic preferences that send every app not otherwise routed to the everything-else
    /// target, at full volume. It returns empty unless anchored and active, and also when no target
    /// is found.
    /// </summary>
    private List<AppRoutePreference> EverythingElsePrefs(IReadOnlyList<AppInfo> apps, IReadOnlyList<DeviceInfo> devices, IReadOnlyList<string> routed, IReadOnlySet<string> live)
    {
        if (!IsAnchored || IsPaused || IsSuspended || IsLocked) return [];
        var anchorUID = AnchorDeviceNow?.Uid;
        // When the held personal output is the anchor itself, there is no separate physical
        // default to offer.
        var physicalDefaultUID = _heldPersonalUID == anchorUID ? null : _heldPersonalUID;
        // Outputs from the fact already read for this pass — no per-tick read here.
        var outputs = devices.Where(d => !d.IsInput && d.State == DeviceState.Active)
            .Select(d => new AnchorDevice(0, d.Id, d.Name, Math.Max(1, d.Channels), "", false)).ToList();
        // The choice among the previous output, the anchor or a named UID follows the
        // EverythingElse setting.
        var target = OutputAnchor.EverythingElseTarget(_settings.File.EverythingElse, physicalDefaultUID, anchorUID, outputs);
        if (target == null) return [];
        var procs = apps.Select(a => new AnchorProcess((int)a.RootPid, a.Key, a.Name,
            a.State == SessionState.Active, a.IsProtected)).ToList();
        // The user's hide/unhide applies to everything else too.
        var exclusions = new Exclusions(Exclusions.Standard.ProtectedBundleIDs, null, _settings.File.UserHidden);
        // Each key becomes a preference for the target, named after the matching app or else the
        // key.
        return OutputAnchor.EverythingElse(procs, routed, live, exclusions)
            .Select(key => new AppRoutePreference
            {
                AppKey = key,
                DisplayName = apps.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase))?.Name ?? key,
                DeviceUID = target.Uid!,
                DeviceName = target.Name,
                Volume = 1f,
            })
            .ToList();
    }

    /// <summary>
    /// A change of watched output resets the baseline to that output's current gain, kept only when
    /// above zero. The master is then recomputed without reapplying gains.
    /// </summary>
    private void WatchVolume(string? uid)
    {
        if (uid != _volumeWatchedUid)
        {
            _volumeWatchedUid = uid;
            _masterBaseline = null;
            if (uid is not null && _defaultOutput?.ReadVolume(uid) is { } v)
            {
                float master = OutputAnchor.MasterGain(v.Scalar, v.Decibels, v.Muted);
                _masterBaseline = master > 0 ? master : null;
            }
        }
        UpdateMaster(apply: false);
    }

    /// <summary>
    /// Computes the master as the watched output's gain relative to the baseline, or 1 when no
    /// master applies. It returns true and updates MasterLevel only when the value moved, and
    /// reapplies gains only when apply is set.
    /// </summary>
    private bool UpdateMaster(bool apply)
    {
        float master = 1f;
        if (MasterActive && _volumeWatchedUid is { } uid)
        {
            float raw = _defaultOutput?.ReadVolume(uid) is { } v
                ? OutputAnchor.MasterGain(v.Scalar, v.Decibels, v.Muted)
                : 1f;
            // When a refresh finds no baseline and the gain is above zero, the baseline becomes 1,
            // so the raw gain is measured against unity.
            if (!_masterBaseline.HasValue && apply && raw > 0) _masterBaseline = 1f;
            master = OutputAnchor.RelativeMaster(raw, _masterBaseline);
        }
        if (master == MasterLevel) return false;
        MasterLevel = master;
        if (apply) ApplyDuck(); // the master is a multiplier on every live route, ducking included
        return true;
    }

    /// <summary>
    /// Releases the hold, then destroys every retiring and live route at once without fades.
    /// </summary>
    public void StopAll()
    {
        ReleaseDefaultOutput(DateTime.UtcNow);
        foreach (var r in _retiring) _engine.DestroyRoute(r.Route.RouteId);
        _retiring.Clear();
        foreach (var live in _live.Values) _engine.DestroyRoute(live.RouteId);
        _live.Clear();
    }

    /// Drops the denial backoff for this app so the next reconcile can route it again.
    public void ClearDenied(string appKey)
    {
        // Removes every denial whose key starts with the lowercased app key and "|", covering all
        // of that app's devices.
        foreach (var key in _denied.Keys.Where(k => k.StartsWith(appKey.ToLowerInvariant() + "|", StringComparison.OrdinalIgnoreCase)).ToList())
            _denied.Remove(key);
    }

    /// <summary>
    /// True while any of the app's pairs is still inside its backoff.
    /// </summary>
    public bool IsDenied(string appKey, DateTime now) =>
        _denied.Any(kv => kv.Key.StartsWith(appKey.ToLowerInvariant() + "|", StringComparison.OrdinalIgnoreCase) && now < kv.Value);

    public LiveRoute? LiveRouteFor(string appKey, string deviceId) =>
        _live.TryGetValue(KeyOf(appKey, deviceId), out var r) ? r : null;

    public IEnumerable<LiveRoute> LiveRoutesFor(string appKey) =>
        _live.Values.Where(r => string.Equals(r.AppKey, appKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The one route whose per-band meter is on; null when none is.
    /// </summary>
    private uint? _bandMeterRoute;

    /// Keep the focused app's per-band meter fed; stop the last one. At
    /// most one — measuring them all would be the same cost as drawing them all.
    public void SetBandMeterTarget(uint? routeId)
    {
        // Same target: nothing to do. Otherwise the old route's meter is turned off before the new
        // one's is turned on.
        if (_bandMeterRoute == routeId) return;
        if (_bandMeterRoute is { } old) _engine.SetBandMeters(old, false);
        _bandMeterRoute = routeId;
        if (routeId is { } now) _engine.SetBandMeters(now, true);
    }

    /// <summary>
    /// Routes this manager has turned visuals on for; SetVisualsTargets keeps it in step with the
    /// engine.
    /// </summary>
    private readonly HashSet<uint> _visualsRoutes = [];

    /// The routes whose visuals are turned on.
    public IReadOnlyCollection<uint> VisualsRoutes => _visualsRoutes;

    /// Turns visuals on for exactly these routes; asking again with the same set changes nothing.
    public void SetVisualsTargets(IEnumerable<uint> routeIds)
    {
        var wanted = routeIds.ToHashSet();
        // Routes outside the new set are turned off first; the list is copied because the set is
        // modified.
        foreach (var old in _visualsRoutes.Where(id => !wanted.Contains(id)).ToList())
        {
            _engine.SetVisuals(old, false);
            _visualsRoutes.Remove(old);
        }
        foreach (var id in wanted)
        {
            // Add returns false for routes already on, so only newly wanted routes are sent to the
            // engine.
            if (_visualsRoutes.Add(id)) _engine.SetVisuals(id, true);
        }
    }

    /// <summary>
    /// One switch in flight. Id is checked against the counter before applying, QuietUntil ends the
    /// muted spell, and SettleUntil stays null until the quiet spell has passed.
    /// </summary>
    private sealed class AnchorSwitch
    {
        public required PendingAnchor Pending { get; init; }
        public required int Id { get; init; }
        public required DateTime QuietUntil { get; init; }
        public DateTime? SettleUntil { get; set; }
    }
}
