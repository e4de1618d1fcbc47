using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

/// <summary>The Calibrate Speakers window. <see cref="CalibrationSession"/> holds what happens: the
/// rows, the run over each through the engine's <c>Calibration</c> handle, and what Apply takes.
/// This is the screen, and only the screen. Its height is capped at nine tenths of the work area;
/// the names wrap to however many lines they need.</summary>
public partial class CalibrationWindow : Window
{
    /// <summary>A row exactly as the grid shows it: its check box and the status line beside it.</summary>
    private sealed class ShownRow
    {
        public required CalibrationRow Row { get; init; }
        public required CheckBox Box { get; init; }
        public required TextBlock Status { get; init; }
    }

    private readonly ConsoleModel _model;
    private readonly CalibrationSession _session = new();
    private readonly List<ShownRow> _shown = [];
    private string? _error, _messageShown;
    private bool _closed;

    public CalibrationWindow(ConsoleModel model)
    {
        _model = model;
        InitializeComponent();
        // For example, a 1040-unit work area caps the window at 936.
        MaxHeight = SystemParameters.WorkArea.Height * 0.9;
        _session.Changed += Render;
        Loaded += Window_Loaded;
        Closing += (_, _) => Stop();
        Closed += (_, _) => Stop();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Rows are loaded before the first Render, so focus can be chosen from real buttons and
        // lines.
        _session.Load(_model.AlignmentOutputs(), _model.SpeakersInUse());
        Render();
        // Focus goes to Start when it can be used, else to the first line's box, else to Done.
        if (StartButton.IsEnabled) { StartButton.Focus(); return; }
        if (_shown.Count > 0) { _shown[0].Box.Focus(); return; }
        CloseButton.Focus();
    }

    /// <summary>Stops a run under way: stops listening to the session and cancels it. Runs from both
    /// Closing and Closed, but only once.</summary>
    private void Stop()
    {
        // Closing and Closed both call here, so the flag keeps the second call from cancelling
        // twice.
        if (_closed) { return; }
        _closed = true;
        // The handler is unhooked before Cancel, so whatever Changed the cancel raises never
        // redraws a window that is going away.
        _session.Changed -= Render;
        _session.Cancel();
    }

    /// <summary>Redraws from the session, on the window's own thread. Idempotent.</summary>
    private void Render()
    {
        // The session may raise Changed from another thread; Invoke reruns this redraw on the
        // window's thread and waits for it to finish.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(Render); return; }
        // Once Stop has run, a late Changed must not touch the controls of a closing window.
        if (_closed) { return; }

        SyncRows();

        var running = _session.Running;

        // Per line: the box follows the row's tick and is off while a run is under way. A changed
        // status renames the line for screen readers, and is announced once the row has finished.
        foreach (var shown in _shown)
        {
            var row = shown.Row;
            shown.Box.IsChecked = row.Ticked;
            shown.Box.IsEnabled = !running;
            var status = _session.Status(row);
            // Render runs on every Changed, so the name and announcement change only when the text
            // does. Otherwise a finished row would be read out again and again.
            if (shown.Status.Text != status)
            {
                shown.Status.Text = status;
                AutomationProperties.SetName(shown.Status, row.Name + ": " + status);
                if (row.State is CalibrationRowState.Measured or CalibrationRowState.Failed) Announce(shown.Status);
            }
        }

        EmptyText.Visibility = _shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Whichever the dialogue wants to say last: an error by the caller, else the session's.
        var message = _error ?? _session.Message;
        MessageText.Text = message ?? "";
        MessageText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        // The last message is remembered even when it is null, so a message that is cleared and
        // then returns is announced again.
        if (message != null && message != _messageShown) Announce(MessageText);
        _messageShown = message;

        // Cancel while a run owns the speakers: the same button, relabelled.
        CloseButton.Content = running ? "Cancel" : "Done";
        AutomationProperties.SetName(CloseButton, running ? "Cancel calibration" : "Done");
        AutomationProperties.SetHelpText(CloseButton, running ? "Stops the clicks and closes." : "Closes Calibrate Speakers.");

        StartButton.Content = running ? "Measuring…" : "Start";

        KeepFocus(StartButton, _session.CanStart);
        KeepFocus(ApplyButton, _session.CanApply);
    }

