using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using PelleRix.Win.Core.Model;
using Microsoft.Win32;
using Threading = System.Windows.Threading;

namespace PelleRix.Win.UI;

/// <summary>
/// Every scene that has been saved, with its shortcut: recall it, move it up or
/// down, rename it, delete it, and move the scenes in and out as a JSON file.
///
/// The list rebuilds whenever the model's scenes change, or when the window
/// comes back to the front and the scenes differ from what it shows, and keeps
/// the keyboard on the same control of the same scene.
/// </summary>
public partial class ScenesWindow : Window
{
    private const string FileFilter = "PelleRix scenes (*.json)|*.json|All files (*.*)|*.*";

    /// <summary>Shown on the disabled Recall button while routing is locked.</summary>
    private const string LockedTip = "Routing is locked until the licence is active";

    private readonly ConsoleModel _model;
    private readonly Action<Window> _saveCurrent;
    private readonly List<SceneRow> _rows = new();

    /// <summary>
    /// Which row control a given element is, so that after a rebuild the keyboard
    /// focus can go back to the same kind of control of the same scene.
    /// </summary>
    private readonly Dictionary<UIElement, FocusTarget> _roles = new();

    private Guid? _editing;
    private string _draft = "";
    private bool _selectDraft;
    private FocusTarget? _focusAfter;
    private bool _rebuildQueued;
    private bool _closed;
    private string _signature = "";

    public ScenesWindow(ConsoleModel model, Action<Window> saveCurrent)
    {
        _model = model;
        _saveCurrent = saveCurrent;
        InitializeComponent();

        // The window sizes to its content up to 90% of the work area; beyond that the rows scroll.
        MaxHeight = SystemParameters.WorkArea.Height * 0.9;

        _model.ScenesChanged += Model_ScenesChanged;
        Activated += Window_Activated;

        Rebuild();

        // The first row takes the keyboard once the window is shown.
        Loaded += (_, _) => (_rows.Count > 0 ? _rows[0].FirstEnabled() ?? (UIElement)SaveButton : SaveButton).Focus();
    }

