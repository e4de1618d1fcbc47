using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public partial class VisualsWindow : Window
{
    private readonly ConsoleModel _model;
    private readonly VisualSound _sound = new();
    /// <summary>
    /// Reused by every read, so no frame allocates its own buffers.
    /// </summary>
    private readonly float[] _bands = new float[VisualSound.BandCount];
    private readonly float[] _wave = new float[VisualSound.WaveLength];
    private readonly float[] _sides = new float[2];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _lastFrame;
    private double _animation;
    private bool _rendering;
    private bool _fullScreen;
    private WindowState _restoreState;
    private readonly DispatcherTimer _barTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private double _lastRead = -1;
    /// <summary>
    /// Starts true so the change events raised while the constructor sets the controls neither save
    /// nor refresh readouts.
    /// </summary>
    private bool _binding = true;
    private double _count = double.NaN;
    private double _detail = double.NaN;
    private double _symmetry = double.NaN;
    private double _speed = double.NaN;
    private double _sensitivity = double.NaN;
    private double _glow = double.NaN;
    private readonly Dictionary<string, string> _shapes = new(StringComparer.Ordinal);
    private readonly VisualPerformancePlanner _planner = new();
    private VisualPerformance _planMode;
    private double _planPixels = -1;
    /// <summary>
    /// Starts 10 s in the past so the first frame always asks about power saving; after that, at
    /// most once a second.
    /// </summary>
    private double _lowPowerChecked = -10;
    private bool _lowPower;

    public VisualsWindow(ConsoleModel model)
    {
        _model = model;
        InitializeComponent();

        var settings = model.Settings.File;
        ModePicker.ItemsSource = Enum.GetValues<VisualsMode>().Select(m => m.ToString()).ToList();
        ModePicker.SelectedItem = Enum.TryParse<VisualsMode>(settings.VisualsMode, out var mode)
            ? mode.ToString() : VisualsMode.Mandala.ToString();
        PalettePicker.ItemsSource = Enum.GetValues<VisualPalette>().Select(p => p.ToString()).ToList();
        PalettePicker.SelectedItem = Enum.TryParse<VisualPalette>(settings.VisualsPalette, out var palette)
            ? palette.ToString() : VisualPalette.Spectrum.ToString();
        CycleKey.IsChecked = settings.VisualsCycle;
        FollowGlowKey.IsChecked = settings.VisualsFollowGlow;
        // Saved values are clamped before they reach the sliders, so an out-of-range file cannot
        // push a slider to an odd value.
        SensitivitySlider.Value = VisualControls.ClampSensitivity(settings.VisualsSensitivity);
        ShowSensitivity(SensitivitySlider.Value);
        CountSlider.Value = VisualControls.ClampCount(settings.VisualsCount);
        DetailSlider.Value = VisualControls.ClampDetail(settings.VisualsDetail);
        SymmetrySlider.Value = VisualControls.ClampSymmetry(settings.VisualsSymmetry);
        SpeedSlider.Value = VisualControls.ClampSpeed(settings.VisualsSpeed);
        GlowSlider.Value = VisualControls.ClampGlow(settings.VisualsGlow);
        if (settings.VisualsShapes is not null)
        {
            foreach (var (shown, file) in settings.VisualsShapes)
            {
                // Pairs with an empty name or file are dropped.
                if (!string.IsNullOrEmpty(shown) && !string.IsNullOrEmpty(file)) _shapes[shown] = file;
            }
        }
        ThemePicker.ItemsSource = VisualControls.Themes.Select(VisualControls.ThemeName).ToList();
        ThemePicker.SelectedItem = VisualControls.ThemeName(VisualControls.ParseTheme(settings.VisualsTheme,
            App.IsLightTheme(settings.Theme)));
        PerformancePicker.ItemsSource = VisualControls.Performances.Select(VisualControls.PerformanceName).ToList();
        PerformancePicker.SelectedItem = VisualControls.PerformanceName(VisualControls.ParsePerformance(settings.VisualsPerformance));
        // The saved source is only a start when nothing is chosen yet; afterwards a blank
        // choice means "Whole mix" and stays blank.
        model.VisualsSource ??= VisualsSourceChoice.Parse(settings.VisualsSource).ModelText;
        FillShapes();
        FillSources();
        ShowReadouts();
        // Cleared only after every control holds its saved value; from here on, changes save.
        _binding = false;
        ApplyChoices();

        _barTimer.Tick += (_, _) =>
        {
            _barTimer.Stop();
            // The timer is not restarted here, so a bar kept by hover or focus stays until the
            // next activity.
            if (!Bar.IsMouseOver && !Bar.IsKeyboardFocusWithin) Bar.Visibility = Visibility.Hidden;
        };
        // Drawing starts only once the window is loaded.
        Loaded += (_, _) => { SetShown(true); _barTimer.Start(); };
        StateChanged += (_, _) => SetShown(WindowState != WindowState.Minimized);
        // Hiding or minimizing stops the frame loop; showing it again restarts it.
        IsVisibleChanged += (_, _) => SetShown(IsVisible && WindowState != WindowState.Minimized);
        Closed += (_, _) => { SetShown(false); _barTimer.Stop(); };
        PreviewKeyDown += Window_KeyDown;
        // Preview events, so clicks and keys on any child also show the bar.
        PreviewMouseDown += (_, _) => ShowBar();
    }

    // The sources feed and draw only while the window is on screen; a hidden window costs nothing.
    private void SetShown(bool shown)
    {
        _model.SetVisualsShown(shown);
        if (shown && !_rendering)
        {
            CompositionTarget.Rendering += OnFrame;
            _rendering = true;
            // Starts timing from now, so time spent hidden does not count as a frame.
            _lastFrame = _clock.Elapsed.TotalSeconds;
        }
        else if (!shown && _rendering)
        {
            CompositionTarget.Rendering -= OnFrame;
            _rendering = false;
        }
    }

    // Time advances from the clock. Reduced motion slows the scene step and stops the colour cycle.
    private void OnFrame(object? sender, EventArgs e)
    {
        var now = _clock.Elapsed.TotalSeconds;
        // A plan below 60 frames a second skips the frames that come too soon.
        var fps = _planner.Plan.FramesPerSecond;
        // Example: a 30-frame plan waits until 1/30 s − 4 ms, about 29.3 ms, has passed since the
        // last drawn frame; at 60 or with no cap (0) every frame is drawn.
        if (fps > 0 && fps < 60 && now - _lastFrame < 1.0 / fps - 0.004) return;   // 4 ms of slack for timer lateness
        var delta = now - _lastFrame;
        // The first frame after a stall longer than 250 ms, or a clock step that is zero or
        // negative, counts as one 60th of a second, so the scene never jumps.
        if (!double.IsFinite(delta) || delta <= 0 || delta > 0.25) delta = 1.0 / 60.0;
        _lastFrame = now;
        // The measured cost covers reading, easing, sound and drawing, but not skipped frames.
        var frameStart = Stopwatch.GetTimestamp();

        // Reads the sources at most 30 times a second, whatever the display rate; _lastRead = -1
        // makes the first frame read.
        if (now - _lastRead >= 1.0 / 30.0)
        {
            _lastRead = now;
            var alive = _model.ReadVisuals(_bands, _wave, _sides);
            // The hint shows only when nothing is playing and no route is live.
            IdleHint.Visibility = alive || _model.Routes.Live.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // The picture eases toward each control's value.
        _count = VisualControls.Ease(_count, CountSlider.Value, delta);
        _detail = VisualControls.Ease(_detail, DetailSlider.Value, delta);
        _symmetry = VisualControls.Ease(_symmetry, SymmetrySlider.Value, delta);
        _speed = VisualControls.Ease(_speed, SpeedSlider.Value, delta);
        _sensitivity = VisualControls.Ease(_sensitivity, SensitivitySlider.Value, delta);
        _glow = VisualControls.Ease(_glow, GlowSlider.Value, delta);

        var frozen = FreezeKey.IsChecked ?? false;
        var reduce = ConsoleModel.ReduceMotion;
        // With reduced motion the scene advances at 35% of real time.
        _animation += VisualControls.SceneStep(delta * (reduce ? 0.35 : 1.0), _speed, frozen);
        // Frozen, the sound state keeps its last values; the buffers are still read above.
        if (!frozen) _sound.Update(delta, _bands, _sides, _wave, _sensitivity, _animation, now, reduce);

        var followGlow = FollowGlowKey.IsChecked ?? false;
        // Example: with cycling on and _animation at 50, the colour turn from cycling is 2, before
        // the glow turn is added.
        Picture.Cycle = (CycleKey.IsChecked == true && !reduce ? _animation * VisualColours.CycleTurnsPerSecond : 0)
            + VisualControls.GlowTurn(followGlow, _model.MusicGlow.State);
        var plan = _planner.Plan;
        // The picture only ever gets values inside each control's clamped range.
        Picture.Count = VisualControls.ClampCount(_count);
        Picture.Detail = VisualControls.ClampDetail(_detail);
        Picture.Symmetry = VisualControls.ClampSymmetry(_symmetry);
        Picture.Speed = VisualControls.ClampSpeed(_speed);
        Picture.Glow = VisualControls.ClampGlow(_glow);
        Picture.Freeze = frozen;
        Picture.FollowGlow = followGlow;
        Picture.Quality = plan.Quality;
        // Halos only where the plan allows them and there is glow to show.
        Picture.Halos = plan.Halos && Picture.Glow > 0.02;
        Picture.Draw(_sound, _animation, reduce);
        PlanNextFrame(now, delta, Stopwatch.GetElapsedTime(frameStart).TotalSeconds);
    }

    // After every drawn frame the planner records its interval and cost.
    private void PlanNextFrame(double now, double interval, double cost)
    {
        var dpi = VisualTreeHelper.GetDpi(Picture);
        // Physical pixels, not device-independent units. Example: 960 × 600 at 150% scale gives
        // 1440 × 900 = 1,296,000.
        var pixels = Picture.ActualWidth * dpi.DpiScaleX * Picture.ActualHeight * dpi.DpiScaleY;
        if (now - _lowPowerChecked > 1.0)
        {
            _lowPowerChecked = now;
            // The platform query can throw; the catch below keeps the frame loop running.
            try { _lowPower = Windows.System.Power.PowerManager.EnergySaverStatus == Windows.System.Power.EnergySaverStatus.On; }
            catch (Exception) { _lowPower = false; }     // no answer counts as normal power
        }
        var performance = Picture.Performance;
        // A different performance choice, or a size change of more than one pixel, starts the
        // planner over from its initial plan.
        if (performance != _planMode || Math.Abs(pixels - _planPixels) > 1.0)
        {
            _planMode = performance;
            _planPixels = pixels;
            _planner.Reset(VisualPerformancePlanner.InitialPlan(performance, pixels, _lowPower));
        }
        // Recorded after any reset, so a fresh plan already holds this frame.
        _planner.Record(interval, cost, now, performance, pixels, _lowPower);
    }

    // The picture's look, read straight from the controls.
    private void ApplyChoices()
    {
        // An unknown or missing selection falls back to Mandala rather than failing.
        Picture.Mode = Enum.TryParse<VisualsMode>(ModePicker.SelectedItem as string, out var mode)
            ? mode : VisualsMode.Mandala;
        Picture.Palette = Enum.TryParse<VisualPalette>(PalettePicker.SelectedItem as string, out var palette)
            ? palette : VisualPalette.Spectrum;
        var modeName = Picture.Mode.ToString();
        Picture.Shape = VisualControls.Shape(modeName, ShapePicker.SelectedItem as string);
        Picture.Performance = VisualControls.ParsePerformance(PerformancePicker.SelectedItem as string);
        ShapeGroup.Visibility = VisibleIf(VisualControls.ShowsShape(modeName) && VisualControls.Shapes(modeName).Count > 0);
        CountGroup.Visibility = VisibleIf(VisualControls.ShowsCount(modeName));
        DetailGroup.Visibility = VisibleIf(VisualControls.ShowsDetail(modeName));
        SymmetryGroup.Visibility = VisibleIf(VisualControls.ShowsSymmetry(modeName));
        GlowGroup.Visibility = VisibleIf(VisualControls.ShowsGlow(modeName));
        // No selection counts as Night; only Sky draws as light.
        var theme = ThemePicker.SelectedItem as string ?? "Night";
        Picture.Light = theme == "Sky";
        Picture.Ground = theme switch
        {
            "Sky" => Color.FromRgb(233, 236, 239),
            "Black" => Colors.Black,
            _ => Color.FromRgb(7, 9, 11)
        };
        Background = new SolidColorBrush(Picture.Ground);
        IdleHint.Foreground = new SolidColorBrush(HintColour(Picture.Ground));
    }

    /// <summary>The idle hint's colour: the light or the dark tone, whichever has the better
    /// contrast ratio against the ground.</summary>
    private static Color HintColour(Color ground)
    {
        // Each channel is linearised before weighting; very dark values use the straight-line
        // part.
        static double Lin(byte c) { var v = c / 255.0; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        static double Lum(Color c) => 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
        static double Ratio(Color a, Color b)
        { var (x, y) = (Lum(a), Lum(b)); return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05); }
        var light = Color.FromRgb(0xE8, 0xEC, 0xF0);
        var dark = Color.FromRgb(0x12, 0x17, 0x1C);
        // Example: on a black ground the light tone scores about 17.7 and the dark about 1.17, so
        // the light tone wins. A tie also picks light.
        return Ratio(light, ground) >= Ratio(dark, ground) ? light : dark;
    }

    private void Save()
    {
        // Every field is written each time from the controls.
        if (_binding) return;     // a window that is still being built has nothing yet to save
        var file = _model.Settings.File;
        file.VisualsMode = ModePicker.SelectedItem as string;
        file.VisualsPalette = PalettePicker.SelectedItem as string;
        file.VisualsCycle = CycleKey.IsChecked == true;
        file.VisualsSensitivity = SensitivitySlider.Value;
        file.VisualsFollowGlow = FollowGlowKey.IsChecked == true;
        file.VisualsCount = CountSlider.Value;
        file.VisualsDetail = DetailSlider.Value;
        file.VisualsSymmetry = SymmetrySlider.Value;
        file.VisualsSpeed = SpeedSlider.Value;
        file.VisualsGlow = GlowSlider.Value;
        // A copy, so later style picks do not reach the settings object until the next save.
        file.VisualsShapes = new Dictionary<string, string>(_shapes, StringComparer.Ordinal);
        file.VisualsTheme = ThemePicker.SelectedItem as string;
        file.VisualsPerformance = PerformancePicker.SelectedItem as string;
        file.VisualsSource = VisualsSourceChoice.FromModelText(_model.VisualsSource).Stored;
        _model.Settings.Save(_model.Log);
    }

    private void ModePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_binding) return;
        FillShapes();
        ApplyChoices();
        Save();
    }

    private void PalettePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_binding) return;
        ApplyChoices();
        Save();
    }

    private void ThemePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_binding) return;
        ApplyChoices();
        Save();
    }

    private void PerformancePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_binding) return;
        ApplyChoices();
        Save();
    }

    private void CycleKey_Click(object sender, RoutedEventArgs e) => Save();

    private void FollowGlowKey_Click(object sender, RoutedEventArgs e) => Save();

    // Freezing is not saved; the frame loop reads the key directly.
    private void FreezeKey_Click(object sender, RoutedEventArgs e)
    { }

    // The style picker fills from the mode's own shape set, with that mode's remembered
    // style selected. It runs under _binding, so it never saves.
    private void FillShapes()
    {
        var modeName = ModePicker.SelectedItem as string ?? VisualsMode.Mandala.ToString();
        var shapes = VisualControls.Shapes(modeName);
        // The caller's flag is restored rather than cleared, so a fill during construction leaves
        // _binding true.
        var binding = _binding;
        _binding = true;
        ShapePicker.ItemsSource = shapes.ToList();
        ShapePicker.SelectedItem = shapes.Count > 0
            ? VisualControls.Shape(modeName, _shapes.TryGetValue(modeName, out var remembered) ? remembered : null)
            : null;
        _binding = binding;
    }

    private static Visibility VisibleIf(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    private void ShapePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A cleared list (null selection) changes nothing and saves nothing.
        if (_binding || ShapePicker.SelectedItem is not string style) return;
        // The style is remembered per mode name, so each mode keeps its own.
        _shapes[ModePicker.SelectedItem as string ?? VisualsMode.Mandala.ToString()] = style;
        ApplyChoices();
        Save();
    }

    // The readout follows each step, and each step is saved.
    private void Sensitivity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SensitivityReadout is null) return;   // the first value lands before the readout exists
        ShowSensitivity(e.NewValue);
        Save();
    }

    private void ShowSensitivity(double value)
    {
        SensitivityReadout.Text = $"{value:0.00}×";
        System.Windows.Automation.AutomationProperties.SetItemStatus(SensitivitySlider, $"{value:0.00} times");
    }

    /// <summary>
    /// Setting the value raises Sensitivity_ValueChanged, which updates the readout and saves.
    /// </summary>
    private void Sensitivity_MouseDoubleClick(object sender, MouseButtonEventArgs e) => SensitivitySlider.Value = 1.0;

    // Count, Detail, Symmetry, Speed and Glow: the same instant readout and the same one-step save.
    private void Control_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_binding) return;   // still being built: no readouts, no saving
        ShowReadouts();
        Save();
    }

    // One readout per slider, refreshed in one place, and the same words set as the
    // slider's own status for screen readers.
    private void ShowReadouts()
    {
        // Rounded for display only; the slider keeps its fractional value. Example: Detail 0.456
        // shows "46%".
        CountReadout.Text = $"{Math.Round(CountSlider.Value):0}";
        DetailReadout.Text = $"{Math.Round(DetailSlider.Value * 100):0}%";
        SymmetryReadout.Text = $"{Math.Round(SymmetrySlider.Value):0}";
        SpeedReadout.Text = $"{SpeedSlider.Value:0.0}×";
        GlowReadout.Text = $"{Math.Round(GlowSlider.Value * 100):0}%";
        System.Windows.Automation.AutomationProperties.SetItemStatus(CountSlider, CountReadout.Text);
        System.Windows.Automation.AutomationProperties.SetItemStatus(DetailSlider, $"{Math.Round(DetailSlider.Value * 100):0} percent");
        System.Windows.Automation.AutomationProperties.SetItemStatus(SymmetrySlider, SymmetryReadout.Text);
        System.Windows.Automation.AutomationProperties.SetItemStatus(SpeedSlider, $"{SpeedSlider.Value:0.0} times");
        System.Windows.Automation.AutomationProperties.SetItemStatus(GlowSlider, $"{Math.Round(GlowSlider.Value * 100):0} percent");
    }

    /// <summary>A double click sets the speed back to 1.0×.</summary>
    private void Speed_MouseDoubleClick(object sender, MouseButtonEventArgs e) => SpeedSlider.Value = 1.0;

    // The source list: the whole mix, the apps with a live route, then the graph's outputs.
    // The stored value is the source's text, not the display name. Opening re-reads the
    // choices, so the list holds what is on now.
    private void FillSources()
    {
        var items = new List<KeyValuePair<string, string>>
        {
            new("", "Whole mix")
        };
        // One entry per app, however many live routes it has, and regardless of key case.
        foreach (var key in Enumerable.Distinct(_model.Routes.Live.Values.Select(r => r.AppKey), StringComparer.OrdinalIgnoreCase))
        {
            // The route's own key, named by its strip's title when there is one.
            var name = _model.Strips.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase))?.Name ?? key;
            items.Add(new(VisualsSourceChoice.App(key).Stored, name));
        }
        foreach (var stream in _model.VisualsOutputs())
            items.Add(new(VisualsSourceChoice.Output(stream.Key).Stored, "Output: " + stream.Value));

        // A choice that is neither listed now nor the whole mix appears once as itself,
        // so the saved choice survives its absence.
        var chosen = VisualsSourceChoice.FromModelText(_model.VisualsSource);
        // Matched case-insensitively, like the app keys above.
        var index = items.FindIndex(i => string.Equals(i.Key, chosen.Stored, StringComparison.OrdinalIgnoreCase));
        if (index < 0 && chosen.Kind != VisualsSourceKind.WholeMix)
        {
            items.Add(new(chosen.Stored, chosen.Kind == VisualsSourceKind.App
                ? "Chosen app (quiet)" : "Chosen output (not playing: following the whole mix)"));
            index = items.Count - 1;
        }

        // The same save and restore as in FillShapes: setting ItemsSource and SelectedIndex raises
        // SelectionChanged, and that must not save.
        var binding = _binding;
        _binding = true;
        SourcePicker.ItemsSource = items;
        SourcePicker.DisplayMemberPath = "Value";
        // With no match the list falls back to the first entry, the whole mix.
        SourcePicker.SelectedIndex = index >= 0 ? index : 0;
        _binding = binding;
    }

    private void SourcePicker_DropDownOpened(object sender, EventArgs e) => FillSources();

    private void SourcePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Never while the list is being filled, so a restored choice is not saved back.
        if (_binding || SourcePicker.SelectedItem is not KeyValuePair<string, string> pick) return;
        _model.VisualsSource = VisualsSourceChoice.Parse(pick.Key).ModelText;
        _model.SetVisualsShown(_rendering);
        Save();
    }

    /// <summary>Activity on the window shows the bar; the timer hides it after a pause, but never while
    /// the pointer is over it or a control inside has keyboard focus.</summary>
    private void Root_MouseMove(object sender, MouseEventArgs e) => ShowBar();

    private void ShowBar()
    {
        Bar.Visibility = Visibility.Visible;
        _barTimer.Stop();
        // Stop then Start restarts the three-second countdown from now.
        _barTimer.Start();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        ShowBar();
        if (e.Key == Key.F11) { ToggleFullScreen(); return; }
        if (e.Key == Key.Escape && _fullScreen) { ToggleFullScreen(); return; }
        if (e.Key == Key.V && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) _model.SetVisuals(false);
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();

    private void ToggleFullScreen()
    {
        _fullScreen = !_fullScreen;
        if (_fullScreen)
        {
            // Taken before the style and state change, so leaving full screen returns to it.
            _restoreState = WindowState;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Normal;
            // Going through Normal first makes an already maximized window maximize again under
            // the borderless style.
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            // Restores the state recorded on entering full screen.
            WindowState = _restoreState;
        }
    }
}
