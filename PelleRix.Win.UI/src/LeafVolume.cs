using System.ComponentModel;
using System.Runtime.CompilerServices;
using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.UI;

/// <summary>One named place a strip's sound can be played out of.</summary>
public sealed record OutputChip
{
    /// <summary>
    /// Chips are records and compare by value, which lets SequenceEqual in CopyFrom treat equal
    /// output lists as unchanged.
    /// </summary>
    public string Uid         { get; init; } = "";
    public string Name        { get; init; } = "";
    public bool   IsLive      { get; init; }
    public float  Level       { get; init; } = 1f;
    public bool   UsesEqualizer { get; init; }
}

/// <summary>
/// One application as the mixer strip sees it: that whole process graph
/// as a single volume control.
/// </summary>
public sealed class StripEntry : INotifyPropertyChanged
{
    public string Key          { get; init; } = "";
    public uint   RootPid      { get; set; }
    public string Name         { get; set; } = "";
    public bool   IsRunning    { get; set; }
    /// <summary>The graph is producing sound.</summary>
    public bool   IsPlaying    { get; set; }
    public bool   IsRouted     { get; set; }
    public bool   IsDenied     { get; set; }
    public float  VolumeDB     { get; set; }
    public bool   Muted        { get; set; }
    public float  Balance      { get; set; }
    public bool   UsesEqualizer { get; set; }
    /// <summary>Where this strip's sound goes, by name. Empty = the default output.</summary>
    public List<OutputChip> Outputs { get; set; } = new();
    public string Status       { get; set; } = "";
    public int    Glow         { get; set; }
    /// <summary>What the strip actually shows right now.</summary>
    public string NowPlayingLine { get; private set; } = "";
    /// <summary>Per-side peak of the strip's own graph, 0..1.</summary>
    public StereoLevel Sides   { get; private set; }
    /// <summary>Mono level, for hearing which strip is playing.</summary>
    public float  Level        { get; private set; }
    /// <summary>What the red zone is showing, meter by meter.</summary>
    public MeterGlow RedZone   { get; set; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetNowPlayingLine(string line)
    {
        if (line == NowPlayingLine) return;
        NowPlayingLine = line;
        Changed(nameof(NowPlayingLine));
    }

    /// <summary>Below this step, a lamp or a value bar cannot be told apart.</summary>
    private const float MeterStep = 0.0001f;

    // The red zone values the last repaint showed, so that a change in
    // them alone still counts as movement.
    private float _shownGlow;
    private bool  _shownClip;

    /// <summary>
    /// Compares with the last stored values rather than the last call's, so a slow drift still
    /// fires once it adds up to a step. For example, 0.5 then 0.50006 is skipped, then 0.50012
    /// fires.
    /// </summary>
    public void SetMeters(StereoLevel sides, float level)
    {
        // RedZone is set without any notification, so its changes only surface here. They are
        // compared exactly against what was last shown.
        if (Math.Abs(sides.Left  - Sides.Left)  < MeterStep
         && Math.Abs(sides.Right - Sides.Right) < MeterStep
         && Math.Abs(level       - Level)       < MeterStep
         && RedZone.Intensity == _shownGlow
         && RedZone.Clipped   == _shownClip)
        {
            return;    // Nothing moved: no events, no styling, no automation churn.
        }
        Sides = sides;
        Level = level;
        _shownGlow = RedZone.Intensity;
        _shownClip = RedZone.Clipped;
        // A single "Meters" notification covers Sides, Level and the red zone. No property has
        // that name, so listeners must match on the name itself.
        Changed("Meters");
    }

    /// <summary>
    /// Take another entry's values in place, so the container keeps the
    /// children it already has and the strip's scroll survives the rescan.
    ///
    /// Unchanged entries fire nothing: a strip that did not move costs
    /// one comparison pass and no styling.
    /// </summary>
    public bool CopyFrom(StripEntry other)
    {
        // Key is neither compared nor copied. Sides, Level, NowPlayingLine and RedZone are left as
        // they are.
        if (Name         == other.Name         && RootPid      == other.RootPid
         && IsRunning    == other.IsRunning    && IsPlaying    == other.IsPlaying
         && IsRouted     == other.IsRouted     && IsDenied     == other.IsDenied
         && VolumeDB     == other.VolumeDB     && Muted        == other.Muted
         && Balance      == other.Balance
         && UsesEqualizer == other.UsesEqualizer
         && Glow         == other.Glow         && Status       == other.Status
         && Outputs.SequenceEqual(other.Outputs))
        {
            return false;
        }

        Name = other.Name;             RootPid       = other.RootPid;
        IsRunning    = other.IsRunning;    IsPlaying     = other.IsPlaying;
        IsRouted     = other.IsRouted;     IsDenied      = other.IsDenied;
        VolumeDB     = other.VolumeDB;     Muted         = other.Muted;
        Balance      = other.Balance;      UsesEqualizer = other.UsesEqualizer;
        Glow         = other.Glow;         Status        = other.Status;
        // The list is shared with other, not copied.
        Outputs      = other.Outputs;
        // The plain setters raise nothing, so this one notification is what updates the bindings.
        // A direct property write likewise stays unseen until Refresh.
        Refresh();
        return true;
    }

    private void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Tell the bindings that the entry as a whole moved.</summary>
    public void Refresh() => Changed(nameof(Refresh));
}

/// <summary>A device the dock can add, for the add menu.</summary>
public sealed class DeviceEntry
{
    public string Id        { get; init; } = "";
    public string Name      { get; init; } = "";
    public string Detail    { get; init; } = "";
    public bool   IsDefault { get; init; }
    /// <summary>What the hardware declares itself to be.</summary>
    public FormFactor FormFactor { get; init; }
    /// <summary>How many strips route to this device right now.</summary>
    public int    RouteCount { get; init; }
}

/// <summary>
/// A transient device-arrival/departure banner.
/// </summary>
public sealed record BannerText(
    string    Text,
    string    DeviceId,
    string    DeviceName,
    bool      IsArrival,
    DateTime  ShownAt);
