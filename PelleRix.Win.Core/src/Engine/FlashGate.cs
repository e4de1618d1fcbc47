namespace PelleRix.Win.Core.Engine;

/// <summary>
/// Lets a beat flash through only when enough time has passed since the last
/// one, and fades the pulse in between.
/// </summary>
public sealed class FlashGate
{
    public const double MinimumGap = 0.55;
    public const double Fade = 0.25;

    public double Pulse { get; private set; }
    public bool Admitted { get; private set; }
    /// <summary>
    /// Negative infinity lets the very first beat through the gap test.
    /// </summary>
    public double LastAdmitted { get; private set; } = double.NegativeInfinity;

    public void Update(double dt, double time, bool beat, bool reduceMotion)
    {
        // A non-finite or negative step counts as zero, so the pulse can never grow or become NaN.
        var step = double.IsFinite(dt) && dt > 0 ? dt : 0;
        // The pulse falls to about 0.37 of its value for every 0.25 seconds of dt.
        Pulse *= Math.Exp(-step / Fade);
        Admitted = false;
        if (reduceMotion)
        {
            Pulse = 0;
            return;
        }
        // A rejected beat leaves LastAdmitted alone, so the 0.55 second gap is measured from the
        // last flash shown.
        if (!beat || !double.IsFinite(time) || time - LastAdmitted < MinimumGap) return;
        LastAdmitted = time;
        Admitted = true;
        Pulse = 1;
    }
}
