/*
 * Immutable snapshot of a route's state, counters, rates, peaks and band levels, returned as one
 * value for readers.
 */
namespace PelleRix.Win.Core.Engine;

/// <summary>
/// The trailing fields have defaults, so callers may omit the delay, drift and per-channel peak
/// values.
/// </summary>
public sealed record RouteStatus(
    RouteState State,
    EngineResult LastError,
    ulong FramesRouted,
    uint Underruns,
    uint Overruns,
    uint RingFill,
    double CaptureRate,
    double RenderRate,
    double Ratio,
    bool CaptureIsFloat,
    float PeakIn,
    float PeakOut,
    float[] Bands,
    bool IsFadedOut,
    float PeakOutLeft = 0f,
    float PeakOutRight = 0f,
    int DelayFrames = 0,
    int DelayTargetFrames = 0,
    bool DelayDrained = true,
    bool DriftCompensation = true,
    double DelaySeconds = 0,
    double NominalRatio = 0.0,
    double RenderLatencySeconds = 0.0);
