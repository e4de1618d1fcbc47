using System.Windows;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public sealed partial class ConsoleModel
{
    public bool LaunchSound => Settings.File.LaunchSound;
    public bool LaunchLogo => Settings.File.LaunchLogo;

    public void SetLaunchSound(bool on)
    {
        // An unchanged value writes nothing and raises nothing.
        if (Settings.File.LaunchSound == on) return;
        Settings.File.LaunchSound = on;
        Settings.Save(Log);
        Changed(nameof(LaunchSound));
    }

    public void SetLaunchLogo(bool on)
    {
        if (Settings.File.LaunchLogo == on) return;
        Settings.File.LaunchLogo = on;
        Settings.Save(Log);
        Changed(nameof(LaunchLogo));
    }

    public bool NarrowStrips => Settings.File.NarrowStrips;

    public void SetNarrowStrips(bool on)
    {
        if (Settings.File.NarrowStrips == on) return;
        Settings.File.NarrowStrips = on;
        Settings.Save(Log);
        Changed(nameof(NarrowStrips));
    }

    // --- Now Playing: the media sessions the watcher reports ---

    /// <summary>The latest session list from the watcher; replaced on the dispatcher, so a
    /// <c>Refresh()</c> matching strips against it never sees it mid-change.</summary>
    IReadOnlyList<NowPlayingInfo> _nowPlayingList = Array.Empty<NowPlayingInfo>();

    /// <summary>Every now-playing session, not just the strip-matched ones. Empty until a read completes.</summary>
    public IReadOnlyList<NowPlayingInfo> NowPlayingSessions => _nowPlayingList;

    /// <summary>Whether routing is paused.</summary>
    public bool PlayerPaused => Routes.IsPaused;

    /// <summary>One line per live strip: what the matcher compares, plus what breaks a tie.</summary>
    public List<PlayerCandidate> PlayerCandidates()
    {
        // Built from Strips, so a search filter narrows the candidates too.
        var list = new List<PlayerCandidate>(Strips.Count);
        foreach (var s in Strips)
            list.Add(new PlayerCandidate(s.Key, s.Name, s.IsPlaying, s.Level));
        return list;
    }

    /// <summary>The chosen player presentation, parsed from the settings file.</summary>
    public PlayerStyle NowPlayingStyle => PlayerStyles.Parse(Settings.File.PlayerStyle);

    /// <summary>Stores the user's pick; nothing is written when it is unchanged.</summary>
    public void SetNowPlayingStyle(PlayerStyle style)
    {
        var title = PlayerStyles.Title(style);
        // Compared by the stored title text.
        if (Settings.File.PlayerStyle == title) return;
        Settings.File.PlayerStyle = title;
        Settings.Save(Log);
    }
}
