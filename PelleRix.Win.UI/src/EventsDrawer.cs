using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI
{
    /// <summary>
    /// One row of the drawer. A list item is its own automation element, so expose the full
    /// sentence through an object rather than three text blocks that would be announced apart.
    /// </summary>
    public sealed class EventsDrawerRow
    {
        /// <summary>
        /// A row is built once per event and never updated, so MergeRows can match rows by Id
        /// alone.
        /// </summary>
        public EventsDrawerRow(LoggedEvent ev)
        {
            Id = ev.Id;
            Time = EventLog.Time(ev.At);
            // The XAML DataTriggers compare this enum name against "Route", "Device", "Level"
            // and "Error"; renaming a member drops its dot to Muted.
            KindName = ev.Kind.ToString();
            Message = ev.Message;
            Spoken = $"{Time}, {EventLogKinds.Title(ev.Kind)}: {ev.Message}";
        }

        public ulong Id { get; }
        public string Time { get; }
        public string KindName { get; }
        public string Message { get; }
        public string Spoken { get; }
    }

    /// <summary>
    /// A window docked along the right edge of the console window, listing the logged
    /// events with kind and text filters and copying the shown ones to the clipboard.
    /// </summary>
    public partial class EventsDrawer : Window
    {
        public const double DrawerWidth = 380;
        private const double MinDrawerHeight = 200;

        private readonly Window _owner;
        private readonly ConsoleModel _model;
        private readonly Func<Rect?> _dockArea;
        /// <summary>
        /// Every kind starts shown, matching each toggle's IsChecked = true in BuildKindKeys.
        /// </summary>
        private readonly HashSet<EventLogKind> _kinds = new HashSet<EventLogKind>(EventLogKinds.All);
        private readonly ObservableCollection<EventsDrawerRow> _rows = new ObservableCollection<EventsDrawerRow>();
        private readonly DispatcherTimer _copiedTimer;

        /// <summary>
        /// Kept so COPY puts exactly the list on screen on the clipboard, not a fresh query.
        /// </summary>
        private List<LoggedEvent> _shown = new List<LoggedEvent>();
        private bool _reloadQueued;
        private bool _repositionQueued;
        private bool _closed;

        public EventsDrawer(Window owner, ConsoleModel model)
            : this(owner, model, null)
        {
        }

        public EventsDrawer(Window owner, ConsoleModel model, Func<Rect?> dockArea)
        {
            _owner = owner;
            _model = model;
            _dockArea = dockArea;
            InitializeComponent();

            // Owned: stays above the console and follows its showing and hiding, without the
            // modal blocking and taskbar entry a child window would add.
            Owner = owner;
            EventList.ItemsSource = _rows;
            FooterText.Text = "Kept in memory only, the last " + _model.EventLog.Capacity.ToString(CultureInfo.InvariantCulture) +
                              ". Your Windows user name is never shown. COPY puts the events shown on the clipboard.";
            BuildKindKeys();

            _copiedTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1.5),
            };
            _copiedTimer.Tick += CopiedTimer_Tick;

            // Each subscription here has a matching removal in Drawer_Closed; without it the model
            // and the console would keep a closed drawer reachable and keep driving it.
            _model.EventLogged += OnEventLogged;
            _owner.LocationChanged += Owner_BoundsChanged;
            _owner.StateChanged += Owner_BoundsChanged;
            _owner.SizeChanged += Owner_SizeChanged;
            _owner.IsVisibleChanged += Owner_IsVisibleChanged;
            PreviewKeyDown += Drawer_PreviewKeyDown;

            Loaded += (_, _) =>
            {
                // Run again once shown, since the call in the constructor returns early while the
                // console has no presentation source yet.
                Reposition();
                FilterBox.Focus();
            };
            Closed += Drawer_Closed;

            Reload();
            Reposition();
        }

        /// <summary>
        /// One toggle per kind, each carrying its own LED. A toggle rather than a checkbox so
        /// the same affordance as every other key is used, the on state sitting at full
        /// opacity while the off state is dimmed.
        /// </summary>
        private void BuildKindKeys()
        {
            foreach (var kind in EventLogKinds.All)
            {
                var led = new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // A resource reference rather than a one-time lookup, so a theme change repaints
                // the LED.
                led.SetResourceReference(Shape.FillProperty, LedResource(kind));

                var text = new TextBlock
                {
                    Text = EventLogKinds.Title(kind),
                    FontFamily = TryFindResource("SansFont") as FontFamily ?? new FontFamily("Segoe UI"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                var content = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(led, Dock.Left);
                content.Children.Add(led);
                content.Children.Add(text);

                var key = new ToggleButton
                {
                    Content = content,
                    IsChecked = true,
                    Padding = new Thickness(4, 3, 4, 3),
                    Margin = new Thickness(0, 0, 3, 0),
                    ToolTip = "Show or hide the " + EventLogKinds.Title(kind).ToLowerInvariant() + " events",
                };
                if (TryFindResource("Key") is Style style)
                {
                    key.Style = style;
                }

                AutomationProperties.SetName(key, EventLogKinds.Title(kind));
                AutomationProperties.SetItemStatus(key, "shown");

                key.Click += (_, _) =>
                {
                    var on = key.IsChecked == true;
                    if (on)
                    {
                        _kinds.Add(kind);
                    }
                    else
                    {
                        _kinds.Remove(kind);
                    }
                    // Off dims only the LED to 0.35, with the item status telling screen readers.
                    led.Opacity = on ? 1 : 0.35;
                    AutomationProperties.SetItemStatus(key, on ? "shown" : "hidden");
                    Reload();
                };

                KindKeys.Children.Add(key);
            }
        }

        /// <summary>
        /// Must stay in step with the colours the XAML DataTriggers give each kind in the row
        /// template.
        /// </summary>
        private static string LedResource(EventLogKind kind)
        {
            switch (kind)
            {
                case EventLogKind.Route: return "Accent";
                case EventLogKind.Device: return "Green";
                case EventLogKind.Level: return "Amber";
                case EventLogKind.Error: return "Red";
                default: return "Muted";
            }
        }

        private void OnEventLogged(LoggedEvent ev)
        {
            // A burst, say a launch's own chatter, becomes one rebuild on the next idle pass
            // rather than one per line.
            if (_reloadQueued)
            {
                return;
            }
            // Cleared inside the callback before Reload, so an event arriving during or after that
            // Reload queues a fresh pass rather than being dropped.
            _reloadQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                _reloadQueued = false;
                // A pass queued before closing can still run; without this check it would refill
                // the rows the close just cleared.
                if (!_closed)
                {
                    Reload();
                }
            });
        }

        private void Reload()
        {
            _shown = _model.ShownEvents(_kinds, FilterBox.Text);

            var total = _model.EventLog.Entries.Count;
            var shownText = _shown.Count.ToString(CultureInfo.InvariantCulture);
            var allText = total.ToString(CultureInfo.InvariantCulture);
            // Shows "42" when nothing is filtered out, "7 of 42" otherwise.
            CountText.Text = _shown.Count == total ? allText : shownText + " of " + allText;
            AutomationProperties.SetName(CountText, _shown.Count == total
                ? allText + " events"
                : (shownText + " of " + allText + " events shown"));

            MergeRows(_shown);

            var empty = _shown.Count == 0;
            // An empty log and a filter that matches nothing get different wording.
            EmptyText.Text = total == 0 ? "Nothing has happened yet." : "No events match.";
            EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            EventList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            CopyKey.IsEnabled = !empty;
        }

        /// <summary>
        /// Walks the stored rows and the shown (newest-first) events together, replacing only
        /// what changed, so a new arrival leaves every other row, and any keyboard focus on
        /// it, untouched.
        /// </summary>
        private void MergeRows(List<LoggedEvent> shown)
        {
            var index = 0;
            foreach (var ev in shown)
            {
                // Both lists run newest first, so Ids strictly decrease. A stored row with a
                // larger Id than the next shown event is no longer shown and goes. Example: rows
                // 9, 7, 5 and shown 10, 7, 4: 10 is inserted first, 9 removed, 7 kept, 5 removed
                // and 4 inserted, leaving 10, 7, 4.
                while (index < _rows.Count && _rows[index].Id > ev.Id)
                {
                    _rows.RemoveAt(index);
                }

                if (index < _rows.Count && _rows[index].Id == ev.Id)
                {
                    index++;
                }
                else
                {
                    // Reached when the row here is older than the event or the rows have run out.
                    _rows.Insert(index, new EventsDrawerRow(ev));
                    index++;
                }
            }

            // Rows older than the oldest shown event, evicted from the log or filtered away.
            while (_rows.Count > index)
            {
                _rows.RemoveAt(_rows.Count - 1);
            }
        }

        private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterPlaceholder.Visibility = FilterBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Reload();
        }

        private void CopyKey_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the disabled COPY key's guard for a click that lands before Reload disables
            // it.
            if (_shown.Count == 0)
            {
                return;
            }

            var text = ConsoleModel.EventsText(_shown);
            bool copied;
            try
            {
                Clipboard.SetText(text);
                copied = true;
            }
            catch (ExternalException)
            {
                copied = false;
            }
            CopyKey.Content = copied ? "COPIED" : "NOT COPIED";
            AutomationProperties.SetItemStatus(CopyKey, copied
                ? "Copied"
                : "Not copied: the clipboard is busy, try again");

            // Restarted rather than stacked, so a second click inside the window keeps the
            // result on screen for the full beat.
            _copiedTimer.Stop();
            _copiedTimer.Start();
        }

        private void CopiedTimer_Tick(object sender, EventArgs e)
        {
            _copiedTimer.Stop();
            CopyKey.Content = "COPY";
            // An empty status clears the announced result along with the label.
            AutomationProperties.SetItemStatus(CopyKey, string.Empty);
        }

        private void CloseKey_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Drawer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
            else if (e.Key == Key.E && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                // The hotkey doubles as the closer.
                e.Handled = true;
                Close();
            }
        }

        private void Owner_BoundsChanged(object sender, EventArgs e)
        {
            QueueReposition();
        }

        private void Owner_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            QueueReposition();
        }

        private void Owner_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsVisibleChanged fires on showing too; only hiding closes the drawer.
            if (!_owner.IsVisible)
            {
                Close();
            }
        }

        private void QueueReposition()
        {
            if (_repositionQueued)
            {
                return;
            }
            _repositionQueued = true;
            // Loaded priority runs after layout, so ActualWidth and ActualHeight already reflect a
            // resize. A drag's many moves become one reposition.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                _repositionQueued = false;
                if (!_closed)
                {
                    Reposition();
                }
            });
        }

        /// <summary>
        /// Docks the drawer against the right edge of the dock area, or of the console's
        /// client area when no dock area is given, converting the console's screen origin
        /// from device pixels to WPF units. The drawer takes the area's full height, but
        /// never less than its minimum.
        /// </summary>
        private void Reposition()
        {
            if (_owner.WindowState == WindowState.Minimized)
            {
                // A minimized console has no position worth docking against.
                return;
            }

            var source = PresentationSource.FromVisual(_owner);
            var target = source?.CompositionTarget;
            if (target == null)
            {
                return;
            }

            // PointToScreen throws while the console is not connected to a source.
            Matrix fromDevice;
            Point origin;
            try
            {
                // Screen points come in device pixels; at 150% scaling a console at screen x 1500
                // sits at 1000 in WPF units.
                fromDevice = target.TransformFromDevice;
                origin = fromDevice.Transform(_owner.PointToScreen(new Point(0, 0)));
            }
            catch (InvalidOperationException)
            {
                return;
            }

            var window = new Rect(0, 0, _owner.ActualWidth, _owner.ActualHeight);
            var raw = _dockArea?.Invoke();
            // A null, empty or zero-sized dock area falls back to the whole client area.
            var area = raw is { IsEmpty: false, Width: > 0, Height: > 0 } ? raw.Value : window;

            // Never wider than 380 or the area itself; a zero-width area leaves the drawer where
            // it is.
            var width = Math.Min(DrawerWidth, Math.Max(0, area.Width));
            if (width <= 0)
            {
                return;
            }
            // Takes the area's height but at least 200, so an area 150 high gives a drawer 200
            // high that runs past its bottom.
            var height = Math.Max(MinDrawerHeight, area.Height);

            Width = width;
            Height = height;
            // The area is in the console's client coordinates, so the screen origin is added.
            // Example: origin x 100, area right 1200, width 380 gives Left 920.
            Left = origin.X + area.Right - width;
            Top = origin.Y + area.Top;
        }

        private void Drawer_Closed(object sender, EventArgs e)
        {
            // Set first, so any reload or reposition already queued finds the drawer closed and
            // does nothing.
            _closed = true;
            _copiedTimer.Stop();
            _copiedTimer.Tick -= CopiedTimer_Tick;
            _model.EventLogged -= OnEventLogged;
            _owner.LocationChanged -= Owner_BoundsChanged;
            _owner.StateChanged -= Owner_BoundsChanged;
            _owner.SizeChanged -= Owner_SizeChanged;
            _owner.IsVisibleChanged -= Owner_IsVisibleChanged;
            PreviewKeyDown -= Drawer_PreviewKeyDown;

            // Let go of the rows so nothing outlives the closed drawer.
            EventList.ItemsSource = null;
            _rows.Clear();
        }
    }
}
