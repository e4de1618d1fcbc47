using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Licensing;
using PelleRix.Win.Core.Model;
using PelleRix.Win.Hotkeys;
using Forms = System.Windows.Forms;

namespace PelleRix.Win.UI;

/// <summary>The program: builds the engine, the settings, the licence and the one ConsoleModel,
/// opens the console and keeps the notification-area icon. PelleRix routes while no window is
/// open, so closing the console only hides it; Quit is the one way out.</summary>
public partial class App : Application
{
    /// <summary>The crash-recovery ledger the engine replays at start, beside settings.json.</summary>
    const string LedgerFile = "sessions.ledger";
    /// <summary>Seconds the launch logo holds once it has arrived.</summary>
    const double LogoHold = 1;

    IAudioEngine _engine = null!;
    ConsoleModel _model = null!;
    MainWindow _main = null!;
    HotKeyRegistrar? _hotKeys;
    Forms.NotifyIcon? _icon;
    /// <summary>One of each: the tray mixer only hides, the other two are made again after a close.</summary>
    TrayMixerWindow? _tray;
    PlayerWindow? _player;
    VisualsWindow? _visuals;
    /// <summary>Background licence work: a trial registration or a licence check, hourly.</summary>
    readonly DispatcherTimer _licenceTimer = new() { Interval = TimeSpan.FromHours(1) };
    bool _quitting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var dataFolder = Path.GetDirectoryName(Settings.DefaultPath())!;
        // The engine keeps its ledger here from the start, before anything has saved settings.
        Directory.CreateDirectory(dataFolder);
        var engine = new NativeAudioEngine(Log, (uint)Environment.ProcessId, AppIdentities.KeyForExe(Environment.ProcessPath ?? ""));
        _engine = engine;
        // Sessions a previous run silenced and never gave back (it died) are restored first.
        engine.RestoreSessions(Path.Combine(dataFolder, LedgerFile));
        var settings = Settings.Load(Settings.DefaultPath(), Log);
        ApplyTheme(settings.File.Theme);
        var store = new CredentialStore();
        var machine = MachineId.Current(store, Log);
        // A build with no server address checks the key alone.
        var server = LicenseManager.EmbeddedServerUrl() is { } url ? new LicenseServerClient(url) : null;
        var licence = new LicenseManager(store, server, LicenseManager.EmbeddedPublicKey() ?? "", machine, () => DateTime.UtcNow, Log);
        // Before the model: it reads the state for its first lock.
        licence.Evaluate();

        _model = new ConsoleModel(engine, settings, licence, Log);
        _model.AlignmentEngine = new AlignmentEngineAdapter(engine);
        _model.RegisterOutputChipFeatures();
        _model.StartUndo();
        _model.Start();

        // Assigned before any other window exists: strips find their model through MainWindow.
        _main = new MainWindow(_model);
        MainWindow = _main;
        _main.Closing += (_, args) =>
        {
            if (_quitting) return;
            args.Cancel = true;
            _main.Hide();
        };
        // The hot keys arrive on the console's handle; the registrar makes it while it is still hidden.
        _hotKeys = new HotKeyRegistrar(_main, _model, OpenConsole, OpenPlayer);
        _icon = NewTrayIcon();
        _model.VisualsToggleRequested += on =>
        {
            if (on) OpenVisuals();
            else _visuals?.Close();
        };
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        _licenceTimer.Tick += async (_, _) => await licence.TickAsync(CancellationToken.None);
        _licenceTimer.Start();
        // The licence window opens when the lock falls during a run, as it does at launch.
        var wasUnlocked = licence.State.Unlocked;
        licence.Changed += () =>
        {
            if (wasUnlocked && !licence.State.Unlocked) _main.Open(() => new LicenseWindow(licence));
            wasUnlocked = licence.State.Unlocked;
        };

        if (_model.LaunchSound) LaunchStrumPlayer.Play(Log);
        if (_model.LaunchLogo) new SplashWindow(Log).Run(LogoHold, ShowConsole);
        else ShowConsole();
    }

    /// <summary>The console at launch, with what a first run, a remembered visuals window or a
    /// locked licence opens over it.</summary>
    void ShowConsole()
    {
        _main.Show();
        // Nothing tells a launch at login apart, so every launch counts as opened by hand.
        if (_model.ShouldShowSetupGuide(false)) _main.ShowSetupGuide();
        if (_model.VisualsOn) OpenVisuals();
        if (!_model.Licence.State.Unlocked) _main.Open(() => new LicenseWindow(_model.Licence));
        // The run's first tick: the trial registration is remembered only in memory.
        _ = _model.Licence.TickAsync(CancellationToken.None);
    }

    void OpenConsole() => BringForward(_main);

    /// <summary>Shows the window, restored if minimised, and gives it the focus.</summary>
    internal static void BringForward(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>Opens the one player window, or brings it forward.</summary>
    internal void OpenPlayer()
    {
        if (_player == null)
        {
            _player = new PlayerWindow(_model);
            _player.Closed += (_, _) => _player = null;
        }
        BringForward(_player);
    }

    void OpenVisuals()
    {
        if (_visuals == null)
        {
            _visuals = new VisualsWindow(_model);
            _visuals.Closed += (_, _) =>
            {
                _visuals = null;
                // Closed by Quit, the window stays remembered as on for the next launch.
                if (!_quitting) _model.VisualsDidClose();
            };
        }
        BringForward(_visuals);
    }

    Forms.NotifyIcon NewTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Show mixer", null, (_, _) => ShowMixer());
        menu.Items.Add("Open PelleRix", null, (_, _) => OpenConsole());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        var icon = new Forms.NotifyIcon { Text = "PelleRix", ContextMenuStrip = menu };
        using (var stream = GetResourceStream(new Uri("pack://application:,,,/UI/AppIcon.ico")).Stream)
            icon.Icon = new System.Drawing.Icon(stream);
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) ShowMixer();
        };
        icon.Visible = true;
        return icon;
    }

    void ShowMixer()
    {
        _tray ??= new TrayMixerWindow(_model, OpenConsole, Quit) { OpenPlayer = OpenPlayer };
        // The click that took focus from the open mixer has just hidden it; it must not reopen it.
        if (!_tray.RecentlyHidden) _tray.ShowAtCorner();
    }

    /// <summary>Whether the console theme is a light one: Sky, and the Porcelain an older setting
    /// may hold.</summary>
    internal static bool IsLightTheme(string? theme) => theme is "Sky" or "Porcelain";

    /// <summary>Swaps the palette for the one the theme names: Sky.xaml for a light theme, else
    /// Night.xaml. Windows and strips look their colours up dynamically, so the open ones follow
    /// at once.</summary>
    internal void ApplyTheme(string? theme)
        => Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/src/Themes/{(IsLightTheme(theme) ? "Sky" : "Night")}.xaml")
        };

    void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Raised off the UI thread; the model belongs to the dispatcher.
        if (e.Mode is PowerModes.Suspend or PowerModes.Resume)
            Dispatcher.InvokeAsync(() => _model.SetSuspended(e.Mode == PowerModes.Suspend));
    }

    void Quit()
    {
        _quitting = true;
        Shutdown();
    }

    /// <summary>Runs once the windows have closed, however the program ends.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _licenceTimer.Stop();
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _hotKeys?.Dispose();
        _icon?.Dispose();
        _model?.Stop();
        _engine?.Dispose();
        base.OnExit(e);
    }

    /// <summary>The text log: one line per note, to the debug output.</summary>
    static void Log(string line) => Trace.WriteLine(line, "PelleRix");
}
