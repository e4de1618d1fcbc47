using System;
using System.Collections.Generic;
using System.Linq;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// One app with a capture session open, and how loud it is just now. This is the shape the
/// console's one meter reads, so the capture layer hands its snapshot over as this and
/// nothing here needs to know what an audio session is.
/// </summary>
/// <param name="Key">The app's identifier, used to keep the same pick from tick to tick.</param>
/// <param name="Name">The app's own name, as read from its capture session.</param>
/// <param name="IsPlaying">Whether a sound is flowing through it.</param>
/// <param name="Level">0 to 1, where an app that is not playing reads 0 - not reads quiet.</param>
public sealed record PlayerCandidate(string Key, string Name, bool IsPlaying, float Level);

/// <summary>
/// What the player shows: the one app whose sound it is meant to be showing. This is a model
/// over numbers rather than a view over a meter, because the thing that has to be right is a
/// decision about which of those numbers is loudest - and a decision is worth getting right
/// without an audio device to load. A phone call is what plays most of the time some days,
/// and a gramophone that keeps spinning exactly while somebody is ringing would say
/// something that is not true.
/// </summary>
public static class PlayerPick
{
    /// <summary>
    /// Whether an app belongs to a phone call. The call it is holding is the last thing these
    /// cassette and CD players should turn by; AlloySip and Baresip are caught by name on top
    /// of the shared call-app lists.
    /// </summary>
    public static bool IsPhone(string? key, string? name)
    {
        // Nulls become empty strings so every check below receives a string.
        var k = key ?? "";
        var n = name ?? "";
        if (Exclusions.IsPhone(k, n) || CallApps.IsAlwaysSafe(k) || CallApps.IsAlwaysSafe(n))
        {
            return true;
        }

        // Reached only when the shared lists did not match. A match on either the key or the name
        // is enough.
        return NowPlayingMatcher.Normalize(k) is "alloysip" or "baresip"
            || NowPlayingMatcher.Normalize(n) is "alloysip" or "baresip";
    }

    /// <summary>
    /// Of the apps with a capture session open, the one that is playing and loudest right
    /// now - or null when none of them is. A paused app stays open with its peak still in it,
    /// which is exactly right for a meter and exactly wrong for this: the wheels should not
    /// turn while the room is silent, and they should stop the moment a track is paused
    /// rather than carrying on to the end of the song.
    /// </summary>
    public static PlayerCandidate? Loudest(IReadOnlyList<PlayerCandidate>? candidates)
    {
        if (candidates == null)
        {
            return null;
        }

        PlayerCandidate? best = null;
        // Starting below zero lets a playing app at level 0 still win. The strict ">" means a tie
        // keeps the earlier candidate in the list.
        var bestLevel = -1f;
        foreach (var c in candidates)
        {
            // Null entries, stopped apps and calls are skipped before levels are compared. A call
            // never wins however loud it is.
            if (c == null || !c.IsPlaying || IsPhone(c.Key, c.Name))
            {
                continue;
            }

            // NaN never wins a ">", and a session that reports nothing reads as silent.
            var level = float.IsFinite(c.Level) ? c.Level : 0f;
            if (level > bestLevel)
            {
                best = c;
                bestLevel = level;
            }
        }

        return best;
    }

    /// <summary>
    /// Whether the picture is playing and not waiting to be told to. A paused record stops at
    /// the angle it was left at, because nothing is playing on it. <paramref name="paused"/>
    /// is the app's own report.
    /// </summary>
    public static bool IsPlaying(PlayerCandidate? pick, bool paused) => pick != null && !paused;
}

/// <summary>
/// The pick, held still. The capture layer can switch source apps between one meter tick and
/// the next, and a player that did this would swap its whole art every time two apps traded
/// the lead. A second change inside a second of the first is the capture wobbling, and the
/// corner keeps the app it was already showing until it is a real switch.
/// </summary>
/// <remarks>
/// One app is always picked when something is playing: this corner shows the console's own
/// sound and nothing else, and two players going at once would muddle rather than agree.
/// </remarks>
public sealed class PlayerPicker
{
    /// <summary>
    /// How long a switch has to agree with itself before the corner believes it.
    /// </summary>
    public const double HoldSeconds = 1;

