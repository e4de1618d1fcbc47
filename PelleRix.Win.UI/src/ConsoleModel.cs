/*
 * Polls the audio engine for apps and devices on dispatcher timers, has RouteManager reconcile
 * live routes against the stored preferences, and turns the results into observable strip, device
 * and not-running lists. Reconcile runs every 3 s: it drains engine events, rereads apps and
 * devices, reconciles routes, updates the limit notice and raises device banners. Refresh runs
 * every second and rebuilds strip and device rows. ReadMeters runs every 50 ms and samples route
 * peaks, holding and decaying them for meters, glows and the master level. Edits go through
 * EnsurePreference and EnsureRoute, then Commit saves, clears a denied flag, reconciles and
 * refreshes. The timers run only between Start and Stop.
 */
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Licensing;
using PelleRix.Win.Core.Model;
using PelleRix.Win.Hotkeys;
using PelleRix.Win.NowPlaying;
using PelleRix.Win.Platform;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using EventLog = PelleRix.Win.Core.Model.EventLog;
using LicenseManager = PelleRix.Win.Core.Licensing.LicenseManager;
using WinDispatcher = System.Windows.Threading.Dispatcher;

namespace PelleRix.Win.UI;

/// <summary>The console: what is playing, what is routed, whether it is allowed. Owns no audio;
/// the router is reconciled on a timer because devices and apps keep changing on their own.</summary>
public sealed partial class ConsoleModel : INotifyPropertyChanged
{
    /// <summary>
    /// NowPlayingText.Line shortens each strip's now-playing line to this many characters.
    /// </summary>
    const int NowPlayingMaxChars = 60;
    NowPlayingWatcher? _nowPlaying;   // null until Start; disposed in Stop
    /// <summary>
    /// All five timers are created in the constructor. Start starts four of them; the duck timer is
    /// started and stopped only by UpdateDuckTimer.
    /// </summary>
    readonly DispatcherTimer _reconcileTimer, _refreshTimer, _meterTimer, _retireTimer, _duckTimer;
    /// <summary>
    /// True between Start and Stop, so UpdateDuckTimer cannot restart the duck timer while the
    /// console is stopped.
    /// </summary>
    bool _duckAllowed;
    // --- Route health: read from the engine's counters ------------
    const double RebuildWindowSeconds = 10;   // a route gone this long starts over instead of counting as a rebuild
    /// <summary>
    /// Created on first use by DeviceFormats, as a MixFormatReader over the engine.
    /// </summary>
    IDeviceFormatReader? _deviceFormatReader;
    /// <summary>
    /// Backing field for UserPresets, filled on first read.
    /// </summary>
    UserPresetStore? _userPresets;
    /// <summary>
    /// Backing field for EqSuggestionDismissals, filled on first read.
    /// </summary>
    EqSuggestionDismissals? _eqSuggestionDismissals;
    /// <summary>
    /// Set once a CheckPermission verdict comes back granted, and passed into every later verdict.
    /// </summary>
    bool _permissionHeard;
    /// <summary>
    /// Null means not read yet; CompleteOnboarding overwrites it with the current version.
    /// </summary>
    int? _onboardingCompleted;                // the completed setup-guide version, read once
    /// <summary>
    /// The chime last started, kept so the next PlayTestChime can stop and dispose it before
    /// playing again.
    /// </summary>
    System.Media.SoundPlayer? _chimePlayer;
    /// <summary>The property name raised whenever a strip's colour or link group changes.</summary>
    public const string StripStylesChangedName = "StripStyles";
    /// <summary>
    /// Created by the first ScheduleLinkRefresh and reused after that.
    /// </summary>
    DispatcherTimer? _linkRefreshTimer;
    /// <summary>The undo recording: undo/redo of the settings edits. It exists only while recording is on.</summary>
    UndoRecorder? _undo;
    /// <summary>
    /// True while ApplyHistory writes the settings, so ObserveForUndo ignores the reconciles it
    /// triggers instead of recording the restore as a new edit.
    /// </summary>
    bool _applyingHistory;

    // --- Speaker alignment: the engine surfaces --
    public IAlignmentEngine AlignmentEngine { get => _alignmentEngine; set { _alignmentEngine = value ?? NoAlignmentEngine.Instance; Changed(nameof(AlignmentCapabilities)); } }
    /// <summary>
    /// The setter swaps null for NoAlignmentEngine, so this read always has an engine to ask.
    /// </summary>
    public AlignmentCapabilities AlignmentCapabilities => _alignmentEngine.Capabilities;
    public bool AlignOutputs => Settings.File.AlignOutputs;

    public void SetAlignOutputs(bool on)
    {
        // AlignmentRules changes the settings file itself and returns the line to log, or null
        // when nothing changed.
        var line = AlignmentRules.SetAlignOutputs(Settings.File, on);
        if (line == null) return;                    // refused engine or same value: nothing to say
        // Commit saves, reconciles and refreshes, so the router takes up the new alignment at
        // once.
        Log(line); Changed(nameof(AlignOutputs)); Commit();
    }

    /// <summary>One speaker's delay, read straight out of the settings file.</summary>
    public int SpeakerDelay(string uid) => AlignmentRules.SpeakerDelay(Settings.File, uid);

    /// <summary>
    /// Commits only when the rules report a change, so setting the same delay again writes nothing.
    /// </summary>
    public void SetSpeakerDelay(string uid, int ms)
    {
        // OutputName passes the connected device's name, or null when the uid is empty or unknown.
        var line = AlignmentRules.SetSpeakerDelay(Settings.File, uid, OutputName(uid), ms);
        if (line == null) return;                    // refused engine or same value
        // The raised name is SpeakerDelay, which here is a method and not a property.
        Log(line); Changed(nameof(SpeakerDelay)); Commit();
    }

