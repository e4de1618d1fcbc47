namespace PelleRix.Win.Hotkeys;

// What became of one action's chord when the hot keys were last registered.
public enum HotKeyOutcome
{
    Registered,
    // The action has no chord, or the hot keys are suspended.
    Unassigned,
    // Windows answered ERROR_HOTKEY_ALREADY_REGISTERED.
    TakenByAnotherApp,
    Failed,
    // HotKeyRules.Validate refused the chord, so it was never offered to Windows.
    Rejected,
}
