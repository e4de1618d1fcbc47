using System.IO;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// Writes the per-app scene catalog back to disk: save, delete, rename,
/// reorder, export and import.
/// </summary>
public static class SceneEditor
{
    /// <summary>The default export file name.</summary>
    public const string DefaultExportFileName = "PelleRix Scenes.json";

    /// <summary>
    /// The largest catalog file the import reads, so a file that is the wrong
    /// kind of file is not swallowed whole.
    /// </summary>
    public const long MaxImportBytes = 16L * 1024 * 1024;

    /// <summary>
    /// The name the next new scene is offered under (<c>Scene N</c>),
    /// stepping past names already taken.
    /// </summary>
    /// <param name="scenes">The existing catalog.</param>
    /// <returns>The offered name.</returns>
    public static string SuggestedName(IReadOnlyList<ConsoleScene> scenes)
    {
        // Starts one past the count and steps up while the name is taken (matched without case).
        // For example, with "Scene 1", "Scene 2" and "Scene 4", it starts at 4, finds it taken and
        // offers "Scene 5".
        var number = scenes.Count + 1;
        while (SceneBook.IndexNamed("Scene " + number, scenes) is not null)
            number++;
        return "Scene " + number;
    }

    /// <summary>
    /// Is a name already taken, compared the way the catalog compares it
    /// (trimmed and cut to <see cref="SceneBook.MaxNameLength"/>, matched
    /// without case). Offers such as the rename prompt use it to say the
    /// taken-name refusal plainly.
    /// </summary>
    /// <param name="name">The proposed name.</param>
    /// <param name="scenes">The catalog it must not clash with.</param>
    /// <returns>Whether a scene holds it already.</returns>
    public static bool NameTaken(string name, IReadOnlyList<ConsoleScene> scenes)
    {
        // Compares the cleaned form because that is what a save or rename would store. A blank
        // name cleans to null and so never counts as taken.
        var kept = SceneBook.CleanName(name);
        return kept is not null && SceneBook.IndexNamed(kept, scenes) is not null;
    }

    /// <summary>
    /// Does a scene hold the console exactly as it stands: the same routes,
    /// compared through their encoded form (<see cref="SceneFile.EncodeRoutes"/>).
    /// </summary>
    /// <param name="scene">A scene from the catalog.</param>
    /// <param name="currentRoutes">The routes the console holds now.</param>
    /// <returns>Whether the two are the same save.</returns>
    public static bool HoldsConsole(ConsoleScene scene, IEnumerable<AppRoutePreference> currentRoutes) =>
        string.Equals(SceneFile.EncodeRoutes(scene.Routes).ToJsonString(),
            SceneFile.EncodeRoutes(currentRoutes).ToJsonString(), StringComparison.Ordinal);

    /// <summary>
    /// Saves the console under the name typed: a new name adds a scene at the
    /// bottom of the catalog, a taken name (matched without case) replaces that
    /// scene in place, keeping its identity and its position. On success the
    /// outcome holds the saved scene and no message; on failure it holds no
    /// scene and the message to show.
    /// </summary>
    /// <param name="settings">The store to save into.</param>
    /// <param name="name">The typed name as the prompt returned it.</param>
    /// <param name="isProtected">Which app keys may not be part of a scene.</param>
    /// <param name="log">Diagnostics sink.</param>
    /// <param name="now">Test seam for the save time.</param>
    /// <returns>The saved scene, or the message explaining why nothing was saved.</returns>
    public static SceneSaveOutcome Save(Settings settings, string name,
        Func<string, bool> isProtected, Action<string>? log, DateTime? now = null)
    {
        var scenes = settings.File.Scenes;
        // Checked here as well as in Saving because Saving returns null both for a blank name and
        // for a full catalog. Only this check tells the two refusals apart.
        if (SceneBook.CleanName(name) is null)
            return new SceneSaveOutcome(null, "Couldn't save the scene: give it a name.");
        // Passes the raw name on purpose: Saving cleans it again and stores the cleaned form.
        var result = SceneBook.Saving(name, settings.File.Routes, scenes, isProtected, now);
        if (result is null)
        {
            return new SceneSaveOutcome(null,
                $"Couldn't save the scene: PelleRix keeps at most {SceneBook.MaxScenes}. Delete one first.");
        }
        // The new catalog must be in place before Save, or the write would hold the old one.
        settings.File.Scenes = result.Scenes;
        settings.Save(log);
        var count = result.Saved.Routes.Count;
        log?.Invoke($"saved scene \"{result.Saved.Name}\" ({count} app{(count == 1 ? "" : "s")})");
        return new SceneSaveOutcome(result.Saved, null);
    }

    /// <summary>Deletes one scene by its identity; absent is a no-op.</summary>
    public static bool Delete(Settings settings, Guid id, Action<string>? log)
    {
        // Looked up first so an absent identity writes nothing and the log can still name the
        // deleted scene.
        var scene = settings.File.Scenes.FirstOrDefault(s => s.Id == id);
        if (scene is null)
            return false;
        settings.File.Scenes = SceneBook.Deleting(id, settings.File.Scenes);
        settings.Save(log);
        log?.Invoke("deleted scene \"" + scene.Name + "\"");
        return true;
    }

