using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;
using Xunit;

namespace PelleRix.Win.Core.Tests;

// The events log the console notes into and the events drawer lists, filters and copies.
public class EventLogTests
{
    [Fact]
    public void AFailedRouteReachesTheLogAsAnError()
    {
        using var engine = new NativeAudioEngine(_ => { }, 0, "tests");
        var device = engine.Devices().First(d => !d.IsInput);
        // The player restarted between the read and the build, so the engine no longer knows its pid.
        var player = engine.Apps().First(a => a.Key == "player.exe") with { RootPid = 999_999 };
        var settings = new Settings(Path.Combine(Path.GetTempPath(), "unused-settings.json"), new SettingsFile());
        settings.File.Routes.Add(new AppRoutePreference { AppKey = player.Key, DisplayName = player.Name, DeviceUID = device.Id, DeviceName = device.Name });
        var log = new EventLog(500, []);
        // Joined as the console joins them.
        var routes = new RouteManager(engine, settings, _ => { }) { Noted = (kind, text, at) => log.Append(kind, text, at) };

        routes.Reconcile([player], engine.Devices(), engine.DefaultDeviceId(), DateTime.UtcNow);

        var ev = Assert.Single(log.Filtered([EventLogKind.Error], ""));
        Assert.Contains(player.Name, ev.Message);
        Assert.Empty(routes.Live);
    }

    [Fact]
    public void KeepsTheNewestAndFiltersByKindAndTextNewestFirst()
    {
        var log = new EventLog(3, []);
        log.Append(EventLogKind.Route, "Chat → Speakers");
        log.Append(EventLogKind.Route, "Music Player → Speakers");
        log.Append(EventLogKind.Error, "Could not route Music Player");
        log.Append(EventLogKind.Route, "music player → Headphones");

        Assert.Equal(3, log.Entries.Count);
        Assert.Equal("Music Player → Speakers", log.Entries[0].Message);
        var shown = log.Filtered([EventLogKind.Route], "MUSIC");
        Assert.Equal(["music player → Headphones", "Music Player → Speakers"], shown.Select(e => e.Message));
        Assert.True(shown[0].Id > shown[1].Id);
    }

    [Fact]
    public void TheUsersNameIsKeptOutOfTheText()
    {
        var log = new EventLog(500, EventLog.SystemNames());
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        log.Append(EventLogKind.Error, $"could not read {Path.Combine(profile, "music.json")} for {Environment.UserName}");

        // The drawer shows the event's own message.
        var shown = Assert.Single(log.Entries).Message;

        Assert.StartsWith("could not read ", shown);
        Assert.DoesNotContain(Environment.UserName, shown, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain(Path.GetFileName(profile), shown, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void TheLimiterGateRaisesOncePerClipAndAgainAfterItClears()
    {
        var gate = new LimiterEventGate();
        Assert.Equal(["player.exe"], gate.Update(["player.exe"], 0));
        Assert.Empty(gate.Update(["player.exe"], 1));
        Assert.Empty(gate.Update([], 2));
        // Lit again at once by music that still clips: the same clip, raised when the rearm is up.
        Assert.Empty(gate.Update(["player.exe"], 2.05));
        Assert.Equal(["player.exe"], gate.Update(["player.exe"], LimiterEventGate.RearmSeconds));
        Assert.Empty(gate.Update([], 10));
        Assert.Equal(["player.exe"], gate.Update(["player.exe"], 20));
    }
}
