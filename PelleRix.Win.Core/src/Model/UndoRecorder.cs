using System.Text.Json;
using System.Text.Json.Serialization;
using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.Core.Model;

/// <summary>Turns edits to the console settings (<see cref="AppRoutePreference"/> rows plus the
/// console-hidden set) into <see cref="ConsoleHistory"/> entries with a plain-language name.
///
/// Call <see cref="Observe"/> after every user action with the FULL current routes and hidden set. When that
/// state differs from the baseline, one entry naming what changed is recorded and the baseline advances.
/// One <c>Observe</c> call is one user action. Callers observe a drag once, on drop, and not once per
/// sample.</summary>
public sealed class UndoRecorder
{
    public ConsoleHistory History { get; }

    public UndoRecorder(int limit = ConsoleHistory.DefaultLimit) => History = new ConsoleHistory(limit);

    /// <summary>
    /// Keys are lowercased app keys. _baseText holds each row's JSON for comparison, and
    /// _baseRoutes holds the clones that become the "before" side of an entry.
    /// </summary>
    private readonly Dictionary<string, string> _baseText = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AppRoutePreference> _baseRoutes = new(StringComparer.Ordinal);
    private HashSet<string> _baseHidden = new(StringComparer.Ordinal);

    /// <summary>True once <see cref="Rebaseline"/> or the first <see cref="Observe"/> has run.</summary>
    public bool HasBaseline { get; private set; }

    /// <summary>Stores the state the console is showing right now as the baseline, without recording it as
    /// an action. Call this after loading from disk, so the first edit is compared with what the user actually
    /// had.</summary>
    public void Rebaseline(IEnumerable<AppRoutePreference> routes, IEnumerable<string> hidden)
    {
        _baseText.Clear();
        _baseRoutes.Clear();
        foreach (var route in routes)
        {
            // Lowercasing makes key matching case-insensitive. Empty keys are skipped, and when
            // rows lowercase to the same key the first one wins.
            var key = route.AppKey.ToLowerInvariant();
            if (key.Length == 0 || _baseText.ContainsKey(key)) continue;
            _baseText[key] = Text(route);
            // Cloned so later edits to the caller's row cannot change the baseline.
            _baseRoutes[key] = ConsoleSlice.CloneRoute(route);
        }
        _baseHidden = LowerSet(hidden);
        HasBaseline = true;
    }

    /// <summary>Compares the current state with the baseline. If anything changed, it records one named entry
    /// and advances the baseline. Returns whether an entry was recorded. The first call only establishes the
    /// baseline.</summary>
    public bool Observe(
        IEnumerable<AppRoutePreference> routes, IEnumerable<string> hidden, double now,
        Func<string, string>? nameOf = null)
    {
        var list = routes.ToList();
        if (!HasBaseline)
        {
            Rebaseline(list, hidden);
            return false;
        }
        var current = new Dictionary<string, string>(StringComparer.Ordinal);
        var currentRoutes = new Dictionary<string, AppRoutePreference>(StringComparer.Ordinal);
        foreach (var route in list)
        {
            var key = route.AppKey.ToLowerInvariant();
            if (key.Length == 0 || current.ContainsKey(key)) continue;
            current[key] = Text(route);
            currentRoutes[key] = route;
        }

        // Sorted ordinally so the same set of apps always yields the same name and coalesce key.
        var changed = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var pair in current)
            if (!_baseText.TryGetValue(pair.Key, out var was) || was != pair.Value) changed.Add(pair.Key);
        foreach (var key in _baseText.Keys)
            if (!current.ContainsKey(key)) changed.Add(key);   // forgot or hid the app

        var curHidden = LowerSet(hidden);
        var hiddenChanged = !curHidden.SetEquals(_baseHidden);
        // Nothing changed, so no entry is recorded and the baseline stays as it is.
        if (changed.Count == 0 && !hiddenChanged) return false;