    /// <summary>
    /// Starts at negative infinity so the hold reads as long expired. It is only compared once a
    /// pick has been committed.
    /// </summary>
    private double _since = double.NegativeInfinity;

    /// <summary>
    /// What the corner last committed to, for the tests. Not the key that was passed in.
    /// </summary>
    public string? CurrentKey { get; private set; }

    /// <summary>
    /// Pick from one meter tick's worth of apps. A loudest that names something other than
    /// the current pick only becomes the pick once it has held for <see cref="HoldSeconds"/>;
    /// the current pick winning, or nothing playing, both settle immediately.
    /// </summary>
    public PlayerCandidate? Pick(IReadOnlyList<PlayerCandidate>? candidates, double nowSeconds)
    {
        var loudest = PlayerPick.Loudest(candidates);
        if (loudest == null)
        {
            // Clearing the pick means the next app that plays is shown at once, with no hold to
            // wait out.
            CurrentKey = null;
            return null;
        }

        // Whether the app the corner is already showing is still making a sound, even if
        // some other app has just been briefly louder. Only when not - nothing is playing in
        // it, or it has stopped being open - does the corner move on to something else at
        // once instead of holding out for a second it no longer needs.
        PlayerCandidate? current = null;
        // Uses the same filters as Loudest, so the current app counts only while it could itself
        // have been picked.
        if (CurrentKey != null && candidates != null)
        {
            foreach (var c in candidates)
            {
                if (c != null && c.IsPlaying && !PlayerPick.IsPhone(c.Key, c.Name)
                    && string.Equals(c.Key, CurrentKey, StringComparison.OrdinalIgnoreCase))
                {
                    current = c;
                    break;
                }
            }
        }

        // The hold is measured from when the current pick was committed, not from when the
        // challenger first got louder. Example: A is committed at t=10.0 and B is loudest at 10.4,
        // so A stays. At 11.0 the difference is 1.0, which is not under 1, so B takes over. A
        // challenger arriving 5 s after the commit takes over at once.
        if (current != null
            && !string.Equals(loudest.Key, current.Key, StringComparison.OrdinalIgnoreCase)
            && nowSeconds - _since < HoldSeconds)
        {
            return current;
        }

        // The timestamp restarts only on a real change of key, compared ignoring case. The current
        // pick winning again keeps its original commit time.
        if (!string.Equals(loudest.Key, CurrentKey, StringComparison.OrdinalIgnoreCase))
        {
            CurrentKey = loudest.Key;
            _since = nowSeconds;
        }

        return loudest;
    }
}

/// <summary>
/// What the player says about the app it is showing: what it is playing and whose it is. The
/// caption sits above the record and under the tab row, so somebody who opens the corner
/// knows at once what has loaded - not only once a song starts - and never has to decode
/// which app a record belongs to.
/// </summary>
public static class PlayerCaption
{
    /// <summary>
    /// What the caption says while nothing is playing. Said plainly rather than left empty:
    /// a corner that is quietly without a caption reads as one that failed to find out, and
    /// this one is only empty because that is what is true.
    /// </summary>
    public const string Nothing = "Nothing is playing";

    /// <summary>
    /// The tape's name while nothing is playing.
    /// </summary>
    public const string NoTape = "No tape";

    /// <summary>
    /// Set between whose app it is and what it is playing.
    /// </summary>
    public const string Separator = " · ";