    /// <summary>
    /// Renames a scene to the name the user typed. An unknown identity, a
    /// missing or blank name, a name another scene holds, or the same name
    /// back changes nothing and writes nothing.
    /// </summary>
    /// <returns>True when the name changed and was saved.</returns>
    public static bool Rename(Settings settings, Guid id, string? name, Action<string>? log)
    {
        var scenes = settings.File.Scenes;
        var found = scenes.FirstOrDefault(s => s.Id == id);
        if (found is null || name is null)
            return false;
        // Null covers a blank name, a name held by another scene, and an unknown identity. All of
        // them leave the store unwritten.
        var renamed = SceneBook.Renaming(id, name, scenes);
        if (renamed is null)
            return false;
        var scene = renamed.FirstOrDefault(s => s.Id == id);
        // The same name back: nothing changes and nothing is written (comparison
        // case-sensitive, so a change of case alone is a real rename).
        if (scene is null || string.Equals(scene.Name, found.Name, StringComparison.Ordinal))
            return false;
        settings.File.Scenes = renamed;
        settings.Save(log);
        log?.Invoke($"renamed scene \"{found.Name}\" to \"{scene.Name}\"");
        return true;
    }

    /// <summary>
    /// Moves one scene by its identity along the catalog order by
    /// <paramref name="delta"/> places; shortcuts follow positions, so they
    /// renumber with the rows. An unknown identity, a zero delta or a move
    /// past either end is a no-op writing nothing.
    /// </summary>
    /// <param name="settings">The store to save into.</param>
    /// <param name="id">The scene to move.</param>
    /// <param name="delta">Positions to move down the order (negative moves up).</param>
    /// <param name="log">Diagnostics sink.</param>
    /// <returns>True when the order changed and was saved.</returns>
    public static bool Move(Settings settings, Guid id, int delta, Action<string>? log)
    {
        var scenes = settings.File.Scenes;
        // Found here as well because Moving returns an unchanged copy rather than a failure.
        // Comparing the before and after positions is the only way to spot a no-op.
        var from = scenes.FindIndex(s => s.Id == id);
        if (from < 0 || delta == 0)
            return false;
        // Moving swaps with the scene delta places away rather than shifting the rows between.
        // From place 1 with delta 2, places 1 and 3 trade and place 2 stays.
        var moved = SceneBook.Moving(id, delta, scenes);
        var to = moved.FindIndex(s => s.Id == id);
        // Same position means the move fell off an end. For example, the last of three scenes with
        // delta 1 stays put and nothing is written.
        if (to == from)
            return false;
        settings.File.Scenes = moved;
        settings.Save(log);
        // Places are 1-based in the log, so index 0 logs as place 1, matching the shortcut digit.
        log?.Invoke($"moved scene \"{scenes[from].Name}\" from place {from + 1} to place {to + 1}");
        return true;
    }

    /// <summary>
    /// Exports every saved scene to one file in the <see cref="SceneFile"/>
    /// format, so the file can be imported again.
    /// </summary>
    /// <param name="path">The chosen file.</param>
    /// <param name="scenes">The catalog to export.</param>
    /// <param name="settingsPath">The settings file the export must not overwrite.</param>
    /// <param name="log">Diagnostics sink.</param>
    /// <returns>The outcome, its sentence ready to show.</returns>
    public static SceneFileOutcome Export(string path, IReadOnlyList<ConsoleScene> scenes,
        string? settingsPath, Action<string>? log)
    {
        // An empty catalog is refused before any path is touched, so no empty file is ever
        // written.
        if (scenes.Count == 0)
            return new SceneFileOutcome(false, "There are no scenes to export.");
        // Computed outside the try because every refusal and failure message uses it. SafeFileName
        // itself never throws.
        var shown = SafeFileName(path);
        try
        {
            // The one place the export never writes is PelleRix's own
            // settings file, even when the user confirmed the overwrite.
            var full = Path.GetFullPath(path);
            // Full paths are compared without case, so a path that differs from the settings path
            // only in letter case or relative form is still refused.
            if (!string.IsNullOrEmpty(settingsPath)
                && string.Equals(full, Path.GetFullPath(settingsPath), StringComparison.OrdinalIgnoreCase))
            {
                return new SceneFileOutcome(false,
                    $"{shown} is PelleRix's own settings file, so it was left as it is. Choose another name.");
            }
            // Overwriting is the sheet's own confirmed act; a file that is no
            // scene catalog is not that choice, so it is never replaced.
            if (File.Exists(full) && !IsScenesFile(full))
            {
                // Replacing an existing file requires that it decode as scenes. Any other file,
                // including one that cannot be read, is left alone.
                return new SceneFileOutcome(false,
                    $"{shown} already exists and is not an PelleRix scenes file, so it was left as it is. Choose another name.");
            }
            // Write a sibling temporary file and move it into place, so a save
            // that fails mid-way never leaves a cut-off file behind and never
            // overwrites a real scenes file with a truncated one.
            var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The temporary name gets a fresh GUID, so two exports to the same target never share
            // a temporary file.
            try
            {
                File.WriteAllText(temp, SceneFile.Encode(scenes));
                // Overwrite is true so an existing scenes file is replaced by the finished file in
                // one move.
                File.Move(temp, full, true);
            }
            finally
            {
                // After a successful move the temporary file is gone, so this only clears a failed
                // write. A cleanup error is swallowed so it cannot replace the exception that
                // caused the failure.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception cleanup) when (IsFileError(cleanup)) { }
            }
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            // The detail goes to the log and the shown message; the counts are logged only on
            // success.
            log?.Invoke("export scenes failed: " + ex.Message);
            return new SceneFileOutcome(false, "Couldn't save the scenes file: " + ex.Message);
        }
        log?.Invoke($"exported {scenes.Count} scene{(scenes.Count == 1 ? "" : "s")}");
        return new SceneFileOutcome(true,
            $"Exported {scenes.Count} scene{(scenes.Count == 1 ? "" : "s")}.");
    }

