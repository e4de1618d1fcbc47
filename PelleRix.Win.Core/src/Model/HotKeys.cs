/*
 * Hotkey modifiers combine as flags, so Control|Shift is 6. Actions include nine scene recalls,
 * and ChordProblem names why a chord cannot be used.
 */
namespace PelleRix.Win.Core.Model;

[Flags]
public enum HotKeyModifiers
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Win = 0x0008,
}

public enum HotKeyAction
{
    TogglePause,
    ToggleShowLock,
    OpenConsole,
    OpenNowPlaying,
    ToggleVisualizer,
    RecallScene1, RecallScene2, RecallScene3, RecallScene4, RecallScene5,
    RecallScene6, RecallScene7, RecallScene8, RecallScene9,
}

public enum ChordProblem
{
    None,
    NoModifier,
    ShiftOnly,
    WinKey,
    ReservedBySystem,
    UnsupportedKey,
}
