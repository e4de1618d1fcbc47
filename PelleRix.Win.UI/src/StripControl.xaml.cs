using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

/// <summary>
/// One app's strip in the console: name, status, the VU dial with its red-zone lamp,
/// the volume fader, the mute key, the equalizer and its output chips. Chips route the
/// app to more outputs; MORE opens the less-used settings (silence, solo, duck, colour,
/// link, hide, forget).
/// </summary>
public partial class StripControl : UserControl
{
    /// <summary>
    /// Setting Entry moves the PropertyChanged subscription from the old entry to the new one, then
    /// rebinds and repaints the meters at once.
    /// </summary>
    public static readonly DependencyProperty EntryProperty =
        DependencyProperty.Register(nameof(Entry), typeof(StripEntry), typeof(StripControl),
            new PropertyMetadata(null, (d, e) => ((StripControl)d).EntryChanged(e.OldValue as StripEntry, e.NewValue as StripEntry)));

    /// <summary>
    /// Watches the SOLO key's Content so the lock padding can follow it. The descriptor keeps the
    /// key and this strip reachable until the handler is removed, which SoloLock_Unloaded does.
    /// </summary>
    static readonly DependencyPropertyDescriptor s_soloKeyContent =
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ToggleButton));
    static readonly Thickness SoloKeyPadding = new(8, 3, 8, 3);
    /// <summary>
    /// The wider right padding leaves room for the lock glyph, which sits right-aligned on the key
    /// with an 8 px margin.
    /// </summary>
    static readonly Thickness SoloKeyPaddingWithLock = new(8, 3, 20, 3);
    /// <summary>
    /// Loaded and Unloaded can fire more than once, so this flag keeps the content handler added at
    /// most once and removed only when added.
    /// </summary>
    bool _soloLockHooked;

    /// <summary>
    /// Static, so there is one equalizer window across all strips. s_eqKey is the entry key it was
    /// opened for, and "" when none is open.
    /// </summary>
    static EqualizerWindow? s_eqWindow;
    static string s_eqKey = "";

    /// <summary>
    /// True while model values are pushed into the controls, so the ValueChanged and
    /// SelectionChanged handlers do not write them back to the model.
    /// </summary>
    bool _binding;
    bool _showAll;
    bool _fine; // shift held down for the slider, so its step changes while it is held
    ConsoleModel? _watched;

    // The console's strip width (PelleRix.Win.Core.Model.StripWidths): narrow packs strips
    // into a PC with little horizontal room to spare.
    bool _narrow;
    /// <summary>
    /// Kept apart from _watched because the class handlers drive this subscription, while the
    /// instance Loaded and Unloaded handlers drive the other.
    /// </summary>
    ConsoleModel? _narrowWatched;
    Popup? _chipEditor; // the output currently being shaped; opening the next closes the one there

    /// <summary>How many output chips show in a narrow strip before +N more.</summary>
    int ChipsShown => StripWidths.ChipsShown(_narrow);

    /// <summary>On a narrow strip the clip lamp sits left of the dial.</summary>
    bool ClipLampOnPair => _narrow;

    public StripEntry? Entry
    {
        get => (StripEntry?)GetValue(EntryProperty);
        set => SetValue(EntryProperty, value);
    }

    /// <summary>
    /// Looked up on every use. It is null until a MainWindow is the application's main window.
    /// </summary>
    ConsoleModel? Model => (Application.Current.MainWindow as MainWindow)?.Model;

    public StripControl()
    {
        InitializeComponent();
        // Either lamp's clear gesture clears the entry's clip through the model.
        DialGlow.ClipCleared += ClearClip;
        PairGlow.ClipCleared += ClearClip;
        Scale.Target = Fader;
        Fader.ValueText = ReadoutText;
        BalanceSlider.ValueText = SpokenBalance;
        // The halo colour is read once with TryFindResource, not held as a resource reference, so
        // a theme change rebuilds the glow.
        Probe.Changed += () => { if (Entry != null) Glow(Entry); };
        // The fader step depends on the fader's measured height.
        SizeChanged += (_, _) => UpdateSteps();
        // Detaching here keeps a removed strip from being held alive by the entry and the model,
        // and it stops the breathing glow.
        Unloaded += (_, _) =>
        {
            if (Entry != null) Entry.PropertyChanged -= Entry_PropertyChanged;
            Unwatch();
            (GlowLayer.Effect as DropShadowEffect)?.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        };
        Loaded += (_, _) =>
        {
            if (Entry != null)
            {
                // EntryChanged may already have subscribed. Removing first leaves exactly one
                // handler after any number of reloads.
                Entry.PropertyChanged -= Entry_PropertyChanged;
                Entry.PropertyChanged += Entry_PropertyChanged;
                Bind();
                Meters();
            }
            Watch();
            UpdateSteps();
        };
    }

    // Narrow is registered once per process instead of subscribed per strip.
    static StripControl()
    {
        // Class handlers for a routed event run before instance handlers, so width and layout are
        // already set when the instance Loaded handler binds.
        EventManager.RegisterClassHandler(typeof(StripControl), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => ((StripControl)s).NarrowLoaded()));
        EventManager.RegisterClassHandler(typeof(StripControl), FrameworkElement.UnloadedEvent,
            new RoutedEventHandler((s, _) => ((StripControl)s).NarrowUnloaded()));
    }

    void EntryChanged(StripEntry? old, StripEntry? entry)
    {
        if (old != null) old.PropertyChanged -= Entry_PropertyChanged;
        if (entry != null) entry.PropertyChanged += Entry_PropertyChanged;
        Bind();
        Meters();
    }

    /// <summary>
    /// Meter updates are frequent and repaint only the meters. A now-playing change refreshes only
    /// its line. Any other property rebinds the whole strip.
    /// </summary>
    void Entry_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Meters")
        {
            Meters();
            return;
        }
        if (e.PropertyName == "NowPlayingLine")
        {
            if (Entry != null) ShowNowPlaying(Entry);
        }
        else
        {
            Bind();
        }
    }

    /// <summary>
    /// Does nothing if this model is already watched. A new watch forces a solo repaint, because
    /// solo state may have changed while the strip was unwatched.
    /// </summary>
    void Watch()
    {
        var model = Model;
        if (ReferenceEquals(model, _watched)) return;
        Unwatch();
        if (model == null) return;
        model.PropertyChanged += Model_PropertyChanged;
        _watched = model;
        UpdateSolo(force: true);
    }

    void Unwatch()
    {
        if (_watched != null) _watched.PropertyChanged -= Model_PropertyChanged;
        _watched = null;
    }

    void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // UpdateSolo compares against the last shown state, so most status changes repaint
        // nothing.
        if (e.PropertyName == "StatusText")
        {
            UpdateSolo();
            return;
        }
        if (e.PropertyName == "StripStyles") ApplyStripStyle();
    }

    void NarrowLoaded()
    {
        var model = Model;
        if (!ReferenceEquals(model, _narrowWatched))
        {
            if (_narrowWatched != null) _narrowWatched.PropertyChanged -= Narrow_ModelChanged;
            _narrowWatched = model;
            if (model != null) model.PropertyChanged += Narrow_ModelChanged;
        }
        // Force, because on first load _narrow is false and the model may also say false. Without
        // it Width would never be set.
        ApplyNarrow(model?.NarrowStrips ?? false, force: true);
    }

    void NarrowUnloaded()
    {
        if (_narrowWatched != null) _narrowWatched.PropertyChanged -= Narrow_ModelChanged;
        _narrowWatched = null;
    }

    void Narrow_ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ConsoleModel.NarrowStrips)) return;
        // PropertyChanged may arrive off the UI thread, so the work is re-posted to the dispatcher
        // before any control is touched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => Narrow_ModelChanged(sender, e));
            return;
        }
        // Reads the value at dispatch time, not the value at the time the event was raised.
        ApplyNarrow(_narrowWatched?.NarrowStrips ?? false, force: false);
    }

    void ApplyNarrow(bool narrow, bool force)
    {
        if (!force && narrow == _narrow) return;
        _narrow = narrow;
        Width = StripWidths.Width(narrow);
        // The dial's red-zone glow goes on a narrow strip; the clip lamp moves to the pair meter.
        DialGlow.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        foreach (var text in new[] { NameText, StatusLine })
        {
            text.TextTrimming = narrow
                ? System.Windows.TextTrimming.CharacterEllipsis
                : System.Windows.TextTrimming.None;
            // A trimmed line gets a tooltip bound to its own text, so the full name stays
            // reachable.
            if (narrow) text.SetBinding(FrameworkElement.ToolTipProperty,
                new Binding(nameof(TextBlock.Text)) { RelativeSource = RelativeSource.Self });
            else BindingOperations.ClearBinding(text, FrameworkElement.ToolTipProperty);
        }

        // The balance slider moves under the mute key on a narrow strip.
        if (MuteKey.Parent is Grid row)
        {
            if (BalanceSlider.Parent is FrameworkElement balanceHost)
            {
                // Rows are only ever added. In wide mode the spare auto row has no children and
                // takes no height.
                if (narrow) EnsureRows(row, 2);
                Grid.SetRow(balanceHost, narrow ? 1 : 0);
                Grid.SetColumn(balanceHost, narrow ? 0 : 1);
                Grid.SetColumnSpan(balanceHost, narrow ? 2 : 1);
                balanceHost.Margin = narrow ? new Thickness(0, 6, 0, 0) : new Thickness(8, 0, 0, 0);
            }
        }

        // Solo wraps onto a second row. On a wide strip it keeps the one row.
        if (EqKey.Parent is Grid linkRow)
        {
            if (narrow) EnsureRows(linkRow, 2);
            foreach (FrameworkElement el in new FrameworkElement[] { SoloKey, SoloEdge })
            {
                Grid.SetRow(el, narrow ? 1 : 0);
                Grid.SetColumn(el, narrow ? 0 : 1);
                Grid.SetColumnSpan(el, narrow ? 3 : 1);
                el.Margin = narrow ? new Thickness(0, 6, 0, 0) : new Thickness(6, 0, 0, 0);
            }
        }

        var entry = Entry;
        if (entry != null)
        {
            // On a narrow strip the pair's lamp is the clip lamp, so it carries the strip's name
            // too.
            PairGlow.ClipName = entry.Name + " clipped. Clear the clip lamp.";
        }

        AutomationProperties.SetHelpText(this, narrow
            ? "Narrow strip: more outputs are behind +N more."
            : "");

        // Everything that varies per mode refreshes in one place.
        Bind();
        Meters();
    }

    /// <summary>
    /// Give the grid at least the given number of auto-height rows. Never shrinks, and only
    /// ever runs in narrow, so wide strips keep their declared rows.
    /// </summary>
    static void EnsureRows(Grid grid, int count)
    {
        while (grid.RowDefinitions.Count < count)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    }

    // The chip boxes right-click; these are the menus each carries.
    void Chip_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Always handled, so a chip with no rows shows no menu at all. Otherwise the menu is built
        // on demand here.
        e.Handled = true;
        if (sender is not FrameworkElement fe || fe.DataContext is not OutputChip chip
            || Entry == null || Model == null) return;
        var rows = ChipMenuItems(chip);
        if (rows.Count == 0) return;
        var menu = new ContextMenu();
        foreach (var item in rows) menu.Items.Add(item);
        menu.PlacementTarget = fe;
        menu.IsOpen = true;
    }

    /// <summary>
    /// One output's menu items. Each feature contributes its own rows from the features
    /// set here; with none, the menu is empty and does not open.
    /// </summary>
    List<MenuItem> ChipMenuItems(OutputChip chip)
    {
        var items = new List<MenuItem>();
        var entry = Entry;
        if (entry == null || Model == null) return items;

        var rows = OutputChipMenu.Plan(entry.Key, chip.Uid, OutputChipFeatures.Current);
        foreach (var row in rows)
            items.Add(ToMenuItem(row, chip, entry.Key));
        return items;
    }

    MenuItem ToMenuItem(ChipMenuRow row, OutputChip chip, string appKey)
    {
        var item = new MenuItem { Header = row.Header };
        if (row.Children != null)
        {
            foreach (var child in row.Children) item.Items.Add(ToMenuItem(child, chip, appKey));
            return item;
        }
        // SetSend and SetSplit rows show a check mark for their current state. The other rows are plain
        // actions.
        if (row.Action is ChipMenuAction.SetSend or ChipMenuAction.SetSplit)
        {
            item.IsCheckable = true;
            item.IsChecked = row.Checked;
        }
        // Background priority runs the action after pending input has been processed, so the menu
        // is gone before any editor opens.
        item.Click += (_, _) => Dispatcher.InvokeAsync(() => Run(row, chip, appKey), DispatcherPriority.Background);
        return item;
    }

    void Run(ChipMenuRow row, OutputChip chip, string appKey)
    {
        switch (row.Action)
        {
            case ChipMenuAction.OpenBass:
                OpenBassEditor(chip);
                break;
            // Runs only when the delay feature exists and the row names a speaker. Otherwise the
            // click does nothing.
            case ChipMenuAction.OpenDelay when OutputChipFeatures.Current.Delay is { } delay
                                           && row.SpeakerUid is { Length: > 0 } speaker:
                ShowEditor(OutputChipEditors.ShowDelay(this, chip.Name,
                    delay.Delay(speaker),
                    ms => delay.SetDelay(speaker, ms)));
                break;
            case ChipMenuAction.SetSplit:
                OutputChipFeatures.Current.BassSplit?.SetSplit(appKey, chip.Uid, row.Split);
                break;
            case ChipMenuAction.SetSend when OutputChipFeatures.Current.ChannelSend is { } channelSend:
                // A row without a mode falls back to "stereo".
                channelSend.SetMode(appKey, chip.Uid, row.Mode ?? "stereo");
                break;
        }
    }

    /// <summary>Open the bass editor for one output.</summary>
    void OpenBassEditor(OutputChip chip)
    {
        var entry = Entry;
        var model = Model;
        if (entry == null || model == null) return;
        // With no saved preference, the editor starts at 0 dB.
        var current = model.Settings.Preference(entry.Key)?.EqualizerFor(chip.Uid).BassDB ?? 0f;
        var uid = chip.Uid;
        var popup = OutputChipEditors.ShowBass(this, entry.Name, chip.Name, current,
            dB => SetBassOn(entry, uid, dB),
            dB =>
            {
                // The second callback applies the value to every chip of the strip,
                // the system default included.
                foreach (var output in entry.Outputs.ToList()) SetBassOn(entry, output.Uid, dB);
            });
        ShowEditor(popup);
    }

    /// <summary>Apply bass to one output's copy of the strip's equalizer; same value, nothing saved.</summary>
    void SetBassOn(StripEntry entry, string uid, float dB)
    {
        var model = Model;
        if (model == null) return;
        var current = model.Settings.Preference(entry.Key)?.EqualizerFor(uid) ?? EqualizerSetting.Flat;
        var next = OutputChipMenu.WithBass(current, dB);
        // Skips the model write when neither the bands nor the preset name would change.
        if (next.SameAs(current) && next.PresetName == current.PresetName) return;
        model.SetEqualizer(entry, uid, next, false);
    }

    /// <summary>Open one of the chip editors at this strip's top.</summary>
    void ShowEditor(Popup popup)
    {
        // Only one chip editor is open at a time. Opening another closes the previous one.
        if (_chipEditor != null && !ReferenceEquals(_chipEditor, popup)) _chipEditor.IsOpen = false;
        _chipEditor = popup;
        // When the strip unloads, the popup closes instead of being left behind.
        var anchor = this;
        RoutedEventHandler? unloaded = null;
        // The handler removes itself on unload or on close, so the strip never keeps a handler for
        // a popup that is already closed.
        unloaded = (_, _) =>
        {
            anchor.Unloaded -= unloaded;
            popup.IsOpen = false;
        };
        anchor.Unloaded += unloaded;
        popup.Closed += (_, _) =>
        {
            anchor.Unloaded -= unloaded;
            if (ReferenceEquals(_chipEditor, popup)) _chipEditor = null;
        };
    }

    /// <summary>A reading for the context menu: a name is a name, never parsed for mnemonics.</summary>
    static string MenuText(string name) => name.Replace("_", "__");

    // The solo lock follows the SOLO key's label, so its padding is refreshed whenever
    // the content changes.
    void SoloLock_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_soloLockHooked)
        {
            s_soloKeyContent.AddValueChanged(SoloKey, SoloKey_ContentChanged);
            _soloLockHooked = true;
        }
        UpdateSoloLock();
    }

    void SoloLock_Unloaded(object sender, RoutedEventArgs e)
    {
        if (!_soloLockHooked)
        {
            return;
        }
        s_soloKeyContent.RemoveValueChanged(SoloKey, SoloKey_ContentChanged);
        _soloLockHooked = false;
    }

    void SoloKey_ContentChanged(object? sender, EventArgs e) => UpdateSoloLock();

    void UpdateSoloLock()
    {
        var entry = Entry;
        var model = Model;
        // The lock shows only while the strip is solo-safe, and the key's padding widens with it.
        bool safeSolo = entry != null && model != null && model.IsSoloSafe(entry.Key);
        SoloLock.Visibility = safeSolo ? Visibility.Visible : Visibility.Collapsed;
        SoloKey.Padding = safeSolo ? SoloKeyPaddingWithLock : SoloKeyPadding;
    }
}
