using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using PelleRix.Win.Core.Model;
using PelleRix.Win.UI;

namespace PelleRix.Win.Hotkeys;

/// <summary>
/// Registers the model's active hot keys with Windows on the main window's handle, so they fire
/// from any app, and runs an action when its chord arrives as WM_HOTKEY. Every change of the
/// bindings or of the suspension re-registers the whole set, and each action's outcome is left in
/// <see cref="ConsoleModel.LastHotKeyResults"/> for the Shortcuts window to show.
/// </summary>
public sealed class HotKeyRegistrar : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    // Holding the keys down then fires the action once, not at the keyboard's repeat rate.
    private const uint MOD_NOREPEAT = 0x4000;
    private const int ERROR_HOTKEY_ALREADY_REGISTERED = 1409;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    private readonly ConsoleModel _model;
    private readonly Action _openConsole;
    private readonly Action _openPlayer;
    private readonly nint _hwnd;
    private readonly HwndSource _source;
    // The ids now registered. An action's id is its enum value; Windows also sends WM_HOTKEY with
    // negative ids for its own snapshot keys, which are not ours to run.
    private readonly List<int> _registered = new();
    private bool _disposed;

    public HotKeyRegistrar(Window window, ConsoleModel model, Action openConsole, Action openPlayer)
    {
        _model = model;
        _openConsole = openConsole;
        _openPlayer = openPlayer;
        _hwnd = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source.AddHook(WndProc);
        _model.HotKeysChanged += Apply;
        Apply();
    }

    /// <summary>
    /// Drops every registration, then registers ActiveHotKeys afresh. While the model has the hot
    /// keys suspended that set is empty, so nothing is registered and every action reads as
    /// unassigned until the suspension ends.
    /// </summary>
    private void Apply()
    {
        UnregisterAll();
        var active = _model.ActiveHotKeys;
        var results = new List<HotKeyResult>();
        foreach (var action in Enum.GetValues<HotKeyAction>())
        {
            if (!active.TryGetValue(action, out var chord))
            {
                results.Add(new HotKeyResult(action, null, HotKeyOutcome.Unassigned, "No shortcut is set.", 0));
                continue;
            }
            // The saved set is validated when read and when edited; this keeps a chord the rules
            // refuse from reaching Windows whatever wrote it.
            var problem = HotKeyRules.Validate(chord);
            if (problem != ChordProblem.None)
            {
                results.Add(new HotKeyResult(action, chord, HotKeyOutcome.Rejected, HotKeyRules.ProblemText(problem), 0));
                continue;
            }
            // HotKeyModifiers holds the MOD_ bits and KeyChord the virtual-key code, so both go
            // to Windows as they are.
            if (RegisterHotKey(_hwnd, (int)action, (uint)chord.Modifiers | MOD_NOREPEAT, (uint)chord.VirtualKey))
            {
                _registered.Add((int)action);
                results.Add(new HotKeyResult(action, chord, HotKeyOutcome.Registered, "Active.", 0));
                continue;
            }
            int error = Marshal.GetLastPInvokeError();
            results.Add(error == ERROR_HOTKEY_ALREADY_REGISTERED
                ? new HotKeyResult(action, chord, HotKeyOutcome.TakenByAnotherApp, "Another app already uses these keys.", error)
                : new HotKeyResult(action, chord, HotKeyOutcome.Failed, $"Windows did not accept these keys (error {error}).", error));
        }
        _model.LastHotKeyResults = results;
    }

    private void UnregisterAll()
    {
        foreach (var id in _registered) UnregisterHotKey(_hwnd, id);
        _registered.Clear();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_HOTKEY || !_registered.Contains((int)wParam)) return 0;
        handled = true;
        Run((HotKeyAction)(int)wParam);
        return 0;
    }

    private void Run(HotKeyAction action)
    {
        if (HotKeyRules.SceneDigit(action) is int n)
        {
            _model.RecallSceneNumber(n);
            return;
        }
        switch (action)
        {
            case HotKeyAction.TogglePause: _model.TogglePaused(); break;
            case HotKeyAction.ToggleShowLock: _model.ToggleShowLock(); break;
            case HotKeyAction.OpenConsole: _openConsole(); break;
            case HotKeyAction.OpenNowPlaying: _openPlayer(); break;
            case HotKeyAction.ToggleVisualizer: _model.SetVisuals(!_model.VisualsOn); break;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _model.HotKeysChanged -= Apply;
        // On quit the window may already be gone; Windows then freed its hot keys with it.
        if (!_source.IsDisposed) _source.RemoveHook(WndProc);
        UnregisterAll();
    }
}