    /// <summary>
    /// Merges a scenes file into the local catalog (<see cref="SceneBook.Merging"/>:
    /// an imported name that already exists replaces that scene in place, a new
    /// one is added at the bottom if the catalog has room, the catalog saves
    /// once at the end) and returns the outcome line for the view to show.
    /// </summary>
    /// <param name="settings">The store to merge into.</param>
    /// <param name="path">The chosen file.</param>
    /// <param name="isProtected">Which app keys may not be part of a scene.</param>
    /// <param name="log">Diagnostics sink.</param>
    /// <returns>The outcome, its sentence ready to show.</returns>
    public static SceneFileOutcome Import(Settings settings, string path,
        Func<string, bool> isProtected, Action<string>? log)
    {
        var shown = SafeFileName(path);
        // Every read problem shows the same sentence. Only the log says which one happened.
        var failure = "Couldn't read " + shown + " as PelleRix scenes. Nothing was changed.";
        string text;
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                log?.Invoke("import scenes: the file is not there");
                return new SceneFileOutcome(false, failure);
            }
            // The size is checked before reading, so an oversized file is never loaded. The limit
            // is 16 × 1024 × 1024 = 16,777,216 bytes on disk.
            if (file.Length > MaxImportBytes)
            {
                log?.Invoke($"import scenes: the file is {file.Length} bytes, over the {MaxImportBytes}-byte limit");
                return new SceneFileOutcome(false, failure);
            }
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            log?.Invoke("import scenes: could not read the file: " + ex.Message);
            return new SceneFileOutcome(false, failure);
        }
        // Null means the text is not a scenes file. Otherwise it carries the decoded scenes and
        // the count of entries that could not be read.
        var decoded = SceneFile.Decode(text);
        if (decoded is null)
        {
            log?.Invoke("import scenes: the file is not a scenes file; nothing changed");
            return new SceneFileOutcome(false, failure);
        }
        var merged = SceneBook.Merging(decoded.Value.Item1, decoded.Value.Item2, settings.File.Scenes, isProtected);
        var mergeResult = merged.Result;
        // Writes only when the catalog changed. An import that skipped everything saves nothing
        // but still reports success with its sentence.
        if (mergeResult.Added > 0 || mergeResult.Replaced > 0)
        {
            settings.File.Scenes = merged.Scenes;
            settings.Save(log);
        }
        log?.Invoke($"imported scenes: {mergeResult.Added} added, {mergeResult.Replaced} replaced, {mergeResult.Skipped} skipped");
        return new SceneFileOutcome(true, mergeResult.Sentence);
    }

    /// <summary>
    /// Is the file a scenes file: within the size limit, decodable as scenes,
    /// and not a settings file (which carries a <c>routes</c> key)? A missing
    /// or unreadable file is not.
    /// </summary>
    private static bool IsScenesFile(string path)
    {
        try
        {
            // The same size limit as the import, so checking a huge existing file never reads it
            // whole.
            if (new FileInfo(path).Length > MaxImportBytes)
                return false;
            var text = File.ReadAllText(path);
            if (SceneFile.Decode(text) is null)
                return false;
            // A file that decodes but whose top level is an object with a "routes" key is treated
            // as a settings file. A non-object root that decoded still counts as scenes.
            return JsonNode.Parse(text) is not JsonObject root || !root.ContainsKey("routes");
        }
        catch (Exception ex) when (IsFileError(ex) || ex is JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The file name alone, so no message shown to the user carries the
    /// absolute path.
    /// </summary>
    private static string SafeFileName(string path)
    {
        // An empty file name, as for a path ending in a separator, falls back to the path as
        // given.
        try { return Path.GetFileName(path) is { Length: > 0 } n ? n : path; }
        catch (ArgumentException) { return path; }
    }

    /// <summary>
    /// These are the failures path and file calls raise for malformed, missing, locked or forbidden
    /// paths. Anything else propagates to the caller.
    /// </summary>
    private static bool IsFileError(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or SecurityException or NotSupportedException or ArgumentException;
}
