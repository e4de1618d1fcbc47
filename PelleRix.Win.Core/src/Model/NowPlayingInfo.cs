/// <summary>
/// One media session as reported by the system: its app id, what it is
/// playing, and whether it is playing now.
/// </summary>
namespace PelleRix.Win.Core.Model;

public sealed record NowPlayingInfo(string AppId, string Title, string Artist, bool IsPlaying)
{
    /// <summary>
    /// A session with only whitespace in both fields is skipped by Pick.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Title) && string.IsNullOrWhiteSpace(Artist);
}
