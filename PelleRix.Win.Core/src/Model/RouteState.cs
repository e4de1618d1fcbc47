using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.Core.Model;

/// Everything the manager needs to build one live route, and the state it keeps
/// about it.
public sealed class LiveRoute
{
    /// The manager's id for this route.
    public uint RouteId;
    public string Key = "";
    public string AppKey = "";
    public string DeviceId = "";
    public string AppName = "";
    public string DeviceName = "";
    public string OutputUid = "";
    public uint RootPid;
    public SilenceMode Silence;
    public float Gain;
    public float Balance;
    public bool Muted;
    public float BaseGain;
    public float FaderGain;
    public double DelaySeconds;
    /// <summary>
    /// A new route starts with a flat equalizer.
    /// </summary>
    public EqualizerSetting Equalizer = EqualizerSetting.Flat;
    public ChannelMode ChannelMode;
    /// <summary>
    /// Drift compensation is on unless a route turns it off.
    /// </summary>
    public bool DriftCompensation = true;
    public Crossover? Crossover;
    public DateTime BuiltAt;
    public RouteStatus LastStatus;
    public DateTime LastStatusAt;
}

/// A route parked off its fast path, waiting to hand over or to fade out.
public sealed class RetiringRoute
{
    /// <summary>
    /// Never null; it defaults to an empty route.
    /// </summary>
    public LiveRoute Route = new();
    public uint? ReplacementRouteId;
    public DateTime HandoverDeadline;
    public string Reason = "";
    public bool Fading;
    public DateTime? FadeDeadline;
}
