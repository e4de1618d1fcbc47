using System.Globalization;
using System.Text.Json;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// One named save of the whole console: every app's routing at once.
/// </summary>
/// <param name="name">The name the scene is filed under.</param>
/// <param name="routes">What the scene holds; copied at construction.</param>
/// <param name="id">Stored identity; a new one when absent.</param>
/// <param name="savedAt">When the scene was saved.</param>
public sealed class ConsoleScene(string name, IEnumerable<AppRoutePreference>? routes = null,
    Guid? id = null, DateTime? savedAt = null)
{
    /// <summary>The identity that stays the same across renames.</summary>
    public Guid Id { get; } = id ?? Guid.NewGuid();

    /// <summary>The name the scene is filed under (at most <see cref="SceneBook.MaxNameLength"/>).</summary>
    public string Name { get; } = name;

    /// <summary>The routes the scene holds.</summary>
    public IReadOnlyList<AppRoutePreference> Routes { get; } = (routes ?? Enumerable.Empty<AppRoutePreference>()).ToList();

    /// <summary>When the scene was saved; <c>null</c> when unknown.</summary>
    public DateTime? SavedAt { get; } = savedAt;

    /// <summary>The same scene under another name, keeping its identity.</summary>
    public ConsoleScene WithName(string name) => new(name, Routes, Id, SavedAt);

    /// <summary>The per-scene summary line: the routed apps by what they're filed under.</summary>
    public string Summary =>
        Routes.Count == 0 ? "No apps routed"
        : string.Join(", ", Routes.Select(r => string.IsNullOrEmpty(r.DisplayName) ? r.AppKey : r.DisplayName));
}

/// <summary>
/// What an import did, counted so the line behind it can say more than "done".
/// </summary>
/// <param name="Added">Scenes the catalog gained.</param>
/// <param name="Replaced">Scenes already there that the imported file replaced by name.</param>
/// <param name="Skipped">Scenes the file held but the merge could not take.</param>
public readonly record struct SceneImportResult(int Added = 0, int Replaced = 0, int Skipped = 0)
{
    /// <summary>The line behind the import.</summary>
    public string Sentence
    {
        get
        {
            // Parts appear in the order added, replaced, skipped. For example, 2 added and 1
            // replaced reads "Imported: added 2 scenes, replaced 1 scene with the same name."
            var parts = new List<string>();
            if (Added > 0)
                parts.Add("added " + Plural(Added));
            if (Replaced > 0)
                parts.Add("replaced " + Plural(Replaced) + " with the same name");
            if (Skipped > 0)
                parts.Add("skipped " + Plural(Skipped) + " that could not be read or did not fit");
            // All three counts at zero gives the "Imported nothing" line.
            return parts.Count == 0 ? "Imported nothing: the file has no scenes." : "Imported: " + string.Join(", ", parts) + ".";
        }
    }

    /// <summary>
    /// Only a count of exactly 1 is singular: 1 gives "1 scene", 0 gives "0 scenes".
    /// </summary>
    internal static string Plural(int k) => $"{k} scene{(k == 1 ? "" : "s")}";
}

/// <summary>The catalog after a save, and the scene that was saved.</summary>
public sealed record SceneSaveResult(List<ConsoleScene> Scenes, ConsoleScene Saved);

/// <summary>The catalog after a merge, and the counts behind its line.</summary>
public sealed record SceneMergeResult(List<ConsoleScene> Scenes, SceneImportResult Result);

/// <summary>
/// The per-app scene catalog and its rules: naming, lookup, shortcuts,
/// saving, deleting, renaming, moving and merging.
/// </summary>
public static class SceneBook
{
    /// <summary>The longest name a scene keeps, in display characters.</summary>
    public const int MaxNameLength = 24;

    /// <summary>The most scenes a catalog holds.</summary>
    public const int MaxScenes = 50;

    /// <summary>How many scenes have a digit shortcut (the first scene takes 1).</summary>
    public const int ShortcutSlots = 9;

    /// <summary>
    /// Reduces a typed name to one the catalog accepts: the edges trimmed and
    /// the length capped on display characters, so what is stored is what rows
    /// and statuses show; blank after the trim is no name (<c>null</c>).
    /// </summary>
    public static string? CleanName(string? raw)
    {
        if (raw is null)
            return null;
        var trimmed = raw.Trim();
        // The trim comes before the cap, so edge spaces never use up any of the 24 places.
        var text = new StringInfo(trimmed);
        // Cap on display characters, not UTF-16 length: complete text elements
        // never split a surrogate pair or step inside a combining sequence, so
        // a capped name never ends in a partial symbol or a bare combining mark.
        var kept = text.LengthInTextElements <= MaxNameLength
            ? trimmed
            : text.SubstringByTextElements(0, MaxNameLength).Trim();
        // The cut is trimmed again, so a name whose 24th character is a space comes back 23 long.
        // A name that was all spaces becomes null.
        return kept.Length == 0 ? null : kept;
    }

