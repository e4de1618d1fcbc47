/*
 * The tests check that UserPresetStore saves presets to a JSON file that a new store on the same
 * path reads back. They also cover trimmed and case-insensitive names, replacing a preset under
 * the same name, refused names, and recovery from a corrupt file. Each test works in its own
 * temporary folder, which Dispose deletes.
 */
using PelleRix.Win.Core.Model;
using Xunit;

namespace PelleRix.Win.Core.Tests;

// The equalizer presets saved under the person's own names, in their file.
public class UserPresetStoreTests : IDisposable
{
    /// <summary>
    /// A GUID folder per test instance keeps tests from sharing a presets file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "presets-" + Guid.NewGuid().ToString("N"));
    private string PresetsPath => Path.Combine(_dir, "eq-presets.json");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Only the first gain varies between calls, so a test can tell which save was kept.
    /// </summary>
    private static EqualizerSetting Curve(float first) => new() { GainsDB = [first, -2f, 0f, 4.5f], BassDB = 3f, PreampDB = -1.5f };

    [Fact]
    public void ASavedPresetComesBackFromTheFileAndApplies()
    {
        var saved = new UserPresetStore(PresetsPath).Save("  Late Night ", Curve(6f));

        // A new store reads the file, and the lookup in lower case still finds the name saved with
        // padding and capitals.
        var preset = new UserPresetStore(PresetsPath).Preset("late night");
        // AppliedTo copies the preset's name, gains, bass and preamp but keeps the target's
        // Enabled flag.
        var applied = preset!.AppliedTo(new EqualizerSetting { Enabled = false });

        Assert.Equal(saved!.Id, preset.Id);
        Assert.Equal("Late Night", applied.PresetName);
        Assert.False(applied.Enabled);
        Assert.Equal(new[] { 6f, -2f, 0f, 4.5f }, applied.GainsDB.Take(4));
        Assert.Equal((3f, -1.5f), (applied.BassDB, applied.PreampDB));
    }

    [Fact]
    public void SavingTheSameNameInOtherCaseReplacesItAndDeleteRemovesIt()
    {
        var store = new UserPresetStore(PresetsPath);
        var changes = 0;
        store.Changed += () => changes++;
        var first = store.Save("Podcast", Curve(1f))!;

        // A name differing only in case replaces the entry, keeping its Id but taking the new
        // spelling and gains.
        var second = store.Save("PODCAST", Curve(9f))!;

        Assert.Equal(first.Id, second.Id);
        var kept = Assert.Single(new UserPresetStore(PresetsPath).Presets);
        Assert.Equal(("PODCAST", 9f), (kept.Name, kept.GainsDB[0]));
        Assert.True(store.Delete(second.Id));
        Assert.False(store.Delete(second.Id));
        Assert.Empty(new UserPresetStore(PresetsPath).Presets);
        // Two saves and one successful delete make 3 Changed events; the failed second delete
        // raises none.
        Assert.Equal(3, changes);
    }

    [Fact]
    public void ARefusedNameIsNotSaved()
    {
        var store = new UserPresetStore(PresetsPath);

        Assert.Null(store.Save("   ", Curve(1f)));
        // 25 characters is refused while 24 passes CleanName, so 24 is the longest allowed name.
        Assert.Null(store.Save(new string('x', 25), Curve(1f)));
        // Built-in names, from the setting's own list and the engine's, in any case.
        Assert.Null(store.Save("flat", Curve(1f)));
        Assert.Null(store.Save("Rock", Curve(1f)));
        Assert.Equal(new string('x', 24), UserPresetStore.CleanName(new string('x', 24)));
        Assert.Empty(store.Presets);
        // Refused saves write nothing, not even an empty file.
        Assert.False(File.Exists(PresetsPath));
    }

    [Fact]
    public void AnUnreadableFileIsMovedAsideAndTheStoreStartsEmpty()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(PresetsPath, "{ not json");

        var store = new UserPresetStore(PresetsPath);

        Assert.Empty(store.Presets);
        // The unreadable file is renamed to an eq-presets.unreadable-*.json name with its text
        // unchanged, and the store starts empty.
        Assert.Equal("{ not json", File.ReadAllText(Assert.Single(Directory.GetFiles(_dir, "eq-presets.unreadable-*.json"))));
        Assert.NotNull(store.Save("Mine", Curve(1f)));
        Assert.Single(new UserPresetStore(PresetsPath).Presets);
    }
}
