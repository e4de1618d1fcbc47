/*
 * Immutable routing settings whose delay is sanitized before it is used.
 */
namespace PelleRix.Win.Core.Engine;

public sealed record RouteOptions(double DelaySeconds = 0, bool DriftCompensation = true)
{
    public static RouteOptions Default { get; } = new RouteOptions();

    /// <summary>
    /// NaN, infinity, zero or negative values become 0, and 2.0 is clamped to 1.5.
    /// </summary>
    public double ClampedDelaySeconds => double.IsFinite(DelaySeconds) && DelaySeconds > 0
        ? Math.Min(DelaySeconds, 1.5)
        : 0;

    public bool IsDefault => ClampedDelaySeconds == 0 && DriftCompensation;
}
