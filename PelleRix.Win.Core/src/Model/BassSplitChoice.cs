namespace PelleRix.Win.Core.Model;

/// <summary>
/// One menu choice of the speaker chip's bass split. The menu is read-and-pick, not sliders, so
/// the corner is chosen from the 60-200 Hz ladder the DSP supports.
/// </summary>
public readonly record struct BassSplitChoice
{
    /// <summary>The corners on offer, in Hz.</summary>
    public static readonly float[] Corners = [60f, 80f, 100f, 120f, 150f, 200f];
    public const float DefaultCorner = 80f;

    public bool Low { get; }
    public float Hz { get; }

    public BassSplitChoice(bool low, float hz = DefaultCorner)
    {
        Low = low;
        // Snapping makes record equality line up with menu rows, so a stored choice checks the
        // matching corner row.
        Hz = NearestCorner(hz);   // a split target MUST sit on a real rung
    }

    public static float NearestCorner(float hz)
    {
        if (!float.IsFinite(hz)) return DefaultCorner;
        var best = Corners[0];
        foreach (var c in Corners)
            if (Math.Abs(c - hz) < Math.Abs(best - hz)) best = c;
        return best;
    }

    public string Title => Low
        ? $"Low only below {(int)Hz} Hz"
        : $"High only above {(int)Hz} Hz";
}
