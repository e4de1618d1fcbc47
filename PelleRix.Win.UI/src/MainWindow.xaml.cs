using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;
using PelleRix.Win.Platform;

namespace PelleRix.Win.UI;

/// <summary>The console: the top bar, the strips and the MORE menu. Every control calls the one
/// ConsoleModel the App made; this window only shows it and opens the other windows.</summary>
public partial class MainWindow : Window
{
    /// <summary>The search box appears from this many apps on, or at Ctrl+F.</summary>
    const int SearchFromApps = 8;
    /// <summary>The duck depths the MORE menu offers, in dB below the clean signal.</summary>
    static readonly float[] DuckDepths = { 6, 12, 18, 24, 30 };
    /// <summary>The console themes SetTheme stores, one per palette in Themes/.</summary>
    static readonly string[] Themes = { "Night", "Sky" };

    /// <summary>The modeless windows opened from here, one of each kind at a time.</summary>
    readonly Dictionary<Type, Window> _open = new();
    readonly ContextMenu _more = new();
    EventsDrawer? _drawer;
    bool _searchAsked;

    public ConsoleModel Model { get; }
    /// <summary>The same model; PermissionBanner finds it under this name.</summary>
    public ConsoleModel FeatureModel => Model;

    public MainWindow(ConsoleModel model)
    {
        Model = model;
        InitializeComponent();
        DataContext = model;
        _more.PlacementTarget = MoreKey;
        _more.Placement = PlacementMode.Bottom;
        // All of these run on the UI thread: the model raises them from its dispatcher timers.
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ConsoleModel.StatusText) or nameof(ConsoleModel.RoutingOn)
                or nameof(ConsoleModel.LimitNotice) or nameof(ConsoleModel.Banner)) UpdateTop();
        };
        model.Strips.CollectionChanged += (_, _) => UpdateTop();
        model.NotRunning.CollectionChanged += (_, _) => UpdateTop();
        model.MetersTicked += UpdateMaster;
        model.MusicGlowChanged += UpdateMusicGlow;
        model.DeviceGlowRequested += FlashEdge;
        // The menu is built while open, so a step recorded meanwhile shows in it at once.
        model.UndoStateChanged += () => { if (_more.IsOpen) BuildMore(); };
        model.UndoFailed += text => ThemedDialog.Show(this, "Undo", text);
        MasterGlow.ClipCleared += model.ClearMasterClip;
        MasterGlow.ClipName = "Master clipped. Clear the clip lamp.";
        UpdateTop();
    }

    /// <summary>Opens the setup guide, or brings the open one forward.</summary>
    public void ShowSetupGuide() => Open(() => new SetupGuideWindow(Model));

    /// <summary>Shows the one window of this kind, owned by the console; an open one is brought forward.</summary>
    internal void Open<T>(Func<T> make) where T : Window
    {
        if (_open.TryGetValue(typeof(T), out var shown))
        {
            App.BringForward(shown);
            return;
        }
        var window = make();
        // Owned only while the console is on screen; a console hidden to the tray can't own.
        if (IsVisible) window.Owner = this;
        window.Closed += (_, _) => _open.Remove(typeof(T));
        _open[typeof(T)] = window;
        window.Show();
    }

    // --- The top bar --------------------------------------------------------

    void UpdateTop()
    {
        RoutingKey.Content = Model.RoutingOn ? "ROUTING ON" : "ROUTING OFF";
        AutomationProperties.SetName(RoutingKey, Model.RoutingOn ? "Routing on" : "Routing off");
        ClearSoloKey.Visibility = Model.SoloActive ? Visibility.Visible : Visibility.Collapsed;
        StatusLine.Text = Model.StatusText;
        LimitLine.Text = Model.LimitNotice;
        LimitLine.Visibility = Model.LimitNotice.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        NotRunningSection.Visibility = Model.NotRunning.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A search in force keeps its box, even once it has narrowed the strips below eight.
        SearchBox.Visibility = _searchAsked || SearchBox.Text.Length > 0 || Model.Strips.Count >= SearchFromApps
            ? Visibility.Visible : Visibility.Collapsed;
        var banner = Model.Banner;
        DeviceBanner.Visibility = banner != null ? Visibility.Visible : Visibility.Collapsed;
        BannerLine.Text = banner?.Text ?? "";
        // ROUTE HERE is offered only for an arrival.
        RouteHereKey.Visibility = banner?.DeviceId != null ? Visibility.Visible : Visibility.Collapsed;
    }

    void RoutingKey_Click(object sender, RoutedEventArgs e) => Model.TogglePaused();

    void ClearSoloKey_Click(object sender, RoutedEventArgs e) => Model.ClearSolo();

    void RouteHere_Click(object sender, RoutedEventArgs e) => Model.RouteFromBanner();

    void DismissBanner_Click(object sender, RoutedEventArgs e) => Model.DismissBanner();

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Model.SearchText = SearchBox.Text;
        Model.Refresh();
    }

    void HelpKey_Click(object sender, RoutedEventArgs e) => Open(() => new HelpWindow(this));

    void SetupGuideKey_Click(object sender, RoutedEventArgs e) => ShowSetupGuide();

    void UpdateMaster()
    {
        MasterMeter.Left = Model.Master.Left;
        MasterMeter.Right = Model.Master.Right;
        bool reduce = ConsoleModel.ReduceMotion;
        MasterGlow.Show(Math.Max(Model.MasterGlowLeft.Shown(reduce), Model.MasterGlowRight.Shown(reduce)),
            Model.MasterGlowLeft.Clipped || Model.MasterGlowRight.Clipped);
    }

    void UpdateMusicGlow()
    {
        var state = Model.MusicGlow.State;
        if (!state.Active) { GlowLeft.Opacity = GlowRight.Opacity = 0; return; }
        var (r, g, b) = MusicGlow.Colour(state.Hue, App.IsLightTheme(Model.Settings.File.Theme));
        var fill = new SolidColorBrush(Color.FromRgb(Byte(r), Byte(g), Byte(b)));
        fill.Freeze();
        GlowLeft.Fill = GlowRight.Fill = fill;
        GlowLeft.Opacity = Math.Clamp(state.Left, 0f, 1f);
        GlowRight.Opacity = Math.Clamp(state.Right, 0f, 1f);
    }

    static byte Byte(double channel) => (byte)Math.Round(Math.Clamp(channel, 0, 1) * 255);

    /// <summary>The window's edge flashes green when a device arrives and amber when one leaves.</summary>
    void FlashEdge(bool arrival)
    {
        EdgeFlash.SetResourceReference(Border.BorderBrushProperty, arrival ? "Green" : "Amber");
        var hold = TimeSpan.FromSeconds(1.2);
        // Without animations the edge holds and then goes, instead of fading.
        AnimationTimeline fade = ConsoleModel.ReduceMotion
            ? new DoubleAnimationUsingKeyFrames { KeyFrames = { new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)), new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(hold)) } }
            : new DoubleAnimation(1, 0, hold);
        EdgeFlash.BeginAnimation(OpacityProperty, fade);
    }

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        if (e.Key == Key.F && mods == ModifierKeys.Control)
        {
            _searchAsked = true;
            UpdateTop();
            SearchBox.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.E && mods == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            // The same chord closes the drawer; it handles it itself while it has the keyboard.
            if (_drawer != null) _drawer.Close();
            else
            {
                _drawer = new EventsDrawer(this, Model, StripsArea);
                _drawer.Closed += (_, _) => _drawer = null;
                _drawer.Show();
            }
            e.Handled = true;
        }
        else if (e.Key == Key.F11)
        {
            bool full = WindowStyle != WindowStyle.None;
            // The style changes first, so the maximised window covers the taskbar.
            WindowStyle = full ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            WindowState = full ? WindowState.Maximized : WindowState.Normal;
            e.Handled = true;
        }
    }

    /// <summary>The drawer docks over the strips, in the console's client coordinates.</summary>
    Rect? StripsArea()
        => StripsScroll.IsVisible ? StripsScroll.TransformToAncestor(this).TransformBounds(new Rect(StripsScroll.RenderSize)) : null;

    // --- Dropping an app ----------------------------------------------------

    void Console_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>An app dropped on a speaker in the OUTPUT BUS goes there; dropped anywhere else it is
    /// set up on the default speaker.</summary>
    void Console_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        var target = ((e.OriginalSource as FrameworkElement)?.DataContext as DeviceEntry)?.Id ?? "";
        foreach (var path in paths)
        {
            var text = Model.ConnectDroppedApp(AppIdentities.FromPath(path, ShellLink.ResolveTarget, ExeInfo.ProductName), target);
            if (!string.IsNullOrEmpty(text)) ThemedDialog.Show(this, "Drop an app", text);
        }
    }

    // --- MORE ---------------------------------------------------------------

    void MoreKey_Click(object sender, RoutedEventArgs e)
    {
        BuildMore();
        _more.IsOpen = true;
    }

    /// <summary>Builds the menu from the model each time, so every tick and name is current.</summary>
    void BuildMore()
    {
        var m = Model;
        var caps = m.AlignmentCapabilities;
        var items = _more.Items;
        items.Clear();
        items.Add(Item(m.UndoName is { } undo ? "Undo " + undo : "Undo", m.Undo, enabled: m.CanUndo));
        items.Add(Item(m.RedoName is { } redo ? "Redo " + redo : "Redo", m.Redo, enabled: m.CanRedo));
        var (undos, redos) = m.HistorySteps;
        var history = Sub("History", undos.Count + redos.Count > 0);
        // The last undo step is where the console is now; the redo steps follow it in Redo's order.
        history.Items.Add(Item("Start", () => m.JumpToHistoryStep(null), undos.Count == 0));
        for (int k = 0; k < undos.Count; k++)
        {
            int id = undos[k].Id;
            history.Items.Add(Item(undos[k].Name, () => m.JumpToHistoryStep(id), k == undos.Count - 1));
        }
        foreach (var step in redos) { int id = step.Id; history.Items.Add(Item(step.Name, () => m.JumpToHistoryStep(id))); }
        items.Add(history);
        items.Add(new Separator());

        items.Add(Item("Scenes…", () => Open(() => new ScenesWindow(m, SaveScene))));
        items.Add(Item("Set Up an App…", SetUpApp));
        items.Add(Item("Setup Guide…", ShowSetupGuide));
        items.Add(Item("Shortcuts…", () => Open(() => new ShortcutsWindow(m))));
        items.Add(Item("Licence…", () => Open(() => new LicenseWindow(m.Licence))));
        items.Add(Item("Player", () => ((App)Application.Current).OpenPlayer()));
        items.Add(Item("Visuals", () => m.SetVisuals(!m.VisualsOn), m.VisualsOn));
        items.Add(new Separator());

        if (caps.SpeakerDelay)
        {
            var outputs = m.AlignmentOutputs();
            var delay = Sub("Speaker delay", outputs.Count > 0);
            foreach (var (uid, name) in outputs)
                delay.Items.Add(Item(AlignmentRules.DelayMenuHeader(name, m.SpeakerDelay(uid)),
                    () => new SpeakerDelayWindow(m, uid, name) { Owner = this }.ShowDialog()));
            items.Add(delay);
        }
        if (caps.Calibration) items.Add(Item("Calibrate Speakers…", () => Open(() => new CalibrationWindow(m))));
        if (caps.AutomaticSync) items.Add(Item("Align outputs", () => m.SetAlignOutputs(!m.AlignOutputs), m.AlignOutputs));
        if (caps.RouteClock)
        {
            var clock = Sub("Route clock");
            foreach (var mode in Enum.GetValues<RouteClockMode>())
                clock.Items.Add(Item(RouteClock.Title(mode), () => m.SetRouteClock(mode), m.CurrentRouteClock == mode));
            items.Add(clock);
        }
        if (caps.ClockMaster)
        {
            var master = Sub("Clock master", m.ClockMasterEnabled);
            master.Items.Add(Item("Automatic", () => m.SetClockMaster(""), m.ClockMaster.Length == 0));
            foreach (var (uid, name) in m.ClockMasterChoices())
                master.Items.Add(Item(name, () => m.SetClockMaster(uid), m.ClockMaster == uid));
            items.Add(master);
        }
        items.Add(Item("Show Lock", m.ToggleShowLock, m.ShowLockOn));
        items.Add(new Separator());

        items.Add(Item("Auto-duck for calls", () => m.SetDuckEnabled(!m.DuckConfig.Enabled), m.DuckConfig.Enabled));
        var depth = Sub("Duck depth");
        foreach (var db in DuckDepths)
            depth.Items.Add(Item($"{db:0} dB", () => m.SetDuckDepth(db), m.DuckConfig.DepthDB == db));
        items.Add(depth);
        items.Add(Item("Remember solo", () => m.SetRememberSolo(!m.RememberSolo), m.RememberSolo));
        items.Add(Item("Narrow strips", () => m.SetNarrowStrips(!m.NarrowStrips), m.NarrowStrips));
        items.Add(Item("Launch sound", () => m.SetLaunchSound(!m.LaunchSound), m.LaunchSound));
        items.Add(Item("Launch logo", () => m.SetLaunchLogo(!m.LaunchLogo), m.LaunchLogo));
        var theme = Sub("Theme");
        var current = App.IsLightTheme(m.Settings.File.Theme) ? "Sky" : "Night";
        foreach (var name in Themes) theme.Items.Add(Item(name, () => { m.SetTheme(name); ((App)Application.Current).ApplyTheme(name); }, current == name));
        items.Add(theme);
        items.Add(Item("Glow follows music", () => m.SetGlowFollowsMusic(!m.MusicGlow.FollowsMusic), m.MusicGlow.FollowsMusic));
        items.Add(Item("Random glow colours", () => m.SetGlowRandomColours(!m.MusicGlow.RandomColours), m.MusicGlow.RandomColours));
        var hiddenList = m.HiddenAppList;
        var hidden = Sub("Hidden apps", hiddenList.Count > 0);
        foreach (var app in hiddenList) hidden.Items.Add(Item("Show " + app.Name, () => m.ShowHiddenApp(app.Key)));
        hidden.Items.Add(new Separator());
        hidden.Items.Add(Item("Show all", m.ShowAllHiddenApps));
        items.Add(hidden);
        items.Add(new Separator());

        bool? atLogin = LoginItem.IsEnabled();
        items.Add(Item("Open at login", () => ThemedDialog.Show(this, "Open at login", LoginItem.SetEnabled(atLogin != true)), atLogin == true));
        items.Add(Item("Export diagnostics…", ExportDiagnostics));
        items.Add(Item("Reset Counters", m.ResetCounters));
    }

    /// <summary>A menu row: a true check shows its tick, and the click calls the model.</summary>
    static MenuItem Item(string header, Action click, bool check = false, bool enabled = true)
    {
        // A TextBlock keeps an underscore in an app's name from becoming an access key.
        var item = new MenuItem { Header = new TextBlock { Text = header }, IsChecked = check, IsEnabled = enabled };
        AutomationProperties.SetName(item, header);
        item.Click += (_, _) => click();
        return item;
    }

    static MenuItem Sub(string header, bool enabled = true)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        AutomationProperties.SetName(item, header);
        return item;
    }

    /// <summary>The Scenes window's SAVE CURRENT: asks for a name and saves under it.</summary>
    void SaveScene(Window owner)
    {
        var name = SceneNameDialog.Ask(owner, "Save current as scene",
            "Every app's outputs, levels, mute, balance and equalizers are kept under this name.",
            Model.SuggestedSceneName(), "Save");
        if (name == null) return;
        if (Model.SceneNameTaken(name) && !ThemedDialog.Confirm(owner, "Replace this scene?",
            "A scene already has this name. Saving replaces it with the console as it is now.", "Replace", true)) return;
        var outcome = Model.SaveSceneNamed(name);
        if (outcome.Refusal != null) ThemedDialog.Show(owner, "Scene not saved", outcome.Refusal);
    }

    void SetUpApp()
    {
        var window = new SetUpAppWindow(Model) { Owner = this };
        // The window closes before its notice shows.
        if (window.ShowDialog() == true && !string.IsNullOrEmpty(window.Notice))
            ThemedDialog.Show(this, "Set Up an App", window.Notice);
    }

    void ExportDiagnostics()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export diagnostics",
            FileName = $"PelleRix diagnostics {DateTime.Now:yyyy-MM-dd HHmm}.txt",
            Filter = "Text file (*.txt)|*.txt",
            DefaultExt = ".txt",
        };
        if (dialog.ShowDialog(this) != true) return;
        try { File.WriteAllText(dialog.FileName, Model.Diagnostics()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ThemedDialog.Show(this, "Diagnostics not saved", ex.Message);
        }
    }
}