    /// <summary>
    /// The app's own name, tidied for showing. An empty name falls back to the identifier,
    /// which is always something.
    /// </summary>
    public static string AppName(PlayerCandidate? pick)
    {
        if (pick == null)
        {
            return "";
        }

        // An empty name, and one that cleans down to nothing, both fall through to the identifier.
        var name = NowPlayingText.Clean(pick.Name);
        // A name that is only invisible characters is no name at all: falling back to the
        // identifier is what keeps the caption, the spoken line and the tape label agreeing
        // about what the app is called.
        return name.Length > 0 ? name : NowPlayingText.Clean(NowPlayingMatcher.Normalize(pick.Key));
    }

    /// <summary>
    /// What sits under the tabs. <paramref name="info"/> is what the app's media session
    /// reports about the track, and is the only thing that can fail - most players have none,
    /// or claim playback without saying what the track is.
    /// </summary>
    public static string Text(PlayerCandidate? pick, NowPlayingInfo? info, int maxChars)
    {
        var name = AppName(pick);
        // The call check is repeated here because the pick may come from anywhere, not only from
        // PlayerPicker.
        if (pick == null || name.Length == 0 || PlayerPick.IsPhone(pick.Key, pick.Name))
        {
            return NowPlayingText.Ellipsize(Nothing, maxChars);
        }

        var caption = "Now playing: " + name;
        // The session's AppId stands in for both key and name, because the call check wants two
        // strings and the session has only one.
        if (info != null && !PlayerPick.IsPhone(info.AppId, info.AppId))
        {
            // The track line is built whole, and only the combined caption is cut to maxChars. The
            // app name is therefore never shortened to make room for a truncated track.
            var line = NowPlayingText.Line(info, int.MaxValue);
            if (line.Length > 0)
            {
                caption += Separator + line;
            }
        }

        return NowPlayingText.Ellipsize(caption, maxChars);
    }

    /// <summary>
    /// The media session the displayed app owns, if it has one. Sessions that belong to a
    /// call are left out, so the caption only ever speaks for the app being shown.
    /// </summary>
    public static NowPlayingInfo? Session(
        IReadOnlyList<NowPlayingInfo>? sessions,
        PlayerCandidate? pick)
    {
        if (pick == null || sessions == null || PlayerPick.IsPhone(pick.Key, pick.Name))
        {
            return null;
        }

        // Call sessions are removed before matching, so a call can never be the one matched to the
        // pick.
        var usable = NowPlayingMatcher.Pick(
            sessions.Where(s => s != null && !PlayerPick.IsPhone(s.AppId, s.AppId)).ToList(),
            pick.Key,
            false);
        return usable;
    }

    /// <summary>
    /// What the front of the tape is called: the app that owns it. The thing that wins the
    /// picture is also the thing that becomes the tape, and it does not depend on the media
    /// session reporting anything.
    /// </summary>
    public static string TapeLabel(PlayerCandidate? pick)
    {
        var name = AppName(pick);
        // Null, nameless and call picks all read as "No tape", matching the caption's
        // nothing-playing case.
        return pick != null && name.Length > 0 && !PlayerPick.IsPhone(pick.Key, pick.Name)
            ? name
            : NoTape;
    }
}

/// <summary>
/// How the corner's pictures move between frames.
/// </summary>
/// <remarks>
/// The spin and the pin are derived from one running clock, so a switch of pick picks up
/// mid-turn at whatever angle falls out of the rate and never stutters a full revolution
/// backwards.
/// </remarks>
public sealed class PlayerMotion
{
    /// <summary>
    /// The render loop paces these, not the meter: frames that would draw the same picture
    /// are skipped rather than painted twice.
    /// </summary>
    public const int MaxFramesPerSecond = 15;

    /// <summary>
    /// The biggest step one frame is ever taken with, in seconds. A frame that was late -
    /// the window showed late, the machine paused - is otherwise seen as one enormous
    /// jump of the meter and the pin would sweep to the end in a tick.
    /// </summary>
    public const double MaxStep = 0.25;

    /// <summary>How soon the pin reaches a level that stays put.</summary>
    public const double NeedleSeconds = 0.12;

