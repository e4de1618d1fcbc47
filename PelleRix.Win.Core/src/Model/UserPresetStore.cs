using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PelleRix.Win.Core.Model;

// The equalizer presets the person saved under their own names, in their own file, through the
// shared JSON store lifecycle (read / move-aside / atomic write). Names match without regard to
// case, so saving under a name already saved replaces that preset.
public sealed class UserPresetStore
{
    public const int MaxNameLength = 24;

    private readonly string _path;
    private readonly Action<string>? _log;
    private readonly bool _refuseSaves;
    // Replaced whole on every change, never edited, so a list handed out stays as it was.
    private List<SavedPreset> _presets = [];

    // The file in the app's folder under local application data, beside the other stores.
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelleRix",
        "eq-presets.json");

    // A missing file starts empty. A file that exists but cannot be READ is never overwritten:
    // saves are refused for the session. Contents that are not a JSON array are moved aside and
    // the store starts empty; if that move fails too, saves are refused.
    public UserPresetStore(string path, Action<string>? log = null)
    {
        _path = path;
        _log = log;
        var result = JsonStoreFile.Read(path, log, "eq presets", out var text);
        if (result == JsonStoreFile.ReadResult.Absent) return;
        if (result == JsonStoreFile.ReadResult.Failed) { _refuseSaves = true; return; }
        if (Decode(text!, log) is { } presets) { _presets = presets; return; }
        if (!JsonStoreFile.MoveAside(path, log, "eq presets")) _refuseSaves = true;
    }

    // Raised after a save or delete reached the file; the caller may be on any thread.
    public event Action? Changed;

    // In the order first saved; a replaced preset keeps its place and its id.
    public IReadOnlyList<SavedPreset> Presets => _presets;

    public SavedPreset? Preset(string name)
        => _presets.FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    // Null when the name is refused or the file could not be written; the presets are then as
    // they were.
    public SavedPreset? Save(string name, EqualizerSetting setting)
    {
        if (CleanName(name) is not { } clean) return null;
        var curve = setting.Normalized();
        var existing = Preset(clean);
        var saved = new SavedPreset
        {
            Id = existing?.Id ?? Guid.NewGuid(),
            Name = clean,
            GainsDB = curve.GainsDB,
            BassDB = curve.BassDB,
            PreampDB = curve.PreampDB,
        };
        var next = _presets.Select(p => p == existing ? saved : p).ToList();
        if (existing is null) next.Add(saved);
        return Write(next) ? saved : null;
    }

    // False when no preset has the id or the file could not be written.
    public bool Delete(Guid id)
    {
        if (!_presets.Any(p => p.Id == id)) return false;
        return Write(_presets.Where(p => p.Id != id).ToList());
    }

    // The name as it will be saved: trimmed, at most 24 characters, and not a built-in preset's.
    // Null when it can't be saved.
    public static string? CleanName(string? name)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0 || trimmed.Length > MaxNameLength || IsBuiltInName(trimmed)) return null;
        return trimmed;
    }

    // The names the equalizer window lists ahead of the saved presets. Matched without regard to
    // case, as saved names are, so a saved "flat" can't sit beside the built-in "Flat".
    public static bool IsBuiltInName(string name)
        => EqualizerSetting.PresetNames.Concat(PresetSuggestion.EnginePresetNames)
            .Any(n => string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase));

    private bool Write(List<SavedPreset> next)
    {
        // The file exists and could not be read or moved aside: saving would destroy it.
        if (_refuseSaves)
        {
            _log?.Invoke($"eq presets: {_path} could not be read or moved aside, so presets are not saved");
            return false;
        }
        if (!JsonStoreFile.WriteAtomic(_path, JsonSerializer.Serialize(next, WriteOptions), _log, "eq presets")) return false;
        _presets = next;
        Changed?.Invoke();
        return true;
    }

    // The presets from the file's text, each through SavedPreset.FromJson; a later entry with a
    // name already read is dropped, since names are unique. Null when the text is not JSON or not
    // an array - the one case the store moves aside.
    private static List<SavedPreset>? Decode(string text, Action<string>? log)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch (JsonException ex) { log?.Invoke($"eq presets: not JSON: {ex.Message}"); return null; }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var presets = new List<SavedPreset>();
            foreach (var element in doc.RootElement.EnumerateArray())
                if (SavedPreset.FromJson(element) is { } preset
                    && !presets.Any(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
                    presets.Add(preset);
            return presets;
        }
    }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
}
