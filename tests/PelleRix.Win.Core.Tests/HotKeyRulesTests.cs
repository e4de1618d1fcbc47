using PelleRix.Win.Core.Model;
using Xunit;

namespace PelleRix.Win.Core.Tests;

public class HotKeyRulesTests
{
    /// <summary>
    /// These are constants so the InlineData attributes below can use them.
    /// </summary>
    private const HotKeyModifiers Ctrl = HotKeyModifiers.Control, Alt = HotKeyModifiers.Alt, Shift = HotKeyModifiers.Shift;

    // The registrar hands a chord's modifiers and key to RegisterHotKey as they are, so the
    // expected chords are written in Win32 numbers.
    [Fact]
    public void SavedSettingsGiveTheRegistrarWin32ChordsAndPauseKeepsCtrlAltShiftP()
    {
        // Only OpenConsole is saved, so TogglePause comes from the defaults.
        var keys = Settings.Decode("""{ "hotKeys": { "OpenConsole": "Ctrl+Shift+F9" } }""")!.EffectiveHotKeys;

        // MOD_ALT | MOD_CONTROL | MOD_SHIFT with VK 'P': the help text's pause shortcut.
        Assert.Equal(new KeyChord((HotKeyModifiers)0x0007, 0x50), keys[HotKeyAction.TogglePause]);
        // Ctrl+Shift is MOD_CONTROL 0x2 | MOD_SHIFT 0x4 = 0x6, and F9 is VK 0x78.
        Assert.Equal(new KeyChord((HotKeyModifiers)0x0006, 0x78), keys[HotKeyAction.OpenConsole]);
    }

    [Fact]
    public void DefaultsGiveEveryActionItsOwnValidChord()
    {
        var defaults = HotKeyRules.Defaults();

        // Sorting the keys makes the comparison independent of dictionary order. Every action has
        // exactly one default.
        Assert.Equal(Enum.GetValues<HotKeyAction>(), defaults.Keys.Order());
        Assert.All(defaults.Values, c => Assert.Equal(ChordProblem.None, HotKeyRules.Validate(c)));
        Assert.Empty(HotKeyRules.Conflicts(defaults));
        // The char '9' converts to 0x39, the virtual key of the digit.
        Assert.Equal(new KeyChord(Ctrl | Alt, '9'), defaults[HotKeyAction.RecallScene9]);
    }

    [Theory]
    [InlineData(Ctrl, 0xBA, ChordProblem.UnsupportedKey)] // VK_OEM_1 has no name
    [InlineData(HotKeyModifiers.Win, 0x41, ChordProblem.WinKey)]
    [InlineData(HotKeyModifiers.None, 0x41, ChordProblem.NoModifier)]
    [InlineData(Shift, 0x41, ChordProblem.ShiftOnly)]
    [InlineData(Ctrl | Shift, 0x7B, ChordProblem.ReservedBySystem)] // F12 with any modifiers
    [InlineData(Alt, 0x09, ChordProblem.ReservedBySystem)] // Alt+Tab
    [InlineData(Ctrl | Alt | Shift, 0x09, ChordProblem.None)] // reserved only with its exact modifiers
    public void ValidateReportsTheProblemWithAChord(HotKeyModifiers modifiers, int key, ChordProblem expected)
        => Assert.Equal(expected, HotKeyRules.Validate(new KeyChord(modifiers, key)));

    [Fact]
    public void FormatWritesOneFixedOrderThatParseReadsBack()
    {
        // Parse ignores case, spaces around '+' and the order of modifiers, and it accepts the
        // short names "pgdn" and "control".
        var chord = HotKeyRules.Parse("shift + win+ctrl+alt+pgdn")!.Value;

        Assert.Equal(new KeyChord(Ctrl | Alt | Shift | HotKeyModifiers.Win, 0x22), chord);
        // Format always writes Ctrl, Alt, Shift, Win in that order, whatever order was parsed.
        Assert.Equal("Ctrl+Alt+Shift+Win+PageDown", HotKeyRules.Format(chord));
        Assert.Equal("Ctrl+F24", HotKeyRules.Format(HotKeyRules.Parse("control+f24")!.Value));
    }

    [Theory]
    [InlineData("Ctrl+Ctrl+A")]
    [InlineData("Ctrl++")]
    [InlineData("Ctrl+F25")]
    public void ParseRefusesTextThatIsNotOneChord(string text) => Assert.Null(HotKeyRules.Parse(text));

    [Fact]
    public void DecodeKeepsDefaultsForBadEntriesAndUnbindsBlankAndClashingOnes()
    {
        var defaults = HotKeyRules.Defaults();
        // "Mute" and "3" are unknown names, so a number is not read as an action's value.
        // "Shift+O" is refused as ShiftOnly, the 5 is not text, and RecallScene1 clashes with
        // TogglePause.
        var result = HotKeyRules.Decode("""
            { "togglepause": "Ctrl+Alt+K", "ToggleShowLock": "", "OpenConsole": "Shift+O",
              "OpenNowPlaying": 5, "RecallScene1": "Ctrl+Alt+K", "Mute": "Ctrl+M", "3": "Ctrl+Alt+3" }
            """);
        var bound = result.Bindings;

        Assert.True(result.Readable);
        // Action names match without regard to case. 0x4B is the K key.
        Assert.Equal(new KeyChord(Ctrl | Alt, 0x4B), bound[HotKeyAction.TogglePause]);
        Assert.False(bound.ContainsKey(HotKeyAction.ToggleShowLock));
        // A refused chord keeps the default. Only a blank string unbinds.
        Assert.Equal(defaults[HotKeyAction.OpenConsole], bound[HotKeyAction.OpenConsole]);
        Assert.Equal(defaults[HotKeyAction.OpenNowPlaying], bound[HotKeyAction.OpenNowPlaying]);
        // The earlier action keeps a shared chord; the later one is left unbound.
        Assert.False(bound.ContainsKey(HotKeyAction.RecallScene1));
        // Two unknown names, a refused chord, a number and the clash.
        Assert.Equal(5, result.Problems.Count);
    }

    [Theory]
    [InlineData("[1]")]
    [InlineData("{ not json")]
    public void DecodeOfTextThatIsNoObjectIsUnreadableWithDefaults(string json)
    {
        // A top-level array and broken JSON both give all defaults and a single problem.
        var result = HotKeyRules.Decode(json);

        Assert.False(result.Readable);
        Assert.Equal(HotKeyRules.Defaults(), result.Bindings);
        Assert.Single(result.Problems);
    }
}
