using System;
using System.Collections.Generic;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.Core.Engine;

/// <summary>
/// The app's view of the routing engine: built on the chosen build (real native engine
/// or the in-memory fake under tests), with the two processes sharing one implementation
/// via <see cref="RunnerHost"/>. Same contract as the macOS <c>EngineControl</c>.
/// </summary>
public interface IAudioEngine : IDisposable
{
    bool IsAvailable { get; }
    IReadOnlyList<DeviceInfo> Devices();
    string? DefaultDeviceId();
    /// <summary>Live per-process sessions; fails honestly outside the core audio service.</summary>
    IReadOnlyList<AppInfo> Apps();
    /// <summary>
    /// Returns the engine's result code. routeId is the out value; rely on it only when the result
    /// is Ok.
    /// </summary>
    EngineResult CreateRoute(uint rootPid, string deviceId, SilenceMode silence,
                             float gain, float balance, bool muted, EqualizerSetting equalizer,
                             out uint routeId);
    void FadeOutRoute(uint routeId);
    void DestroyRoute(uint routeId);
    /// <summary>The one per-application lever (cf. <c>MixVolume.Apply</c>); glide-rate levels.</summary>
    void SetLevels(uint routeId, float gain, float balance, bool muted);
    void SetEqualizer(uint routeId, EqualizerSetting equalizer);
    void SetBandMeters(uint routeId, bool on);
    RouteStatus? Status(uint routeId);
    IReadOnlyList<EngineEvent> PollEvents();
    /// <summary>
    /// Replay the crash-recovery ledger the engine keeps on disk (the single engine's on
    /// startup, or the runner's once its job connects): every session left by an owner
    /// that died is restored through the same plan the next launch uses.
    /// </summary>
    void RestoreSessions(string ledgerPath);
    /// <summary>
    /// The memory plan, parameterised by the budget (<see cref="RouteMemory.Plan"/> wraps it).
    /// <paramref name="live"/> marks routes holding a stream; <paramref name="playing"/> those
    /// it is heard from. Index order = route order; result = indices to free.
    /// </summary>
    int[] PlanWithinBudget(bool[] live, bool[] playing, int budget);
    double EqualizerResponseDb(EqualizerSetting equalizer, double frequency, double sampleRate);
    double EqualizerCentre(int band);
    /// <summary>
    /// Applies a named preset (the native <c>AArEQPreset</c> table) into <paramref
    /// name="equalizer"/>; false when the name is not known, leaving it untouched.
    /// </summary>
    bool ApplyPreset(EqualizerSetting equalizer, string name);
    /// <summary>
    /// The default is 0, so an engine that does not override this reports version 0.
    /// NativeAudioEngine reports the version its DLL returned, which is always 4.
    /// </summary>
    int ApiVersion => 0;

    /// <summary>
    /// Give a route its multi-output identity: its stereo mode, and — for split modes —
    /// the crossover role and corner. Left unset, the route mixes ALL inputs into every
    /// frame, which is exactly what a Normal route needs and must not change.
    /// </summary>
    void SetOutputSplit(uint routeId, ChannelMode mode, Crossover? crossover)
    {
    }

    /// <summary>
    /// Per-band visual meters on or off. Separate from the classic meter — no FFT runs
    /// on a route whose visuals are off.
    /// </summary>
    void SetVisuals(uint routeId, bool on)
    {
    }

    /// <summary>
    /// Normalised, peak-hold-smoothed visuals: <c>bands[32]</c> in 0…1
    /// (index 0 = silent floor, 1…32 log bands) and <c>wave[128]</c> ±1, both
    /// post-gain/EQ. <c>false</c> on a short buffer; leave them untouched on a dry read.
    /// </summary>
    bool ReadVisuals(uint routeId, float[] bands, float[] wave)
    {
        // The default engine has no visuals. It returns false without touching either buffer, so
        // callers see the same result as a dry read.
        return false;
    }

    /// <summary>
    /// Creates a route with its processing options. Delay (the delay ring) and clock sync
    /// (drift-compensated resampling) are optional; with both off this is exactly
    /// <see cref="CreateRoute(uint,string,SilenceMode,float,float,bool,EqualizerSetting,out uint)"/>,
    /// and on an engine without the capability the options are silently ignored — no delay is not an
    /// error.
    /// </summary>
    EngineResult CreateRoute(uint rootPid, string deviceId, SilenceMode silence,
                             float gain, float balance, bool muted, EqualizerSetting equalizer,
                             RouteOptions options, out uint routeId)
    {
        // This fallback builds the route first and applies the options afterwards as two separate
        // calls. An engine that overrides this overload can send everything in one step.
        EngineResult result = CreateRoute(rootPid, deviceId, silence, gain, balance, muted,
                                          equalizer, out routeId);
        // Options are applied only after a successful create, because routeId means nothing
        // otherwise. When both options are off, no further calls are made, so the result matches
        // the plain overload exactly.
        if (result == EngineResult.Ok && !options.IsDefault)
        {
            // SetDelay and SetRouteClock default to no-ops. On an engine without the capability
            // they do nothing and raise no error.
            SetDelay(routeId, options.DelaySeconds);
            SetRouteClock(routeId, options.DriftCompensation);
        }
        return result;
    }

    /// <summary>Per-route delay; ignored where the capability is absent.</summary>
    void SetDelay(uint routeId, double seconds)
    {
    }

    /// <summary>Per-route drift compensation (independent clocks trimmed into one timeline).</summary>
    void SetRouteClock(uint routeId, bool driftCompensation)
    {
    }
}