    /// <summary>Seconds that have counted while the corner was drawing.</summary>
    public double Time { get; private set; }

    /// <summary>The pin's level, 0 to 1, eased toward the meter.</summary>
    public double Level { get; private set; }

    // Pacing is local state for the loop; it sits with the clock it paces and is not a
    // setting, so it is not persisted alongside anything.
    private double _lastDrawn = double.NegativeInfinity;

    /// <summary>
    /// Whether enough time has passed for the corner to draw again. Asked twice and it
    /// answers the same - the pacing state only changes when a frame is taken.
    /// </summary>
    public bool FrameDue(double nowSeconds)
    {
        // A hair of slack, so a frame that arrives exactly on time is not skipped.
        if (nowSeconds - _lastDrawn < 1.0 / MaxFramesPerSecond - 1e-9)
        {
            // 1/15 s is about 0.0667 s. Example: drawn at 1.000, asked at 1.050 gives false, and
            // asked at 1.0667 gives true.
            return false;
        }

        // Only a granted frame moves the pacing mark. Refused asks never push the next frame
        // later.
        _lastDrawn = nowSeconds;
        return true;
    }

    /// <summary>
    /// Carry the corner forward by <paramref name="dt"/> seconds. A playing record counts the
    /// seconds only while someone can see it turning (<paramref name="reduceMotion"/> false),
    /// and the pin follows the level at a fixed rate - in real time, not in frames of it -
    /// unless motion is reduced, when it simply is.
    /// </summary>
    public void Advance(double dt, double level, bool playing, bool reduceMotion)
    {
        // A negative dt becomes 0 and NaN becomes 0. A 2 s stall becomes 0.25, so a late frame
        // moves things by at most a quarter second.
        var step = double.IsFinite(dt) ? Math.Clamp(dt, 0, MaxStep) : 0;
        // Not playing targets 0, so the pin settles back to rest instead of holding its last
        // reading.
        var target = playing && double.IsFinite(level) ? Math.Clamp(level, 0, 1) : 0;

        // The clock stands still when paused or when motion is reduced. Every spin derived from
        // Time therefore freezes at its current angle rather than jumping.
        if (playing && !reduceMotion)
        {
            Time += step;
        }

        if (reduceMotion)
        {
            // Reduced motion snaps the pin straight to the target, with no easing across frames.
            Level = target;
            return;
        }

        // First-order lag: at 0.25s a frame, followed against the real clock, about 88% of the
        // way there by the time the pictures are taken.
        Level += (target - Level) * (1 - Math.Exp(-step / NeedleSeconds));
    }

    /// <summary>
    /// Back to the state the corner starts in: the clock at zero, and the pin at rest.
    /// </summary>
    public void Reset()
    {
        Time = 0;
        Level = 0;
        // Clearing the pacing mark makes the first FrameDue after a reset answer true.
        _lastDrawn = double.NegativeInfinity;
    }
}

/// <summary>
/// The numbers the pictures turn by - what each mark of the players is between one frame and
/// the next. Not the drawing: that is markup. What is worth proving is that a paused or
/// stopped source does not spin.
/// </summary>
public static class PlayerArt
{
    /// <summary>
    /// NaN and infinities count as silence rather than reaching the clamp.
    /// </summary>
    private static double Unit(double level)
        => double.IsFinite(level) ? Math.Clamp(level, 0, 1) : 0;

    /// <summary>
    /// Where the gramophone's record is turned to, in degrees. Zero while nothing is
    /// playing - a player's record that turns while it is silent is saying something that
    /// is not true.
    /// </summary>
    public static double GramophoneSpin(double time, bool playing)
        => playing ? time * 200 : 0;

    /// <summary>
    /// How large the horn is drawn. It swells with the level rather than sitting fixed, so
    /// the corner shows how loud the sound is instead of only whether there is some. The
    /// drawing multiplies the horn's size by it.
    /// </summary>
    public static double HornPulse(double level) => 1 + Unit(level) * 0.08;

