using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using PelleRix.Win.Core.Model;
using PelleRix.Win.Hotkeys;

namespace PelleRix.Win.UI;

/// <summary>
/// The keyboard shortcuts for the popover, editable here. Each row shows a function, its current
/// keys, a "CHANGE" button, and a "RESET" button. "CHANGE" arms a capture that grabs the next key
/// chord the window sees (<c>PreviewKeyDown</c>); focus stays on the button, and the button's
/// accessible <c>AutomationProperties.Name</c> says the current keys.
///
/// During capture <see cref="ConsoleModel.SuspendHotKeys"/> stops the hot keys from firing, so
/// pressing a chord that is already assigned doesn't trigger its action while editing.
/// </summary>
public partial class ShortcutsWindow : Window
{
    /// <summary>The actions listed, one row each, in display order.</summary>
    private static readonly HotKeyAction[] Listed = Enum.GetValues<HotKeyAction>();

    private readonly ConsoleModel _model;
    private readonly List<ShortcutRow> _rows = new();

    /// <summary>The action whose row armed a capture, or null when the window is listening normally.</summary>
    private HotKeyAction? _capturing;

    public ShortcutsWindow(ConsoleModel model)
    {
        _model = model;
        InitializeComponent();
        // Comfortably tall, but never taller than the screen; the rows scroll when they don't
        // all fit.
        MaxHeight = SystemParameters.WorkArea.Height * 0.9;

        foreach (var action in Listed)
        {
            AddRow(action);
        }

        Refresh();
        ShowStatus(model.HotKeysEditable
            ? "Choose CHANGE, then press the new keys. Esc cancels."
            : "The saved shortcuts could not be read, so they are kept as they are and can't be changed here.");

        PreviewKeyDown += Window_PreviewKeyDown;
        // Closing the window mid-capture would otherwise leave the hot keys suspended.
        Closed += (_, _) => _model.SuspendHotKeys(false);
        // Disabled buttons can't take focus, so when the shortcuts aren't editable focus goes to
        // CLOSE.
        Loaded += (_, _) =>
        {
            (_rows.Count > 0 && _rows[0].Change.IsEnabled
                ? (UIElement)_rows[0].Change
                : CloseButton).Focus();
        };
    }

