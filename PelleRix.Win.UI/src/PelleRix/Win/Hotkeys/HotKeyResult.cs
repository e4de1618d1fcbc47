using PelleRix.Win.Core.Model;

namespace PelleRix.Win.Hotkeys;

// The result of applying one action's chord, with a readable detail and the raw Win32 error code.
public sealed record HotKeyResult(HotKeyAction Action, KeyChord? Chord, HotKeyOutcome Outcome, string Detail, int Win32Error)
{
    // True only when the chord was registered.
    public bool IsLive => Outcome == HotKeyOutcome.Registered;
}