    // ---- Lifetime ----

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        // The handler is removed so the model no longer calls into a closed window.
        _model.ScenesChanged -= Model_ScenesChanged;
        Activated -= Window_Activated;
        base.OnClosed(e);
    }

    private void Model_ScenesChanged() => RequestRebuild();

    private void Window_Activated(object? sender, EventArgs e)
    {
        // Catch anything that changed while the window was behind another one.
        if (!_closed && Signature() != _signature) RequestRebuild();
    }

    /// <summary>
    /// Rebuilds once for a burst of change notifications, on the next dispatcher
    /// pass.
    /// </summary>
    private void RequestRebuild()
    {
        // Several notifications before the next dispatcher pass queue one rebuild only, and
        // nothing is queued once the window has closed.
        if (_rebuildQueued || _closed) return;
        _rebuildQueued = true;
        Dispatcher.InvokeAsync(Rebuild);
    }

    private string Signature()
    {
        // The signature covers the order, ids, names, on-console state and lock. For example,
        // "a:Mix:1|b:Live:0|locked=False" means the first scene is on the console and routing is
        // not locked.
        return string.Join("|", _model.Settings.File.Scenes.Select(s =>
            $"{s.Id}:{s.Name}:{(_model.IsSceneOnConsole(s) ? 1 : 0)}"))
            + $"|locked={_model.Routes.IsLocked}";
    }

    // ---- Building the list ----

    /// <summary>
    /// Rebuilds the rows from the model. When an action named a control to go
    /// back to, or a row control had the keyboard, the focus returns to the same
    /// kind of control of the same scene once the new rows are laid out.
    /// </summary>
    private void Rebuild()
    {
        // The flag is cleared first, so a change raised during this rebuild can queue another one.
        _rebuildQueued = false;
        if (_closed) return;
        // A target set by an action wins over whatever has the keyboard now, and it is used once:
        // it is cleared here so a later rebuild from another change falls back to the focused
        // control.
        var focus = _focusAfter ?? FocusedTarget();
        _focusAfter = null;

        // If the scene being renamed no longer exists, the rename stops.
        var scenes = _model.Settings.File.Scenes.ToList();
        if (_editing is { } editing && !scenes.Any(s => s.Id == editing))
        {
            _editing = null;
            _draft = "";
        }

        var locked = _model.Routes.IsLocked;
        _rows.Clear();
        _roles.Clear();
        RowsPanel.Children.Clear();
        for (int index = 0; index < scenes.Count; index++)
            AddRow(scenes[index], index, scenes.Count, locked);

        bool empty = scenes.Count == 0;
        EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        RowsScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        ExportButton.IsEnabled = !empty;
        ExportButton.ToolTip = empty ? "There are no scenes to export" : "Save every scene to a file";
        // The tooltip still shows while the button is disabled, which is what explains why it is
        // disabled.
        ToolTipService.SetShowOnDisabled(ExportButton, true);

        // Escape closes the window only when no rename is under way.
        DoneButton.IsCancel = _editing is null;

        // Recorded after every rebuild so that activation only rebuilds when the model has moved
        // on since.
        _signature = Signature();

        if (focus is { } target)
        {
            // After the layout pass, so the row to find is already there.
            Dispatcher.InvokeAsync(() => RestoreFocus(target), Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// The role of the control the keyboard is in, when it is one of the rows'
    /// controls.
    /// </summary>
    private FocusTarget? FocusedTarget()
    {
        // This is the window's logical focus, which it keeps even while the window is inactive.
        return FocusManager.GetFocusedElement(this) is UIElement element && _roles.TryGetValue(element, out var target)
            ? target : null;
    }

    /// <summary>
    /// Gives the keyboard back after a rebuild: to the same role on the same
    /// scene's row, or on the row now at that position when the scene is gone.
    /// A disabled Up passes to Down and the other way round; anything else that
    /// can't take it falls to the row's first enabled control, and with no rows
    /// left it goes to Save. A name field either gets its text selected or the
    /// caret at its end.
    /// </summary>
    private void RestoreFocus(FocusTarget target)
    {
        if (_closed) return;

        // A scene that is gone falls back to the row at the same position, clamped to the list.
        // For example, with index 2 and two rows left, the clamp picks index 1.
        var row = _rows.FirstOrDefault(r => r.Id == target.Id)
            ?? (_rows.Count > 0 ? _rows[Math.Clamp(target.Index, 0, _rows.Count - 1)] : null);
        if (row is null)
        {
            FocusKey(SaveButton);
            return;
        }

        var element = row.Get(target.Role);
        // Moving a scene to the top disables its Up button, so the keyboard goes to Down rather
        // than falling to the first control of the row.
        if (element is not { IsEnabled: true })
        {
            element = target.Role switch
            {
                Role.Up => row.Down,
                Role.Down => row.Up,
                _ => null,
            };
            if (element is not { IsEnabled: true }) element = row.FirstEnabled();
        }

        if (element is null)
        {
            FocusKey(SaveButton);
            return;
        }
        FocusKey(element);

        if (element is TextBox box)
        {
            // Only the first focus after Rename selects the whole name; every later rebuild puts
            // the caret at the end so typing continues.
            if (_selectDraft) box.SelectAll();
            else box.CaretIndex = box.Text.Length;
            _selectDraft = false;
        }
    }

    /// <summary>
    /// Focuses the element when this window is active; otherwise only makes it
    /// the window's logical focus, which it gets back when the window is
    /// activated.
    /// </summary>
    private void FocusKey(UIElement element)
    {
        // An inactive window cannot take the keyboard, so only the logical focus is set, and WPF
        // gives it back on activation.
        if (IsActive) element.Focus();
        else FocusManager.SetFocusedElement(this, element);
    }

    // ---- Building a row ----

    private Button MakeKey(string label, string spoken, string? tip)
    {
        var button = new Button
        {
            Style = (Style)FindResource("PushKey"),
            Content = label,
            MinHeight = 32,
            MinWidth = 56,
            Margin = new Thickness(0, 6, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(button, spoken);
        if (tip is not null) button.ToolTip = tip;
        ToolTipService.SetShowOnDisabled(button, true);
        return button;
    }

    private void AddRow(ConsoleScene scene, int index, int count, bool locked)
    {
        var id = scene.Id;
        var name = scene.Name;
        var editing = _editing == id;
        // This can be null, in which case the label is empty and is read as having no shortcut.
        var number = SceneBook.ShortcutDigit(index);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var label = new TextBlock
        {
            Text = number is { } digit ? $"Ctrl+Alt+{digit}" : "",
            Style = (Style)FindResource("SectionLabel"),
            MinWidth = 84,
            Margin = new Thickness(0, 2, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetName(label, number is { } digit2 ? $"Shortcut Control Alt {digit2}" : "No shortcut");
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        var details = new StackPanel();
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        TextBox? nameBox = null;
        if (editing)
        {
            nameBox = new TextBox { Text = _draft, MaxLength = SceneBook.MaxNameLength, MinWidth = 240, MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetName(nameBox, "New name for " + name);
            AutomationProperties.SetHelpText(nameBox, "Enter saves the name. Escape keeps the old one.");
            // A non-null local for the handlers to capture.
            var box = nameBox;
            // The draft lives in a field because each rebuild makes a new text box, and that box
            // starts from the field's value.
            box.TextChanged += (_, _) => _draft = box.Text;
            box.PreviewKeyDown += (_, e) =>
            {
                // Handled here, before the window sees the keys, so Enter does not press another
                // button and Escape does not close the window.
                if (e.Key == Key.Enter) { e.Handled = true; CommitRename(id, name, index); }
                else if (e.Key == Key.Escape) { e.Handled = true; CancelRename(id, index); }
            };
            details.Children.Add(box);
        }
        else
        {
            var namePanel = new WrapPanel { Orientation = Orientation.Horizontal };
            namePanel.Children.Add(new TextBlock
            {
                Text = name,
                Style = (Style)FindResource("Body"),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                Margin = new Thickness(0, 0, 10, 0),
            });
            if (_model.IsSceneOnConsole(scene))
            {
                var onConsole = new TextBlock
                {
                    Text = "ON CONSOLE",
                    Style = (Style)FindResource("SectionLabel"),
                    Margin = new Thickness(0, 1, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // A resource reference, so the colour follows a change of theme.
                onConsole.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                AutomationProperties.SetName(onConsole, "On console");
                namePanel.Children.Add(onConsole);
            }
            details.Children.Add(namePanel);
        }
        var summary = scene.Summary;
        details.Children.Add(new TextBlock
        {
            Text = summary,
            Style = (Style)FindResource("Dim"),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = summary,
            Margin = new Thickness(0, 2, 0, 0),
        });

        var buttons = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };

        var recall = MakeKey("RECALL", "Recall " + name, locked ? LockedTip : "Put this scene on the console");
        recall.IsEnabled = !locked;
        var up = MakeKey("UP", "Move " + name + " up", "Move up (its shortcut number goes down by one)");
        up.IsEnabled = index > 0;
        var down = MakeKey("DOWN", "Move " + name + " down", "Move down (its shortcut number goes up by one)");
        down.IsEnabled = index < count - 1;
        // While a name is being typed, the Rename button saves it.
        var rename = editing ? MakeKey("SAVE", "Save the new name for " + name, "Keep the name typed")
            : MakeKey("RENAME", "Rename " + name, "Give this scene a new name (it keeps its place and shortcut)");
        var delete = MakeKey("DELETE", "Delete " + name, "Delete this scene");

        recall.Click += (_, _) => Recall(id, name);
        up.Click += (_, _) => Move(id, name, index, -1);
        down.Click += (_, _) => Move(id, name, index, 1);
        rename.Click += (_, _) =>
        {
            // While this scene is being renamed, the button saves the name instead of starting
            // again.
            if (_editing == id) CommitRename(id, name, index);
            else
            {
                _editing = id;
                _draft = name;
                _selectDraft = true;
                // Nothing in the model changes here, so the rebuild has to be requested directly.
                _focusAfter = new FocusTarget(id, index, Role.NameBox);
                RequestRebuild();
            }
        };
        delete.Click += (_, _) => Delete(id, name, index);

        buttons.Children.Add(recall);
        buttons.Children.Add(up);
        buttons.Children.Add(down);
        buttons.Children.Add(rename);
        buttons.Children.Add(delete);
        details.Children.Add(buttons);

        var row = new SceneRow
        {
            Id = id,
            Index = index,
            NameBox = nameBox,
            Recall = recall,
            Up = up,
            Down = down,
            Rename = rename,
            Delete = delete,
        };
        _rows.Add(row);
        // The map is rebuilt with the rows, so only controls that are currently shown can be
        // matched.
        _roles[recall] = new FocusTarget(id, index, Role.Recall);
        _roles[up] = new FocusTarget(id, index, Role.Up);
        _roles[down] = new FocusTarget(id, index, Role.Down);
        _roles[rename] = new FocusTarget(id, index, Role.Rename);
        _roles[delete] = new FocusTarget(id, index, Role.Delete);
        if (nameBox is not null) _roles[nameBox] = new FocusTarget(id, index, Role.NameBox);

        RowsPanel.Children.Add(new Border
        {
            Style = (Style)FindResource("Well"),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = grid,
        });
    }

    // ---- Actions ----

    private void Recall(Guid id, string name)
    {
        var applied = _model.RecallScene(id);
        // A null result means nothing was applied, and the message tells a lock apart from a scene
        // that has gone.
        if (applied is { } count)
        {
            // For example, 1 gives "1 app" and 3 gives "3 apps".
            ShowStatus($"Scene {name} recalled, {count} app{(count == 1 ? "" : "s")}.");
            return;
        }

        ShowStatus(_model.Routes.IsLocked
            ? "Routing is locked, so no scene was recalled."
            : "The scene " + name + " is no longer saved.");
    }

    private void Move(Guid id, string name, int index, int delta)
    {
        // The target is set before the model call so it is already in place when the rebuild runs,
        // and it is cleared if the move is refused so no later rebuild sends the keyboard here.
        _focusAfter = new FocusTarget(id, index, delta < 0 ? Role.Up : Role.Down);
        if (!_model.MoveSceneById(id, delta)) { _focusAfter = null; return; }
        // The position is one-based. For example, index 2 moved up gives number 2, and its
        // shortcut comes from index 1.
        var position = index + delta + 1;
        ShowStatus(SceneBook.ShortcutDigit(position - 1) is { } number
            ? $"{name} is now number {position}, Ctrl+Alt+{number}."
            : $"{name} is now number {position}, with no shortcut.");
    }

    private void CommitRename(Guid id, string currentName, int index)
    {
        var clean = SceneBook.CleanName(_draft);
        // A name that cleans to the current one ends the edit without asking the model to rename.
        if (clean is not null && string.Equals(clean, currentName, StringComparison.Ordinal))
        {
            EndRename(id, index);
            return;
        }

        if (_model.RenameSceneById(id, _draft))
        {
            EndRename(id, index);
            ShowStatus(currentName + " is now called " + clean + ".");
            return;
        }

        // The edit stays open and the rows are not rebuilt, so the same name box takes the
        // keyboard back.
        ThemedDialog.Show(this, "That name can't be used", "Give the scene a name that no other scene has.");
        _rows.FirstOrDefault(r => r.Id == id)?.NameBox?.Focus();
    }

    private void CancelRename(Guid id, int index)
    {
        EndRename(id, index);
        ShowStatus("The name was not changed.");
    }

    private void EndRename(Guid id, int index)
    {
        _editing = null;
        _draft = "";
        _focusAfter = new FocusTarget(id, index, Role.Rename);
        RequestRebuild();
    }

    private void Delete(Guid id, string name, int index)
    {
        // A cancelled confirmation leaves the model, the focus and the status as they are.
        if (!ThemedDialog.Confirm(this,
                "Delete this scene?",
                "The console does not change. The scenes after it move up one shortcut.",
                "Delete “" + name + "”",
                true))
        {
            return;
        }

        // The deleted scene has no row any more, so the keyboard goes to Delete on the row that
        // now holds this index, or on the last row when this scene was the last.
        _focusAfter = new FocusTarget(id, index, Role.Delete);
        if (_model.DeleteSceneById(id)) ShowStatus("Deleted the scene " + name + ".");
        else _focusAfter = null;
    }

    // ---- Window buttons ----

    private void Save_Click(object sender, RoutedEventArgs e) => _saveCurrent(this);

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = FileFilter,
            Title = "Import Scenes",
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true) return;
        var outcome = _model.ImportScenes(dialog.FileName);
        ShowStatus(outcome.Message);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = "PelleRix Scenes.json",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            DefaultExt = ".json",
            AddExtension = true,
            Filter = FileFilter,
            OverwritePrompt = true,
            Title = "Export Scenes",
        };
        if (dialog.ShowDialog(this) != true) return;
        var outcome = _model.ExportScenes(dialog.FileName);
        ShowStatus(outcome.Message);
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        // Clearing the text is not announced.
        if (text.Length > 0)
        {
            // The label never takes keyboard focus, so a live-region event is what
            // makes a screen reader read the new value.
            UIElementAutomationPeer.CreatePeerForElement(StatusText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    // ---- The state a row is built from ----

    /// <summary>
    /// Where the keyboard goes back to after a rebuild: the same kind of
    /// control on the same row (or, when that control can't take focus any
    /// more, another control of the same row).
    /// </summary>
    private readonly record struct FocusTarget(Guid Id, int Index, Role Role);

    private enum Role { Recall, Up, Down, Rename, Delete, NameBox }

    private sealed class SceneRow
    {
        public required Guid Id { get; init; }
        public required int Index { get; init; }
        public TextBox? NameBox { get; init; }
        public required Button Recall { get; init; }
        public required Button Up { get; init; }
        public required Button Down { get; init; }
        public required Button Rename { get; init; }
        public required Button Delete { get; init; }

        public UIElement? Get(Role role) => role switch
        {
            Role.Recall => Recall,
            Role.Up => Up,
            Role.Down => Down,
            Role.Rename => Rename,
            Role.Delete => Delete,
            Role.NameBox => NameBox,
            _ => null,
        };

        /// <summary>
        /// The name box comes first, so during a rename it takes the keyboard ahead of the buttons.
        /// </summary>
        public UIElement? FirstEnabled() => new UIElement?[] { NameBox, Recall, Up, Down, Rename, Delete }
            .FirstOrDefault(e => e is { IsEnabled: true, Visibility: Visibility.Visible });
    }
}
