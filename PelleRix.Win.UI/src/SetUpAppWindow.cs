using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;
using PelleRix.Win.Platform;

namespace PelleRix.Win.UI;

/// <summary>
/// One row of the picker list: an app identity plus its taskbar-size icon, read once at scan.
/// </summary>
public sealed class SetUpAppRow
{
    public required PelleRix.Win.Core.Model.AppIdentity App { get; init; }
    public ImageSource? Icon { get; init; }                          // nullable: no icon is just plain text, never an error
    public string Name => App.Name;
}

/// <summary>
/// SET UP AN APP: put whatever is already on this PC into an alloy.
///
/// It is a window over <see cref="ConsoleModel.RunningAppIdentities"/> plus a file dialog. Nothing is saved
/// until SET UP.
/// </summary>
public partial class SetUpAppWindow : Window
{
    private readonly ConsoleModel _model;
    private List<SetUpAppRow> _rows = new();
    private bool _scanned;

    /// <summary>The confirmation notice for the question it answered, or null when nothing was set up.</summary>
    public string? Notice { get; private set; }

    public SetUpAppWindow(ConsoleModel model)
    {
        InitializeComponent();
        _model = model;

        var outputs = model.SetUpOutputs();
        OutputBox.ItemsSource = outputs;
        // Pre-selecting the first speaker lets SET UP enable as soon as a row is chosen. With no
        // speakers it stays disabled.
        if (outputs.Count > 0) OutputBox.SelectedIndex = 0;

        Loaded += SetUpAppWindow_Loaded;
    }

    private async void SetUpAppWindow_Loaded(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
        if (OutputBox.Items.Count == 0) ShowError("There is no speaker to send an app to. Connect one first.");

        // The scan can block, so it runs off the UI thread and the window stays responsive while
        // it does. It is awaited, never Wait()ed, and a failure is bounded rather than thrown into it.
        IReadOnlyList<AppIdentity> detected;
        try { detected = await InstalledApps.ScanAsync(_model.RunningAppIdentities()); }
        catch (Exception ex)
        {
            _model.Log($"set up an app: the app scan failed: {ex.Message}");
            // Fallback: only the apps running now, so a failed scan still leaves something to
            // pick.
            detected = AppIdentities.Merge(_model.RunningAppIdentities());
        }
        // The await can resume after the window has closed. Touching its controls then would be
        // pointless.
        if (!IsLoaded) return;                       // closed while the scan ran: leave quietly

        // The icon step is its own containment: Icon is nullable, so a failure here costs pictures and
        // nothing else.
        List<SetUpAppRow> rows;
        try
        {
            rows = detected.Select(app => new SetUpAppRow
                                          { App = app, Icon = app.Path is { } path ? ExeInfo.SmallIcon(path) : null }).ToList();
        }
        catch (Exception ex)
        {
            _model.Log($"set up an app: icons could not be read: {ex.Message}");
            rows = detected.Select(app => new SetUpAppRow { App = app }).ToList();
        }
        _rows = rows;
        _scanned = true;
        ApplyFilter();
    }