    private void AddRow(HotKeyAction action)
    {
        var title = HotKeyRules.ActionTitle(action);
        // Read before the definition is added, so it is the index of the new row.
        var index = RowsGrid.RowDefinitions.Count;
        RowsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var name = new TextBlock
        {
            Text = title,
            Style = (Style)FindResource("Body"),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None
        };
        // A note under the function name, shown only when its keys are saved but not active. It
        // sits with the name so the state is never a bare colour or a tooltip.
        var note = new TextBlock
        {
            Style = (Style)FindResource("Dim"),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            Visibility = Visibility.Collapsed
        };
        var namePanel = new StackPanel
        {
            Margin = new Thickness(0, 6, 12, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        namePanel.Children.Add(name);
        namePanel.Children.Add(note);

        var binding = new TextBlock
        {
            Style = (Style)FindResource("Body"),
            FontFamily = (System.Windows.Media.FontFamily)FindResource("MonoFont"),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            MinWidth = 200,
            Margin = new Thickness(0, 6, 12, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        var change = new Button
        {
            Style = (Style)FindResource("PushKey"),
            Content = "CHANGE",
            MinHeight = 32,
            MinWidth = 88,
            Margin = new Thickness(3, 6, 3, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        var reset = new Button
        {
            Style = (Style)FindResource("PushKey"),
            Content = "RESET",
            MinHeight = 32,
            MinWidth = 80,
            Margin = new Thickness(3, 6, 6, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The reset button's accessible name says which function it resets.
        AutomationProperties.SetName(reset, $"Reset shortcut for {title}");
        AutomationProperties.SetHelpText(reset, "Puts the shortcut back to its standard keys.");
        // The "CHANGE" button's name, with the current keys, is set in Refresh; the instructions
        // stay in its help text.
        AutomationProperties.SetHelpText(change, "Then press the new keys. Escape cancels.");

        var row = new ShortcutRow
        {
            Action = action,
            Title = title,
            Binding = binding,
            Note = note,
            Change = change,
            Reset = reset
        };
        _rows.Add(row);
        change.Click += (_, _) => Change_Click(row);
        // Tabbing away abandons a capture rather than leaving a press waiting behind focus.
        change.LostKeyboardFocus += (_, _) =>
        {
            if (_capturing == row.Action)
            {
                CancelCapture(Hint);
            }
        };
        reset.Click += (_, _) => Reset_Click(row);

        Grid.SetRow(namePanel, index);
        Grid.SetColumn(namePanel, 0);
        Grid.SetRow(binding, index);
        Grid.SetColumn(binding, 1);
        Grid.SetRow(change, index);
        Grid.SetColumn(change, 2);
        Grid.SetRow(reset, index);
        Grid.SetColumn(reset, 3);

        RowsGrid.Children.Add(namePanel);
        RowsGrid.Children.Add(binding);
        RowsGrid.Children.Add(change);
        RowsGrid.Children.Add(reset);
    }

    /// <summary>
    /// Brings every row up to date: its keys, the CHANGE button's accessible name, which buttons
    /// are enabled, and the "not active" note.
    /// </summary>
    private void Refresh()
    {
        var effective = _model.CurrentHotKeys;
        var defaults = HotKeyRules.Defaults();
        var editable = _model.HotKeysEditable;

        foreach (var row in _rows)
        {
            var bound = effective.TryGetValue(row.Action, out var chord);
            // Format may return null, which shows as "None" like an unbound action.
            var text = bound ? HotKeyRules.Format(chord) ?? "None" : "None";
            // While capturing, only the visible text shows the prompt; the accessible name below
            // keeps the current keys.
            row.Binding.Text = _capturing == row.Action ? "Press the keys…" : text;
            AutomationProperties.SetName(row.Change, $"Change shortcut for {row.Title}, now {text}");

            // Already standard: nothing to reset.
            var isDefault = bound && defaults.TryGetValue(row.Action, out var standard) && standard == chord;
            row.Change.IsEnabled = editable;
            row.Reset.IsEnabled = editable && !isDefault;

            // Only the first result for an action counts; null when there is none.
            var failed = _model.LastHotKeyResults.FirstOrDefault(x => x.Action == row.Action);
            // While hot keys are suspended for a capture no note is shown, since a failure only
            // matters when the keys are meant to be live.
            var notActive = bound && _model.HotKeysSuspended == false && failed is
            {
                Outcome: HotKeyOutcome.TakenByAnotherApp or HotKeyOutcome.Failed or HotKeyOutcome.Rejected
            };
            // The pattern above matched only when failed is non-null.
            row.Note.Text = notActive ? "Not active: " + failed!.Detail : "";
            row.Note.Visibility = notActive ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void Change_Click(ShortcutRow row)
    {
        // A second click on the armed row's button cancels instead of re-arming.
        if (_capturing == row.Action)
        {
            CancelCapture(Hint);
            return;
        }

        _capturing = row.Action;
        // Suspended before Refresh so the "not active" notes are hidden during capture.
        _model.SuspendHotKeys(true);
        Refresh();
        ShowStatus($"Press the new shortcut for \"{row.Title}\", with Ctrl or Alt held. Esc cancels.");
    }

    private void Reset_Click(ShortcutRow row)
    {
        var message = _model.ResetHotKey(row.Action);
        // Rows are refreshed even when the reset fails, so they show what the model holds.
        Refresh();

        if (message is not null)
        {
            ShowStatus($"{message} Nothing changed.");
            return;
        }

        ShowStatus($"\"{row.Title}\" is back to {Describe(row.Action)}.{NotActiveSuffix(row.Action)}");

        // The reset button is disabled once the keys are standard, so keyboard focus moves to
        // CHANGE rather than being lost.
        if (!row.Reset.IsEnabled)
        {
            row.Change.Focus();
        }
    }

    private void CancelCapture(string? message)
    {
        // Idempotent: several paths (Tab, focus loss, Esc, a second click) can end the same
        // capture.
        if (_capturing is null)
        {
            return;
        }

        _capturing = null;
        _model.SuspendHotKeys(false);
        Refresh();
        if (message is not null)
        {
            ShowStatus(message);
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_capturing is not { } action)
        {
            return;
        }

        // Always finds a row, because _capturing is only ever set from a row's action.
        var row = _rows.First(x => x.Action == action);
        // Alt chords arrive as Key.System, and IME or dead-key presses carry the real key
        // separately.
        var key = e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.DeadCharProcessed => e.DeadCharProcessedKey,
            _ => e.Key
        };
        var held = e.KeyboardDevice.Modifiers;

        // Tab without Ctrl, Alt or Windows moves focus as usual and abandons the capture.
        if (key == Key.Tab && (held & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) == 0)
        {
            CancelCapture(Hint);
            return;
        }

        // Every other press belongs to the capture, not to the window's controls.
        e.Handled = true;
        // A held key's auto-repeat is ignored; the chord comes from the first press.
        if (e.IsRepeat)
        {
            return;
        }

        // A modifier alone means the chord is still being pressed.
        if (key == Key.None || IsModifierKey(key))
        {
            return;
        }

        // A bare Esc cancels; Esc with modifiers held is a chord like any other.
        if (key == Key.Escape && held == ModifierKeys.None)
        {
            CancelCapture(Hint);
            return;
        }

        // For example Ctrl+Shift+K gives Control|Shift with K's virtual-key code. Which chords are
        // allowed is up to SetHotKey; a non-null result is shown as the reason.
        var chord = new KeyChord(ToChordModifiers(held), KeyInterop.VirtualKeyFromKey(key));
        // Capture ends and hot keys resume before the assignment, so Refresh and NotActiveSuffix
        // read results with hot keys live rather than suspended.
        _capturing = null;
        _model.SuspendHotKeys(false);
        var assignError = _model.SetHotKey(action, chord);
        Refresh();
        // Focus returns to the row's CHANGE button, whichever way the assignment went.
        row.Change.Focus();
        if (assignError is not null)
        {
            ShowStatus($"{assignError} Nothing changed.");
            return;
        }

        ShowStatus($"\"{row.Title}\" is now {Describe(action)}.{NotActiveSuffix(action)}");
    }

    /// <summary>
    /// Covers LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt, LWin and RWin.
    /// </summary>
    private static bool IsModifierKey(Key key) => key is >= Key.LeftShift and <= Key.RightAlt or >= Key.LWin and <= Key.RWin;

    /// <summary>
    /// Maps WPF's modifier flags to the chord's own flags, so the chord type stays free of the
    /// input framework.
    /// </summary>
    private static HotKeyModifiers ToChordModifiers(ModifierKeys held)
    {
        var modifiers = HotKeyModifiers.None;

        if ((held & ModifierKeys.Alt) != 0) { modifiers |= HotKeyModifiers.Alt; }
        if ((held & ModifierKeys.Control) != 0) { modifiers |= HotKeyModifiers.Control; }
        if ((held & ModifierKeys.Shift) != 0) { modifiers |= HotKeyModifiers.Shift; }
        // The Windows key maps to the chord's Win flag.
        if ((held & ModifierKeys.Windows) != 0) { modifiers |= HotKeyModifiers.Win; }

        return modifiers;
    }

    private string Describe(HotKeyAction action)
        => _model.CurrentHotKeys.TryGetValue(action, out var chord) ? HotKeyRules.Format(chord) ?? "no shortcut" : "no shortcut";

    /// <summary>
    /// The part of a success message that says the saved shortcut isn't active, and why.
    /// </summary>
    private string NotActiveSuffix(HotKeyAction action)
    {
        var failed = _model.LastHotKeyResults.FirstOrDefault(x => x.Action == action);
        // No result for the action, or an outcome of Registered or Unassigned, adds nothing; every
        // other outcome adds the reason.
        if (failed is null || failed.Outcome is HotKeyOutcome.Registered or HotKeyOutcome.Unassigned)
        {
            return "";
        }

        return " It is saved but not active: " + failed.Detail;
    }

    /// <summary>Shows the status and has screen readers announce it when it changes.</summary>
    private void ShowStatus(string text)
    {
        // Only a changed, non-empty text is announced, so repeating the same message stays silent.
        var changed = StatusText.Text != text;
        StatusText.Text = text;
        if (changed && text.Length > 0)
        {
            // The peer can be null, in which case nothing is announced.
            UIElementAutomationPeer.CreatePeerForElement(StatusText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Same wording as the constructor's opening status when editing is allowed.
    /// </summary>
    private const string Hint = "Choose CHANGE, then press the new keys. Esc cancels.";

    /// <summary>
    /// The controls for one action, in row order.
    /// </summary>
    private sealed class ShortcutRow
    {
        public required HotKeyAction Action { get; init; }
        public required string Title { get; init; }
        public required TextBlock Binding { get; init; }
        public required TextBlock Note { get; init; }
        public required Button Change { get; init; }
        public required Button Reset { get; init; }
    }
}