        // Only the rows that actually changed are captured, never the whole console, so an undo only puts
        // those rows back.
        var before = new Dictionary<string, AppRoutePreference>(StringComparer.Ordinal);
        var after = new Dictionary<string, AppRoutePreference>(StringComparer.Ordinal);
        foreach (var key in changed)
        {
            // A newly added app has no before row, so restoring the before slice removes it. An
            // app dropped from the console has no after row, so redo removes it again.
            if (_baseRoutes.TryGetValue(key, out var was)) before[key] = was;
            if (currentRoutes.TryGetValue(key, out var afterRoute)) after[key] = afterRoute;
        }
        // The hidden set is carried only when it changed. A null set leaves the live hidden list
        // alone on restore.
        var slice = new ConsoleSlice(changed, before,
            hiddenChanged ? _baseHidden : null);
        var sliceAfter = new ConsoleSlice(changed, after, hiddenChanged ? curHidden : null);
        // Coalesce keys look like "volume|player" for one app or "volume|a,b" for several, so
        // repeated edits of one setting on the same apps give equal keys.
        var (name, coalesce) = Describe(slice, sliceAfter, _baseHidden, curHidden, nameOf);
        History.Record(new ConsoleEdit(name, slice, sliceAfter), now, coalesce);

        // Advance the baseline to the state that was just recorded.
        foreach (var key in changed)
        {
            if (currentRoutes.TryGetValue(key, out var route))
            {
                _baseText[key] = current[key];
                _baseRoutes[key] = ConsoleSlice.CloneRoute(route);
            }
            else
            {
                _baseText.Remove(key);
                _baseRoutes.Remove(key);
            }
        }
        // _baseHidden was handed to the before slice above, so it is replaced here rather than
        // changed in place.
        _baseHidden = curHidden;
        return true;
    }

    /// <summary>Name and optional coalesce key for one recorded entry, found by comparing the before and after
    /// <c>ConsoleSlice</c>s. A single-app change is named by <see cref="DescribeOne"/>. A multi-app change of
    /// one kind gets a grouped name; volume and balance also get a coalesce key over all changed apps. Any
    /// other change gets a generic name.</summary>
    public static (string? Name, string? Coalesce) Describe(
        ConsoleSlice before, ConsoleSlice after, IReadOnlySet<string> hiddenBefore,
        IReadOnlySet<string> hiddenAfter, Func<string, string>? nameOf = null)
    {
        // Labels use the route's display name first, then the supplied resolver, then the raw key as a last
        // resort.
        string Label(string key)
        {
            if (after.Routes.TryGetValue(key, out var a) && a.DisplayName.Length > 0) return a.DisplayName;
            if (before.Routes.TryGetValue(key, out var b) && b.DisplayName.Length > 0) return b.DisplayName;
            var named = nameOf?.Invoke(key);
            return string.IsNullOrEmpty(named) ? key : named!;
        }

        var ckeys = new HashSet<string>(before.Covered, StringComparer.Ordinal);
        ckeys.UnionWith(after.Covered);
        // Changed keys are recomputed from the slices with ConsoleSlice.SameRoute, so Describe
        // works on any pair of slices, not only on those built by Observe.
        var changed = ckeys.Where(k => !UndoRecorder.SameRouteText(before, after, k))
            .OrderBy(k => k, StringComparer.Ordinal).ToList();
        var hiddenChanged = !hiddenBefore.SetEquals(hiddenAfter);

        // A pure hide or show: only the hidden set changed, no rows.
        if (hiddenChanged && changed.Count == 0)
        {
            var shownAgain = hiddenAfter.Where(k => !hiddenBefore.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
            var hiddenEntries = hiddenBefore.Where(k => !hiddenAfter.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
            // A key newly in the hidden set reads as removing the app from the console. A key
            // leaving the set reads as showing the app.
            if (shownAgain.Count == 1 && hiddenEntries.Count == 0)
                return ("Remove " + Label(shownAgain[0]) + " from Console", null);
            if (hiddenEntries.Count == 1 && shownAgain.Count == 0)
                return ("Show " + Label(hiddenEntries[0]) + " on Console", null);
            if (shownAgain.Count == 0 && hiddenAfter.Count == 0)
                return ("Show All Apps on Console", null);
            return ("Change Apps on Console", null);
        }

        // The hidden set changed together with row edits.
        if (hiddenChanged)
            return changed.Count == 1
                ? ("Set Up " + Label(changed[0]), null)
                : ($"Change {changed.Count} Apps", null);

        if (changed.Count == 1)
        {
            var k = changed[0];
            before.Routes.TryGetValue(k, out var was);
            after.Routes.TryGetValue(k, out var now);
            return DescribeOne(k, Label(k), was, now);
        }

        var one = changed.Select(k =>
        {
            before.Routes.TryGetValue(k, out var was);
            after.Routes.TryGetValue(k, out var now);
            return DescribeOne(k, Label(k), was, now);
        }).ToList();
        // A per-app name that has no coalesce key and is not a mute or unmute has kind null, which
        // blocks grouping. Example: faders moved on apps a, b and c give "3 Apps Fader" with key
        // "volume|a,b,c".
        var kinds = one.Select(KindOf).Distinct().ToList();   // derived from the emitted name/coalesce, not the branch
        if (kinds.Count == 1 && kinds[0] != null)
        {
            var kind = kinds[0]!;
            var verb = kind switch { "volume" => "Fader", "balance" => "Balance",
                "mute" => one[0].Name.StartsWith("Unmute", StringComparison.Ordinal) ? "Unmute" : "Mute", _ => "Change" };
            var name = verb is "Mute" or "Unmute" ? $"{verb} {changed.Count} Apps" : $"{changed.Count} Apps {verb}";
            var coalesce = kind is "volume" or "balance" ? kind + "|" + string.Join(",", changed) : null;
            return (name, coalesce);
        }
        return ($"Change {changed.Count} Apps", null);
    }

    /// <summary>The setting a described entry belongs to ("volume", "mute", "balance", "outputVolume", "eq"),
    /// derived from its emitted name or coalesce key. This keeps the multi-app grouping in step with the
    /// per-app branches.</summary>
    private static string? KindOf((string Name, string? Coalesce) d)
    {
        if (d.Coalesce != null)
        {
            var bar = d.Coalesce.IndexOf('|');
            return bar > 0 ? d.Coalesce.Substring(0, bar) : d.Coalesce;
        }
        if (d.Name.StartsWith("Mute ", StringComparison.Ordinal) || d.Name.StartsWith("Unmute ", StringComparison.Ordinal))
            return "mute";
        return null;
    }

    /// <summary>Describes one app's change as a name plus an optional coalesce key.
    /// <paramref name="key"/> is the entry's lowercased app key, used for the coalesce key.
    /// <paramref name="name"/> is the label shown to the user. Volume, balance, a single output level and a
    /// single output's equalizer get coalesce keys. Mute, outputs and the other settings get a name
    /// only.</summary>
    public static (string Name, string? Coalesce) DescribeOne(string key, string name, AppRoutePreference? before, AppRoutePreference? after)
    {
        if (after == null && before == null) return ("Change " + name, null);
        if (after == null)
        {
            var was = before!;
            var outs = was.Outputs;
            // A forgotten row with one output, full volume, no active equalizer and no mute is
            // named as the removal of that output rather than as a forget.
            if (outs.Count == 1 && was.Volume >= 1f && !was.HasActiveEqualizer && !was.IsMuted)
                return ("Remove " + outs[0].Name + " from " + name, null);
            return ("Forget " + name, null);
        }
        // A new row is compared with a default row that carries the same key and display name.
        var b = before ?? new AppRoutePreference { AppKey = after.AppKey, DisplayName = after.DisplayName };

        // Checks run in priority order and the first difference names the entry, so an action that
        // changes both mute and volume is named by mute alone.
        if (b.IsMuted != after.IsMuted) return ((after.IsMuted ? "Mute " : "Unmute ") + name, null);
        if (b.Volume != after.Volume) return (name + " Fader", "volume|" + key);
        if (b.EffectiveBalance != after.EffectiveBalance) return (name + " Balance", "balance|" + key);
        var oldOut = b.Outputs;
        var newOut = after.Outputs;
        // Output uids match case-insensitively. When a uid repeats, the first output with it wins.
        var oldByUid = new Dictionary<string, RouteOutput>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in oldOut) oldByUid.TryAdd(o.Uid, o);
        var newByUid = new Dictionary<string, RouteOutput>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in newOut) newByUid.TryAdd(o.Uid, o);
        bool sameSet = oldOut.Count == newOut.Count && oldOut.All(o => newByUid.ContainsKey(o.Uid));
        if (sameSet)
        {
            // With the same output set, outputs are compared by uid, not by position, so a reorder
            // alone changes no level.
            var changedLevels = newOut.Where(o => oldByUid[o.Uid].EffectiveVolume != o.EffectiveVolume).ToList();
            if (changedLevels.Count == 1)
                return (changedLevels[0].Name + " Level for " + name, "outputVolume|" + key + "|" + changedLevels[0].Uid);
            // Equalizer and Compare are compared by their JSON text.
            var changedEq = newOut.Where(o => Text(oldByUid[o.Uid].Equalizer) != Text(o.Equalizer)
                || Text(oldByUid[o.Uid].Compare) != Text(o.Compare)).ToList();
            if (changedEq.Count == 1) return (name + " Equalizer", "eq|" + key + "|" + changedEq[0].Uid);
            if (changedEq.Count > 1) return ("Copy Equalizer to All Outputs of " + name, null);
            if (changedLevels.Count > 1) return (name + " Output Levels", null);
            if (b.Silence != after.Silence || b.MuteMode != after.MuteMode)
                return (name + " When Not Routed", null);
            if (b.Duck != after.Duck) return (name + " Auto-duck", null);
            return ("Change " + name, null);
        }
        var added = newOut.Where(o => !oldByUid.ContainsKey(o.Uid)).ToList();
        var removed = oldOut.Where(o => !newByUid.ContainsKey(o.Uid)).ToList();
        // Going from no outputs to some is named by the first new output.
        if (oldOut.Count == 0 && newOut.Count > 0) return ("Move " + name + " to " + newOut[0].Name, null);
        if (added.Count == 1 && removed.Count == 0) return ("Add " + added[0].Name + " to " + name, null);
        if (removed.Count == 1 && added.Count == 0) return ("Remove " + removed[0].Name + " from " + name, null);
        if (added.Count == 1 && removed.Count == 1) return ($"Swap {removed[0].Name} for {added[0].Name} on {name}", null);
        return ("Move " + name + " to " + (newOut.Count > 0 ? newOut[0].Name : "System Default"), null);
    }

    /// <summary>Puts the captured rows back. For each key, a row missing from the slice is removed. A captured
    /// row replaces the live one, or is added, capped at <paramref name="maxRoutes"/>. Rows for which
    /// <paramref name="isProtected"/> is true are skipped. If the slice carries a hidden set, it replaces the
    /// live hidden set. Returns false when some captured row could not be restored, so the caller keeps the
    /// settings marked dirty.</summary>
    public static bool Restore(
        List<AppRoutePreference> routes, List<string> hidden, ConsoleSlice slice,
        IReadOnlyList<string> keys, Func<string, bool> isProtected, int maxRoutes)
    {
        // A skipped row only makes the result false. The other rows are still restored.
        var applied = true;
        foreach (var key in keys)
        {
            if (!slice.Routes.TryGetValue(key, out var stored))
            {
                // A key missing from the slice had no row on that side, so the live row is
                // removed. Matching ignores case because slice keys are lowercased.
                routes.RemoveAll(r => string.Equals(r.AppKey, key, StringComparison.OrdinalIgnoreCase));
                continue;
            }
            // Protected rows are left as they are, and the result becomes false.
            if (isProtected(stored.AppKey)) { applied = false; continue; }
            // Cloned so the history entry never shares a row with the live list and stays intact
            // after later edits.
            var fresh = ConsoleSlice.CloneRoute(stored);
            var at = routes.FindIndex(r => string.Equals(r.AppKey, key, StringComparison.OrdinalIgnoreCase));
            // Replacing a row is always allowed. Only adding a row is capped by maxRoutes.
            if (at >= 0) routes[at] = fresh;
            else if (routes.Count >= maxRoutes) applied = false;
            else routes.Add(fresh);
        }
        // The sets are compared lowercased. The list is rewritten, sorted ordinally, only when
        // they differ, so an unchanged list keeps its order.
        if (slice.Hidden != null && !LowerSet(hidden).SetEquals(slice.Hidden))
        {
            hidden.Clear();
            hidden.AddRange(slice.Hidden.OrderBy(k => k, StringComparer.Ordinal));
        }
        return applied;
    }

    // Full-state JSON text, used to compare two states of a row.
    private static readonly JsonSerializerOptions JsonOptions =
        new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>
    /// Serialized by runtime type so every property of the actual object is compared.
    /// </summary>
    private static string Text(object? value) => value == null
        ? "null" : JsonSerializer.Serialize(value, value.GetType(), JsonOptions);

    private static HashSet<string> LowerSet(IEnumerable<string> items)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
            if (item.Length > 0) set.Add(item.ToLowerInvariant());
        return set;
    }

    /// <summary>Whether the row for <paramref name="key"/> is the same in both slices.</summary>
    private static bool SameRouteText(ConsoleSlice before, ConsoleSlice after, string key)
    {
        before.Routes.TryGetValue(key, out var a);
        after.Routes.TryGetValue(key, out var b);
        return ConsoleSlice.SameRoute(a, b);
    }
}
