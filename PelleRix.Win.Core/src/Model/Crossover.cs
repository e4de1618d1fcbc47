using System.Globalization;
using System.Text.Json.Serialization;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// A configured split between the bass and the treble: a role and a
/// corner on a fixed scale of six.
/// </summary>
[JsonConverter(typeof(CrossoverJsonConverter))]
public sealed record Crossover {
    /// <summary>The corner with nothing said.</summary>
    public const float DefaultCorner = 80f;

    /// <summary>
    /// The corners the scale offers, in Hz and ascending.
    /// </summary>
    public static readonly IReadOnlyList<float> Corners = new[] { 60f, 80f, 100f, 120f, 150f, 200f };

    /// <summary>Builds a crossover at the scale's corner nearest <paramref name="hz"/>.</summary>
    public Crossover(CrossoverRole role, float hz = DefaultCorner) {
        Role = role;
        // Hz is therefore always one of the corners.
        Hz = NearestCorner(hz);
    }

    /// <summary>Which band this output plays.</summary>
    public CrossoverRole Role { get; }

    /// <summary>The corner, in Hz.</summary>
    public float Hz { get; }

    /// <summary>The scale's step nearest <paramref name="hz"/>.</summary>
    public static float NearestCorner(float hz) {
        // NaN or infinity gives the default rather than an arbitrary corner.
        if (!float.IsFinite(hz)) return DefaultCorner;
        float best = Corners[0];
        float bestDelta = MathF.Abs(best - hz);
        for (int i = 1; i < Corners.Count; i++) {
            float delta = MathF.Abs(Corners[i] - hz);
            // The comparison is strict, so a tie goes to the lower corner: 70 Hz gives 60, and 175
            // Hz gives 150.
            if (delta < bestDelta) { best = Corners[i]; bestDelta = delta; }
        }

        return best;
    }

    /// <summary>
    /// Every corner is a whole number, so the cast drops nothing.
    /// </summary>
    private string WholeHz => ((int)Hz).ToString(CultureInfo.InvariantCulture);

    /// <summary>The menu row's reading: "Low only below 80 Hz".</summary>
    public string Title => Role == CrossoverRole.Low
        ? "Low only below " + WholeHz + " Hz"
        : "High only above " + WholeHz + " Hz";

    /// <summary>The routing card's chip: "≤80" or "≥80".</summary>
    public string ChipText => (Role == CrossoverRole.Low ? "≤" : "≥") + WholeHz;

    /// <summary>
    /// The role as a number: 0 none, 1 low, 2 high.
    /// </summary>
    public int NativeRole => Role switch {
        CrossoverRole.Low => 1,
        CrossoverRole.High => 2,
        _ => 0,
    };
}