    /// <summary>The speakers any app is routed to right now.</summary>
    public IReadOnlySet<string> SpeakersInUse()
        => Routes.Live.Values.Select(r => r.DeviceId).Where(id => id.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>The connected playback devices, by name, with their IDs.</summary>
    public IReadOnlyList<(string Uid, string Name)> AlignmentOutputs()
        => _devices.Where(d => !d.IsInput && d.State == DeviceState.Active)
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(d => (d.Id, d.Name)).ToList();

    /// <summary>True while a playback device with this UID is connected.</summary>
    public bool OutputConnected(string uid)
        => _devices.Any(d => !d.IsInput && d.State == DeviceState.Active && d.Id == uid);

    /// <summary>Stores measured delays, logs the rules' line and returns it.</summary>
    public string ApplyCalibration(IReadOnlyDictionary<string, int> delays,
                                   IReadOnlyDictionary<string, string> names)
    {
        // Unlike the single setters, nothing here returns early: the rules' line is always logged
        // and Commit always runs.
        var line = AlignmentRules.ApplyCalibration(Settings.File, delays, names);
        Log(line); Changed(nameof(AlignOutputs)); Changed(nameof(SpeakerDelay)); Commit();
        return line;
    }

    // --- Clock policy: which clock the apps play on -----------------------------

    /// <summary>The chosen route-clock mode, straight from the settings file.</summary>
    public RouteClockMode CurrentRouteClock => Settings.File.RouteClockMode;

    /// <summary>Stores the clock policy and logs the line.</summary>
    public void SetRouteClock(RouteClockMode mode)
    {
        // A repeat of the current mode writes, logs and reconciles nothing.
        if (mode == CurrentRouteClock) return;           // same value: nothing to do, nothing to say
        Settings.File.RouteClockMode = mode;
        // The line comes from the rules and is logged before Commit saves and reconciles.
        Log(AlignmentRules.RouteClockLine(mode));
        Changed(nameof(CurrentRouteClock));
        Commit();
    }

    // --- Master marker: the device that holds the aligned clock ----------

    /// <summary>The Master marker's device UID.</summary>
    public string ClockMaster => Settings.File.ClockMaster;

    /// <summary>Whether the Master marker is on at all.</summary>
    public bool ClockMasterEnabled => AlignmentRules.ClockMasterEnabled(Settings.File);

    /// <summary>Stores a chosen Master device; returns the rules' verdict.</summary>
    public bool SetClockMaster(string uid)
    {
        // The rules return whether the choice stands and an optional line. A line is logged even
        // when the choice is refused.
        var (ok, line) = AlignmentRules.SetClockMaster(Settings.File, uid, OutputName(uid));
        if (line != null) Log(line);
        // Returns without saving or notifying on a refusal, and also on an accepted choice that
        // came with no line.
        if (!ok || line == null) return ok;
        Changed(nameof(ClockMaster)); Commit();
        return true;
    }

    /// <summary>The picker rows: playback devices.</summary>
    public IReadOnlyList<(string Uid, string Name)> ClockMasterChoices() => AlignmentOutputs();

    /// <summary>The named device's name, null for an empty UID or an unknown one.</summary>
    string? OutputName(string uid)
        => !string.IsNullOrEmpty(uid) ? _devices.FirstOrDefault(d => d.Id == uid)?.Name : null;

    /// <summary>Registers this console's per-output chip features; a feature the engine cannot serve
    /// is registered as null.</summary>
    public void RegisterOutputChipFeatures()
    {
        // Fills the shared OutputChipFeatures.Current instance with adapters over this console.
        // Running it again replaces what an earlier call registered.
        var f = OutputChipFeatures.Current;
        // The delay adapter is registered only when the alignment engine reports speaker-delay
        // support.
        f.Delay = AlignmentCapabilities.SpeakerDelay ? new ChipDelay(this) : null;
        // Bass split and channel send need engine API version 3 or later; an older engine leaves
        // both features null.
        bool v3 = Engine.ApiVersion >= 3;
        f.BassSplit = v3 ? new ChipBassSplit(this) : null;
        f.ChannelSend = v3 ? new ChipChannelSend(this) : null;
    }

    /// <summary>
    /// Adapts the console's speaker-delay methods to the chip's delay feature.
    /// </summary>
    sealed class ChipDelay(ConsoleModel m) : ISpeakerDelayFeature
    {
        public string? SpeakerFor(string chipUid)
        {
            // The system-default chip resolves to the personal default output, falling back to the
            // engine's default device. A null or empty result gives null, so there is no speaker
            // to delay.
            var uid = chipUid == "@system-default" ? m.Routes.PersonalDefaultOutputId ?? m.Engine.DefaultDeviceId() : chipUid;
            return uid is { Length: > 0 } ? uid : null;
        }
        public int Delay(string speakerUid) => m.SpeakerDelay(speakerUid);
        public void SetDelay(string speakerUid, int ms)
        {
            // Skips an unchanged value, because SetSpeakerDelay commits, reconciles and refreshes
            // on every change.
            if (ms != m.SpeakerDelay(speakerUid)) m.SetSpeakerDelay(speakerUid, ms);
        }
    }

    /// <summary>
    /// Adapts per-output crossover settings to the chip's bass-split feature, keyed by app and
    /// output.
    /// </summary>
    sealed class ChipBassSplit(ConsoleModel m) : IBassSplitFeature
    {
        public BassSplitChoice? Split(string appKey, string outputUid)
        {
            var pref = m.Settings.Preference(appKey);
            // An app without a preference has no split.
            var c = pref is null ? null : CrossoverSettings.CrossoverFor(pref, outputUid);
            // A stored Low crossover at 80 Hz becomes BassSplitChoice(true, 80); a High one gives
            // false for the first value.
            return c is null ? null : new BassSplitChoice(c.Role == CrossoverRole.Low, c.Hz);
        }
        public void SetSplit(string appKey, string outputUid, BassSplitChoice? split)
        {
            var pref = m.Settings.Preference(appKey);
            // No preference is created here, so an app that was never configured cannot take a
            // split.
            if (pref is null) return;
            // A null choice becomes a null crossover, which clears the split for this output.
            Crossover? c = split is { } s ? new Crossover(s.Low ? CrossoverRole.Low : CrossoverRole.High, s.Hz) : null;
            if (Equals(CrossoverSettings.CrossoverFor(pref, outputUid), c)) return;      // no change, no write
            // SetCrossover can refuse the change, and then nothing is committed.
            if (!CrossoverSettings.SetCrossover(pref, c, outputUid)) return;
            // Commit with the app key also clears the app's denied state before reconciling.
            m.Commit(appKey);
        }
    }

    sealed class ChipChannelSend(ConsoleModel m) : IChannelSendFeature
    {
        /// <summary>
        /// ChannelSend.Parse normalises the text first. Anything other than left, right or mono
        /// maps to Stereo.
        /// </summary>
        static ChannelMode ModeOf(string mode) => ChannelSend.Parse(mode) switch
        {
            "left" => ChannelMode.Left, "right" => ChannelMode.Right, "mono" => ChannelMode.Mono, _ => ChannelMode.Stereo
        };
        public string Mode(string appKey, string outputUid)
        {
            var pref = m.Settings.Preference(appKey);
            // An app without a preference reads as stereo.
            var mode = pref is null ? ChannelMode.Stereo : ChannelModeSettings.ChannelModeFor(pref, outputUid);
            // The returned text round-trips through ModeOf, so the chip can hand it back to
            // SetMode unchanged.
            return mode switch
            {
                ChannelMode.Left => "left", ChannelMode.Right => "right", ChannelMode.Mono => "mono", _ => "stereo"
            };
        }
        public void SetMode(string appKey, string outputUid, string mode)
        {
            var pref = m.Settings.Preference(appKey);
            // As with bass split, SetMode never creates a preference.
            if (pref is null) return;
            var v = ModeOf(mode);
            // An unchanged mode skips the write and the reconcile.
            if (ChannelModeSettings.ChannelModeFor(pref, outputUid) == v) return;
            // A refused mode is not committed.
            if (!ChannelModeSettings.SetChannelMode(pref, v, outputUid)) return;
            m.Commit(appKey);
        }
    }

    public IAudioEngine Engine { get; }
    public Settings Settings { get; }
    public RouteManager Routes { get; }
    public LicenseManager Licence { get; }
    /// <summary>
    /// The text logger passed to the constructor. Settings saves, the router and every log line
    /// here go through it.
    /// </summary>
    public Action<string> Log { get; }

    /// <summary>The device arrived/removed banner; null when none is showing.</summary>
    public BannerText? Banner { get; private set; }

    /// <summary>True while routing is neither paused nor locked.</summary>
    public bool RoutingOn => !Routes.IsPaused && !Routes.IsLocked;

    /// <summary>The summed playback level across the console, updated on the meter tick.</summary>
    public StereoLevel Master { get; private set; }
    /// <summary>Raised on the meter timer's tick.</summary>
    public event Action? MetersTicked;

    /// <summary>Seconds on one clock for the whole UI.</summary>
    public double Seconds => _clock.Elapsed.TotalSeconds;
    /// <summary>True when Windows "Show animations" is off.</summary>
    public static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;
    /// <summary>Raised on the meter timer when the music glow changes something visible.</summary>
    public event Action? MusicGlowChanged;

    /// <summary>
    /// Starts from the settings file's VisualsEnabled; SetVisuals and VisualsDidClose change it and
    /// write it back.
    /// </summary>
    public bool VisualsOn { get; private set; }
    /// <summary>Whether the visuals surface is actually drawing right now.</summary>
    public bool VisualsShown { get; private set; }
    /// <summary>The remembered visuals source; empty is the master.</summary>
    public string VisualsSource { get; set; }

    /// <summary>
    /// Raised through Changed, mostly with names given by nameof.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Raised when a device arrives (true) or goes away (false).</summary>
    public event Action<bool>? DeviceGlowRequested;

    /// <summary>
    /// CallerMemberName fills in the calling member's name when no name is passed.
    /// </summary>
    void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Never null: it starts at NoAlignmentEngine, and the AlignmentEngine setter substitutes that
    /// for null.
    /// </summary>
    IAlignmentEngine _alignmentEngine = NoAlignmentEngine.Instance;
    /// <summary>
    /// The running, unhidden, search-matched apps. Merge updates entries in place, so bound rows
    /// keep their StripEntry objects across refreshes.
    /// </summary>
    public ObservableCollection<StripEntry> Strips { get; } = new ObservableCollection<StripEntry>();
    /// <summary>
    /// Active playback devices. Unlike the strip lists, Refresh clears and refills this one every
    /// time.
    /// </summary>
    public ObservableCollection<DeviceEntry> Devices { get; } = new ObservableCollection<DeviceEntry>();
    /// <summary>
    /// Remembered apps that are not running and not hidden. The search text does not filter them.
    /// </summary>
    public ObservableCollection<StripEntry> NotRunning { get; } = new ObservableCollection<StripEntry>();
    /// <summary>
    /// Rewritten on every Reconcile, which raises its change even when the text is the same. Undo
    /// recording uses that event as its observation point.
    /// </summary>
    public string LimitNotice { get; private set; } = "";
    public string StatusText { get; private set; } = "";
    /// <summary>
    /// Read and trimmed on the next Refresh; only running strips are filtered, by a
    /// case-insensitive name match.
    /// </summary>
    public string SearchText { get; set; } = "";
    public MeterGlow MasterGlowLeft { get; } = new MeterGlow();
    public MeterGlow MasterGlowRight { get; } = new MeterGlow();
    /// <summary>
    /// The decayed stereo level per app key, case-insensitive. Keys drop out once their level falls
    /// below the 0.0005 threshold in ReadMeters.
    /// </summary>
    readonly Dictionary<string, StereoLevel> _held = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One glow per app key, made on demand by GlowFor and pruned in ReadMeters once idle and
    /// unused.
    /// </summary>
    readonly Dictionary<string, MeterGlow> _glows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Started at construction; Seconds and every glow and health timestamp read this one clock.
    /// </summary>
    readonly Stopwatch _clock = Stopwatch.StartNew();
    public MusicGlow MusicGlow { get; } = new MusicGlow(null);
    /// <summary>
    /// The dispatcher of the constructing thread. NoteEvent and now-playing updates are moved onto
    /// it, and the link refresh timer runs on it.
    /// </summary>
    readonly WinDispatcher _dispatcher = WinDispatcher.CurrentDispatcher;
    /// <summary>
    /// Snapshot from the engine, replaced on each Reconcile and read by Refresh, meters and the
    /// set-up lists in between.
    /// </summary>
    IReadOnlyList<AppInfo> _apps = Array.Empty<AppInfo>();
    IReadOnlyList<DeviceInfo> _devices = Array.Empty<DeviceInfo>();
    /// <summary>
    /// Active output ids already announced, with ordinal, case-sensitive comparison. Start seeds
    /// it, so devices present at launch raise no banner.
    /// </summary>
    HashSet<string> _knownDeviceIds = new HashSet<string>();
    /// <summary>
    /// When an unannounced device was first seen, so its announcement can wait 1.5 s.
    /// </summary>
    readonly Dictionary<string, DateTime> _arrivalSeen = new Dictionary<string, DateTime>();
    public IReadOnlyList<HotKeyResult> LastHotKeyResults { get; set; } = Array.Empty<HotKeyResult>();
    /// <summary>
    /// Formats per device id, reread at most once a second by ReadDeviceFormats.
    /// </summary>
    IReadOnlyDictionary<string, DeviceFormat> _deviceFormats = new Dictionary<string, DeviceFormat>();
    /// <summary>
    /// Negative infinity makes the first ReadDeviceFormats call read at once.
    /// </summary>
    double _deviceFormatsReadAt = double.NegativeInfinity;
    readonly RouteHealthSampler _healthSampler = new RouteHealthSampler();
    readonly RouteHealthTracker _healthTracker = new RouteHealthTracker();
    readonly ShowCounters _showCounters = new ShowCounters();
    /// <summary>
    /// The last route id seen per route key. A missing key counts as a start, and a different id
    /// counts as a rebuild.
    /// </summary>
    readonly Dictionary<string, uint> _lastRouteIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When a route key was first missed. After RebuildWindowSeconds the key is forgotten, so its
    /// return counts as a new start.
    /// </summary>
    readonly Dictionary<string, double> _routeGoneAt = new(StringComparer.OrdinalIgnoreCase);
    public EventLog EventLog { get; } = new EventLog(500, EventLog.SystemNames());
    /// <summary>
    /// Decides which of the currently clipped keys produce a limiter event on a given tick.
    /// </summary>
    readonly LimiterEventGate _limiterEvents = new LimiterEventGate();
    /// <summary>
    /// Device names remembered while connected, so a departure event can still name the device
    /// after it disappears.
    /// </summary>
    readonly Dictionary<string, string> _eventDeviceNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tracks linked fader rides. It is reset whenever a link group changes or a fader moves alone.
    /// </summary>
    readonly LinkMoveTracker _linkMove = new LinkMoveTracker();

    /// <summary>
    /// Wires the router to the settings, logger, default output and event log. It restores glow and
    /// visuals choices and the licence lock, and builds the timers. Nothing runs until Start.
    /// </summary>
    public ConsoleModel(IAudioEngine engine, Settings settings, LicenseManager licence, Action<string> log)
    {
        Engine = engine;
        Settings = settings;
        Licence = licence;
        Log = log;
        Routes = new RouteManager(engine, settings, log);
        Routes.DefaultOutput = new WindowsDefaultOutput(log);
        // Router notes reach the event log with alsoLog false, so they are not copied into the
        // text log.
        Routes.Noted = (kind, text, at) => NoteEvent(kind, text, at, false);
        MusicGlow.FollowsMusic = settings.File.GlowFollowsMusic;
        // Any stored colour choice other than "gold" turns random colours on.
        MusicGlow.RandomColours = settings.File.GlowColours != "gold";
        VisualsOn = settings.File.VisualsEnabled;
        // Routing stays locked until the licence reports it is unlocked.
        Routes.IsLocked = !licence.State.Unlocked;
        // A licence change logs an event only when the lock actually flips, but it always
        // reconciles and refreshes.
        licence.Changed += () =>
        {
            bool locked = !licence.State.Unlocked;
            if (locked != Routes.IsLocked) NoteEvent(EventLogKind.System, EventWording.Licence(locked));
            Routes.IsLocked = locked;
            Reconcile();
            Refresh();
        };
        // Devices and apps come and go without telling the model, so routes are reconciled every 3
        // s.
        _reconcileTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _reconcileTimer.Tick += (_, _) => Reconcile();
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refreshTimer.Tick += (_, _) => Refresh();
        _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _meterTimer.Tick += (_, _) => ReadMeters();
        // Advances retiring routes and serves the router's own reconcile requests every 20 ms, so
        // those do not wait for the 3-second timer.
        _retireTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        _retireTimer.Tick += (_, _) =>
        {
            if (Routes.RetiringCount > 0) Routes.AdvanceRetiring(DateTime.UtcNow);
            if (Routes.TakeReconcileRequest())
            {
                Reconcile();
                Refresh();
            }
        };
        // Created here but started only by UpdateDuckTimer, when ducking is wanted.
        _duckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Duck.Tick) };
        _duckTimer.Tick += (_, _) => DuckTick();
    }

    public void Start()
    {
        // Seeded from the engine directly, because _devices is still empty before the first
        // Reconcile.
        _knownDeviceIds = Engine.Devices().Where(d => !d.IsInput && d.State == DeviceState.Active).Select(d => d.Id).ToHashSet();
        // Reconcile comes first, so Refresh builds strips from fresh app and device snapshots.
        Reconcile();
        Refresh();
        _reconcileTimer.Start();
        _refreshTimer.Start();
        _meterTimer.Start();
        _retireTimer.Start();
        // Set before UpdateDuckTimer, which refuses to start the timer while it is false.
        _duckAllowed = true;
        UpdateDuckTimer();
        // The null check keeps a second Start from creating a second watcher.
        if (_nowPlaying == null)
        {
            _nowPlaying = new NowPlayingWatcher();
            _nowPlaying.Changed += OnNowPlayingChanged;
            _nowPlaying.Start();
        }
    }

    void OnNowPlayingChanged(IReadOnlyList<NowPlayingInfo> list)
    {
        // The watcher's callback may arrive on another thread. InvokeAsync makes the swap on the
        // UI dispatcher, where Refresh and ApplyNowPlaying read the list.
        _dispatcher.InvokeAsync(() =>
        {
            // An update queued before Stop finds the watcher gone and is dropped.
            if (_nowPlaying == null) return;
            _nowPlayingList = list;
            ApplyNowPlaying();
        });
    }

    void ApplyNowPlaying()
    {
        // Each strip picks its line from the whole session list by its app key.
        foreach (var strip in Strips)
            strip.SetNowPlayingLine(NowPlayingText.Line(NowPlayingMatcher.Pick(_nowPlayingList, strip.Key, false), NowPlayingMaxChars));
    }

    public void Stop()
    {
        _reconcileTimer.Stop();
        _refreshTimer.Stop();
        _meterTimer.Stop();
        _retireTimer.Stop();
        // Cleared before the duck timer stops, so no later UpdateDuckTimer call can start it
        // again.
        _duckAllowed = false;
        _duckTimer.Stop();
        if (_nowPlaying != null)
        {
            _nowPlaying.Changed -= OnNowPlayingChanged;
            // Unsubscribed before disposal, so the watcher cannot call back into a stopped model.
            _nowPlaying.Dispose();
            _nowPlaying = null;
        }
        // Visuals targets are emptied before every route is stopped.
        Routes.SetVisualsTargets(Array.Empty<uint>());
        Routes.StopAll();
    }

    public void Reconcile()
    {
        // Engine events are drained first; only RouteFailed is written to the log.
        foreach (var e in Engine.PollEvents()) HandleEvent(e);
        _apps = Engine.Apps();
        _devices = Engine.Devices();
        // The router works from the snapshots just read and the engine's current default device.
        Routes.Reconcile(_apps, _devices, Engine.DefaultDeviceId(), DateTime.UtcNow);
        int deferred = Routes.DeferredKeys.Count;
        // With 3 deferred pairs this reads "Over the limit: 3 app-and-speaker pairs wait until one
        // is freed (at most 100 at once)."; with none it is empty.
        LimitNotice = deferred != 0
            ? $"Over the limit: {deferred} app-and-speaker pair{(deferred == 1 ? "" : "s")} wait until one is freed (at most 100 at once)."
            : "";
        Changed(nameof(LimitNotice));
        // Runs after the new device snapshot, so arrivals and removals are judged against it.
        NoticeDeviceChanges();
    }

    void HandleEvent(EngineEvent e)
    {
        if (e.Kind == EventKind.RouteFailed)
            Log($"engine: a route to {e.Id} failed ({(EngineResult)e.Code})");
    }

    /// <summary>
    /// Compares the active outputs against the announced set. It debounces arrivals, announces
    /// removals at once, and retires the banner after 8 s.
    /// </summary>
    void NoticeDeviceChanges()
    {
        var now = DateTime.UtcNow;
        var active = _devices.Where(d => !d.IsInput && d.State == DeviceState.Active).ToDictionary(d => d.Id, d => d);
        foreach (var id in active.Keys)
        {
            // A known device drops any pending arrival time.
            if (_knownDeviceIds.Contains(id)) { _arrivalSeen.Remove(id); continue; }
            // The first sighting only records the time.
            if (!_arrivalSeen.TryGetValue(id, out var firstSeen)) { _arrivalSeen[id] = now; continue; }
            // When only the 3-second timer calls Reconcile, a new device is announced on the
            // second reconcile that sees it, since 3 s is already past 1.5 s.
            if (now - firstSeen < TimeSpan.FromSeconds(1.5)) continue;   // wait until the device has settled
            _knownDeviceIds.Add(id);
            _arrivalSeen.Remove(id);
            var device = active[id];
            NoteDeviceArrived(device);
            // The banner offers the first playing, unprotected app as the one to route to the new
            // device.
            var playing = _apps.FirstOrDefault(a => a.IsPlaying && !a.IsProtected);
            var text = playing != null
                ? device.Name + " is available. Route " + playing.Name + " here?"
                : device.Name + " is available.";
            // Arrival banners carry the device id and name that RouteFromBanner needs.
            Banner = new BannerText(text, device.Id, device.Name, true, now);
            Changed(nameof(Banner));
            DeviceGlowRequested?.Invoke(true);
        }
        // Iterates a copy, because announced devices are removed from the set inside the loop.
        foreach (var id in _knownDeviceIds.ToList())
        {
            if (active.ContainsKey(id)) continue;
            _knownDeviceIds.Remove(id);
            NoteDeviceDeparted(id);
            // The app keys with a live route on the departed device, each listed once.
            var apps = Routes.Live.Values.Where(r => r.DeviceId == id).Select(r => r.AppKey).Distinct().ToList();
            var text = apps.Count != 0
                ? $"A speaker went away; {string.Join(", ", apps)} keep{(apps.Count == 1 ? "s" : "")} playing on their other outputs."
                : "An audio device was removed.";
            // A removal banner has no device id, so RouteFromBanner ignores it.
            Banner = new BannerText(text, null, null, false, now);
            Changed(nameof(Banner));
            DeviceGlowRequested?.Invoke(false);
        }
        RememberEventDeviceNames();
        // Banner age is checked only when Reconcile runs, so a banner can outlast 8 s by up to one
        // reconcile interval.
        if (Banner != null && now - Banner.ShownAt > TimeSpan.FromSeconds(8)) DismissBanner();
    }

    public void DismissBanner()
    {
        Banner = null;
        Changed(nameof(Banner));
    }

    /// <summary>
    /// Converts gain to dB, with 0 or less as −60. For example, a gain of 1 gives 0 dB and 0.5
    /// gives about −6.02 dB.
    /// </summary>
    static float DbOf(float gain) => gain <= 0f ? -60f : (float)(20 * Math.Log10(gain));

    /// <summary>
    /// Rebuilds the strip, not-running and device rows from the current snapshots and preferences,
    /// then updates the status text and samples route health.
    /// </summary>
    public void Refresh()
    {
        var now = DateTime.UtcNow;
        var hidden = Settings.UserHidden;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var running = new List<StripEntry>();
        // Playing apps come first, then the rest by name. Protected apps never get a strip.
        foreach (var app in _apps.Where(a => !a.IsProtected).OrderByDescending(a => a.IsPlaying).ThenBy(a => a.Name))
        {
            // seen keeps an app key listed twice to one strip, and hidden apps are skipped.
            if (!hidden.Contains(app.Key) && seen.Add(app.Key))
                running.Add(Build(app.Key, app.Name, app, Settings.Preference(app.Key), now));
        }
        var notRunning = new List<StripEntry>();
        // Remembered apps that are running, or hidden, are left out of this list.
        foreach (var pref in Settings.File.Routes)
        {
            if (!seen.Contains(pref.AppKey) && !hidden.Contains(pref.AppKey))
                notRunning.Add(Build(pref.AppKey, pref.DisplayName.Length > 0 ? pref.DisplayName : pref.AppKey, null, pref, now));
        }
        // The search filter runs after seen is filled, so a running app that fails the search does
        // not fall into the not-running list.
        var query = SearchText.Trim();
        if (query.Length > 0)
            running = running.Where(s => s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        // Merge keeps the existing entry objects wherever the key survives.
        Merge(Strips, running);
        Merge(NotRunning, notRunning);
        // Reapplied because strips built just now carry no now-playing line.
        ApplyNowPlaying();
        // Counts live routes per device id for each device row.
        var byDevice = Routes.Live.Values.GroupBy(r => r.DeviceId).ToDictionary(g => g.Key, g => g.Count());
        // Detail example: 44100 Hz, 2 channels on the default device gives "44.1 kHz · 2 ch ·
        // default"; 48000 Hz gives "48 kHz".
        var devices = _devices.Where(d => !d.IsInput && d.State == DeviceState.Active)
            .OrderByDescending(d => d.IsDefault).ThenBy(d => d.Name)
            .Select(d => new DeviceEntry
            {
                Id = d.Id, Name = d.Name, IsDefault = d.IsDefault, FormFactor = d.FormFactor,
                RouteCount = byDevice.TryGetValue(d.Id, out var count) ? count : 0,
                Detail = $"{d.SampleRate / 1000d:0.#} kHz · {d.Channels} ch{(d.IsDefault ? " · default" : "")}"
            }).ToList();
        Replace(Devices, devices);
        // Locked wins over paused, and paused wins over the route count.
        StatusText = Routes.IsLocked ? Licence.State.Text + " · routing locked"
            : Routes.IsPaused ? "Routing paused · every app plays where Windows sends it"
            : $"{Routes.Live.Count} route{(Routes.Live.Count == 1 ? "" : "s")} · {Licence.State.Text}";
        // Health and counter sampling rides on every Refresh.
        SampleDeviceInfo();
        Changed(nameof(StatusText));
        Changed(nameof(RoutingOn));
    }

    /// <summary>
    /// Clears and refills, so every bound item is replaced.
    /// </summary>
    static void Replace<T>(ObservableCollection<T> target, List<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>Updates the existing entries in place when the order is unchanged; otherwise rebuilds
    /// the list, reusing the entries that survive.</summary>
    static void Merge(ObservableCollection<StripEntry> target, List<StripEntry> items)
    {
        // The same keys in the same order, compared case-insensitively, means each entry is
        // updated in place and the collection raises no change.
        if (target.Count == items.Count
            && target.Select(t => t.Key).SequenceEqual(items.Select(i => i.Key), StringComparer.OrdinalIgnoreCase))
        {
            for (int k = 0; k < items.Count; k++) target[k].CopyFrom(items[k]);
            return;
        }
        // TryAdd keeps the first entry when a key appears twice.
        var existing = new Dictionary<string, StripEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in target) existing.TryAdd(e.Key, e);
        var merged = new List<StripEntry>(items.Count);
        foreach (var item in items)
        {
            if (existing.TryGetValue(item.Key, out var old))
            {
                old.CopyFrom(item);
                merged.Add(old);
            }
            else merged.Add(item);
        }
        // Order changed or count differs: the list is rebuilt, with surviving entries reused and
        // new ones added.
        Replace(target, merged);
    }

    /// <summary>
    /// Builds one strip row from an app snapshot (null when not running) and its preference (null
    /// when never configured).
    /// </summary>
    StripEntry Build(string key, string name, AppInfo? app, AppRoutePreference? pref, DateTime now)
    {
        var live = Routes.LiveRoutesFor(key).ToList();
        var chips = new List<OutputChip>();
        if (pref != null)
        {
            foreach (var o in pref.Outputs)
            {
                // The system-default chip resolves to the personal default output, else the engine
                // default, only to test whether a live route plays there.
                var resolved = o.Uid == "@system-default" ? Routes.PersonalDefaultOutputId ?? Engine.DefaultDeviceId() : o.Uid;
                bool isLive = resolved != null && live.Any(r => r.DeviceId == resolved);
                // A connected device's current name wins over the name stored in the preference.
                var chipName = o.Uid == "@system-default"
                    ? "System Default"
                    : _devices.FirstOrDefault(d => d.Id == o.Uid)?.Name ?? o.Name;
                chips.Add(new OutputChip { Uid = o.Uid, Name = chipName, IsLive = isLive, Level = o.EffectiveVolume, UsesEqualizer = o.EffectiveEqualizer.IsActive });
            }
        }
        // A strip counts as routed only with a live route while routing is neither paused nor
        // locked.
        bool routed = live.Count > 0 && !Routes.IsPaused && !Routes.IsLocked;
        bool eq = pref?.HasActiveEqualizer ?? false;
        bool playing = app?.IsPlaying ?? false;
        bool muted = pref?.IsMuted ?? false;
        var strip = new StripEntry
        {
            Key = key, Name = name, RootPid = app?.RootPid ?? 0u, IsRunning = app != null, IsPlaying = playing,
            IsRouted = routed, IsDenied = Routes.IsDenied(key, now), VolumeDB = DbOf(pref?.Volume ?? 1f), Muted = muted,
            Balance = pref?.EffectiveBalance ?? 0f, UsesEqualizer = eq, Outputs = chips,
            Glow = NativeAudioEngine.StripGlow(playing, routed, muted, eq), RedZone = GlowFor(key)
        };
        // Carries the held meter level over, so a freshly built strip does not start silent.
        if (_held.TryGetValue(key, out var level)) strip.SetMeters(level, level.Peak);
        // Status order: not running, then denied, then routed (playing or quiet), then no outputs,
        // then paused, otherwise waiting.
        strip.Status = app == null ? "Not running"
            : Routes.IsDenied(key, now) ? "Could not start · Try Again"
            : routed ? (playing ? "Playing" : "Routed, quiet")
            : chips.Count == 0 ? "Plays where Windows sends it"
            : Routes.IsPaused ? "Paused" : "Waiting";
        return strip;
    }

    /// <summary>
    /// Each 50 ms tick gathers route peaks per app and decays held levels. It then updates glows
    /// and strips, the master level, music glow and visuals targets.
    /// </summary>
    void ReadMeters()
    {
        Routes.RefreshMaster();
        double now = Seconds;
        var fresh = new Dictionary<string, StereoLevel>(StringComparer.OrdinalIgnoreCase);
        foreach (var route in Routes.Live.Values)
        {
            // A route with no status this tick contributes nothing, and its last status stays as
            // it was.
            var status = Engine.Status(route.RouteId);
            if (status == null) continue;
            route.LastStatus = status;
            route.LastStatusAt = DateTime.UtcNow;
            var prev = fresh.TryGetValue(route.AppKey, out var p) ? p : StereoLevel.Silent;
            // An app routed to several outputs shows the louder of its routes on each side.
            fresh[route.AppKey] = new StereoLevel(Math.Max(prev.Left, status.PeakOutLeft), Math.Max(prev.Right, status.PeakOutRight));
        }
        // Held levels fall back gently instead of dropping to zero between reads.
        var levels = new Dictionary<string, StereoLevel>(StringComparer.OrdinalIgnoreCase);
        // The union keeps decaying an app's held level after its routes stop reporting.
        foreach (var key in fresh.Keys.Union(_held.Keys, StringComparer.OrdinalIgnoreCase).ToList())
        {
            var heard = fresh.TryGetValue(key, out var f) ? f : StereoLevel.Silent;
            var held = _held.TryGetValue(key, out var h) ? h : StereoLevel.Silent;
            // Each side takes the larger of the new peak and 0.82 of the held one, clamped to 0–1.
            // For example, held 0.5 with a new 0.2 gives 0.41.
            var level = new StereoLevel(Math.Clamp(Math.Max(heard.Left, held.Left * 0.82f), 0f, 1f),
                                        Math.Clamp(Math.Max(heard.Right, held.Right * 0.82f), 0f, 1f));
            // Below 0.0005 the level is dropped. From full scale, 0.82 per tick crosses that after
            // 39 ticks, about 2 s at 50 ms.
            if (level.Peak > 0.0005f) levels[key] = level;
        }
        _held.Clear();
        foreach (var kv in levels) _held[kv.Key] = kv.Value;
        // Existing glows are updated even without a level, so they can fade out.
        foreach (var key in levels.Keys.Union(_glows.Keys, StringComparer.OrdinalIgnoreCase).ToList())
        {
            if (!_glows.TryGetValue(key, out var glow))
            {
                glow = new MeterGlow();
                _glows[key] = glow;
            }
            glow.Update(levels.TryGetValue(key, out var l) ? l.Peak : 0f, now);
            // A glow is removed only when it is idle, silent and no shown strip uses it.
            if (!glow.IsActive && !levels.ContainsKey(key)
                && !Strips.Any(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase)))
                _glows.Remove(key);
        }
        NoteLimiterLamps(now);
        foreach (var strip in Strips)
        {
            strip.RedZone = GlowFor(strip.Key);
            if (levels.TryGetValue(strip.Key, out var level)) strip.SetMeters(level, level.Peak);
            else
            {
                var app = _apps.FirstOrDefault(a => string.Equals(a.Key, strip.Key, StringComparison.OrdinalIgnoreCase));
                // With no level, an unrouted strip shows the app's own peak from the snapshot, and
                // a routed one shows 0.
                strip.SetMeters(StereoLevel.Silent, strip.IsRouted ? 0f : Math.Clamp(app?.Peak ?? 0f, 0f, 1f));
            }
        }
        Master = MasterLevel.Combine(levels.Values.ToList());
        MasterGlowLeft.Update(Master.Left, now);
        MasterGlowRight.Update(Master.Right, now);
        if (MusicGlow.Update(Master.Left, Master.Right, now, ReduceMotion)) MusicGlowChanged?.Invoke();
        // Visuals targets are renewed every tick, so routes built since the last tick join the
        // visuals.
        Routes.SetVisualsTargets(VisualsShown ? VisualsRouteIds() : Array.Empty<uint>());
        MetersTicked?.Invoke();
    }

    /// <summary>
    /// Creates and keeps a glow on first request; Build calls it for every strip it makes.
    /// </summary>
    MeterGlow GlowFor(string key)
    {
        if (!_glows.TryGetValue(key, out var glow))
        {
            glow = new MeterGlow();
            _glows[key] = glow;
        }
        return glow;
    }

    public void ClearClip(StripEntry strip)
    {
        GlowFor(strip.Key).ClearClip();
        // Resets the meters with unchanged values so the strip updates after its glow's clip is
        // cleared.
        strip.SetMeters(strip.Sides, strip.Level);
    }

    public void ClearMasterClip()
    {
        MasterGlowLeft.ClearClip();
        MasterGlowRight.ClearClip();
        MetersTicked?.Invoke();
    }

    /// <summary>
    /// Saved even when the value is the same.
    /// </summary>
    public void SetGlowFollowsMusic(bool on)
    {
        Settings.File.GlowFollowsMusic = on;
        MusicGlow.FollowsMusic = on;
        Settings.Save(Log);
        // Rest reports whether anything visible changed, and only then is the glow event raised.
        if (!on && MusicGlow.Rest()) MusicGlowChanged?.Invoke();
    }

    public void SetGlowRandomColours(bool random)
    {
        Settings.File.GlowColours = random ? "random" : "gold";
        MusicGlow.RandomColours = random;
        Settings.Save(Log);
    }

    /// <summary>Sums the visuals of every route the visuals surface follows; returns whether any delivered.</summary>
    public bool ReadVisuals(float[] bands, float[] wave, float[] sides)
    {
        // Outputs are zeroed first, so with no delivering route the caller gets silence and false.
        Array.Clear(bands); Array.Clear(wave); Array.Clear(sides);
        // Scratch buffers sized by VisualSound; the loops run over the caller's arrays, so those
        // must be no longer than these.
        float[] b = new float[VisualSound.BandCount], w = new float[VisualSound.WaveLength];
        int n = 0;
        foreach (uint id in Routes.VisualsRoutes)
        {
            if (!Engine.ReadVisuals(id, b, w)) continue;
            n++;
            // Bands add as squares and take the root at the end: two routes at 0.3 and 0.4 give
            // 0.5, capped at 1.
            for (int k = 0; k < bands.Length; k++) bands[k] += b[k] * b[k];
            // Waveforms add directly and are clamped to −1..1 afterwards.
            for (int k = 0; k < wave.Length; k++) wave[k] += w[k];
        }
        for (int k = 0; k < bands.Length; k++) bands[k] = Math.Min(1f, MathF.Sqrt(bands[k]));
        for (int k = 0; k < wave.Length; k++) wave[k] = Math.Clamp(wave[k], -1f, 1f);
        // The side levels follow the chosen visuals source, not the routes read above.
        var side = VisualsChoiceSides();
        sides[0] = side.Left; sides[1] = side.Right;
        return n > 0;
    }

    // --- Preferences --------------------------------------------------------

    AppRoutePreference EnsurePreference(StripEntry strip)
    {
        // Returns the stored preference when there is one.
        var pref = Settings.Preference(strip.Key);
        if (pref != null) return pref;
        pref = new AppRoutePreference { AppKey = strip.Key, DisplayName = strip.Name, DeviceUID = "", DeviceName = "" };
        // At the 100-app cap Upsert refuses. The new preference is still returned, so the caller's
        // edit runs on an object that is not in the settings.
        if (!Settings.Upsert(pref)) Log("settings: 100 apps already remembered; the new one is not saved");
        return pref;
    }

    /// <summary>Saves, clears the app's denied state if given, then reconciles and refreshes.</summary>
    void Commit(string? appKey = null)
    {
        // Saves first, then clears the app's denied state, so the following reconcile tries that
        // app again.
        Settings.Save(Log);
        if (appKey != null) Routes.ClearDenied(appKey);
        Reconcile();
        Refresh();
    }

    public void AddOutput(StripEntry strip, string deviceId, string deviceName)
    {
        // AddOutput reports no change for an output already present, and then nothing is
        // committed.
        if (!EnsurePreference(strip).AddOutput(deviceId, deviceName)) return;
        Commit(strip.Key);
    }

    public void RemoveOutput(StripEntry strip, string uid)
    {
        var pref = Settings.Preference(strip.Key);
        if (pref == null) return;
        pref.RemoveOutput(uid);
        // The app is forgotten entirely once it has no outputs, no active equalizer and a volume
        // of 1 or more.
        if (pref.Outputs.Count == 0 && !pref.HasActiveEqualizer && pref.Volume >= 1f) Settings.Remove(strip.Key);
        Commit(strip.Key);
    }

    void EnsureRoute(AppRoutePreference pref)
    {
        // A preference with no outputs is routed to the system default, so a volume, mute, balance
        // or equalizer edit has a route to act on.
        if (pref.Outputs.Count == 0)
        {
            pref.DeviceUID = "@system-default";
            pref.DeviceName = "System Default";
        }
    }

    public void SetVolumeDB(StripEntry strip, float dB)
    {
        var pref = EnsurePreference(strip);
        EnsureRoute(pref);
        // −60 dB or lower is silence. Otherwise the value is clamped to −60..+12 dB and turned
        // into gain: −6 dB gives about 0.501, +12 dB about 3.98.
        pref.Volume = dB <= -60f ? 0f : (float)Math.Pow(10, Math.Clamp(dB, -60f, 12f) / 20f);
        // Saves and reconciles only; there is no Refresh and no clearing of the denied state.
        Settings.Save(Log);
        Reconcile();
    }

    // --- Solo --------------------------------------------------------

    public void ToggleSolo(string appId, bool exclusive = false)
    {
        // Toggle reports whether solo changed, and only a change is saved and committed.
        if (!Routes.Solo.Toggle(appId, exclusive)) return;
        SaveSolo();
        Commit();
    }

    public void ClearSolo()
    {
        if (!Routes.Solo.Clear()) return;
        SaveSolo();
        Commit();
    }

    public void ToggleSoloSafe(string appId)
    {
        if (!Routes.Solo.SetSafe(appId, !Routes.Solo.IsSafe(appId))) return;
        SaveSolo();
        Commit();
    }

    public bool IsSoloed(string appId) => Routes.Solo.IsSoloed(appId);
    public bool IsSoloSafe(string appId) => Routes.Solo.IsSafe(appId);
    /// <summary>
    /// Only a remembered app can count as silenced by solo.
    /// </summary>
    public bool IsSoloSilenced(string appId) => Settings.Preference(appId) != null && Routes.Solo.Silences(appId);
    public bool SoloActive => Routes.Solo.IsActive;

    /// <summary>
    /// Copies solo state into the settings object without writing the file; the Commit that follows
    /// does the save.
    /// </summary>
    void SaveSolo()
    {
        var file = Settings.File;
        var safe = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Safe overrides are kept whether or not solo is remembered.
        foreach (var kv in Routes.Solo.SafeOverrides) safe[kv.Key] = kv.Value;
        file.SoloSafe = safe;
        var soloed = new List<string>();
        if (file.RememberSolo) soloed.AddRange(Routes.Solo.Soloed);
        // The soloed list is stored sorted, so its order does not depend on the order apps were
        // soloed.
        soloed.Sort(StringComparer.Ordinal);
        file.Soloed = soloed;
    }

    // --- Ducking --------------------------------------------------------

    public DuckSettings DuckConfig => Routes.DuckConfig;
    public float DuckDB => Routes.DuckDB;
    public bool DuckTriggerActive => Routes.DuckTriggerActive;

    public void SetDuck(DuckSettings duck)
    {
        // An identical configuration skips the commit and leaves the timer alone.
        if (Settings.File.Duck?.SameAs(duck) == true) return;
        Settings.File.Duck = duck;
        Routes.DuckConfigChanged();
        Commit();
        // Runs after Commit, because the new configuration can change whether ducking is wanted.
        UpdateDuckTimer();
    }

    public void SetDuckEnabled(bool on)
        => SetDuck(new DuckSettings(on, Routes.DuckConfig.Triggers, Routes.DuckConfig.DepthDB));

    public void SetDuckDepth(float depthDB)
        => SetDuck(new DuckSettings(Routes.DuckConfig.Enabled, Routes.DuckConfig.Triggers, depthDB));

    public void SetDuckTrigger(string appKey, bool on)
    {
        if (string.IsNullOrEmpty(appKey)) return;
        var config = Routes.DuckConfig;
        // Any existing case-insensitive match is removed first, so a key appears at most once and
        // is re-added at the end when on.
        var triggers = config.Triggers.Where(t => !string.Equals(t, appKey, StringComparison.OrdinalIgnoreCase)).ToList();
        if (on) triggers.Add(appKey);
        SetDuck(new DuckSettings(config.Enabled, triggers, config.DepthDB));
    }

    public void SetDuckable(StripEntry strip, bool on)
    {
        var pref = Settings.Preference(strip.Key);
        if (pref == null) return;
        // Turning ducking on is refused when Duck.MayDuck says no; turning it off is always
        // allowed.
        if (on && !Duck.MayDuck(pref.AppKey, IsProtectedApp(pref.AppKey), Routes.DuckConfig)) return;
        // Stored as true or null, never false.
        pref.Duck = on ? true : null;
        Commit();
    }

    public bool IsDuckable(string appKey)
    {
        var pref = Settings.Preference(appKey);
        return pref != null && pref.Duck == true
            && Duck.MayDuck(pref.AppKey, IsProtectedApp(pref.AppKey), Routes.DuckConfig);
    }

    /// <summary>
    /// Protected means listed in the standard exclusions or flagged protected on a running app
    /// snapshot.
    /// </summary>
    bool IsProtectedApp(string appKey)
        => Exclusions.Standard.IsProtected(appKey)
           || _apps.Any(a => a.IsProtected && string.Equals(a.Key, appKey, StringComparison.OrdinalIgnoreCase));

    void UpdateDuckTimer()
    {
        // The timer runs only between Start and Stop, and only while the router wants ducking.
        bool wanted = _duckAllowed && Routes.DuckWanted;
        if (wanted && !_duckTimer.IsEnabled) { _duckTimer.Start(); return; }
        if (!wanted && _duckTimer.IsEnabled) _duckTimer.Stop();
    }

    /// <summary>The 25 ms duck tick. A start, stop or landing of the duck level is announced, and
    /// may end the need for the timer (ducking switched off and the level back at 0).</summary>
    void DuckTick()
    {
        // The tick gets the engine's Apps method to read apps itself. A reported change raises
        // DuckDB and rechecks whether the timer is still needed.
        if (Routes.TickDuck(Engine.Apps, DateTime.UtcNow)) { Changed(nameof(DuckDB)); UpdateDuckTimer(); }
    }

    // --- Strip edits --------------------------------------------------------

    public void SetMuted(StripEntry strip, bool muted)
    {
        var pref = EnsurePreference(strip);
        EnsureRoute(pref);
        pref.Muted = muted;
        // Commit without an app key leaves a denied state in place.
        Commit();
    }

    public void SetBalance(StripEntry strip, float balance)
    {
        var pref = EnsurePreference(strip);
        EnsureRoute(pref);
        // Balance is clamped to −1..1 before saving.
        pref.Balance = Math.Clamp(balance, -1f, 1f);
        Settings.Save(Log);
        Reconcile();
    }

    public void SetOutputLevel(StripEntry strip, string uid, float level)
    {
        var pref = Settings.Preference(strip.Key);
        if (pref == null) return;
        // The primary output's level goes into DeviceVolume. Extra outputs are matched by uid,
        // case-insensitively.
        if (string.Equals(uid, pref.DeviceUID, StringComparison.OrdinalIgnoreCase))
            pref.DeviceVolume = level;
        else
        {
            var extra = pref.ExtraOutputs?.FirstOrDefault(x => string.Equals(x.Uid, uid, StringComparison.OrdinalIgnoreCase));
            if (extra != null) extra.Volume = level;
        }
        // An uid matching no output still saves and reconciles, with nothing changed.
        Settings.Save(Log);
        Reconcile();
    }

    public void SetSilence(StripEntry strip, SilenceMode mode)
    {
        EnsurePreference(strip).Silence = mode;
        Commit(strip.Key);
    }

    public void Hide(StripEntry strip)
    {
        // The key is stored lower-cased.
        Settings.File.UserHidden.Add(strip.Key.ToLowerInvariant());
        Commit();
    }

    public void Forget(StripEntry strip)
    {
        Settings.Remove(strip.Key);
        // The strip's colour and link group go with it, and the link tracker is reset.
        ClearStripStyle(strip.Key);
        // The solo list is rewritten only when the app was actually in it.
        if (Routes.Solo.Remove(strip.Key)) SaveSolo();
        Commit(strip.Key);
    }

    public void TryAgain(StripEntry strip)
    {
        Routes.ClearDenied(strip.Key);
        Reconcile();
        Refresh();
    }

    public void TogglePaused()
    {
        // Pausing lets every app play where Windows sends it; the toggle is logged as an event and
        // committed.
        Routes.IsPaused = !Routes.IsPaused;
        NoteEvent(EventLogKind.System, EventWording.Paused(Routes.IsPaused));
        Commit();
    }

    public void SetSuspended(bool suspended)
    {
        // Logged only on a real change, but always reconciled and refreshed.
        if (suspended != Routes.IsSuspended) NoteEvent(EventLogKind.System, EventWording.Sleep(suspended));
        Routes.IsSuspended = suspended;
        Reconcile();
        Refresh();
    }

    public bool ShowLockOn => Routes.ShowLockOn;

    public void SetShowLock(bool on)
    {
        // SetShowLock reports whether the lock changed, and only then is it committed.
        if (!Routes.SetShowLock(on, DateTime.UtcNow)) return;
        Changed(nameof(ShowLockOn));
        Commit();
    }

    public void ToggleShowLock() => SetShowLock(!ShowLockOn);

    public void SetTheme(string theme)
    {
        Settings.File.Theme = theme;
        Settings.Save(Log);
    }

    public bool RememberSolo => Settings.File.RememberSolo;

    public void SetRememberSolo(bool on)
    {
        // Set reports no change for the same value, and then nothing is saved.
        if (!RememberSoloSetting.Set(Settings.File, on, Routes.Solo.Soloed)) return;
        Settings.Save(Log);
        Changed(nameof(RememberSolo));
    }

    // --- Hot keys --------------------------------------------------------

    public event Action? HotKeysChanged;
    public bool HotKeysSuspended { get; private set; }

    /// <summary>
    /// While suspended, an empty map is returned; CurrentHotKeys still gives the stored shortcuts.
    /// </summary>
    public IReadOnlyDictionary<HotKeyAction, KeyChord> ActiveHotKeys
        => HotKeysSuspended ? new Dictionary<HotKeyAction, KeyChord>() : Settings.File.EffectiveHotKeys;

    public IReadOnlyDictionary<HotKeyAction, KeyChord> CurrentHotKeys => Settings.File.EffectiveHotKeys;

    /// <summary>
    /// Shortcuts that could not be read keep the file's contents untouched and block every edit.
    /// </summary>
    public bool HotKeysEditable => Settings.File.HotKeysUnreadable == null;

    public void SuspendHotKeys(bool suspended)
    {
        if (HotKeysSuspended == suspended) return;
        HotKeysSuspended = suspended;
        HotKeysChanged?.Invoke();
    }

    /// <summary>Stores a shortcut; returns the sentence that explains a refusal, or null.</summary>
    public string? SetHotKey(HotKeyAction action, KeyChord binding)
    {
        if (!HotKeysEditable)
            return "The saved shortcuts could not be read, so they are kept as they are and can't be changed here.";
        var problem = HotKeyRules.Validate(binding);
        if (problem != ChordProblem.None) return HotKeyRules.ProblemText(problem);
        var current = Settings.File.EffectiveHotKeys;
        // A chord already bound to another action is refused with a sentence naming that action.
        if (HotKeyRules.ActionUsing(current, binding, action) is HotKeyAction clash)
            return HotKeyRules.ClashText(binding, clash);
        // Binding the same chord again writes nothing and raises nothing.
        if (current.TryGetValue(action, out var existing) && existing == binding) return null;
        // The whole effective map is copied with one action changed, then stored.
        Settings.File.HotKeys = new Dictionary<HotKeyAction, KeyChord>(current) { [action] = binding };
        Settings.Save(Log);
        HotKeysChanged?.Invoke();
        return null;
    }

    /// <summary>
    /// An action with no default chord leaves its shortcut as it is and returns null.
    /// </summary>
    public string? ResetHotKey(HotKeyAction action)
        => HotKeyRules.Defaults().TryGetValue(action, out var chord) ? SetHotKey(action, chord) : null;

    public void RouteFromBanner()
    {
        if (Banner?.DeviceId == null) return;
        // Only the first playing strip gets the new device as an extra output. The banner is
        // dismissed either way.
        var playing = Strips.FirstOrDefault(s => s.IsPlaying);
        if (playing != null) AddOutput(playing, Banner.DeviceId, Banner.DeviceName ?? "");
        DismissBanner();
    }

    public string Diagnostics()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"PelleRix for Windows {typeof(ConsoleModel).Assembly.GetName().Version} · {DateTime.UtcNow:u}");
        // Only the first 12 characters of the machine id go into the report.
        sb.AppendLine($"Licence: {Licence.State.Text}; machine {Licence.MachineId.Substring(0, 12)}…");
        sb.AppendLine($"Devices ({_devices.Count}):");
        foreach (var d in _devices)
            sb.AppendLine($"  {(d.IsInput ? "in " : "out")} {d.Name} [{d.State}] {d.SampleRate} Hz {d.Channels} ch{(d.IsDefault ? " default" : "")} {d.Id}");
        sb.AppendLine($"Apps ({_apps.Count}):");
        foreach (var a in _apps)
            sb.AppendLine($"  {a.Name} ({a.Key}) pid {a.RootPid} {a.State} peak {a.Peak:0.000}{(a.IsProtected ? " protected" : "")}");
        sb.AppendLine($"Routes ({Routes.Live.Count}, {Routes.DeferredKeys.Count} deferred):");
        foreach (var route in Routes.Live.Values)
        {
            var s = Engine.Status(route.RouteId);
            // Each live route's counters come straight from the engine, and a missing status
            // prints as blanks.
            sb.AppendLine($"  {route.Key}: {s?.State} frames {s?.FramesRouted} underruns {s?.Underruns} overruns {s?.Overruns} fill {s?.RingFill} ratio {s?.Ratio:0.000000} capture {(s?.CaptureIsFloat == true ? "float" : "pcm16")} {s?.CaptureRate}->{s?.RenderRate} silence {route.Silence}");
        }
        sb.AppendLine("Recent routing events");
        foreach (var ev in EventLog.Entries) sb.AppendLine("  " + EventLine(ev));
        return sb.ToString();
    }

    // --- Device formats and route health --------------------------------------------------------

    IDeviceFormatReader DeviceFormats => _deviceFormatReader ??= new MixFormatReader(Engine);

    public DeviceFormatCapabilities FormatCapabilities => DeviceFormats.Capabilities;

    void ReadDeviceFormats()
    {
        double now = Seconds;
        // Rereads at most once a second of the shared clock, however often callers ask.
        if (now - _deviceFormatsReadAt < 1) return;   // at most once a second
        _deviceFormats = DeviceFormats.ReadAll();
        _deviceFormatsReadAt = now;
    }

    /// <summary>
    /// Takes a health sample for each live route and counts starts and rebuilds. Keys absent for
    /// RebuildWindowSeconds are forgotten.
    /// </summary>
    public void SampleDeviceInfo()
    {
        ReadDeviceFormats();
        double now = Seconds;
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var route in Routes.Live.Values)
        {
            var key = route.Key;
            keys.Add(key);
            // A route present again loses its gone time.
            _routeGoneAt.Remove(key);
            if (!_lastRouteIds.TryGetValue(key, out var lastId))
            {
                // A key never seen before counts as a start and begins a fresh sampling window.
                _showCounters.RouteStarted(key);
                _healthSampler.Restart(key);
            }
            else if (lastId != route.RouteId)
            {
                // A new route id under a known key counts as a rebuild, and sampling restarts.
                _showCounters.AddRebuild(key);
                _healthSampler.Restart(key);
            }
            _lastRouteIds[key] = route.RouteId;
            var status = route.LastStatus;
            // A route that ReadMeters has not yet read a status for is not sampled.
            if (status == null) continue;
            var app = _apps.FirstOrDefault(a => string.Equals(a.Key, route.AppKey, StringComparison.OrdinalIgnoreCase));
            var reading = new RouteCounterReading(status.State == RouteState.Running, status.FramesRouted, status.Underruns,
                status.Overruns, status.CaptureRate, status.RenderRate, app?.IsPlaying ?? false, false, "");
            // The sampler may return no sample yet, and then nothing is recorded.
            var sample = _healthSampler.Take(key, reading, now);
            if (sample != null)
            {
                _healthTracker.Record(sample, key);
                _showCounters.Add(sample, key);
            }
        }
        foreach (var key in _lastRouteIds.Keys.Where(k => !keys.Contains(k)).ToList())
        {
            // Example: a route missing from 100 s and back at 105 s with a new id counts as a
            // rebuild; back at 112 s it counts as a new start.
            if (!_routeGoneAt.TryGetValue(key, out var goneAt)) _routeGoneAt[key] = now;
            else if (now - goneAt >= RebuildWindowSeconds)
            {
                _lastRouteIds.Remove(key);
                _routeGoneAt.Remove(key);
            }
        }
        // Health state is kept only for the keys live right now.
        _healthTracker.Keep(keys, now);
        _healthSampler.Keep(keys);
    }

    public void ResetCounters()
    {
        _showCounters.Reset();
        Log("show counters reset");
    }

    public DeviceFormat? OutputFormat(string deviceId)
    {
        ReadDeviceFormats();
        return _deviceFormats.TryGetValue(deviceId, out var format) ? format : null;
    }

    public (string, string) OutputCaption(string deviceId)
        => DeviceFormatCaption.Rows(OutputFormat(deviceId), FormatCapabilities);

    public string OutputHelp(string deviceId, string name)
        => DeviceFormatCaption.Help(OutputFormat(deviceId), name, FormatCapabilities);

    public RouteHealthLevel? HealthLevel(string key) => _healthTracker.Level(key);

    /// <summary>
    /// An unknown key gets empty counters instead of null.
    /// </summary>
    public RouteCounters CountersFor(string key)
        => _showCounters.Counts.TryGetValue(key, out var counters) ? counters : new RouteCounters();

    public string HealthText(string key)
    {
        // Unsteady health is described as Bluetooth call mode when the tracker has flagged that
        // key.
        string text = HealthLevel(key) switch
        {
            RouteHealthLevel.Good => "Audio healthy",
            RouteHealthLevel.Unsteady => _healthTracker.CallModeKeys.Contains(key)
                ? "Bluetooth headset in call mode (its microphone is in use): music quality is reduced"
                : "Audio unsteady: clocks disagree",
            RouteHealthLevel.Dropping => "Audio dropping out",
            _ => "Audio not measured yet"
        };
        var counters = CountersFor(key);
        // Counter text and the limiter note are appended only once something has been counted.
        if (counters.Total == 0) return text;
        var limited = counters.Limited > 0
            ? " Limiter cycles: the sound was turned down by more than 3 dB, which means too much level or Bass for this speaker."
            : "";
        return text + ". " + counters.Text + "." + limited;
    }

    /// <summary>
    /// 0 gives an empty badge, 42 gives "42", and 150 gives "99+".
    /// </summary>
    public static string BadgeText(ulong total)
        => total == 0 ? "" : total <= 99 ? total.ToString(CultureInfo.InvariantCulture) : "99+";

    // --- Event log --------------------------------------------------------

    public event Action<LoggedEvent>? EventLogged;

    /// <summary>Appends to the event log on the UI thread, optionally also to the text log.</summary>
    public void NoteEvent(EventLogKind kind, string message, DateTime? at = null, bool alsoLog = true)
    {
        // A call off the UI thread queues itself on the dispatcher and returns, so the log and its
        // listeners only see UI-thread calls.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.InvokeAsync(() => NoteEvent(kind, message, at, alsoLog));
            return;
        }
        var ev = EventLog.Append(kind, message, at);
        // The text-log copy is tagged with the event kind.
        if (alsoLog) Log(EventLogKinds.Tag(ev.Kind) + " " + ev.Message);
        EventLogged?.Invoke(ev);
    }

    public List<LoggedEvent> ShownEvents(IEnumerable<EventLogKind> kinds, string text) => EventLog.Filtered(kinds, text);

    public static string EventsText(IEnumerable<LoggedEvent> events) => EventLog.Text(events, null);

    public static string EventLine(LoggedEvent ev) => EventLog.Line(ev, null);

    public void NoteDeviceArrived(DeviceInfo device)
    {
        _eventDeviceNames[device.Id] = device.Name;
        NoteEvent(EventLogKind.Device, EventWording.DeviceConnected(device.Name, !device.IsInput, TransportText(device.FormFactor)));
    }

    public void NoteDeviceDeparted(string deviceId)
    {
        // The name comes from the remembered device names, then from any preference output with
        // that uid, else "An audio device".
        var name = _eventDeviceNames.TryGetValue(deviceId, out var known)
            ? known
            : Settings.File.Routes.SelectMany(p => p.Outputs)
                .FirstOrDefault(o => string.Equals(o.Uid, deviceId, StringComparison.OrdinalIgnoreCase))?.Name ?? "An audio device";
        // Active playback devices, case-insensitive, used to tell which of an app's other outputs
        // can still play.
        var connected = new HashSet<string>(
            _devices.Where(d => !d.IsInput && d.State == DeviceState.Active).Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
        var affected = new List<(string, IReadOnlyList<string>)>();
        foreach (var pref in Settings.File.Routes)
        {
            var outputs = pref.Outputs;
            if (!outputs.Any(o => string.Equals(o.Uid, deviceId, StringComparison.OrdinalIgnoreCase))) continue;
            var remaining = new List<string>();
            foreach (var o in outputs)
            {
                // System Default always counts as a remaining output.
                if (o.Uid == "@system-default") remaining.Add("System Default");
                else if (connected.Contains(o.Uid) && !string.Equals(o.Uid, deviceId, StringComparison.OrdinalIgnoreCase)) remaining.Add(o.Name);
            }
            // Each affected app is named by its display name, or by its key when that is empty.
            affected.Add((pref.DisplayName.Length > 0 ? pref.DisplayName : pref.AppKey, remaining));
        }
        NoteEvent(EventLogKind.Device, EventWording.DeviceDisconnected(name, affected));
    }

    void RememberEventDeviceNames()
    {
        foreach (var d in _devices)
            if (!d.IsInput && d.Name.Length > 0) _eventDeviceNames[d.Id] = d.Name;
    }

    static string TransportText(FormFactor formFactor) => formFactor switch
    {
        FormFactor.Speakers => "speakers",
        FormFactor.Headphones => "headphones",
        FormFactor.Headset => "headset",
        FormFactor.Hdmi => "HDMI",
        FormFactor.Spdif => "S/PDIF",
        FormFactor.LineOut => "line out",
        FormFactor.Handset => "handset",
        FormFactor.Network => "network",
        _ => "unknown connection"
    };

    void NoteLimiterLamps(double now)
    {
        // Keys are lower-cased before they reach the gate.
        var clipped = _glows.Where(kv => kv.Value.Clipped).Select(kv => kv.Key.ToLowerInvariant());
        // The gate returns only the keys that should produce an event on this tick.
        foreach (var key in _limiterEvents.Update(clipped, now))
        {
            // The event uses the preference's display name when it has one, otherwise the key.
            var display = Settings.File.Routes.FirstOrDefault(p => string.Equals(p.AppKey, key, StringComparison.OrdinalIgnoreCase))?.DisplayName;
            NoteEvent(EventLogKind.Level, EventWording.LimiterHolding(display is { Length: > 0 } ? display : key));
        }
    }

    // --- Hidden apps --------------------------------------------------------

    public IReadOnlyList<HiddenApp> HiddenAppList => HiddenApps.List(Settings.File.UserHidden, HiddenAppName);

    string? HiddenAppName(string key)
    {
        var app = _apps.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
        // A running app's non-blank name wins over the stored display name.
        if (app != null && !string.IsNullOrWhiteSpace(app.Name)) return app.Name;
        return Settings.Preference(key)?.DisplayName;
    }

    public void ShowHiddenApp(string key)
    {
        // Commits only when something was actually unhidden.
        if (HiddenApps.Unhide(Settings.File.UserHidden, key)) Commit();
    }

    public void ShowAllHiddenApps()
    {
        if (HiddenApps.UnhideAll(Settings.File.UserHidden)) Commit();
    }
}
