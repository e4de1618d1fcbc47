/*
 * Builds and drives the per-app equalizer editor: 25 band faders with live output meters, bass and
 * preamp sliders, a preset picker with saved user presets, an A/B compare pair, a suggested
 * preset, and a drawn frequency-response curve with an optional pre-equalizer spectrum overlay.
 * Every control edits one working EqualizerSetting, and Apply hands it to the model for the open
 * output, then redraws the curve and refreshes the compare and suggestion keys. Load goes the
 * other way, reading the stored setting into the controls. While it runs, the _binding flag keeps
 * control events from writing back. A 40 ms dispatcher timer polls the band meters and the
 * spectrum tap for the route that serves the chosen output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

/// <summary>
/// The per-application equalizer window: a vertical 25-band fader bank beside a
/// logarithmic response curve with a log Hz axis (20 Hz to 20 kHz) and a 30 dB gain range.
/// Every change applies per output, live and persisted, through
/// <see cref="ConsoleModel.SetEqualizer"/>.
/// </summary>
public partial class EqualizerWindow : Window
{
    /// <summary>
    /// Built-in names come first, then engine preset names not already listed; Distinct keeps the
    /// first occurrence, so the list order is stable and has no duplicates.
    /// </summary>
    private static readonly string[] BuiltInPresets =
        EqualizerSetting.PresetNames.Concat(PresetSuggestion.EnginePresetNames).Distinct().ToArray();

    // Shared by every equalizer window: the overlay stays on or off as last chosen.
    private static bool s_showSpectrum = true;

    /// <summary>
    /// The model owns settings, routes, presets and history; this window only reads from it and
    /// asks it to apply changes.
    /// </summary>
    private readonly ConsoleModel _model;
    private readonly StripEntry _entry;
    /// <summary>
    /// These five arrays are filled once by BuildBands, one slot per band, and are indexed by band
    /// number everywhere after that.
    /// </summary>
    private readonly Slider[] _faders = new Slider[EqualizerSetting.BandCount];
    /// <summary>
    /// Holds each band's meter cover, not the lit gradient; ReadMeters resizes the cover to hide
    /// the unlit part.
    /// </summary>
    private readonly Rectangle[] _meters = new Rectangle[EqualizerSetting.BandCount];
    private readonly TextBlock[] _readouts = new TextBlock[EqualizerSetting.BandCount];
    private readonly Grid[] _columns = new Grid[EqualizerSetting.BandCount];
    /// <summary>
    /// Spoken centre frequencies, such as "2.5 kilohertz", reused to name the type-in field for
    /// that band.
    /// </summary>
    private readonly string[] _spoken = new string[EqualizerSetting.BandCount];
    private readonly AppCategory? _category;
    /// <summary>
    /// The preset the Try key would apply, or null while the suggestion is hidden.
    /// </summary>
    private string? _suggestedPreset;

    /// <summary>
    /// The shape being edited. Every control edits this copy, and <see cref="Apply"/> publishes it
    /// whole, so the two compare slots stay exactly what was chosen; see
    /// <see cref="EqualizerCompare.Slots"/>.
    /// </summary>
    private EqualizerSetting _setting = EqualizerSetting.Flat;
    /// <summary>
    /// The A/B state for the open output; null means no B curve has been started yet.
    /// </summary>
    private EqualizerCompare? _compare;
    /// <summary>
    /// Empty until the first Load; ReloadAfterHistory uses that to skip reloading before any output
    /// is open.
    /// </summary>
    private string _outputUid = "";
    /// <summary>
    /// The live route for the open output, or null when nothing is routed there; the spectrum tap
    /// and the meter note both depend on it.
    /// </summary>
    private uint? _routeId;
    /// <summary>
    /// True while code, not the user, sets control values; the value-change handlers check it and
    /// skip Apply.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// Ticks 25 times a second, and each tick reads both the band meters and the spectrum overlay.
    /// </summary>
    private readonly DispatcherTimer _meterTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// These three shapes and the grid canvas are made once and added to CurveCanvas in the
    /// constructor; DrawCurve only replaces their points.
    /// </summary>
    private readonly Polyline _curve = new() { StrokeThickness = 2 };
    private readonly Polyline _zero = new() { StrokeThickness = 1, Opacity = 0.8 };
    private readonly Polygon _fill = new() { Opacity = 0.2, StrokeThickness = 0 };
    private readonly Canvas _grid = new();
    // The overlay behind the faders: what the app sends, before the equalizer.
    private readonly float[] _spectrumLevels = new float[EqualizerSetting.BandCount];
    /// <summary>
    /// Per-band bar heights from 0 to 1, reused on every tick to avoid allocating.
    /// </summary>
    private readonly float[] _spectrumFractions = new float[EqualizerSetting.BandCount];
    /// <summary>
    /// Smooths the raw spectrum levels over time; Reset clears its history whenever the target
    /// changes or the data stops.
    /// </summary>
    private readonly BandMeterBallistics _spectrumBallistics = new(EqualizerSetting.BandCount);
    /// <summary>
    /// Measures real time between ticks, so the ballistics step by elapsed seconds rather than by
    /// tick count.
    /// </summary>
    private readonly Stopwatch _spectrumClock = Stopwatch.StartNew();
    private double _spectrumLast;
    /// <summary>
    /// Records whether the overlay currently shows bars, so an empty read clears it once and not on
    /// every tick.
    /// </summary>
    private bool _spectrumDrawn;
    /// <summary>
    /// The canvas size the grid was last built for; BuildGrid runs again only when this changes.
    /// </summary>
    private double _gridW, _gridH;
    private int _outputCount = 1;
    /// <summary>
    /// One type-in box, made on first use and moved between bands.
    /// </summary>
    private TextBox? _typeBox;
    /// <summary>
    /// The band whose readout is swapped for the type-in box, or -1 when none is.
    /// </summary>
    private int _typingBand = -1;

    /// <summary>
    /// Plot margins in pixels (left, right, top, bottom); the left margin leaves room for the dB
    /// labels and the bottom for the Hz labels.
    /// </summary>
    private const double PlotL = 66, PlotR = 14, PlotT = 12, PlotB = 28;
    /// <summary>
    /// The curve's vertical scale only; the faders use EqualizerSetting.RangeDB, and PlotY pins any
    /// response beyond ±15 dB to the plot edge.
    /// </summary>
    private const double RangeDb = 15; // ruler: ±15 dB (PlotY clamps the display)

    public EqualizerWindow(ConsoleModel model, StripEntry entry)
    {
        _model = model;
        _entry = entry;
        // InitializeComponent must run first, because every line below touches controls declared
        // in XAML.
        InitializeComponent();
        TitleText.Text = entry.Name;
        // The category is fixed for the window's life; a null category keeps the suggestion keys
        // hidden.
        _category = AppCategories.Classify(entry.Key, (string?)null);
        BuildBands();

        // Children paint in insertion order: gridlines at the back, then the translucent fill, the
        // zero line, and the curve on top.
        CurveCanvas.Children.Add(_grid);
        CurveCanvas.Children.Add(_fill);
        CurveCanvas.Children.Add(_zero);
        CurveCanvas.Children.Add(_curve);

        // The preset list is built before any output is selected, so Load's SelectPreset has items
        // to match against.
        RebuildPresetItems();
        _model.UserPresets.Changed += OnPresetsChanged;

        // The spectrum toggle appears only when the model offers a pre-equalizer tap; otherwise it
        // keeps its XAML visibility.
        if (model.PreEqSpectrum is not null)
        {
            SpectrumKey.Visibility = Visibility.Visible;
            SpectrumKey.IsChecked = s_showSpectrum;
            SpectrumKey.ToolTip = $"Draw what {entry.Name} sends, before the equalizer, behind the faders";
        }

        // Each item pairs an output uid (Key) with its display name (Value); the picker shows
        // Value and Load receives Key.
        var pairs = entry.Outputs.Select(o => new KeyValuePair<string, string>(o.Uid, o.Name)).ToList();
        // An app with no listed outputs still gets one entry for the system default, which Load
        // resolves to a real device.
        if (pairs.Count == 0)
            pairs.Add(new KeyValuePair<string, string>("@system-default", "System Default"));
        _outputCount = pairs.Count;
        CopyKey.IsEnabled = _outputCount >= 2;
        CopyKey.ToolTip = _outputCount < 2
            ? "This app has one output; its equalizer already applies to it"
            : $"Put this equalizer on every one of {entry.Name}'s {_outputCount} outputs";
        OutputPicker.ItemsSource = pairs;
        OutputPicker.DisplayMemberPath = "Value";
        // Choosing the first output raises SelectionChanged, and OutputPicker_SelectionChanged
        // then loads that output's setting into the controls.
        OutputPicker.SelectedIndex = 0;

        _meterTimer.Tick += (_, _) => ReadMeters();
        // Meters start only once the window is loaded, so the first tick finds laid-out controls
        // with real heights.
        Loaded += (_, _) => _meterTimer.Start();
        _model.HistoryApplied += ReloadAfterHistory;
        // On close, the meter and spectrum targets are cleared and the model events are released,
        // so the model stops feeding data to, and calling into, a closed window.
        Closed += (_, _) =>
        {
            _meterTimer.Stop();
            _model.Routes.SetBandMeterTarget(null);
            _model.PreEqSpectrum?.SetSpectrumTarget(null);
            _model.UserPresets.Changed -= OnPresetsChanged;
            _model.HistoryApplied -= ReloadAfterHistory;
        };
    }

    /// <summary>
    /// Builds each band column in code: a meter well, a vertical fader, a gain readout, and a
    /// centre-frequency label, in three grid rows.
    /// </summary>
    private void BuildBands()
    {
        for (int i = 0; i < EqualizerSetting.BandCount; i++)
        {
            // Each lambda below captures its own copy of the index, so a handler fired later acts
            // on its own band and not on the final loop value.
            int band = i;
            var column = new Grid { Margin = new Thickness(1, 0, 1, 0) };
            column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var fadersRow = new Grid();
            fadersRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            fadersRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var meterTrack = new Border { Width = 5, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Stretch };
            meterTrack.SetResourceReference(Border.BackgroundProperty, "WellFill");
            // The gradient fills the whole well, and the cover on top, painted in the well colour,
            // is sized from the top down; the meter's lit height is what the cover leaves showing.
            var meterHost = new Grid { ClipToBounds = true };
            var meterLevel = new Rectangle { Fill = (Brush?)FindResource("MeterGradient") };
            var meterCover = new Rectangle();
            meterCover.SetResourceReference(Shape.FillProperty, "WellFill");
            meterHost.Children.Add(meterLevel);
            meterHost.Children.Add(meterCover);
            meterTrack.Child = meterHost;
            _meters[band] = meterCover;
            Grid.SetColumn(meterTrack, 0);

            // Snapping to 0.5 dB ticks means a drag or click only produces half-decibel steps
            // between ±RangeDB.
            var fader = new Slider
            {
                Orientation = Orientation.Vertical,
                Minimum = -EqualizerSetting.RangeDB, Maximum = EqualizerSetting.RangeDB,
                TickFrequency = 0.5, IsSnapToTickEnabled = true, IsMoveToPointEnabled = true,
                HorizontalAlignment = HorizontalAlignment.Center, Width = 22,
            };
            fader.SetResourceReference(Control.ForegroundProperty, "Accent");
            double hz = _model.Engine.EqualizerCentre(band);
            // For example, 2500 Hz is spoken as "2.5 kilohertz" and 31.5 Hz as "31.5 hertz".
            string centre = hz >= 1000 ? $"{hz / 1000:0.##} kilohertz" : $"{hz:0.#} hertz";
            _spoken[band] = centre;
            AutomationProperties.SetName(fader, $"{centre} band gain, in decibels");
            AutomationProperties.SetItemStatus(fader, "0 decibels");
            AutomationProperties.SetHelpText(fader, "Up and Down arrows nudge it, Alt for fine steps; Enter types a value.");
            fader.ToolTip = "Double-click for 0 dB. Press Enter, or double-click the value below, to type a value.";
            // Code-driven updates during Load set _binding, so only user moves reach BandChanged.
            fader.ValueChanged += (_, e) => { if (!_binding) BandChanged(band, (float)e.NewValue); };
            // Setting 0 raises ValueChanged, and that goes through BandChanged and Apply like any
            // other move.
            fader.MouseDoubleClick += (_, _) => fader.Value = 0.0;
            // PreviewKeyDown runs before the slider's own key handling, so FaderKey can replace
            // the arrow-key step size.
            fader.PreviewKeyDown += (_, e) => FaderKey(band, e);
            _faders[band] = fader;
            Grid.SetColumn(fader, 1);

            fadersRow.Children.Add(meterTrack);
            fadersRow.Children.Add(fader);
            Grid.SetRow(fadersRow, 0);
            // Every fader row has the same height, so watching band 0 is enough to size the
            // overlay.
            if (band == 0)
                // The overlay spans exactly the faders' height.
                fadersRow.SizeChanged += (_, e) => Spectrum.Height = e.NewSize.Height;

            var readout = new TextBlock
            {
                Style = (Style)FindResource("Readout"), FontSize = 13.33, Text = "0",
            };
            AutomationProperties.SetName(readout, $"{centre} band gain readout");
            readout.ToolTip = "Double-click to type a value";
            readout.Cursor = Cursors.IBeam;
            readout.MouseLeftButtonDown += (_, e) =>
            {
                // Only a double-click opens the type-in field; a single click leaves the readout
                // alone.
                if (e.ClickCount != 2) return;
                BeginTyping(band);
                e.Handled = true;
            };
            _readouts[band] = readout;
            Grid.SetRow(readout, 1);

            var centreLabel = new TextBlock
            {
                Style = (Style)FindResource("Readout"), FontSize = 13.33,
                Text = hz >= 1000 ? $"{hz / 1000:0.#}k" : $"{hz:0.#}",
            };
            var hzLabel = new TextBlock { Style = (Style)FindResource("Readout"), FontSize = 13.33, Text = "Hz" };
            centreLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            hzLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            var centreStack = new StackPanel();
            centreStack.Children.Add(centreLabel);
            centreStack.Children.Add(hzLabel);
            AutomationProperties.SetName(centreStack, centre);
            Grid.SetRow(centreStack, 2);

            column.Children.Add(fadersRow);
            column.Children.Add(readout);
            column.Children.Add(centreStack);
            _columns[band] = column;
            Bands.Children.Add(column);
        }
    }

    // ── Loading a state into the controls ───────────

    /// <summary>
    /// The model applied a step of its history: reload the open output's state.
    /// </summary>
    private void ReloadAfterHistory()
    {
        // History may have changed the stored setting for this output, so the controls are read
        // again from the model.
        if (_outputUid.Length > 0) Load(_outputUid);
    }

    /// <summary>
    /// Reads the output's stored setting into every control, then retargets the meters and spectrum
    /// tap at that output's live route.
    /// </summary>
    private void Load(string uid)
    {
        // Any open type-in field is dropped unapplied; its band is about to show a value loaded
        // from the model.
        EndTyping(false);
        _outputUid = uid;
        var pref = _model.Settings.Preference(_entry.Key);
        // The clone keeps edits away from the stored preference until Apply publishes them; with
        // no preference, a flat curve is used.
        _setting = (pref?.EqualizerFor(uid) ?? EqualizerSetting.Flat).Clone();
        _compare = _model.EqualizerCompareFor(_entry, uid);
        // Every control write from here until _binding clears is silent, so loading never
        // re-applies or clears the preset name.
        _binding = true;
        for (int b = 0; b < EqualizerSetting.BandCount; b++)
        {
            _faders[b].Value = _setting.GainsDB[b];
            ShowBand(b);
        }
        BassSlider.Value = _setting.BassDB; ShowSlider(BassSlider, BassReadout, _setting.BassDB);
        PreampSlider.Value = _setting.PreampDB; ShowSlider(PreampSlider, PreampReadout, _setting.PreampDB);
        // Toggle and combo: show/enable states.
        InKey.IsChecked = _setting.Enabled;
        SelectPreset(ShownPresetName());
        _binding = false;
        DrawCurve();

        // The system-default entry resolves to the personal default output if one is set, else the
        // engine's default device; if both are null there is no route and the meters stay at rest.
        string? resolved = uid == "@system-default"
            ? _model.Routes.PersonalDefaultOutputId ?? _model.Engine.DefaultDeviceId() : uid;
        var route = resolved is null ? null : _model.Routes.LiveRouteFor(_entry.Key, resolved);
        _model.Routes.SetBandMeterTarget(route?.RouteId);
        _routeId = route?.RouteId;
        UpdateSpectrumTarget();
        UpdateMeterNote();
        RefreshCompare();
        RefreshSuggestion();
    }

    /// <summary>
    /// Formats a gain with a typographic minus and only the decimals it needs: 6 gives "+6", −1.5
    /// gives "−1.5", 0.25 gives "+0.25"; values within 0.005 of zero get no sign.
    /// </summary>
    private static string Db(float v)
    {
        string sign = Math.Abs(v) < 0.005f ? "" : v > 0 ? "+" : "−";
        float a = Math.Abs(v);
        // Whole numbers use no decimals, half steps use one, and anything else uses two.
        string fmt = Math.Abs(v % 1f) < 0.001f ? "0" : Math.Abs(v * 2 % 1f) < 0.001f ? "0.0" : "0.00";
        return sign + a.ToString(fmt, CultureInfo.InvariantCulture);
    }

    /// <summary>The name the preset selector shows for the current curve; a flat curve reads as Flat.</summary>
    private string? ShownPresetName()
    {
        // A named preset wins; otherwise a flat curve is shown as Flat, and null makes
        // SelectPreset fall back to Custom.
        return _setting.PresetName ?? (_setting.IsFlat ? "Flat" : null);
    }

    /// <summary>A short description of a curve, for the compare keys' tooltips.</summary>
    private static string CurveSummary(EqualizerSetting s)
    {
        // The checks run in order, so a bypassed curve reads Bypassed even when its shape is flat
        // or named.
        if (!s.Enabled) return "Bypassed";
        if (s.IsFlat) return "Flat";
        if (s.PresetName is { } name && name != "Flat") return name + " curve";
        return "Custom curve";
    }

    private static void ShowSlider(Slider slider, TextBlock readout, float value)
    {
        readout.Text = Db(value) + " dB";
        AutomationProperties.SetItemStatus(slider, Db(value) + " decibels");
    }

    // ── Change path ─────────────────────────────────

    /// <summary>
    /// Puts a result on the status line and raises a live-region change, so assistive
    /// technology reads out a change that gives no sound back (a preset saved, a curve copied).
    /// </summary>
    /// <param name="text">What to say: one observable result (a name, a copy count), not a guide.</param>
    private void Announce(string text)
    {
        CopyStatus.Text = text;
        // An empty text just clears the line without raising an event, so screen readers are not
        // told about a blank.
        if (text.Length > 0)
            UIElementAutomationPeer.CreatePeerForElement(CopyStatus)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>Publishes the working <see cref="_setting"/> to the open output and redraws.</summary>
    private void Apply()
    {
        // Whatever was said before a change is a stale result now; edits are what changes mean.
        if (CopyStatus.Text.Length > 0) CopyStatus.Text = "";
        // The last argument is false here and true in CopyAll_Click; the two calls differ only in
        // that argument.
        _model.SetEqualizer(_entry, _outputUid, _setting, false);
        DrawCurve();
        // Both refreshes follow every Apply, because the A/B tooltips and the offer of a
        // suggestion depend on the curve just published.
        RefreshCompare();
        RefreshSuggestion();
    }

    private void BandChanged(int band, float value)
    {
        // Snap keeps the stored gain on the model's step grid, whatever value arrived from the
        // slider or the type-in box.
        _setting.GainsDB[band] = EqualizerSetting.Snap(value);
        // A hand-edited band no longer matches any preset, so the name is cleared and the picker
        // moves to Custom without triggering its own change.
        _setting.PresetName = null;
        ShowBand(band);
        _binding = true;
        SelectPreset(null);
        _binding = false;
        Apply();
    }

    private void ShowBand(int band)
    {
        _readouts[band].Text = Db(_setting.GainsDB[band]);
        AutomationProperties.SetItemStatus(_faders[band], Db(_setting.GainsDB[band]) + " decibels");
    }

    private void Bass_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The readout updates even during Load, so loaded values show; only user moves go on to
        // change the setting.
        ShowSlider(BassSlider, BassReadout, (float)e.NewValue);
        if (_binding) return;
        // Bass does not clear the preset name: preset changes and Flat below carry the bass value
        // over, so it is kept apart from the curve's name.
        _setting.BassDB = EqualizerSetting.Snap((float)e.NewValue);
        Apply();
    }

    /// <summary>Double-click zeroes, matching the band sliders.</summary>
    private void Bass_MouseDoubleClick(object sender, MouseButtonEventArgs e) => BassSlider.Value = 0;

    private void Preamp_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        ShowSlider(PreampSlider, PreampReadout, (float)e.NewValue);
        if (_binding) return;
        // The preamp is clamped to ±RangeDB, not snapped, so it keeps finer values than the bands.
        _setting.PreampDB = Math.Clamp((float)e.NewValue, -EqualizerSetting.RangeDB, EqualizerSetting.RangeDB);
        _setting.PresetName = null;
        _binding = true;
        // With the name cleared, the picker shows Flat if the curve is flat and Custom otherwise.
        SelectPreset(ShownPresetName());
        _binding = false;
        Apply();
    }

    private void Preamp_MouseDoubleClick(object sender, MouseButtonEventArgs e) => PreampSlider.Value = 0;

    private void InKey_Click(object sender, RoutedEventArgs e)
    {
        // Bypass is stored in the setting and published like any edit; DrawCurve then draws the
        // line flat in the muted colour.
        _setting.Enabled = InKey.IsChecked == true;
        Apply();
    }

    private void Flat_Click(object sender, RoutedEventArgs e)
    {
        // Flat resets the band shape but keeps the user's bass and bypass state.
        var bass = _setting.BassDB; var enabled = _setting.Enabled;
        _setting = EqualizerSetting.Flat;
        _setting.BassDB = bass; _setting.Enabled = enabled;
        Apply();
        // Load runs after Apply so the faders, readouts and picker show the stored result.
        Load(_outputUid);
    }

    private void CopyAll_Click(object sender, RoutedEventArgs e)
    {
        // The true flag applies the working curve to every output of the app; the status line then
        // reports the count, for example "all 3 outputs".
        _model.SetEqualizer(_entry, _outputUid, _setting, true);
        Announce($"✓ Copied this equalizer to all {_outputCount} outputs of {_entry.Name}.");
    }

    // ── Presets ─────────────────────────────────────

    private void RebuildPresetItems()
    {
        // Clearing and refilling Items changes the picker's selection, so _binding is held to stop
        // PresetPicker_SelectionChanged from applying a preset; the prior value is restored for
        // callers that already held it.
        bool wasBinding = _binding;
        _binding = true;
        PresetPicker.Items.Clear();
        foreach (string name in BuiltInPresets)
            PresetPicker.Items.Add(PresetItem(name, new PresetChoice(name, null, false), "Apply the " + name + " curve", name));
        foreach (var saved in _model.UserPresets.Presets)
        {
            var item = PresetItem("★ " + saved.Name, new PresetChoice(saved.Name, saved.Id, false),
                "Apply your saved " + saved.Name + " preset (right-click to delete it)", "Saved preset " + saved.Name);
            var delete = new MenuItem { Header = "Delete Preset" };
            Guid id = saved.Id;
            delete.Click += (_, _) =>
            {
                PresetPicker.IsDropDownOpen = false;
                // The preset is looked up by id when Delete is clicked, because the list can
                // change between building the menu and the click.
                var current = _model.UserPresets.Presets.FirstOrDefault(p => p.Id == id);
                if (current is not null) DeleteSaved(current);
            };
            var menu = new ContextMenu();
            menu.Items.Add(delete);
            item.ContextMenu = menu;
            PresetPicker.Items.Add(item);
        }
        // Custom is a placeholder for shapes that match no preset; selecting it applies nothing.
        PresetPicker.Items.Add(PresetItem("Custom", new PresetChoice("Custom", null, true), null, "Custom"));
        SelectPreset(ShownPresetName());
        _binding = wasBinding;
    }

    private static ComboBoxItem PresetItem(string display, PresetChoice choice, string? tip, string spoken)
    {
        var item = new ComboBoxItem { Content = display, Tag = choice };
        if (tip is not null) item.ToolTip = tip;
        AutomationProperties.SetName(item, spoken);
        return item;
    }

    /// <summary>Selects the named preset, or Custom when none matches; raises no change of its own.</summary>
    private void SelectPreset(string? name)
    {
        // Holding _binding makes setting SelectedItem silent, so selecting a preset here never
        // applies one.
        bool wasBinding = _binding;
        _binding = true;
        ComboBoxItem? match = null, custom = null;
        foreach (object o in PresetPicker.Items)
        {
            if (o is not ComboBoxItem { Tag: PresetChoice choice } item) continue;
            if (choice.IsCustom)
                custom = item;
            else if (name is not null && match is null
                     && string.Equals(choice.Name, name,
                         choice.SavedId is null ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                match = item;
        }
        // With no match, the Custom item is selected.
        PresetPicker.SelectedItem = match ?? custom;
        _binding = wasBinding;
    }

    private SavedPreset? SelectedSavedPreset()
    {
        if (PresetPicker.SelectedItem is not ComboBoxItem { Tag: PresetChoice { SavedId: { } id } }) return null;
        return _model.UserPresets.Presets.FirstOrDefault(p => p.Id == id);
    }

    private void OnPresetsChanged()
    {
        // The preset store can raise Changed off the UI thread, so the rebuild is queued onto the
        // dispatcher before it touches any control.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnPresetsChanged));
            return;
        }
        RebuildPresetItems();
    }

    private void PresetPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by code and items without a PresetChoice tag.
        if (_binding || PresetPicker.SelectedItem is not ComboBoxItem { Tag: PresetChoice choice }) return;
        if (choice.IsCustom)
        {
            // Custom describes the current shape rather than one to apply, so the picker snaps
            // back to whatever the curve really is.
            SelectPreset(ShownPresetName());
            return;
        }
        if (choice.SavedId is { } id)
        {
            var saved = _model.UserPresets.Presets.FirstOrDefault(p => p.Id == id);
            if (saved is null)
            {
                // The saved preset was deleted elsewhere; rebuilding drops its stale item and
                // reselects what matches.
                RebuildPresetItems();
                return;
            }
            // The saved preset decides what it applies onto the working setting; the result
            // replaces the working copy.
            _setting = saved.AppliedTo(_setting);
            Apply();
            Load(_outputUid);
            return;
        }
        // The preset is shaped on a clone, so a name the engine rejects leaves the working curve
        // as it was.
        var shaped = _setting.Clone();
        if (!_model.Engine.ApplyPreset(shaped, choice.Name))
        {
            SelectPreset(ShownPresetName());
            return;
        }
        // A built-in preset changes the curve, but the user's bass and bypass state carry over.
        shaped.BassDB = _setting.BassDB;
        shaped.Enabled = _setting.Enabled;
        _setting = shaped;
        Apply();
        Load(_outputUid);
    }

    private void PresetPicker_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var saved = SelectedSavedPreset();
        // Delete is offered only when a saved preset, not a built-in or Custom, is selected.
        DeletePresetItem.IsEnabled = saved is not null;
        DeletePresetItem.Header = saved is not null ? "Delete Preset “" + saved.Name + "”" : "Delete Preset";
    }

    private void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSavedPreset() is { } saved) DeleteSaved(saved);
    }

    private void DeleteSaved(SavedPreset saved)
    {
        // Nothing is removed unless the user confirms.
        if (!ThemedDialog.Confirm(this, "Delete preset",
                "Delete your saved preset “" + saved.Name + "”? Equalizers already set from it keep their curves.",
                "Delete", true))
            return;
        // A false result means the store kept the preset; the picker is left unchanged and the
        // user is told.
        if (!_model.UserPresets.Delete(saved.Id))
        {
            Announce("The preset wasn't deleted.");
            return;
        }
        // The list is rebuilt before announcing, so the deleted item is gone when the message is
        // read.
        RebuildPresetItems();
        Announce("Deleted the preset “" + saved.Name + "”.");
    }

    private void SaveKey_Click(object sender, RoutedEventArgs e)
    {
        string? name = _setting.PresetName;
        // Prefills the name only when the curve came from an existing saved preset, so saving
        // again offers to replace it; otherwise the box starts empty.
        SaveNameBox.Text = name is not null && _model.UserPresets.Preset(name) is not null ? name : "";
        UpdateSaveNote();
        SavePopup.IsOpen = true;
    }

    private void SavePopup_Opened(object? sender, EventArgs e)
    {
        // Focus is set at Input priority, after the popup's content is shown; asking earlier can
        // leave focus outside the box.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            SaveNameBox.Focus();
            Keyboard.Focus(SaveNameBox);
            SaveNameBox.SelectAll();
        });
    }

    private void SaveNameBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateSaveNote();

    private void UpdateSaveNote()
    {
        string typed = SaveNameBox.Text ?? "";
        string trimmed = typed.Trim();
        // CleanName returns null for names it rejects; the note then tells a built-in name apart
        // from other invalid text.
        string? clean = UserPresetStore.CleanName(typed);
        string note;
        bool warn;
        if (clean is null)
        {
            warn = trimmed.Length > 0 && UserPresetStore.IsBuiltInName(trimmed);
            note = warn ? "That name belongs to a built-in preset." : "Up to 24 characters.";
        }
        else if (_model.UserPresets.Preset(clean) is not null)
        {
            warn = true;
            note = "Replaces your saved preset “" + clean + "”.";
        }
        else
        {
            warn = false;
            note = "Saves the bands, bass and preamp.";
        }
        SaveNote.Text = note;
        SaveNote.SetResourceReference(TextBlock.ForegroundProperty, warn ? "Amber" : "Muted");
        // Saving is possible only for a name CleanName accepts; a name that replaces a saved
        // preset is still allowed, with an amber warning.
        SaveConfirmKey.IsEnabled = clean is not null;
    }

    /// <summary>
    /// Escape closes the popup and returns focus to the Save key; Enter saves only while typing in
    /// the name box, so Enter on a popup button keeps its own action.
    /// </summary>
    private void SavePopup_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            SavePopup.IsOpen = false;
            SaveKey.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Return && SaveNameBox.IsKeyboardFocusWithin)
        {
            SaveTyped();
            e.Handled = true;
        }
    }

    private void SaveCancel_Click(object sender, RoutedEventArgs e)
    {
        SavePopup.IsOpen = false;
        SaveKey.Focus();
    }

    private void SaveConfirm_Click(object sender, RoutedEventArgs e) => SaveTyped();

    private void SaveTyped()
    {
        string? name = UserPresetStore.CleanName(SaveNameBox.Text);
        // Guards Enter on a rejected name, since Enter bypasses the disabled confirm button.
        if (name is null) return;
        SavedPreset? saved;
        try
        {
            saved = _model.UserPresets.Save(name, _setting);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            saved = null;
        }
        // The popup closes whether or not the save worked, and the outcome is reported on the
        // status line.
        SavePopup.IsOpen = false;
        SaveKey.Focus();
        if (saved is null)
        {
            Announce("The preset wasn't saved: the presets file couldn't be written.");
            return;
        }
        // The curve takes the stored name and is published, so the setting now records that it
        // came from this preset.
        _setting.PresetName = saved.Name;
        Apply();
        // Rebuilding adds the new item and, through SelectPreset, selects it by the name just set.
        RebuildPresetItems();
        Announce("✓ Saved the preset “" + saved.Name + "”.");
    }

    // ── A/B compare ─────────────────────────────────

    private void RefreshCompare()
    {
        // The A/B keys show only once the app has a stored preference; before that a hint takes
        // their place.
        bool hasPreference = _model.HasPreference(_entry);
        AbHint.Visibility = hasPreference ? Visibility.Collapsed : Visibility.Visible;
        AbKeys.Visibility = hasPreference ? Visibility.Visible : Visibility.Collapsed;
        if (!hasPreference) return;
        bool showingB = _compare?.ShowingB ?? false;
        AKey.IsChecked = !showingB;
        BKey.IsChecked = showingB;
        // Slots gives the A and B curves from the working setting and the compare state; the
        // tooltips describe each with CurveSummary.
        var (slotA, slotB) = EqualizerCompare.Slots(_setting, _compare);
        AKey.ToolTip = "Hear curve A (" + CurveSummary(slotA) + ")";
        BKey.ToolTip = _compare is null
            ? "Start a second curve, B, as a copy of this one; then shape it and switch between them"
            : "Hear curve B (" + CurveSummary(slotB) + ")";
        // Copying A over B is possible only when a B exists and the two curves differ.
        CopyAbKey.IsEnabled = _compare is not null && EqualizerCompare.SlotsDiffer(_setting, _compare);
    }

    private void AKey_Click(object sender, RoutedEventArgs e) => SelectSlot(false);

    private void BKey_Click(object sender, RoutedEventArgs e) => SelectSlot(true);

    private void SelectSlot(bool showB)
    {
        // Clicking the slot already heard changes nothing, but the toggle keys are set back, since
        // the click may have unchecked the key.
        if ((_compare?.ShowingB ?? false) == showB)
        {
            RefreshCompare();
            return;
        }
        // The model switches the audible slot; Load then shows that slot's curve.
        _model.SelectEqualizerSlot(_entry, _outputUid, showB);
        Load(_outputUid);
        Announce(showB ? "Hearing curve B." : "Hearing curve A.");
    }

    private void CopyAb_Click(object sender, RoutedEventArgs e)
    {
        // The model overwrites B with A; reloading shows the result.
        _model.CopyEqualizerAToB(_entry, _outputUid);
        Load(_outputUid);
        Announce("Copied curve A over curve B.");
    }

    // ── Suggestion ──────────────────────────────────

    private void RefreshSuggestion()
    {
        // Dismissal is checked only for categorised apps; uncategorised apps never get a
        // suggestion.
        bool dismissed = _category.HasValue && _model.EqSuggestionDismissals.Contains(_entry.Key);
        // The suggestion hides while a B curve exists, when the app has no category, or when
        // ShouldOffer declines for this curve.
        if (_compare is not null || _category is not { } category
            || !PresetSuggestion.ShouldOffer(category, _setting, dismissed, null))
        {
            _suggestedPreset = null;
            SuggestionKeys.Visibility = Visibility.Collapsed;
            return;
        }
        string name = AppCategories.SuggestedPresetName(category);
        _suggestedPreset = name;
        TryKey.Content = "✦ TRY " + name.ToUpperInvariant();
        TryKey.ToolTip = $"Suggested for {AppCategories.Title(category)}: {name}, {AppCategories.Reason(category)}. Nothing changes until you click it.";
        AutomationProperties.SetName(TryKey, "Try the " + name + " preset");
        DismissKey.ToolTip = "Don't suggest a preset for " + _entry.Name + " again";
        SuggestionKeys.Visibility = Visibility.Visible;
    }

    private void TryKey_Click(object sender, RoutedEventArgs e)
    {
        if (_suggestedPreset is not { } name) return;
        var tried = _setting.Clone();
        // An unknown preset name leaves the curve untouched and nothing is announced.
        if (!_model.Engine.ApplyPreset(tried, name)) return;
        // As in the picker path, bass and bypass state survive the preset.
        tried.BassDB = _setting.BassDB;
        tried.Enabled = _setting.Enabled;
        _setting = tried;
        Apply();
        Load(_outputUid);
        // Apply re-runs RefreshSuggestion, which can collapse the keys just clicked, so focus
        // moves to the picker.
        PresetPicker.Focus();
        Announce("Applied the " + name + " preset.");
    }

    private void DismissKey_Click(object sender, RoutedEventArgs e)
    {
        // The dismissal is recorded per app key, so RefreshSuggestion then hides the keys for this
        // app.
        _model.EqSuggestionDismissals.Dismiss(_entry.Key);
        RefreshSuggestion();
        PresetPicker.Focus();
    }

    // ── Typing an exact value ───────────────────────

    private void FaderKey(int band, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; reading
        // SystemKey lets Alt+arrow count as an arrow.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool fine = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        int? steps = key switch
        {
            Key.Up => KeyNudge.Steps(KeyNudge.Arrow.Up, true),
            Key.Down => KeyNudge.Steps(KeyNudge.Arrow.Down, true),
            _ => null,
        };
        // Nudging starts from the stored gain, not the slider value, and setting the slider runs
        // BandChanged; marking the event handled stops the slider's own arrow step.
        if (steps is { } step)
        {
            _faders[band].Value = EqFaderInput.Nudged(_setting.GainsDB[band], step, fine);
            e.Handled = true;
        }
        else if (key == Key.Return && Keyboard.Modifiers == ModifierKeys.None)
        {
            BeginTyping(band);
            e.Handled = true;
        }
    }

    /// Swaps the band's readout for a small field in its own cell; committing restores
    /// the text and the applied value. Losing the keyboard focus also commits.
    private void BeginTyping(int band)
    {
        // A field open on another band is committed first, so only one band is ever being typed.
        EndTyping(true);
        _typeBox ??= MakeTypeBox();
        var host = _readouts[band];
        _typingBand = band;
        _typeBox.Text = host.Text;
        // The field takes at least the readout's height, with an 18-pixel floor for a readout not
        // yet laid out.
        _typeBox.Height = Math.Max(host.ActualHeight, 18);
        AutomationProperties.SetName(_typeBox, $"{_spoken[band]} band gain: type a value in decibels");
        Grid.SetRow(_typeBox, 1);
        _columns[band].Children.Add(_typeBox);
        // Hidden, not Collapsed, keeps the readout's space, so the column does not change size
        // while typing.
        host.Visibility = Visibility.Hidden;
        var box = _typeBox;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // If typing ended or moved to another band before this queued call ran, focus is left
            // alone.
            if (_typingBand != band) return;
            box.Focus();
            Keyboard.Focus(box);
            box.SelectAll();
        });
    }

    private TextBox MakeTypeBox()
    {
        var box = new TextBox
        {
            FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 13.33,
            Padding = new Thickness(0), MinHeight = 0,
            MaxLength = 12, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        box.PreviewKeyDown += TypeBox_PreviewKeyDown;
        // Clicking or tabbing away commits, the same as pressing Enter.
        box.LostKeyboardFocus += (_, _) => EndTyping(true);
        return box;
    }

    /// Enter commits the typed value; Escape discards it.
    private void TypeBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            EndTyping(false);
            e.Handled = true;
        }
        else if (e.Key == Key.Return)
        {
            EndTyping(true);
            e.Handled = true;
        }
    }

    private void EndTyping(bool commit)
    {
        if (_typingBand < 0 || _typeBox is null) return;
        int band = _typingBand;
        // The band is cleared before the box is removed: removing a focused box raises
        // LostKeyboardFocus, which calls back here and must find nothing open.
        _typingBand = -1;
        var text = _typeBox.Text;
        // Read before removal, because afterwards the box no longer holds focus.
        bool hadFocus = _typeBox.IsKeyboardFocusWithin;
        _columns[band].Children.Remove(_typeBox);
        _readouts[band].Visibility = Visibility.Visible;
        // Empty or non-numeric input reads null: a blank field just restores the readout.
        if (commit && EqFaderInput.Typed(text) is { } value)
            _faders[band].Value = value; // the fader's own event applies and redraws
        // Focus returns to the band's fader only if the field had it, so a commit caused by
        // clicking elsewhere does not pull focus back.
        if (hadFocus)
            _faders[band].Focus();
    }

    private void OutputPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Every change of output reloads all controls, meters and compare state for that output.
        if (OutputPicker.SelectedItem is KeyValuePair<string, string> pair) Load(pair.Key);
    }

    // ── Response curve ──────────────────────────────

    private void CurveCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawCurve();

    /// <summary>
    /// Maps 20 Hz to 20 kHz logarithmically across the plot width: 20 Hz lands at PlotL and 20 kHz
    /// at w − PlotR; with w = 680, 200 Hz is a third of the way, at x = 266.
    /// </summary>
    private static double PlotX(double f, double w) => PlotL + (w - PlotL - PlotR) * Math.Log(f / 20.0) / Math.Log(1000.0);
    /// <summary>
    /// Maps −15 to +15 dB from bottom to top; with h = 240, 0 dB lands at y = 112 and +20 dB is
    /// clamped to +15, at y = 12.
    /// </summary>
    private static double PlotY(double db, double h) => PlotT + (h - PlotT - PlotB) * (1 - (Math.Clamp(db, -RangeDb, RangeDb) + RangeDb) / (2 * RangeDb));

    private TextBlock GridLabel(string text, double left, double top, double width, TextAlignment align)
    {
        // DecorativeText is used so the axis labels are not read as content; CurveCanvas carries a
        // spoken summary instead.
        var label = new DecorativeText
        {
            Text = text, Width = width, TextAlignment = align,
            FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 13.33,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        Canvas.SetLeft(label, left); Canvas.SetTop(label, top);
        label.IsHitTestVisible = false;
        return label;
    }

    private void BuildGrid(double w, double h)
    {
        // The grid is rebuilt from scratch for a new canvas size, since every line and label
        // position depends on w and h.
        _grid.Children.Clear();
        // Horizontal dB gridlines and labels: every 6 dB; zero is drawn by the zero line.
        foreach (int db in new[] { 12, 6, 0, -6, -12 })
        {
            double y = PlotY(db, h);
            if (db != 0)
            {
                var line = new Line { X1 = PlotL, X2 = w - PlotR, Y1 = y, Y2 = y, StrokeThickness = 1, Opacity = 0.7 };
                line.SetResourceReference(Shape.StrokeProperty, "Hairline");
                _grid.Children.Add(line);
            }
            string sign = db > 0 ? "+" : db < 0 ? "−" : "";
            _grid.Children.Add(GridLabel(sign + Math.Abs(db) + " dB", 0, y - 10, PlotL - 8, TextAlignment.Right));
        }
        // Vertical frequency gridlines and labels.
        double[] freqs = [20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000];
        for (int i = 0; i < freqs.Length; i++)
        {
            double f = freqs[i];
            double x = PlotX(f, w);
            var line = new Line { X1 = x, X2 = x, Y1 = PlotT, Y2 = h - PlotB, StrokeThickness = 1, Opacity = 0.7 };
            line.SetResourceReference(Shape.StrokeProperty, "Hairline");
            _grid.Children.Add(line);
            string label = f >= 1000 ? $"{f / 1000:0}k" : $"{f:0}";
            // The end labels carry the unit and are aligned inward, so 20 Hz and 20 kHz fit inside
            // the canvas edges.
            if (i == 0) _grid.Children.Add(GridLabel(label + " Hz", x - 30, h - PlotB + 4, 60, TextAlignment.Center));
            else if (i == freqs.Length - 1) _grid.Children.Add(GridLabel(label + " Hz", x - 60, h - PlotB + 4, 60, TextAlignment.Right));
            else _grid.Children.Add(GridLabel(label, x - 30, h - PlotB + 4, 60, TextAlignment.Center));
        }
        _gridW = w; _gridH = h;
    }

    private void DrawCurve()
    {
        double w = CurveCanvas.ActualWidth, h = CurveCanvas.ActualHeight;
        // Below 120 × 80 pixels, nothing is drawn, and the previous shapes stay as they were.
        if (w < 120 || h < 80) return;
        if (w != _gridW || h != _gridH) BuildGrid(w, h);

        string tone = _setting.Enabled ? "Accent" : "Muted";
        _curve.SetResourceReference(Shape.StrokeProperty, tone);
        _fill.SetResourceReference(Shape.FillProperty, tone);
        _zero.SetResourceReference(Shape.StrokeProperty, "Muted");

        double yZero = PlotY(0, h);
        _zero.Points = new PointCollection { new(PlotL, yZero), new(w - PlotR, yZero) };

        var pts = new PointCollection();
        // The response is computed at the route's render rate when known, else at 48 kHz.
        double rate = 48000;
        string? resolved = _outputUid == "@system-default"
            ? _model.Routes.PersonalDefaultOutputId ?? _model.Engine.DefaultDeviceId() : _outputUid;
        if (resolved is not null)
        {
            var r = _model.Routes.LiveRouteFor(_entry.Key, resolved);
            if (r?.LastStatus is { RenderRate: > 0 } st) rate = st.RenderRate;
        }
        double worst = 0, worstF = 20;
        // 201 points evenly spaced on the log axis: f = 20 × 1000^(i/200), so i = 100 gives about
        // 632 Hz.
        for (int i = 0; i <= 200; i++)
        {
            double f = 20.0 * Math.Pow(1000.0, i / 200.0);
            // Bypass shows the truth: the audio goes through unshaped, so the line is flat.
            double db = _setting.Enabled ? _model.Engine.EqualizerResponseDb(_setting, f, rate) : 0;
            // Tracks the largest deviation by magnitude, so a −9 dB cut outranks a +6 dB boost in
            // the spoken summary.
            if (Math.Abs(db) > Math.Abs(worst)) { worst = db; worstF = f; }
            pts.Add(new Point(PlotX(f, w), PlotY(db, h)));
        }
        _curve.Points = pts;
        // The fill follows the curve and then closes back along the zero line, shading the area
        // between the curve and 0 dB.
        _fill.Points = new PointCollection(pts) { new(w - PlotR, yZero), new(PlotL, yZero) };

        // Announce a summary of the curve, not per-pixel motion.
        CurveCanvas.SetValue(AutomationProperties.HelpTextProperty,
            !_setting.Enabled ? "The equalizer is out: the curve is flat."
            : Math.Abs(worst) < 0.05 ? "The curve is flat."
            : $"Largest change {Db((float)worst)} dB at {worstF:0} Hz.");
    }

    // ── Meters ──────────────────────────────────────

    private void ReadMeters()
    {
        // Resolved on every tick, so a change of the default device or of routes shows up without
        // reloading.
        string? resolved = _outputUid == "@system-default"
            ? _model.Routes.PersonalDefaultOutputId ?? _model.Engine.DefaultDeviceId() : _outputUid;
        var route = resolved is null ? null : _model.Routes.LiveRouteFor(_entry.Key, resolved);
        var status = route?.LastStatus;

        // The cover's parent height is the full meter height; if the parent is not a
        // FrameworkElement, 100 is used, and never less than 10.
        double height = Math.Max((_meters[0].Parent as FrameworkElement)?.ActualHeight ?? 100, 10);
        for (int i = 0; i < EqualizerSetting.BandCount; i++)
        {
            // The cover hides the unlit part of the meter from the top down.
            float level = status?.Bands[i] ?? 0f;
            // Linear level is converted to dB, with silence pinned to −60 dB; for example, 0.1
            // gives −20 dB, so (−20 + 60) / 60 = 2/3 of the meter is lit and the cover takes the
            // top third.
            double db = level <= 0 ? -60.0 : 20.0 * Math.Log10(level);
            _meters[i].VerticalAlignment = VerticalAlignment.Top;
            // Levels above full scale clamp to a fully lit meter; with no route or status, every
            // band reads 0 and the cover fills its well.
            _meters[i].Height = (1.0 - Math.Clamp((db + 60) / 60, 0, 1)) * height;
        }
        ReadSpectrum();
    }

    // ── The pre-EQ overlay ──────────────────────────

    private void SpectrumKey_Click(object sender, RoutedEventArgs e)
    {
        // The choice is static, so every equalizer window opened later starts with the overlay on
        // or off to match.
        s_showSpectrum = SpectrumKey.IsChecked == true;
        UpdateSpectrumTarget();
        UpdateMeterNote();
    }

    /// <summary>
    /// Points the pre-equalizer tap at the open output's route while the overlay is on,
    /// and at nothing otherwise; the overlay starts empty either way.
    /// </summary>
    private void UpdateSpectrumTarget()
    {
        if (_model.PreEqSpectrum is not { } source)
        {
            Spectrum.Visibility = Visibility.Collapsed;
            return;
        }
        // The tap is pointed at a route only while the overlay is on and a route exists; otherwise
        // it is pointed at nothing.
        bool want = s_showSpectrum && _routeId is not null;
        source.SetSpectrumTarget(want ? _routeId : null);
        _spectrumBallistics.Reset();
        Spectrum.Clear();
        _spectrumDrawn = false;
        // Restarting the time base keeps the first step after a retarget from covering the time
        // spent untargeted.
        _spectrumLast = _spectrumClock.Elapsed.TotalSeconds;
        Spectrum.Visibility = want ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateMeterNote()
    {
        if (_routeId is null)
        {
            MeterNote.Text = "No route to this output right now: the meters stay at rest (nothing is faked).";
            return;
        }
        string overlay = _model.PreEqSpectrum is not null && s_showSpectrum
            ? $" Shaded behind the faders: what {_entry.Name} sends, before the equalizer."
            : "";
        MeterNote.Text = "The meters beside the bands show what leaves for this speaker, after the equalizer and the limiter." + overlay;
    }

    private void ReadSpectrum()
    {
        if (Spectrum.Visibility != Visibility.Visible) return;
        if (_model.PreEqSpectrum is not { } source) return;
        double now = _spectrumClock.Elapsed.TotalSeconds;
        // Elapsed seconds since the last read, floored at 0, drive the ballistics; at the 40 ms
        // tick this is about 0.04.
        double dt = Math.Max(0, now - _spectrumLast);
        _spectrumLast = now;
        // ReadSpectrum fills _spectrumLevels and returns false when there is no snapshot to show.
        if (!source.ReadSpectrum(_spectrumLevels))
        {
            // No snapshot: clear what was drawn once, then leave the overlay empty.
            if (_spectrumDrawn)
            {
                _spectrumBallistics.Reset();
                Spectrum.Clear();
                _spectrumDrawn = false;
            }
            return;
        }
        _spectrumBallistics.Step(_spectrumLevels, dt);
        var bars = _spectrumBallistics.Bars;
        for (int i = 0; i < _spectrumFractions.Length; i++)
            _spectrumFractions[i] = BandMeterBallistics.Fraction(i < bars.Length ? bars[i] : 0f);
        Spectrum.SetFractions(_spectrumFractions);
        _spectrumDrawn = true;
    }

    /// <summary>
    /// Stored as each picker item's Tag: a saved preset carries its id, a built-in has none, and
    /// only the Custom item sets IsCustom.
    /// </summary>
    private sealed record PresetChoice(string Name, Guid? SavedId, bool IsCustom);
}