    /// <summary>
    /// Where one note is in its journey: 0 at the horn's lip, 1 where it has faded away, and
    /// the notes sit a third of a journey apart so there is always one climbing while
    /// another is fading.
    /// </summary>
    public static double NotePhase(double time, int index)
    {
        // C# "%" keeps the sign of the dividend, so a negative time gives a negative phase.
        // Example: time -1, index 0 gives -0.45, which becomes 0.55. Time 0, index 1 gives 0.333.
        var phase = (time * 0.45 + index / 3.0) % 1;
        return phase < 0 ? phase + 1 : phase;
    }

    /// <summary>
    /// The cassette's reels, turned: a little slower than the gramophone's record, and not at
    /// all while nothing is playing.
    /// </summary>
    public static double ReelSpin(double time, bool playing)
        => playing ? time * 160 : 0;

    /// <summary>
    /// Where the needle points, in degrees: -45 at rest, swinging to +45 once the level is
    /// past about 0.63.
    /// </summary>
    public static double NeedleAngle(double level)
        => -45 + Math.Min(Unit(level) * 1.6, 1) * 90;

    /// <summary>
    /// The CD's disc, turned: far faster than the record and the reels, so each player reads
    /// as its own medium rather than the same one three times over.
    /// </summary>
    public static double CdSpin(double time, bool playing)
        => playing ? time * 900 : 0;

    /// <summary>
    /// What the CD's clock reads: the track's own playing time, counted only while playing,
    /// so it stops where the pause found it and picks up from there rather than starting
    /// when the app was noticed.
    /// </summary>
    public static string CdClock(double time, bool playing)
    {
        // The count wraps every hour, so the clock never shows more than 59:59. Example: 3725.9 s
        // becomes 125 s, which reads "02:05". A stopped, NaN or non-positive time reads "00:00".
        var seconds = playing && double.IsFinite(time) && time > 0 ? (int)(time % 3600) : 0;
        return $"{(seconds / 60) % 60:00}:{seconds % 60:00}";
    }

    /// <summary>
    /// What the CD's display panel says, in words, so the caption and the panel agree about
    /// what the app is doing: something to listen to, or nothing loaded.
    /// </summary>
    public static string CdDisplay(double time, bool playing)
        => playing ? "TRACK 01   " + CdClock(time, true) : "NO DISC PLAYING";

    /// <summary>
    /// How many of the twelve spectrum bars are lit - the FIRST N only, never evenly spread,
    /// so the bars read as climbing together rather than twelve independent meters.
    /// </summary>
    public static int CdBars(double level)
        => (int)(Math.Min(Unit(level) * 1.6, 1) * 12);

    /// <summary>
    /// The laser disc's whole turn - its full rate - or none at all. A player that is paused or
    /// still loading must not spin.
    /// </summary>
    public static double LaserSpin(double time, bool playing)
        => playing ? time * 500 : 0;

    /// <summary>
    /// The numbered chapter the laser disc says it is on, from its own elapsed playing time.
    /// Counts only while playing, wrapping rather than counting without end, and 0 while
    /// nothing is.
    /// </summary>
    public static int LaserChapter(double time, bool playing)
    {
        if (!playing)
        {
            return 0;
        }

        var seconds = double.IsFinite(time) ? Math.Max(0, time) : 0;
        // The cast applies before "%", so whole minutes wrap over 24 chapters numbered 1 to 24.
        // Example: 1500 s is 25 minutes, 25 % 24 = 1, so the display shows chapter 2.
        return 1 + (int)(seconds / 60) % 24;
    }

    /// <summary>
    /// What the laser display says, in words: the chapter while playing, STANDBY otherwise.
    /// </summary>
    public static string LaserDisplay(double time, bool playing)
        => playing ? $"SIDE A   CHAPTER {LaserChapter(time, true):00}" : "STANDBY";
}
