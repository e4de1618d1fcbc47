/*
 * Each test drives a NativeAudioEngine and a RouteManager through the same tick: drain engine
 * events, then reconcile against the apps, devices and default device the engine reports at a
 * chosen moment. The constructor stores one preference that sends the only playing app to the
 * second active output at half volume, so each engine test expects exactly one route. Time is
 * passed in as values offset from a fixed start, so backoff and retiring are stepped rather than
 * waited for. The last test covers MeterGlow and MasterLevel, which need no engine.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;
using Xunit;

namespace PelleRix.Win.Core.Tests;

// The engine through NativeAudioEngine on its stand-in (stubs/PelleRixEngine), driven by
// RouteManager the way ConsoleModel drives it: drain events, read apps and devices, reconcile.
public sealed class NativeEngineTests : IDisposable
{
    /// <summary>
    /// Fixed base time that every Reconcile and AdvanceRetiring call offsets by seconds, so
    /// time-driven results repeat exactly.
    /// </summary>
    private static readonly DateTime Start = new(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    // Not in NativeMethods: the stand-in's way of reporting a route failed.
    [DllImport("PelleRixEngine")]
    private static extern int alloy_stub_fail_route(IntPtr e, uint id, int code);

    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own engine, which
    /// Dispose releases.
    /// </summary>
    private readonly NativeAudioEngine _engine = new(_ => { }, 1, "pellerix.win.exe");
    /// <summary>
    /// The settings start from a new SettingsFile, so the constructor's preference is the only one
    /// present.
    /// </summary>
    private readonly Settings _settings = new(Path.Combine(Path.GetTempPath(), "pellerix-native-tests.json"), new SettingsFile());
    private readonly RouteManager _routes;
    private readonly AppInfo _player;
    private readonly DeviceInfo _second;

    public NativeEngineTests()
    {
        _routes = new RouteManager(_engine, _settings, _ => { });
        // Single throws unless the engine reports exactly one playing app, which every engine test
        // needs.
        _player = _engine.Apps().Single(a => a.IsPlaying);
        // ElementAt(1) picks the second active output and throws if there are fewer than two.
        _second = _engine.Devices().Where(d => !d.IsInput && d.State == DeviceState.Active).ElementAt(1);
        // Reconcile turns this into one route with gain 0.5 to the chosen device.
        _settings.Upsert(new AppRoutePreference
        {
            AppKey = _player.Key, DeviceUID = _second.Id, DeviceName = _second.Name, Volume = 0.5f,
        });
    }

    public void Dispose() => _engine.Dispose();

    /// <summary>
    /// One tick: pending engine events are drained before the route manager compares preferences
    /// with freshly read apps, devices and default device.
    /// </summary>
    private void Reconcile(DateTime now)
    {
        _engine.PollEvents();
        _routes.Reconcile(_engine.Apps(), _engine.Devices(), _engine.DefaultDeviceId(), now);
    }

    [Fact]
    public void APreferenceBuildsItsRouteTakesChangesAndIsRetiredWhenRemoved()
    {
        Reconcile(Start);
        var live = Assert.Single(_routes.Live.Values);
        Assert.Equal((_second.Id, 0.5f), (live.DeviceId, live.Gain));
        var status = _engine.Status(live.RouteId)!;
        Assert.Equal(RouteState.Running, status.State);
        // Gain 0.5 halves the app's peak on the left output; a peak of 0.8 would read 0.4.
        Assert.Equal(_player.Peak * 0.5f, status.PeakOutLeft);

        // The preference object is changed in place, and the next Reconcile picks up the new
        // volume and equalizer.
        var pref = _settings.Preference(_player.Key);
        pref.Volume = 1f;
        pref.Equalizer = new EqualizerSetting { PreampDB = -6 };
        _routes.SetBandMeterTarget(live.RouteId);
        Reconcile(Start.AddSeconds(3));
        status = _engine.Status(live.RouteId)!;
        Assert.Equal(_player.Peak, status.PeakOut);
        // A -6 dB preamp scales by about 0.501, so band 0 is near half the peak, hence the 0.01
        // tolerance, while PeakOut follows the volume of 1.
        Assert.Equal(_player.Peak / 2, status.Bands[0], 0.01f);
        Assert.True(status.FramesRouted > 0);

        _settings.Remove(_player.Key);
        // Removing the preference drops the route from Live at once, but it stays in the engine
        // until retiring finishes.
        Reconcile(Start.AddSeconds(6));
        Assert.Empty(_routes.Live);
        // Advancing 20 ms past removal completes retirement, after which the engine no longer
        // reports a status for the route.
        _routes.AdvanceRetiring(Start.AddSeconds(6.02));
        Assert.Equal(0, _routes.RetiringCount);
        Assert.Null(_engine.Status(live.RouteId));
    }

    [Fact]
    public void ARouteTheEngineReportsFailedIsDestroyedAndRebuiltAfterItsBackoff()
    {
        Reconcile(Start);
        uint failed = Assert.Single(_routes.Live.Values).RouteId;
        // The failure call needs the engine's raw handle, read here from the private _handle field
        // by reflection.
        var handle = (IntPtr)typeof(NativeAudioEngine).GetField("_handle", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_engine)!;
        alloy_stub_fail_route(handle, failed, (int)EngineResult.DeviceLost);
        // The failure comes back as exactly one RouteFailed event carrying the device id, route id
        // and DeviceLost code.
        var reported = Assert.Single(_engine.PollEvents());
        Assert.Equal((EventKind.RouteFailed, _second.Id, failed, (int)EngineResult.DeviceLost),
                     (reported.Kind, reported.Id, reported.Route, reported.Code));

        Reconcile(Start.AddSeconds(1));
        Assert.Empty(_routes.Live);
        Assert.Null(_engine.Status(failed));
        // One second after the teardown the route is still absent, so the backoff has not yet run
        // out.
        Reconcile(Start.AddSeconds(2));
        Assert.Empty(_routes.Live);
        // By 4.5 seconds the backoff has passed and a route is built again under a new id.
        Reconcile(Start.AddSeconds(4.5));
        var rebuilt = Assert.Single(_routes.Live.Values);
        Assert.NotEqual(failed, rebuilt.RouteId);
        Assert.Equal(RouteState.Running, _engine.Status(rebuilt.RouteId)!.State);
    }

    [Fact]
    public void MeterGlowAndMasterLevelFollowTheirInput()
    {
        var glow = new MeterGlow();
        glow.Update(0.2f, 0);
        Assert.False(glow.IsActive);
        // A full-scale level marks the glow hot and clipped at intensity 1.
        glow.Update(1f, 0.05);
        Assert.True(glow.Hot && glow.Clipped && glow.Intensity == 1f);
        // After the level drops the glow is no longer hot but keeps a fading intensity between 0
        // and 1.
        glow.Update(0.2f, 0.3);
        Assert.True(!glow.Hot && glow.Intensity is > 0f and < 1f);
        glow.Update(0.2f, 2);
        glow.ClearClip();
        Assert.False(glow.IsActive);

        // The loudest app whole: its own two channels, not the louder channel of each.
        Assert.Equal(new StereoLevel(0.2f, 0.9f),
                     MasterLevel.Combine([new StereoLevel(0.6f, 0.7f), new StereoLevel(0.2f, 0.9f)]));
    }
}
