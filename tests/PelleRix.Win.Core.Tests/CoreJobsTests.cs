using PelleRix.Win.Core.Model;
using Xunit;

namespace PelleRix.Win.Core.Tests;

/// <summary>The Core's jobs that run without the native engine, through the code the program calls.</summary>
public class CoreJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty directory and no
    /// files are shared between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pellerix-core-").FullName;
    public void Dispose() => Directory.Delete(_dir, recursive: true);
    private string PathOf(string name) => Path.Combine(_dir, name);

    private static AppRoutePreference Player(float volume = 0.5f) => new()
    {
        AppKey = "player.exe", DisplayName = "Player", DeviceUID = "out-1", DeviceName = "Speakers", Volume = volume,
        ExtraOutputs = [new RouteOutput { Uid = "out-2", Name = "Headphones" }],
    };

    [Fact]
    public void SettingsEditSavesAndLoadsBack()
    {
        var path = PathOf("settings.json");
        var settings = Settings.Load(path);
        Assert.Empty(settings.File.Routes);
        var pref = Player();
        var eq = EqualizerSetting.Flat;
        eq.GainsDB[3] = 4.5f;
        eq.PresetName = "Mine";
        pref.SetEqualizer("out-2", eq);
        Assert.True(settings.Upsert(pref));
        settings.Save();

        // The key is looked up in upper case to show that app keys match regardless of case.
        var back = Settings.Load(path).Preference("PLAYER.EXE");
        Assert.Equal(0.5f, back.Volume);
        Assert.Equal("out-2", back.ExtraOutputs![0].Uid);
        Assert.Equal(4.5f, back.EqualizerFor("out-2").GainsDB[3]);
        Assert.Equal("Mine", back.EqualizerFor("out-2").PresetName);
        // The main output never had an equalizer set, so it must read back as flat rather than
        // picking up the extra output's settings.
        Assert.True(back.EqualizerFor("out-1").IsFlat);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("{ \"version\": 1, \"version\": 2 }")]
    public void UnreadableSettingsAreMovedAsideAndDefaultsLoad(string text)
    {
        var path = PathOf("settings.json");
        File.WriteAllText(path, text);
        var lines = new List<string>();
        var settings = Settings.Load(path, lines.Add);
        Assert.Empty(settings.File.Routes);
        // The unreadable file is renamed aside, not overwritten, so its content survives for
        // inspection.
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(_dir, "settings.unreadable-*.json"));
        Assert.Contains(lines, l => l.Contains("moved"));
    }

    [Fact]
    public void ScenesSaveRenameMoveDeleteRecallAndShare()
    {
        var settings = Settings.Load(PathOf("settings.json"));
        settings.Upsert(Player());
        var first = SceneEditor.Save(settings, "Evening", _ => false, null).Saved;
        var second = SceneEditor.Save(settings, "Morning", _ => false, null).Saved;
        Assert.NotNull(SceneEditor.Save(settings, "  ", _ => false, null).Refusal);
        Assert.Equal("player.exe", first.Routes.Single().AppKey);

        Assert.True(SceneEditor.Rename(settings, first.Id, "Night", null));
        // This is refused because "Night" already exists, and scene names clash regardless of
        // case.
        Assert.False(SceneEditor.Rename(settings, second.Id, "night", null));
        // Moving by -1 puts "Morning" ahead of "Night".
        Assert.True(SceneEditor.Move(settings, second.Id, -1, null));
        Assert.Equal(["Morning", "Night"], settings.File.Scenes.Select(s => s.Name));
        // Digits count from 1, so digit 2 picks the second scene.
        Assert.Equal("Night", SceneBook.SceneForDigit(2, settings.File.Scenes)!.Name);

        var shared = PathOf("scenes.json");
        Assert.True(SceneEditor.Export(shared, settings.File.Scenes, settings.Path, null).Ok);
        Assert.True(SceneEditor.Delete(settings, second.Id, null));
        Assert.Equal(["Night"], settings.File.Scenes.Select(s => s.Name));
        Assert.True(SceneEditor.Import(settings, shared, _ => false, null).Ok);
        Assert.Contains(settings.File.Scenes, s => s.Name == "Morning");
        // A duplicated "scenes" key must make the import fail instead of merging either list.
        File.WriteAllText(shared, "{ \"scenes\": [], \"scenes\": [] }");
        Assert.False(SceneEditor.Import(settings, shared, _ => false, null).Ok);
    }

    [Fact]
    public void AVolumeEditUndoesAndRedoes()
    {
        var routes = new List<AppRoutePreference> { Player(0.5f) };
        var hidden = new List<string>();
        var recorder = new UndoRecorder();
        // The first observation only sets the baseline; the next one records the change from it.
        recorder.Observe(routes, hidden, 0);
        routes[0] = Player(0.8f);
        Assert.True(recorder.Observe(routes, hidden, 1));

        var step = recorder.History.PopUndo()!;
        Assert.True(UndoRecorder.Restore(routes, hidden, step.Edit.Before, step.Edit.Keys, _ => false, 100));
        Assert.Equal(0.5f, routes.Single().Volume);
        Assert.True(recorder.History.CanRedo);
        var redo = recorder.History.PopRedo()!;
        Assert.True(UndoRecorder.Restore(routes, hidden, redo.Edit.After, redo.Edit.Keys, _ => false, 100));
        Assert.Equal(0.8f, routes.Single().Volume);
    }

    [Fact]
    public void CrossoverAndChannelModeAreKeptPerOutput()
    {
        var pref = Player();
        // The output id is given in upper case to show that ids match regardless of case.
        Assert.True(pref.SetCrossover(new Crossover(CrossoverRole.Low, 85f), "OUT-2"));
        Assert.True(pref.SetChannelMode(ChannelMode.Left, "out-2"));
        // An output the route does not use is refused.
        Assert.False(pref.SetChannelMode(ChannelMode.Mono, "elsewhere"));
        Assert.Equal(CrossoverRole.Low, pref.CrossoverFor("out-2")!.Role);
        Assert.Null(pref.CrossoverFor("out-1"));
        Assert.Equal(ChannelMode.Left, pref.ChannelModeFor("out-2"));
        Assert.Equal(ChannelMode.Stereo, pref.ChannelModeFor("out-1"));
        // Setting a per-output mode leaves the device-wide mode unset.
        Assert.Null(pref.DeviceChannelMode);
    }

    [Fact]
    public void PresetSuggestionAndFaderInput()
    {
        Assert.True(PresetSuggestion.ShouldOffer(AppCategory.Music, EqualizerSetting.Flat, dismissed: false));
        Assert.False(PresetSuggestion.ShouldOffer(AppCategory.Music, EqualizerSetting.Flat, dismissed: true));
        var shaped = EqualizerSetting.Flat;
        shaped.BassDB = 2f;
        Assert.False(PresetSuggestion.ShouldOffer(AppCategory.Music, shaped, dismissed: false));

        // The Unicode minus sign and a trailing "dB" are accepted.
        Assert.Equal(-3.25f, EqFaderInput.Typed("\u22123.25 dB"));
        // Typed values are rounded to two decimals, so 1.234 becomes 1.23.
        Assert.Equal(1.23f, EqFaderInput.Typed("+1.234"));
        Assert.Null(EqFaderInput.Typed("13"));
        Assert.Null(EqFaderInput.Typed("loud"));
        // A normal nudge moves by 0.5 dB and a fine nudge by 0.1 dB.
        Assert.Equal(1.5f, EqFaderInput.Nudged(1f, 1, fine: false));
        Assert.Equal(1.1f, EqFaderInput.Nudged(1f, 1, fine: true));
        // 11.8 + 0.5 = 12.3 is clamped to 12.
        Assert.Equal(12f, EqFaderInput.Nudged(11.8f, 1, fine: false));
    }

    [Fact]
    public void OnboardingStoreRemembersTheCompletedVersion()
    {
        var path = PathOf("onboarding.json");
        Assert.Equal(0, OnboardingStore.Load(path));
        Assert.True(OnboardingStore.Save(path, 2));
        Assert.Equal(2, OnboardingStore.Load(path));
        // A JSON array is not a valid store, so it loads as 0 and the file is moved aside exactly
        // once.
        File.WriteAllText(path, "[1]");
        Assert.Equal(0, OnboardingStore.Load(path));
        Assert.True(OnboardingStore.Save(path, 3));
        Assert.Equal(3, OnboardingStore.Load(path));
        Assert.Single(Directory.GetFiles(_dir, "onboarding.unreadable-*.json"));
    }

    [Fact]
    public void AppIdentitiesAndSetUpPlanning()
    {
        var app = AppIdentities.FromPath(@"C:\Apps\Player.EXE", _ => null!, _ => "Music Player");
        Assert.Equal(AppDropFailure.None, app.Failure);
        Assert.Equal("player.exe", app.App.Key);
        Assert.Equal("Music Player", app.App.Name);
        // The name lookup throws, so the name falls back to the shortcut's file name without its
        // extension.
        var shortcut = AppIdentities.FromPath(@"C:\Links\Tunes.lnk", _ => @"C:\Apps\tunes.exe", _ => throw new IOException());
        Assert.Equal("Tunes", shortcut.App.Name);
        Assert.Equal(AppDropFailure.NotAnApp, AppIdentities.FromPath(@"C:\notes.txt", _ => null!, _ => null!).Failure);
        Assert.Equal(AppDropFailure.Protected, AppIdentities.FromPath(@"C:\Windows\explorer.exe", _ => null!, _ => null!).Failure);

        Assert.Equal((SetUpAction.Create, "default"), SetUpPlanner.Plan(false, "", "default", "first"));
        Assert.Equal((SetUpAction.AddOutput, "target"), SetUpPlanner.Plan(true, "target", "default", "first"));
        // The route already exists and no target is given, so nothing is done.
        Assert.Equal((SetUpAction.None, (string?)null), SetUpPlanner.Plan(true, "", "default", "first"));
        Assert.Equal((SetUpAction.NoOutput, (string?)null), SetUpPlanner.Plan(false, "", "", ""));
    }

    [Fact]
    public void SampleRatePlanning()
    {
        var plan = SampleRates.Plan(
        [
            new RateDevice("a", "Already", false, 48_000, [RateRange.Single(48_000)]),
            new RateDevice("b", "Settable", false, 44_100, [new RateRange(44_100, 96_000)]),
            new RateDevice("c", "Headset", true, 16_000, [RateRange.Single(48_000)]),
            new RateDevice("d", "Fixed", false, 44_100, [RateRange.Single(44_100)]),
        ]);
        // Device c supports 48 kHz but is flagged as Bluetooth, which outranks a settable rate.
        // Device d can only run at 44.1 kHz.
        Assert.Equal([RateAction.Already, RateAction.Set, RateAction.Bluetooth, RateAction.Unsupported], plan.Select(p => p.Action));
    }
}
