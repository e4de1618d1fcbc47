namespace PelleRix.Win.Core.Model;

/// <summary>
/// A recordable key chord: the modifiers plus the virtual key code.
/// </summary>
public readonly record struct KeyChord(HotKeyModifiers Modifiers, int VirtualKey);