    /// <summary>
    /// The index of the scene filed under a name, compared the way the catalog
    /// compares them (case-insensitive), or <c>null</c> for none.
    /// </summary>
    public static int? IndexNamed(string name, IReadOnlyList<ConsoleScene> scenes)
    {
        for (var i = 0; i < scenes.Count; i++)
        {
            // The first match wins. Callers keep names unique without case, so there is at most
            // one.
            if (string.Equals(scenes[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return null;
    }

    /// <summary>
    /// The digit a scene at an index answers to (first scene 1 through ninth 9),
    /// or <c>null</c> past the ninth scene.
    /// </summary>
    public static int? ShortcutDigit(int index) => index is >= 0 and < ShortcutSlots ? index + 1 : null;

    /// <summary>The scene a pressed shortcut digit activates, or <c>null</c> for a digit with no scene.</summary>
    public static ConsoleScene? SceneForDigit(int digit, IReadOnlyList<ConsoleScene> scenes)
    {
        var index = digit - 1;
        // Digit 1 maps to index 0. Digit 0, digits over 9, and digits past the end of the catalog
        // (5 with three scenes) give null.
        return index is >= 0 and < ShortcutSlots && index < scenes.Count ? scenes[index] : null;
    }

    /// <summary>
    /// The routes a scene may hold: entries without an app key and protected
    /// keys are dropped, duplicates (matched without case) keep their first
    /// entry, and at most 100 routes are kept.
    /// </summary>
    public static List<AppRoutePreference> SanitizedRoutes(IEnumerable<AppRoutePreference> routes,
        Func<string, bool> isProtected)
    {
        // Keys are matched without case, so "App" and "app" count as one route and the first one
        // seen is kept.
        var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var snapshot = new List<AppRoutePreference>();
        foreach (var route in routes)
        {
            // The cap counts kept routes, not inputs, so dropped entries do not use up places.
            // Once 100 are kept, the rest is never enumerated.
            if (snapshot.Count == Settings.MaxInputs)
                break;
            // isProtected is only asked about non-empty keys. A protected key is never added to
            // the seen set.
            if (!string.IsNullOrEmpty(route.AppKey) && !isProtected(route.AppKey) && kept.Add(route.AppKey))
                snapshot.Add(route);
        }
        return snapshot;
    }

    /// <summary>
    /// The save result over a catalog: a taken name replaces the scene that
    /// holds it, keeping its identity and place; a new name is added at the
    /// bottom unless the catalog is full; <c>null</c> for a blank or absent
    /// name and for a full catalog.
    /// </summary>
    public static SceneSaveResult? Saving(string? name, IEnumerable<AppRoutePreference> routes,
        IReadOnlyList<ConsoleScene> scenes, Func<string, bool> isProtected, DateTime? now = null)
    {
        // The cleaned spelling is stored. Saving "Scene 1" over "scene 1" replaces that scene and
        // takes the new letter case.
        var kept = CleanName(name);
        if (kept is null)
            return null;
        // Copied so the saved scene shares no extra outputs, equalizer or compare state with the
        // live routes.
        var snapshot = SanitizedRoutes(routes, isProtected)
            .Select(CopyRoute).ToList();
        var savedAt = now ?? DateTime.UtcNow;
        // Works on a copy; the caller's list is never changed.
        var result = scenes.ToList();
        // A taken name replaces before the room check, so a full catalog still accepts a save
        // under an existing name.
        if (IndexNamed(kept, result) is { } existing)
        {
            var replacement = new ConsoleScene(kept, snapshot, result[existing].Id, savedAt);
            result[existing] = replacement;
            return new SceneSaveResult(result, replacement);
        }
        if (result.Count >= MaxScenes)
            return null;
        var added = new ConsoleScene(kept, snapshot, savedAt: savedAt);
        result.Add(added);
        return new SceneSaveResult(result, added);
    }

    /// <summary>The catalog without the identified scene, order intact.</summary>
    public static List<ConsoleScene> Deleting(Guid id, IEnumerable<ConsoleScene> scenes) =>
        scenes.Where(s => s.Id != id).ToList();

    /// <summary>
    /// The catalog with a scene filed under a new name; <c>null</c> for a blank
    /// name, a name colliding (case-insensitively) with another scene, and an
    /// identity no scene holds.
    /// </summary>
    public static List<ConsoleScene>? Renaming(Guid id, string? name, IReadOnlyList<ConsoleScene> scenes)
    {
        var kept = CleanName(name);
        if (kept is null)
            return null;
        int? index = null;
        for (var i = 0; i < scenes.Count; i++)
        {
            if (scenes[i].Id == id)
            {
                index = i;
                break;
            }
        }
        if (index is not { } at)
            return null;
        // A clash with the scene's own index is allowed, so a change of letter case alone passes
        // here.
        if (IndexNamed(kept, scenes) is { } clash && clash != at)
            return null;
        var result = scenes.ToList();
        // WithName keeps the identity, routes and save time.
        result[at] = result[at].WithName(kept);
        return result;
    }

    /// <summary>
    /// The catalog with a scene swapped with the one <paramref name="offset"/>
    /// places away; an unknown identity or a move off either end changes
    /// nothing. Shortcuts answer to positions, so they renumber with the rows.
    /// </summary>
    public static List<ConsoleScene> Moving(Guid id, int offset, IReadOnlyList<ConsoleScene> scenes)
    {
        // Always a new list, even when nothing moves, so callers can assign it without checking.
        var result = scenes.ToList();
        var at = result.FindIndex(s => s.Id == id);
        if (at < 0)
            return result;
        var to = at + offset;
        if (to < 0 || to >= result.Count)
            return result;
        (result[at], result[to]) = (result[to], result[at]);
        return result;
    }

    /// <summary>
    /// The catalog after an imported file merges in: a name already there
    /// replaces that scene in place, a new name is added at the bottom while
    /// there is room, and scenes over <see cref="MaxScenes"/> or without a
    /// usable name are skipped. <paramref name="unreadable"/> is the decode's
    /// own count of entries it could not read, added to the skipped count.
    /// </summary>
    /// <param name="imported">The scenes the file decoded to.</param>
    /// <param name="unreadable">Entries the decode could not read.</param>
    /// <param name="scenes">The local catalog.</param>
    /// <param name="isProtected">Which app keys may not be part of a scene.</param>
    /// <returns>The merged catalog and the counts behind its line.</returns>
    public static SceneMergeResult Merging(IEnumerable<ConsoleScene> imported, int unreadable,
        IReadOnlyList<ConsoleScene> scenes, Func<string, bool> isProtected)
    {
        var merged = scenes.ToList();
        var added = 0;
        var replaced = 0;
        // Starts at the decode's unreadable count, so the skipped total covers both kinds.
        var skipped = unreadable;
        foreach (var scene in imported)
        {
            if (CleanName(scene.Name) is not { } name)
            {
                skipped++;
                continue;
            }
            var routes = SanitizedRoutes(scene.Routes, isProtected);
            // Looks in the merged list, which already holds scenes added by this import. Two
            // imported entries with the same name count as 1 added and 1 replaced, and the later
            // one wins.
            if (IndexNamed(name, merged) is { } existing)
            {
                // Keeps the local identity and position but takes the imported save time. The
                // imported identity is discarded.
                merged[existing] = new ConsoleScene(name, routes, merged[existing].Id, scene.SavedAt);
                replaced++;
            }
            else if (merged.Count < MaxScenes)
            {
                // The identity is left out, so a new one is made. No imported identity enters the
                // catalog.
                merged.Add(new ConsoleScene(name, routes, savedAt: scene.SavedAt));
                added++;
            }
            else
            {
                // Only additions need room. Replacements still land when the catalog holds 50
                // scenes.
                skipped++;
            }
        }
        return new SceneMergeResult(merged, new SceneImportResult(added, replaced, skipped));
    }

    /// <summary>
    /// A copy of a route's settings, with its extra outputs, equalizer and
    /// compare state copied rather than shared.
    /// </summary>
    public static AppRoutePreference CopyRoute(AppRoutePreference r) => new()
    {
        AppKey = r.AppKey, DisplayName = r.DisplayName, DeviceUID = r.DeviceUID,
        DeviceName = r.DeviceName, Volume = r.Volume, Enabled = r.Enabled, MuteMode = r.MuteMode,
        ExtraOutputs = r.ExtraOutputs?.Select(o => o.Clone()).ToList(),
        Equalizer = r.Equalizer?.Clone(), DeviceVolume = r.DeviceVolume, Muted = r.Muted,
        Compare = r.Compare is { } cmp ? new EqualizerCompare(cmp.Other, cmp.ShowingB) : null,
        Balance = r.Balance, Silence = r.Silence, Duck = r.Duck,
        DeviceChannelMode = r.DeviceChannelMode, DeviceCrossover = r.DeviceCrossover,
    };
}
