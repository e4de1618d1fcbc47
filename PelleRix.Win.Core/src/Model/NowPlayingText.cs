/// <summary>
/// Small, testable text helpers for the fixed now-playing field on a strip.
/// Keep the display rule here: runs of whitespace and control characters become
/// one space; exactly one trailing ellipsis when a hidden tail remains.
/// </summary>
namespace PelleRix.Win.Core.Model;

public static class NowPlayingText
{
    public const string Ellipsis = "…";

    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var b = new System.Text.StringBuilder(text.Length);
        bool gap = false;
        foreach (var raw in text)
        {
            // The gap is only set after text has been written, so leading runs are dropped.
            // Trailing runs are never emitted. "  a \n\t b  " gives "a b".
            if (char.IsWhiteSpace(raw) || char.IsControl(raw)) { gap = b.Length > 0; continue; }
            if (gap) { b.Append(' '); gap = false; }
            b.Append(raw);
        }
        return b.ToString();
    }

    /// <summary>
    /// maxChars counts UTF-16 units, and the result may come out shorter than it.
    /// </summary>
    public static string Ellipsize(string? text, int maxChars)
    {
        var s = Clean(text);
        if (maxChars <= 0) return "";
        if (s.Length <= maxChars) return s;
        if (maxChars == 1) return Ellipsis;
        int take = maxChars - 1;
        // Backing off one unit keeps a surrogate pair whole.
        if (char.IsHighSurrogate(s[take - 1])) take--;
        // "hello world" at 7 gives "hello…", without a space before the ellipsis.
        return s[..take].TrimEnd() + Ellipsis;
    }

    public static string Line(NowPlayingInfo? info, int maxChars)
    {
        if (info is null) return "";
        var title = Clean(info.Title);
        var artist = Clean(info.Artist);
        // "artist - title" only when both are non-empty. Otherwise it shows whichever exists, or
        // "".
        return Ellipsize(title.Length > 0 && artist.Length > 0 ? $"{artist} - {title}"
                         : title.Length > 0 ? title : artist, maxChars);
    }
}
