namespace PelleRix.Win.Core.Model;

/// <summary>One user-hidden app: its remembered name, for display, and its key.</summary>
public sealed record HiddenApp(string Key, string Name);

/// <summary>
/// The models behind the list of apps the user hid: listing, unhiding one
/// and unhiding all.
/// </summary>
public static class HiddenApps
{
    /// <summary>
    /// Hidden entries sorted by display name (then key, so two apps named
    /// alike stay stable). Keys are trimmed and lower-cased; blank and
    /// duplicate keys are dropped. A key whose name is blank falls back to
    /// the key.
    /// </summary>
    public static List<HiddenApp> List(IEnumerable<string> userHidden, Func<string, string?> nameOf)
    {
        // Ordinal comparison is enough because every key is trimmed and lower-cased before it is
        // added.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<HiddenApp>();
        foreach (var raw in userHidden)
        {
            // Whitespace-only entries are skipped before trimming, so they never become an empty
            // key.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var key = raw.Trim().ToLowerInvariant();
            // After normalising, " Foo" and "foo" count as the same key, and only the first one
            // makes a row.
            if (!seen.Add(key))
            {
                continue;
            }
            // Looked up with the normalised key, so nameOf sees the lower-cased form.
            var name = nameOf(key);
            // The null-forgiving operator holds because a null name was already sent to the key
            // fallback.
            rows.Add(new HiddenApp(key, string.IsNullOrWhiteSpace(name) ? key : name!.Trim()));
        }
        // Names sort without regard to case, and equal names fall back to the key. For example,
        // "Chat" under keys "b" and "a" lists "a" first on every run.
        return rows
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Removes a key from the list, ignoring case and surrounding spaces,
    /// and reports whether it was there.
    /// </summary>
    public static bool Unhide(List<string> userHidden, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }
        // Only trimmed. The comparison below ignores case, so "FOO " still matches a stored "
        // foo".
        var wanted = key.Trim();
        // Removes every matching spelling, not just the first, so duplicate entries in the raw
        // list all go in one call.
        return userHidden.RemoveAll(h => string.Equals(h.Trim(), wanted, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    /// <summary>
    /// Empties the list. Returns true when there was anything to clear.
    /// </summary>
    public static bool UnhideAll(List<string> userHidden)
    {
        // Returns false on an empty list, so a caller can skip saving or refreshing when nothing
        // changed.
        if (userHidden.Count == 0)
        {
            return false;
        }
        userHidden.Clear();
        return true;
    }
}
