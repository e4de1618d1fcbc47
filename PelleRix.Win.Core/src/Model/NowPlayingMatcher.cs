/// <summary>
/// Whether a media session belongs to a strip, and which session to follow.
/// Pure text work; GSMTC lives in the Windows layer.
///
/// GSMTC hands back a process path for non-store apps and an app user model
/// id for packaged ones, so both are reduced to comparable keys first. A match
/// is an exact match on a key, or a key prefix of at least five characters.
/// </summary>
namespace PelleRix.Win.Core.Model;

public static class NowPlayingMatcher
{
    public const int MinPrefixLength = 5;

    /// <summary>
    /// The comparable form of a session id: path stripped, case folded,
    /// ".exe" removed, and a 13-character publisher id after the last
    /// underscore dropped.
    /// </summary>
    public static string Normalize(string id)
    {
        // An empty result never matches, because Matches rejects an empty key.
        if (string.IsNullOrWhiteSpace(id)) return "";
        var s = id.Trim().ToLowerInvariant();
        int slash = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/'));
        if (slash >= 0) s = s[(slash + 1)..];
        // Returning here skips the publisher-id strip. "C:\Apps\Player.EXE" becomes "player".
        if (s.EndsWith(".exe", StringComparison.Ordinal)) return s[..^4];
        int us = s.LastIndexOf('_');
        // A leading underscore is kept. "vendor.app_abcdefghij123" becomes "vendor.app".
        if (us > 0 && s.Length - us - 1 == 13
                   && s[(us + 1)..].All(char.IsAsciiLetterOrDigit))
            s = s[..us];
        return s;
    }

    /// <summary>
    /// Candidate keys for a SourceAppId: the normalized part before '!', the
    /// normalized part after it, and each dot-separated piece of the first.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string sourceAppId)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(sourceAppId)) return result;
        var raw = sourceAppId.Trim();
        int bang = raw.IndexOf('!');
        var family = bang >= 0 ? raw[..bang] : raw;
        // "Vendor.App_abcdefghij123!Main" yields "vendor.app", "main", "vendor", "app", with
        // duplicates dropped.
        var app = bang >= 0 ? raw[(bang + 1)..] : "";
        var head = Normalize(family);
        add(head);
        add(Normalize(app));
        foreach (var part in head.Split('.', StringSplitOptions.RemoveEmptyEntries))
            add(part);
        return result;

        void add(string c)
        {
            if (c.Length > 0 && !result.Contains(c)) result.Add(c);
        }
    }

    /// <summary>
    /// True when a strip key refers to the given SourceAppId: a candidate equals
    /// the key, or starts with a key of at least MinPrefixLength characters.
    /// </summary>
    public static bool Matches(string sourceAppId, string stripKey)
    {
        var key = Normalize(stripKey);
        if (key.Length == 0) return false;
        foreach (var c in Candidates(sourceAppId))
        {
            if (c == key) return true;
            // Only the candidate may extend the key. Key "music" matches "musicplayer", but key
            // "spot" (4 characters) does not match "spotify".
            if (key.Length >= MinPrefixLength && c.StartsWith(key, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The session to follow for a strip: the first playing match, or, when
    /// includePaused is set, the first paused match. Null when nothing fits.
    /// </summary>
    public static NowPlayingInfo? Pick(IReadOnlyList<NowPlayingInfo> sessions, string stripKey,
                                       bool includePaused = false)
    {
        if (sessions is null) return null;
        NowPlayingInfo? paused = null;
        foreach (var s in sessions)
        {
            if (s is null || s.IsEmpty || !Matches(s.AppId, stripKey)) continue;
            // List order decides: the first playing match wins even if a paused one came earlier.
            if (s.IsPlaying) return s;
            paused ??= s;
        }
        return includePaused ? paused : null;
    }

    /// <summary>
    /// Null counts as an empty list. Elements are compared by record value.
    /// </summary>
    public static bool SameList(IReadOnlyList<NowPlayingInfo>? a, IReadOnlyList<NowPlayingInfo>? b)
    {
        int n = a?.Count ?? 0, m = b?.Count ?? 0;
        if (n != m) return false;
        for (int i = 0; i < n; i++)
            if (!Equals(a![i], b![i])) return false;
        return true;
    }
}