    /// <summary>Show the searched subset or the whole detected list, keeping the chosen row if it survives.</summary>
    private void ApplyFilter()
    {
        // Typing can fire this before the scan finishes. Without this guard the empty list would
        // show "No apps found" too early.
        if (!_scanned) return;
        var byKey = new Dictionary<string, SetUpAppRow>(StringComparer.OrdinalIgnoreCase);
        // Keys compare case-insensitively here, as everywhere else in this window. On a duplicate
        // key the first row wins, so the lookup below always finds exactly one row per key Filter
        // returns.
        foreach (var row in _rows) byKey.TryAdd(row.App.Key, row);          // identity, never a name
        var shown = AppIdentities.Filter(_rows.Select(r => r.App), _model.ConfiguredAppKeys, SearchBox.Text)
                                 .Select(app => byKey[app.Key]).ToList();

        // Read the selection before replacing ItemsSource, because the new source drops it. The
        // row is matched again by key, not by instance.
        var selected = (AppList.SelectedItem as SetUpAppRow)?.App.Key;
        AppList.ItemsSource = shown;
        // If the chosen row is filtered out, the selection stays empty and UpdateSetUpKey below
        // turns SET UP off.
        if (selected is not null)
            AppList.SelectedItem = shown.FirstOrDefault(r => string.Equals(r.App.Key, selected, System.StringComparison.OrdinalIgnoreCase));

        // A whitespace-only search counts as no search, so it gets the "No apps found" text.
        ListStatus.Text = shown.Count > 0 ? ""
                        : SearchBox.Text.Trim().Length > 0 ? "No app matches. Try OTHER APP… to pick one from File Explorer."
                        : "No apps found. Try OTHER APP… to pick one from File Explorer.";
        ListStatus.Visibility = shown.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateSetUpKey();
    }

    private DeviceInfo? ChosenOutput => OutputBox.SelectedItem as DeviceInfo;
    private SetUpAppRow? ChosenRow   => AppList.SelectedItem as SetUpAppRow;

    private void UpdateSetUpKey() => SetUpButton.IsEnabled = ChosenRow is not null && ChosenOutput is not null;

    private void ShowError(string text) { ErrorText.Text = text; ErrorText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed; }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();
    private void AppList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateSetUpKey();
    /// <summary>
    /// Any speaker change clears the last error, including the one shown at load.
    /// </summary>
    private void OutputBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { ShowError(""); UpdateSetUpKey(); }

    // Double-click is SET UP for the highlighted row, same as clicking SET UP.
    private void AppList_MouseDoubleClick(object sender, MouseButtonEventArgs e) { if (ChosenRow is not null && ChosenOutput is not null) SetUp(ChosenRow.App); }
    /// <summary>
    /// Only the row is checked here. SetUp itself refuses a missing speaker with a message.
    /// </summary>
    private void SetUp_Click(object sender, RoutedEventArgs e) { if (ChosenRow is { } row) SetUp(row.App); }

    private void Other_Click(object sender, RoutedEventArgs e)
    {
        if (ChosenOutput is null) { ShowError("Choose the speaker it plays on first."); return; }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose an App",
            Filter = "Apps and shortcuts (*.exe;*.lnk)|*.exe;*.lnk",
            InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
            // Link resolution is entirely FromPath's job below, so the dialog must not pre-empt it.
            DereferenceLinks = false,
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true || string.IsNullOrEmpty(dialog.FileName)) return;   // cancelled: stay here

        // The picker's own filter already excludes anything else, but FromPath is still the rule of record.
        AppDropResult result = AppIdentities.FromPath(dialog.FileName, ShellLink.ResolveTarget, ExeInfo.ProductName);
        if (!result.Ok || result.App is null) { ShowError(AppIdentities.FailureText(result)); return; }
        // Listed rows already leave out configured apps, but a file pick bypasses that filter and
        // needs its own check.
        if (_model.ConfiguredAppKeys.Contains(result.App.Key, StringComparer.OrdinalIgnoreCase))
        { ShowError($"{result.App.Name} is already set up. Add more speakers on its strip."); return; }
        SetUp(result.App);
    }

    private void SetUp(AppIdentity app)
    {
        var output = ChosenOutput;
        if (output is null) { ShowError("Choose the speaker it plays on first."); return; }
        // A protected app is refused here with the ordinary notice, never as a save failure.
        if (AppIdentities.IsProtectedKey(app.Key))
        { ShowError(AppIdentities.FailureText(new AppDropResult(app, AppDropFailure.Protected))); return; }
        // Notice is set only here, so it stays null when the window is cancelled or refused.
        Notice = _model.SetUpApp(app, output.Id);
        DialogResult = true;     // the caller shows the notice once this window has closed
    }
}
