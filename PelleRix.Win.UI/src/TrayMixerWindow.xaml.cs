/*
 * Shows a small tray popup with one card per strip in the shared model, plus a footer of keys for
 * pause, retry, player, visuals, scenes, console and quit. Each card holds a name, mute key,
 * output picker, a dB fader with readout, a level bar and a status line, and it writes every
 * gesture straight back to the model. The window listens to the model and the strip list only
 * while it is visible. Strip-list changes and footer-relevant model changes are each collapsed
 * into one deferred pass per dispatcher turn. Hiding the window drops all rows and unhooks their
 * handlers, so each show builds them again from the live model.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI
{
    // The tray fader window: playing apps as channel-strip rows PLUS the control KEYS,
    // reachable without opening the console. It owns NO audio state; every gesture
    // forwards to the shared ConsoleModel. Opens at the tray corner (TrayPlacement);
    // Esc and focus loss dismiss it.
    public partial class TrayMixerWindow : Window
    {
        /// <summary>
        /// Margin between the window and the work-area edges, passed to TrayPlacement; also used
        /// twice in ShowAtCorner's height cap, leaving 24 px of a 1040 px work area free (MaxHeight
        /// 1016).
        /// </summary>
        private const double Gap = 12;
        // The −∞ detent at the bottom of the fader: anything at or below half a step
        // above it is sent to the model as mute (−60 dB); an unmuted strip never rests
        // on it.
        private const double FaderFloor = -21;
        /// <summary>
        /// Top of the fader travel in dB; Sync clamps model volumes above it down to this value.
        /// </summary>
        private const double FaderCeiling = 12;

        /// <summary>
        /// Every read and write of audio state goes through this model.
        /// </summary>
        private readonly ConsoleModel _model;
        /// <summary>
        /// Callbacks supplied by the owner for opening the full console and quitting; each is
        /// invoked only after the window hides itself.
        /// </summary>
        private readonly Action _openConsole;
        private readonly Action _quit;
        /// <summary>
        /// True while Sync pushes model values into the controls, so the resulting
        /// Click/ValueChanged handlers don't echo those values back into the model as user
        /// gestures.
        /// </summary>
        private bool _binding;
        /// <summary>
        /// Set when a deferred rebuild is pending; cleared by Rebuild itself or by the deferred
        /// callback when the window is hidden, so a later change can queue again.
        /// </summary>
        private bool _rebuildQueued;
        private bool _subscribed;
        /// <summary>
        /// Coalescing flag for QueueFooter, cleared inside its deferred callback.
        /// </summary>
        private bool _footerQueued;
        /// <summary>
        /// Routing state as last drawn by UpdateFooter; OnModelChanged compares against it to skip
        /// footer passes when nothing routing-related flipped.
        /// </summary>
        private (bool Locked, bool Paused) _shownRouting;

        // The player binding — non-null while the player button shows.
        public Action OpenPlayer { get; set; }

        /// <summary>
        /// The controls of one strip card plus its model entry and the handler attached to it, kept
        /// together so DetachRows can remove exactly that handler later.
        /// </summary>
        private sealed class Row
        {
            public StripEntry Entry = null!;
            public ReadoutSlider Fader = null!;
            public ToggleButton Mute = null!;
            public TextBlock Name = null!;
            public TextBlock Readout = null!;
            public TextBlock Detail = null!;
            public Button Picker = null!;
            public TextBlock PickerText = null!;
            public ScaleTransform Level = null!;
            public PropertyChangedEventHandler Handler = null!;
            public Border Card = null!;
        }

        /// <summary>
        /// Rows in the same order as the cards in RowsPanel; filled only by Rebuild and emptied
        /// only by DetachRows.
        /// </summary>
        private readonly List<Row> _rows = new();

        /// <summary>
        /// Starting far in the past keeps RecentlyHidden false before the first hide: TickCount64
        /// minus this value is a huge positive number, and halving MinValue keeps the subtraction
        /// from overflowing.
        /// </summary>
        private long _hiddenAt = long.MinValue / 2;

        /// <summary>
        /// The window can be constructed without any subscription; listening begins only when
        /// IsVisibleChanged reports it shown.
        /// </summary>
        public TrayMixerWindow(ConsoleModel model, Action openConsole, Action quit)
        {
            _model = model;
            _openConsole = openConsole;
            _quit = quit;
            InitializeComponent();
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape)
                    return;
                // Marking Escape handled keeps it from reaching the focused control before the
                // window hides.
                e.Handled = true;
                Hide();
            };
            // Focusing out of the window dismisses it.
            Deactivated += (_, _) =>
            {
                if (IsVisible)
                    Hide();
            };
            // The height follows the number of rows, so each resize while shown re-anchors the
            // window to the tray corner.
            SizeChanged += (_, _) =>
            {
                if (IsVisible)
                    Reposition();
            };
            IsVisibleChanged += OnVisibleChanged;
        }

        // One click closes the window BY focus loss and the same click's mouse-up then
        // reaches the tray — so a tray click this soon after a self-dismissal must read
        // as "close it", never as a stale show request.
        public bool RecentlyHidden
            => unchecked(Environment.TickCount64 - _hiddenAt) < 300;

        /// <summary>
        /// Caps the height to the work area (at least 200), builds fresh rows from the model,
        /// anchors the window, then shows and activates it so a later focus loss can dismiss it.
        /// </summary>
        public void ShowAtCorner()
        {
            var work = SystemParameters.WorkArea;
            // For example, a 700 px work area gives MaxHeight 676; a 150 px one still gives 200.
            MaxHeight = Math.Max(200, work.Height - 2 * Gap);
            // Rebuild precedes Reposition so placement uses the current content rather than a
            // stale row set.
            Rebuild();
            Reposition();
            Show();
            Activate();
        }

        /// <summary>
        /// Asks TrayPlacement for the top-left corner inside the work area. Before the first layout
        /// ActualWidth/ActualHeight are 0, so the declared Width and a 260 px guess stand in;
        /// SizeChanged corrects the position once the real size is known.
        /// </summary>
        private void Reposition()
        {
            var work = SystemParameters.WorkArea;
            var placed = TrayPlacement.Place(
                new PlacementRect(work.Left, work.Top, work.Width, work.Height),
                ActualWidth > 0 ? ActualWidth : Width,
                ActualHeight > 0 ? ActualHeight : 260,
                Gap);
            Left = placed.Left;
            Top = placed.Top;
        }

        // While hidden the window holds no subscription to the strip list or the model:
        // every show re-renders the live model anyway.
        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Subscribe is idempotent, so repeated visibility flips never double-hook the
                // model.
                Subscribe();
                // Arrow keys act on the element that holds focus.
                Dispatcher.BeginInvoke(new Action(FocusFirst),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                // Timestamp read by RecentlyHidden.
                _hiddenAt = Environment.TickCount64;
                Unsubscribe();
                // Drops every row and its entry handler, so hidden cards don't keep updating from
                // meter or refresh events.
                DetachRows();
            }
        }

        /// <summary>
        /// Runs at Background priority after the rows are laid out; the IsVisible check covers a
        /// hide that happened before the callback ran.
        /// </summary>
        private void FocusFirst()
        {
            if (IsVisible)
                MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }

        /// <summary>
        /// Hooks the strip list (for rebuilds) and the model (for footer changes); the _subscribed
        /// flag makes this and Unsubscribe safe to call in any order or more than once.
        /// </summary>
        private void Subscribe()
        {
            if (_subscribed)
                return;
            _subscribed = true;
            _model.Strips.CollectionChanged += OnStripsChanged;
            _model.PropertyChanged += OnModelChanged;
        }

        private void Unsubscribe()
        {
            if (!_subscribed)
                return;
            _subscribed = false;
            _model.Strips.CollectionChanged -= OnStripsChanged;
            _model.PropertyChanged -= OnModelChanged;
        }

        /// <summary>
        /// Reacts to exactly two model properties: VisualsOn always queues a footer pass, and
        /// StatusText queues one only if the routing lock or pause state differs from what the
        /// footer last showed.
        /// </summary>
        private void OnModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // The Visuals key's lit state.
            if (e.PropertyName == nameof(ConsoleModel.VisualsOn))
            {
                QueueFooter();
                return;
            }
            if (e.PropertyName != nameof(ConsoleModel.StatusText))
                return;
            // Only a flip of the routing state touches the key row; every other status
            // write leaves it alone.
            bool locked = _model.Routes.IsLocked;
            bool paused = _model.Routes.IsPaused;
            if (locked != _shownRouting.Locked || paused != _shownRouting.Paused)
                QueueFooter();
        }

        // One footer pass per dispatcher turn.
        private void QueueFooter()
        {
            // A pass is already pending and will read the latest state when it runs.
            if (_footerQueued)
                return;
            _footerQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _footerQueued = false;
                // The window may have hidden between queueing and running; the footer is rebuilt
                // on the next show anyway.
                if (IsVisible)
                    UpdateFooter();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnStripsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // One rebuild per dispatcher turn: a sweep fires a change per strip.
            if (_rebuildQueued)
                return;
            _rebuildQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // When hidden, only the flag is reset; the next ShowAtCorner rebuilds from the
                // live list regardless.
                if (IsVisible)
                    Rebuild();
                else
                    _rebuildQueued = false;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Unhooks each row's handler from its entry before dropping the rows, so entries that
        /// outlive the window do not keep calling into removed cards.
        /// </summary>
        private void DetachRows()
        {
            foreach (var row in _rows)
                row.Entry.PropertyChanged -= row.Handler;
            _rows.Clear();
            RowsPanel.Children.Clear();
        }

        /// <summary>
        /// Clears the pending-rebuild flag first, so a strip change raised during the rebuild can
        /// queue another pass.
        /// </summary>
        private void Rebuild()
        {
            _rebuildQueued = false;

            // Detach first: stale rows must never receive a sync.
            DetachRows();
            // ToList takes a copy of the strip list before iterating, so the loop runs over that
            // copy.
            foreach (var entry in _model.Strips.ToList())
            {
                var row = BuildRow(entry);
                _rows.Add(row);
                RowsPanel.Children.Add(row.Card);
            }
            // The empty-state text shows only when no strip produced a row.
            EmptyText.Text = "Nothing is playing right now.";
            EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Denied strips and the picker lock depend on the new rows, so the footer is redrawn
            // after them.
            UpdateFooter();
        }

        /// <summary>
        /// Builds one strip card, wires its controls to the model through this entry, attaches the
        /// entry handler, and fills it with the current values through Sync and ShowLevel before
        /// returning it.
        /// </summary>
        private Row BuildRow(StripEntry entry)
        {
            var row = new Row { Entry = entry };

            row.Name = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Name.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            row.Name.SetResourceReference(TextBlock.FontFamilyProperty, "SansFont");
            row.Name.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Mute = new ToggleButton
            {
                Content = "MUTE",
                FontSize = 13.33,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(8, 0, 0, 0),
            };
            row.Mute.SetResourceReference(FrameworkElement.StyleProperty, "Key");
            // On Click, IsChecked already holds the new toggle state, so it is sent as the
            // requested mute state; clicks raised during Sync are ignored.
            row.Mute.Click += (_, _) =>
            {
                if (!_binding)
                    _model.SetMuted(entry, row.Mute.IsChecked == true);
            };

            // Half-dB steps over −21…+12; arrow keys move 0.5 dB, page keys 3 dB.
            row.Fader = new ReadoutSlider
            {
                Minimum = FaderFloor,
                Maximum = FaderCeiling,
                TickFrequency = 0.5,
                SmallChange = 0.5,
                LargeChange = 3,
                ValueText = DbText,
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Fader.SetResourceReference(FrameworkElement.StyleProperty, "TrayFader");
            row.Fader.ValueChanged += (_, e) =>
            {
                // The readout follows every value change, including ones Sync makes while _binding
                // is set.
                row.Readout.Text = DbText(e.NewValue);
                if (_binding)
                    return;
                // The floor detent maps to mute, so a drag that bottoms out (or an arrow
                // key) mutes the strip instead of sounding at FaderFloor dB.
                _model.SetVolumeDB(entry, e.NewValue <= FaderFloor + 0.5 ? -60f : (float)e.NewValue);
            };
            // Double-click resets to unity, exactly like the console fader.
            row.Fader.MouseDoubleClick += (_, _) => row.Fader.Value = 0;

            row.Readout = new TextBlock
            {
                Width = 64,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            row.Readout.SetResourceReference(FrameworkElement.StyleProperty, "Readout");
            row.Detail = new TextBlock
            {
                Margin = new Thickness(0, 2, 0, 0),
            };
            row.Detail.SetResourceReference(FrameworkElement.StyleProperty, "Dim");

            // ONE always-visible home for the output — the device IS the strip's label.
            row.PickerText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            // The picker's content is the label TextBlock, so Sync can update the text without
            // replacing the button content.
            row.Picker = new Button
            {
                Content = row.PickerText,
                // Pull the picker's left pad so the label's value starts flush.
                Margin = new Thickness(-4, 2, 0, 0),
                MaxWidth = 290,
            };
            row.Picker.SetResourceReference(FrameworkElement.StyleProperty, "TrayPicker");
            // Sync disables the picker while routing is locked; its tooltip must still appear
            // then.
            ToolTipService.SetShowOnDisabled(row.Picker, true);
            row.Picker.Click += (_, _) => ShowOutputMenu(row);

            // The tiny level meter: a green bar on a dark well.
            row.Level = new ScaleTransform(0, 1);
            var meter = new Border
            {
                RenderTransformOrigin = new Point(0, 0.5),
                RenderTransform = row.Level,
                CornerRadius = new CornerRadius(2),
            };
            meter.SetResourceReference(Border.BackgroundProperty, "MeterGreen");
            var trough = new Border
            {
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(7, 4, 7, 0),
                Child = meter,
                IsHitTestVisible = false,
            };
            trough.SetResourceReference(Border.BackgroundProperty, "WellFill");

            var top = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(row.Mute, Dock.Right);
            top.Children.Add(row.Mute);
            top.Children.Add(row.Name);

            // The numbers live WITH the fader.
            var main = new DockPanel { Margin = new Thickness(0, 6, 0, 0), LastChildFill = true };
            DockPanel.SetDock(row.Readout, Dock.Right);
            main.Children.Add(row.Readout);
            main.Children.Add(row.Fader);

            var body = new StackPanel();
            body.Children.Add(top);
            body.Children.Add(row.Picker);
            body.Children.Add(main);
            body.Children.Add(trough);
            body.Children.Add(row.Detail);

            row.Card = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8),
                Child = body,
            };
            row.Card.SetResourceReference(Border.BackgroundProperty, "WellFill");
            row.Card.SetResourceReference(Border.BorderBrushProperty, "Hairline");

            // Meter ticks only move the level bar, while a refresh re-runs the full Sync; any
            // other property name does nothing.
            row.Handler = (_, e) =>
            {
                if (e.PropertyName == "Meters")
                    ShowLevel(row);
                else if (e.PropertyName == nameof(StripEntry.Refresh))
                {
                    Sync(row);
                    // The strip's state may have changed the footer too.
                    QueueFooter();
                }
            };
            entry.PropertyChanged += row.Handler;
            Sync(row);
            ShowLevel(row);
            return row;
        }

        /// <summary>
        /// Copies the entry's name, status, output label, mute and volume into the row. Control
        /// writes happen under _binding so their change handlers skip the model; the finally block
        /// clears the flag even if a write throws.
        /// </summary>
        private void Sync(Row row)
        {
            var s = row.Entry;
            row.Name.Text = s.Name;
            row.Name.ToolTip = s.Name;
            AutomationProperties.SetName(row.Fader, s.Name + " volume");
            AutomationProperties.SetName(row.Mute, "Mute " + s.Name);
            row.Detail.Text = s.Status;
            // The status line appears only for a non-empty status on a strip that is denied or has
            // no outputs.
            row.Detail.Visibility = s.Status.Length > 0 && (s.IsDenied || s.Outputs.Count == 0)
                ? Visibility.Visible : Visibility.Collapsed;
            var label = OutputLabel(s);
            row.PickerText.Text = label;
            row.Picker.ToolTip = TrayMixerLogic.OutputHelp(s.Name, s.Outputs.Count);
            // Also set in UpdateFooter, so the picker follows the routing lock between Syncs as
            // well.
            row.Picker.IsEnabled = !_model.Routes.IsLocked;
            AutomationProperties.SetName(row.Picker, s.Name + " plays on " + label);

            _binding = true;
            try
            {
                row.Mute.IsChecked = s.Muted;
                // While the user holds the fader, the model's value doesn't overwrite the drag.
                if (!row.Fader.IsMouseCaptureWithin)
                {
                    // Only a muted volume rests on the floor detent; any other value
                    // stays a whole step above it.
                    double db = s.VolumeDB <= -60f ? FaderFloor
                        : Math.Clamp(s.VolumeDB, FaderFloor + 1, FaderCeiling);
                    // Skipping near-equal writes avoids a redundant ValueChanged pass.
                    if (Math.Abs(row.Fader.Value - db) > 0.001)
                        row.Fader.Value = db;
                }
                row.Readout.Text = DbText(row.Fader.Value);
            }
            finally
            {
                _binding = false;
            }
        }

        /// <summary>
        /// Builds the picker label from the strip's outputs as (Uid, Name) pairs, plus the name of
        /// the device marked default, or null when none is.
        /// </summary>
        private string OutputLabel(StripEntry e)
            => TrayMixerLogic.OutputLabel(
                e.Outputs.Select(o => (o.Uid, o.Name)).ToList(),
                _model.Devices.FirstOrDefault(d => d.IsDefault)?.Name);

        // The output picker menu.
        private void ShowOutputMenu(Row row)
        {
            // Builds a fresh menu each time from the model's devices, with the check mark driven
            // by the strip's first output. Choosing an item replaces only that first slot, then
            // re-syncs the row so the label updates.
            var entry = row.Entry;
            // Only the FIRST slot is chosen.
            var firstUid = entry.Outputs.Count > 0 ? entry.Outputs[0].Uid : null;
            var menu = new ContextMenu { PlacementTarget = row.Picker, Placement = PlacementMode.Bottom };
            foreach (var item in TrayMixerLogic.OutputMenu(firstUid,
                         _model.Devices.Select(d => (d.Id, d.Name))))
            {
                var mi = new MenuItem
                {
                    Header = new TextBlock { Text = item.Name },
                    IsChecked = item.Checked,
                };
                // Each menu item's own uid is held in this local for its click handler.
                var uid = item.Uid;
                AutomationProperties.SetName(mi, item.Name);
                mi.Click += (_, _) =>
                {
                    _model.SetFirstOutput(entry, uid);
                    // The window can close while the menu is open; a hidden window has no rows to
                    // sync.
                    if (IsVisible)
                        Sync(row);
                };
                menu.Items.Add(mi);
            }
            menu.IsOpen = true;
        }

        // Peak with 48 dB of range, the console meter's scale.
        private static void ShowLevel(Row row)
        {
            float level = row.Entry.Level;
            double db = level <= 0.000_01f ? -100 : 20 * Math.Log10(level);
            row.Level.ScaleX = Math.Clamp((db + 48) / 48, 0, 1);
        }

        /// <summary>
        /// Formats a fader value in half-dB steps with a typographic minus. Math.Round rounds
        /// halves to even by default, so 3.26 → 6.52 → 7 → "+3.5 dB", 0.25 → 0.5 → 0 → "0 dB", and
        /// −6 → "−6 dB". Anything at or below −20.5 reads "−∞ dB", matching the mute mapping.
        /// </summary>
        internal static string DbText(double value)
        {
            if (value <= FaderFloor + 0.5)
                return "−∞ dB";
            double rounded = Math.Round(value * 2) / 2;
            // A value that rounds to zero gets no sign, so −0.2 reads "0 dB" and not "−0 dB".
            string sign = Math.Abs(rounded) < 0.0005 ? "" : rounded > 0 ? "+" : "−";
            double abs = Math.Abs(rounded);
            string body = Math.Abs(abs - Math.Round(abs)) < 0.0005 ? abs.ToString("F0", CultureInfo.InvariantCulture) : abs.ToString("F1", CultureInfo.InvariantCulture);
            return sign + body + " dB";
        }

        /// <summary>
        /// Formatted chord for an action, or null when no hotkey is active for it; the help-text
        /// builders receive that null as is.
        /// </summary>
        private string? Shortcut(HotKeyAction action)
            => _model.ActiveHotKeys.TryGetValue(action, out var chord)
                ? HotKeyRules.Format(chord)
                : null;

        // The key row: PAUSE (disabled while routing is locked), Fix (visible only while
        // a path is denied), player, visuals, scenes, OPEN CONSOLE.
        private void UpdateFooter()
        {
            // Redraws every footer key from the live model, recording the drawn routing state for
            // OnModelChanged.
            bool locked = _model.Routes.IsLocked;
            bool paused = _model.Routes.IsPaused;
            _shownRouting = (locked, paused);
            HeaderText.Text = TrayMixerLogic.Heading(locked, paused);
            // Denied names come from the current rows, so a strip without a row is never listed.
            var denied = _rows.Where(r => r.Entry.IsDenied).Select(r => r.Entry.Name).ToList();
            FixRow.Visibility = denied.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FixText.Text = TrayMixerLogic.FixText(denied);
            FixButton.ToolTip = "Try the failing routes again; if one still fails, the console opens to show why";
            AutomationProperties.SetHelpText(FixButton, FixText.Text);
            var pauseTitle = TrayMixerLogic.PauseTitle(paused);
            PauseKey.Content = pauseTitle;
            PauseKey.IsChecked = paused;
            PauseKey.IsEnabled = !locked;
            PauseKey.ToolTip = TrayMixerLogic.PauseHelp(locked, Shortcut(HotKeyAction.TogglePause));
            ToolTipService.SetShowOnDisabled(PauseKey, true);
            AutomationProperties.SetName(PauseKey, pauseTitle);
            bool playerBound = OpenPlayer != null;
            PlayerButton.Visibility = playerBound ? Visibility.Visible : Visibility.Collapsed;
            // The key grid narrows to two columns when the player button is hidden.
            KeysGrid.Columns = playerBound ? 3 : 2;
            PlayerButton.ToolTip = TrayMixerLogic.PlayerHelp(Shortcut(HotKeyAction.OpenNowPlaying));
            VisualsKey.IsChecked = _model.VisualsOn;
            VisualsKey.ToolTip = TrayMixerLogic.VisualsHelp(_model.VisualsOn, Shortcut(HotKeyAction.ToggleVisualizer));
            // Name the EXACT remembered scene.
            ScenesText.Text = TrayMixerLogic.SceneTitle(_model.Settings.File.Scenes,
                _model.Settings.File.Routes);
            ScenesButton.ToolTip = "Recall a scene or save the console as one";
            AutomationProperties.SetName(ScenesButton, ScenesText.Text);
            OpenButton.ToolTip = TrayMixerLogic.ConsoleHelp(Shortcut(HotKeyAction.OpenConsole));
            // The picker buttons track routing lock every pass, not only on a strip
            // rebuild.
            foreach (var r in _rows)
                r.Picker.IsEnabled = !locked;
        }

        /// <summary>
        /// Retries failed routes; if none still fail the footer is redrawn in place, otherwise the
        /// window hides and the console opens.
        /// </summary>
        private void Fix_Click(object sender, RoutedEventArgs e)
        {
            var failing = _model.RetryFailedRoutes();
            if (failing.Count == 0)
            {
                // Everything is routed again: refresh the footer in place.
                UpdateFooter();
                return;
            }
            // Still failing: the console's apps table carries the per-app reason.
            Hide();
            _openConsole();
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            // The footer is redrawn right away instead of waiting for a status change to queue it.
            _model.TogglePaused();
            UpdateFooter();
        }

        private void Player_Click(object sender, RoutedEventArgs e)
        {
            // The player button is hidden when OpenPlayer is null, but the click is still guarded.
            if (OpenPlayer == null)
                return;
            Hide();
            OpenPlayer();
        }

        private void Visuals_Click(object sender, RoutedEventArgs e)
        {
            // This also raises VisualsOn, which queues a second footer pass; the direct call
            // updates the key without waiting for it.
            _model.SetVisuals(!_model.VisualsOn);
            UpdateFooter();
        }

        // Scenes from the tray: recall a remembered scene, or save the current routes
        // as one.
        private void Scenes_Click(object sender, RoutedEventArgs e)
        {
            // Builds a fresh menu on each click. A scene whose routes fingerprint matches the
            // saved current routes is checked, and recall items are disabled while routing is
            // locked; the save item stays enabled.
            var scenes = _model.Settings.File.Scenes;
            bool locked = _model.Routes.IsLocked;
            string currentFingerprint = TrayMixerLogic.RoutesFingerprint(
                _model.Settings.File.Routes);
            var menu = new ContextMenu { PlacementTarget = ScenesButton, Placement = PlacementMode.Top };
            if (scenes.Count == 0)
                menu.Items.Add(new MenuItem
                {
                    Header = new TextBlock { Text = "No scenes saved yet" },
                    IsEnabled = false,
                });
            for (int i = 0; i < scenes.Count; i++)
            {
                var scene = scenes[i];
                var mi = new MenuItem
                {
                    Header = new TextBlock { Text = scene.Name },
                    IsChecked = TrayMixerLogic.RoutesFingerprint(scene.Routes) == currentFingerprint,
                    IsEnabled = !locked,
                };
                // The scene's hotkey shows as the menu item's shortcut.
                if (HotKeyRules.SceneAction(i + 1) is { } sceneAction
                    && Shortcut(sceneAction) is { } sceneShortcut)
                    mi.InputGestureText = sceneShortcut;
                AutomationProperties.SetName(mi, "Recall scene " + scene.Name);
                // The id is captured instead of the index, so the click recalls this scene by id.
                var sceneId = scene.Id;
                mi.Click += (_, _) =>
                {
                    _model.RecallSceneById(sceneId);
                    if (IsVisible)
                        UpdateFooter();
                };
                menu.Items.Add(mi);
            }
            menu.Items.Add(new Separator());
            var save = new MenuItem
            {
                Header = new TextBlock { Text = "Save current as scene" },
            };
            AutomationProperties.SetName(save, "Save current as scene");
            save.Click += (_, _) => SaveScene();
            menu.Items.Add(save);
            menu.IsOpen = true;
        }

        // Saves the current routes as a scene and reports the result; a full scene
        // list saves nothing.
        private void SaveScene()
        {
            // Hides first, then saves; a null result means nothing was saved and the message tells
            // the user how to free a slot.
            Hide();
            var scene = _model.SaveCurrentScene();
            if (scene == null)
            {
                ThemedDialog.Show(
                    null,
                    "Scene not saved",
                    "The scene list is full. Delete a scene from MORE > Scenes > "
                    + "Delete scene, then try again.");
                return;
            }
            // The count of routes in the saved scene drives the message, e.g. 1 → "1 app", 3 → "3
            // apps".
            int assigned = scene.Routes.Count;
            ThemedDialog.Show(null, "Scene saved",
                $"Saved \"{scene.Name}\" with {assigned} app"
                + $"{(assigned == 1 ? "" : "s")}. Recall it from the tray's Scenes menu "
                + "or MORE > Scenes.");
        }

        /// <summary>
        /// Hide precedes the callback, so the popup is gone before the console opens.
        /// </summary>
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            _openConsole();
        }

        /// <summary>
        /// Hides before handing control to the quit callback.
        /// </summary>
        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            _quit();
        }
    }
}
