/*
 * Wraps a native engine handle created in the constructor and released in Dispose; each instance
 * method forwards that handle with its arguments to a NativeMethods entry point and converts the
 * native records or result codes into Core model types. The list calls (devices, apps, events)
 * fill fixed-size managed arrays that the native side writes into, and the counts it returns bound
 * what is read back. The constructor refuses any native API version other than 4 before creating
 * the handle. The static members need no handle: they expose native helpers for delay frames,
 * license blobs, meter glow and control stepping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.Core.Engine;

/// <summary>
/// The C# face over <c>PelleRixEngine.dll</c>. One process hosts one engine: the
/// application runs it as the macOS app's <c>AlloyEngineHost</c> does; the
/// capture+render job runs it as the runner. It is also the single engine of the
/// standalone installer and the portable App, where it owns endpoints, capture and
/// routes itself.
/// </summary>
public sealed class NativeAudioEngine : IAudioEngine, IPreEqSpectrum
{
    /// <summary>
    /// True when <c>PelleRixEngine.dll</c> is sitting next to the given binary. The
    /// no-driver portable App has no native engine, so app startup picks a no-op
    /// <see cref="IAudioEngine"/> instead of <see cref="NativeAudioEngine"/> rather than
    /// letting the constructor throw at <c>DllNotFoundException</c>.
    /// </summary>
    public static bool DllPresent(string baseDirectory) =>
        File.Exists(Path.Combine(baseDirectory, "PelleRixEngine.dll"));

    private IntPtr _handle;
    /// <summary>
    /// Held in a field so the callback stays rooted for as long as the native engine may invoke it;
    /// a delegate only captured by the native call could be collected while still in use.
    /// </summary>
    private readonly NativeMethods.LogFn _log;
    private readonly Action<string> _sink;
    /// <summary>
    /// Null means no route is targeted, and ReadSpectrum then returns false without a native call.
    /// </summary>
    private uint? _spectrumRoute;

    public NativeAudioEngine(Action<string> log, uint selfPid, string selfKey)
    {
        _sink = log;
        // The native callback passes two arguments; only the text line is forwarded to the
        // caller's sink.
        _log = (_, line) => _sink(line);
        // The version is checked before alloy_engine_create so that a mismatched DLL fails with a
        // readable message instead of a call into a different native layout.
        int version = NativeMethods.alloy_engine_api_version();
        if (version != 4)
            throw new InvalidOperationException(
                $"PelleRixEngine.dll API version {version}, expected 4 (rebuild windows/native)");
        ApiVersion = version;
        _handle = NativeMethods.alloy_engine_create(_log, IntPtr.Zero, selfPid, selfKey);
        if (_handle == IntPtr.Zero)
            throw new InvalidOperationException("PelleRixEngine could not start (see the log)");
    }

    public bool IsAvailable => _handle != IntPtr.Zero;

    public int ApiVersion { get; }

    public void Dispose()
    {
        // Zeroing the handle after destroy makes a second Dispose return here and turns
        // IsAvailable false.
        if (_handle == IntPtr.Zero) return;
        NativeMethods.alloy_engine_destroy(_handle);
        _handle = IntPtr.Zero;
        // Nothing may call back across the boundary once the handle is gone; the delegate
        // must stay rooted for as long as it could have been invoked.
        GC.KeepAlive(_log);
    }

    public IReadOnlyList<DeviceInfo> Devices()
    {
        // Starts with room for 64 records; the native call returns the full count even when it
        // exceeds the buffer.
        var records = new NativeMethods.Device[64];
        int total = NativeMethods.alloy_engine_devices(_handle, records, records.Length);
        // With 70 devices the first call returns 70, the array is regrown to 70 and the list is
        // fetched again.
        if (total > records.Length)
        {
            records = new NativeMethods.Device[total];
            total = NativeMethods.alloy_engine_devices(_handle, records, records.Length);
        }
        var list = new List<DeviceInfo>();
        // Math.Min keeps the loop inside the array if the count changed between the two calls, and
        // a negative count skips it entirely.
        for (int i = 0; i < Math.Min(total, records.Length); i++)
        {
            var record = records[i];
            list.Add(new DeviceInfo(record.id, record.name, (DeviceState)record.state,
                                    (FormFactor)record.formFactor, record.isDefault != 0,
                                    record.isDefaultCommunications != 0, record.channels,
                                    record.sampleRate, record.isInput != 0));
        }
        return list;
    }

    public string? DefaultDeviceId()
    {
        var buffer = new StringBuilder(256);
        // A zero return means the id was written into the 256-character buffer; any other code
        // yields null.
        return NativeMethods.alloy_engine_default_device(_handle, buffer, buffer.Capacity) == 0
            ? buffer.ToString()
            : null;
    }

    public IReadOnlyList<AppInfo> Apps()
    {
        // Same grow-and-retry scheme as Devices, starting at 128 sessions.
        var apps = new NativeMethods.App[128];
        int total = NativeMethods.alloy_engine_apps(_handle, apps, apps.Length);
        if (total > apps.Length)
        {
            apps = new NativeMethods.App[total];
            total = NativeMethods.alloy_engine_apps(_handle, apps, apps.Length);
        }
        var list = new List<AppInfo>();
        for (int i = 0; i < Math.Min(total, apps.Length); i++)
        {
            var app = apps[i];
            list.Add(new AppInfo(app.key, app.name, app.exePath, app.iconPath, app.rootPid,
                                 app.sessionPid, (SessionState)app.state, app.isProtected != 0,
                                 app.sessionCount, app.peak));
        }
        return list;
    }

    private static NativeMethods.EqSetting ToNative(EqualizerSetting eq)
    {
        // The setting is normalized before marshalling, and the band gains are copied into a fresh
        // array for the native struct.
        var normalized = eq.Normalized();
        return new NativeMethods.EqSetting
        {
            enabled = normalized.Enabled ? 1 : 0,
            preampDB = normalized.PreampDB,
            bassDB = normalized.BassDB,
            gainsDB = normalized.GainsDB.ToArray(),
        };
    }

    public EngineResult CreateRoute(uint rootPid, string deviceId, SilenceMode silence,
                                    float gain, float balance, bool muted, EqualizerSetting equalizer,
                                    out uint routeId)
    {
        var band = ToNative(equalizer);
        var result = NativeMethods.alloy_engine_route_create(_handle, rootPid, deviceId,
            (int)silence, gain, balance, muted ? 1 : 0, ref band, out routeId);
        return (EngineResult)result;
    }

    public EngineResult CreateRoute(uint rootPid, string deviceId, SilenceMode silence,
                                    float gain, float balance, bool muted, EqualizerSetting equalizer,
                                    RouteOptions options, out uint routeId)
    {
        var band = ToNative(equalizer);
        // structSize tells the native side which layout of the options struct it was given; delay
        // goes in already clamped by RouteOptions.
        var native = new NativeMethods.NativeRouteOptions
        {
            structSize = (uint)Marshal.SizeOf<NativeMethods.NativeRouteOptions>(),
            driftCompensation = options.DriftCompensation ? 1 : 0,
            delaySeconds = options.ClampedDelaySeconds,
        };
        // Delay and clock are set in the same native call that creates the route, instead of the
        // interface default of creating first and then calling SetDelay and SetRouteClock.
        var result = NativeMethods.alloy_engine_route_create_ex(
            _handle, rootPid, deviceId, (int)silence, gain, balance, muted ? 1 : 0,
            ref band, ref native, out routeId);
        return (EngineResult)result;
    }

    public void SetDelay(uint routeId, double seconds) =>
        NativeMethods.alloy_engine_route_set_delay(_handle, routeId, seconds);

    public void SetRouteClock(uint routeId, bool driftCompensation) =>
        NativeMethods.alloy_engine_route_set_clock(_handle, routeId, driftCompensation ? 1 : 0);

    /// <summary>The engine's own delay-bound formula — the immutable record's upper bound
    /// through the same integer arithmetic as the ring, the binder and the Mac.</summary>
    public static int DelayFrames(double seconds, double rate) =>
        NativeMethods.alloy_engine_delay_frames(seconds, rate);

    public void FadeOutRoute(uint routeId) =>
        NativeMethods.alloy_engine_route_fade_out(_handle, routeId);

    public void DestroyRoute(uint routeId) =>
        NativeMethods.alloy_engine_route_destroy(_handle, routeId);

    public void SetLevels(uint routeId, float gain, float balance, bool muted) =>
        NativeMethods.alloy_engine_route_set_levels(_handle, routeId, gain, balance, muted ? 1 : 0);

    public void SetEqualizer(uint routeId, EqualizerSetting equalizer)
    {
        var band = ToNative(equalizer);
        NativeMethods.alloy_engine_route_set_equalizer(_handle, routeId, ref band);
    }

    /// <summary>
    /// Without a crossover the native side receives role 0 and 80 Hz.
    /// </summary>
    public void SetOutputSplit(uint routeId, ChannelMode mode, Crossover? crossover) =>
        NativeMethods.alloy_engine_route_set_output_split(
            _handle, routeId, ChannelModes.NativeValue(mode),
            crossover?.NativeRole ?? 0, crossover?.Hz ?? 80f);

    public void SetBandMeters(uint routeId, bool on) =>
        NativeMethods.alloy_engine_route_set_band_meters(_handle, routeId, on ? 1 : 0);

    /// <summary>
    /// The spectrum target is runner-side state, not native: which route's pre-EQ bands
    /// the equalizer panel reads each tick. Empty when the panel is closed.
    /// </summary>
    public void SetSpectrumTarget(uint? routeId)
    {
        _spectrumRoute = routeId;
    }

    /// <summary>Post-GAIN (pre-EQ) per-band bars of the targeted route, 0…1 levels; false
    /// when no route is targeted or the engine is older than v4. Buffers of at least 25.</summary>
    public bool ReadSpectrum(float[] levels)
    {
        // Fails without a native call when no route is targeted or the buffer is shorter than
        // BandCount.
        if (ApiVersion < 4 || _spectrumRoute is not uint route || levels.Length < NativeMethods.BandCount)
            return false;
        return NativeMethods.alloy_engine_route_read_spectrum(_handle, route, levels) == 0;
    }

    public void SetVisuals(uint routeId, bool on) =>
        NativeMethods.alloy_engine_route_set_visuals(_handle, routeId, on ? 1 : 0);

    public bool ReadVisuals(uint routeId, float[] bands, float[] wave)
    {
        // The buffers must match VisualBands and VisualWave exactly; any other length throws
        // rather than returning false.
        if (bands.Length != NativeMethods.VisualBands ||
            wave.Length != NativeMethods.VisualWave)
            throw new ArgumentException("33 bands and 128 samples");
        return NativeMethods.alloy_engine_route_visuals(_handle, routeId, bands, wave) == 0;
    }

    public RouteStatus? Status(uint routeId)
    {
        // A nonzero native code, such as for an unknown route id, becomes null rather than an
        // exception.
        if (NativeMethods.alloy_engine_route_status(_handle, routeId, out var status) != 0)
            return null;
        // A null bands array from the native record is replaced by a zeroed array of BandCount;
        // drift compensation counts as on only when the native value is exactly 1.
        return new RouteStatus(
            (RouteState)status.state, (EngineResult)status.lastError, status.framesRouted,
            status.underruns, status.overruns, status.ringFill, status.captureRate,
            status.renderRate, status.ratio, status.captureIsFloat != 0,
            status.peakIn, status.peakOut, status.bands ?? new float[NativeMethods.BandCount],
            status.isFadedOut != 0, status.peakOutLeft, status.peakOutRight,
            status.delayFrames, status.delayTargetFrames, status.delayDrained != 0,
            status.driftCompensation == 1, status.delaySeconds, status.nominalRatio,
            status.renderLatencySeconds);
    }

    public IReadOnlyList<EngineEvent> PollEvents()
    {
        // At most 32 events are returned per call.
        var records = new NativeMethods.Event[32];
        int count = NativeMethods.alloy_engine_poll_events(_handle, records, records.Length);
        var list = new List<EngineEvent>();
        for (int i = 0; i < Math.Min(count, records.Length); i++)
        {
            var record = records[i];
            list.Add(new EngineEvent((EventKind)record.kind, record.id, record.route, record.code));
        }
        return list;
    }

    public void RestoreSessions(string ledgerPath) =>
        NativeMethods.alloy_engine_restore_sessions(_handle, ledgerPath);

    /// <summary>The memory plan with the policy budget. <paramref name="live"/> marks routes
    /// holding a stream; <paramref name="playing"/> those it is heard from.</summary>
    public int[] PlanWithinBudget(bool[] live, bool[] playing, int budget)
    {
        int count = live.Length;
        // Sized at least 1 so the native side never receives an empty buffer; with four routes it
        // can list up to four indices to free.
        var evict = new int[Math.Max(count, 1)];
        int written = NativeMethods.alloy_engine_plan_within_budget(
            live.Select(b => b ? 1 : 0).ToArray(), playing.Select(b => b ? 1 : 0).ToArray(),
            count, budget, evict);
        // A negative native count is treated as nothing to evict.
        return evict.Take(Math.Max(written, 0)).ToArray();
    }

    public double EqualizerResponseDb(EqualizerSetting equalizer, double frequency, double sampleRate)
    {
        var band = ToNative(equalizer);
        return NativeMethods.alloy_engine_eq_response_db(ref band, frequency, sampleRate);
    }

    public double EqualizerCentre(int band) => NativeMethods.alloy_engine_eq_centre(band);

    public bool ApplyPreset(EqualizerSetting equalizer, string name)
    {
        var band = ToNative(equalizer);
        // A zero native return means the preset name is unknown, and the caller's setting is left
        // as it was.
        if (NativeMethods.alloy_engine_eq_apply_preset(ref band, name) == 0) return false;
        // On success the native struct's values are copied back field by field into the caller's
        // mutable setting, and the preset name is recorded.
        equalizer.Enabled = band.enabled != 0;
        equalizer.PreampDB = band.preampDB;
        equalizer.BassDB = band.bassDB;
        for (int i = 0; i < NativeMethods.BandCount; i++) equalizer.GainsDB[i] = band.gainsDB[i];
        equalizer.PresetName = name;
        return true;
    }

    /// <summary>Verify a key against the given public key; the native buffer a blob returns.</summary>
    public static byte[]? VerifyKey(string key, string publicKeyBase64, out int code)
    {
        // The native side writes the verified payload into this 4096-byte buffer and returns its
        // length; a zero or negative code yields null.
        var buffer = new byte[4096];
        code = NativeMethods.alloy_engine_license_verify_key(
            key, publicKeyBase64, buffer, buffer.Length);
        return code <= 0 ? null : buffer.Take(code).ToArray();
    }

    public static byte[]? VerifyToken(string token, string publicKeyBase64, out int code)
    {
        var buffer = new byte[4096];
        // Same buffer and return convention as VerifyKey, applied to a token.
        code = NativeMethods.alloy_engine_license_verify_token(
            token, publicKeyBase64, buffer, buffer.Length);
        return code <= 0 ? null : buffer.Take(code).ToArray();
    }

    /// <summary>The strip-meter glow state machine, stepped by the C# tick, owned by Core.</summary>
    public static int StripGlow(bool playing, bool routed, bool muted, bool usingEQ) =>
        NativeMethods.alloy_engine_strip_glow(
            playing ? 1 : 0, routed ? 1 : 0, muted ? 1 : 0, usingEQ ? 1 : 0);

    /// <summary>
    /// Like the helpers around it, this converts nothing and returns the native result as it is.
    /// </summary>
    public static double ScaleFactor(double width, double height) =>
        NativeMethods.alloy_engine_scale_factor(width, height);

    public static float DbStep(double throwPoints, double spanDB) =>
        NativeMethods.alloy_engine_db_step(throwPoints, spanDB);

    public static float BalanceStep(double throwPoints) =>
        NativeMethods.alloy_engine_balance_step(throwPoints);

    public static float Snap(float value, float step, float range) =>
        NativeMethods.alloy_engine_snap(value, step, range);
}