    /// <summary>Enables or disables a button, and moves the focus to the Close button when the button
    /// held it and is being disabled.</summary>
    private void KeepFocus(Button key, bool enabled)
    {
        // Focus is read before disabling, because a disabled button no longer holds focus and the
        // check would then always be false.
        var focused = key.IsKeyboardFocusWithin;
        key.IsEnabled = enabled;
        if (focused && !enabled) CloseButton.Focus();
    }

    /// <summary>Rebuilds the lines when the session's rows are no longer the ones shown.</summary>
    private void SyncRows()
    {
        var rows = _session.Rows;
        var same = rows.Count == _shown.Count;
        // Rows are compared by reference, so a reload that brings new row objects rebuilds the
        // lines even when names and order match.
        for (var i = 0; same && i < rows.Count; i++) same = ReferenceEquals(rows[i], _shown[i].Row);
        if (same) return;

        _shown.Clear();
        RowsGrid.Children.Clear();
        RowsGrid.RowDefinitions.Clear();
        foreach (var row in rows) AddRow(row);
    }

    /// <summary>One line: the box to tick with the speaker's name, and the status beside it.</summary>
    private void AddRow(CalibrationRow row)
    {
        // The new line's index is the row count before the add.
        var r = RowsGrid.RowDefinitions.Count;
        RowsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var name = new TextBlock { Text = row.Name, TextWrapping = TextWrapping.Wrap, FontSize = 14 };
        // The box names the speaker, so a line's control is announced with what it is. Its
        // foreground follows the theme's text colour.
        var box = new CheckBox
        {
            Content = name,
            IsChecked = row.Ticked,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 12, 6),
        };
        box.SetResourceReference(ForegroundProperty, "Text");
        // The box's content is a TextBlock, so the spoken name is set here instead.
        AutomationProperties.SetName(box, "Calibrate " + row.Name);
        // Click fires only on a user's tick, so Render setting IsChecked never feeds back into the
        // session.
        box.Click += (_, _) => _session.SetTicked(row.Id, box.IsChecked == true);
        var status = new TextBlock
        {
            Style = (Style)FindResource("Dim"),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 200,
            Margin = new Thickness(0, 6, 0, 6),
        };
        // Each status is its own live region so Announce can raise a change on it.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        Grid.SetRow(box, r); Grid.SetColumn(box, 0);
        Grid.SetRow(status, r); Grid.SetColumn(status, 1);
        RowsGrid.Children.Add(box);
        RowsGrid.Children.Add(status);
        _shown.Add(new ShownRow { Row = row, Box = box, Status = status });
    }

    // ----------------------------------------------------------------------
    // Actions
    // ----------------------------------------------------------------------

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.CanStart) return;
        _error = null;
        try
        {
            await _session.StartAsync(_model.AlignmentEngine.Calibration, _model.OutputConnected);
        }
        catch (Exception ex)
        {
            // After the window has closed, Stop has already cancelled the run, so the failure is
            // not shown.
            if (_closed) return;
            _session.Cancel();
            _error = "Calibration stopped: " + ex.Message;
            Render();
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.CanApply) return;
        _error = null;
        _session.MarkApplied(_model.ApplyCalibration(_session.Delays, _session.Names));
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        _session.Cancel();
        Close();
    }

    // ----------------------------------------------------------------------
    // Accessibility
    // ----------------------------------------------------------------------

    /// <summary>Has a screen reader say a status line by raising a live-region change on it.</summary>
    private static void Announce(TextBlock text)
    {
        // An empty text has nothing for a screen reader to say.
        if (text.Text.Length == 0) return;
        UIElementAutomationPeer.CreatePeerForElement(text)
            ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
