namespace PelleRix.Win.Core.Engine;

/// Keeps lightning flashes apart. Photosensitivity guidance uses a
/// three-per-second ceiling; this gate keeps a 550 ms minimum gap, under
/// two flashes per second.
public sealed class ForestFlashGate
{
    public const double MinimumGap = 0.55;
    public const double Fade = 0.25;
    public double Pulse { get; private set; }
    public double LastAdmitted { get; private set; } = double.NegativeInfinity;
    public bool Admitted { get; private set; }

    public void Update(double dt, double time, bool beat, bool reduceMotion)
    {
        // A NaN, infinite or negative dt decays nothing.
        var delta = double.IsFinite(dt) && dt > 0 ? dt : 0;
        // After 0.25 s the pulse is down to about 37%.
        Pulse *= Math.Exp(-delta / Fade);
        // True only for the very update that admitted a beat.
        Admitted = false;
        if (reduceMotion)
        {
            // LastAdmitted is left alone, so turning motion back on is gated as before.
            Pulse = 0;
            return;
        }
        // A beat inside the gap is dropped, not queued. LastAdmitted starts at negative infinity,
        // so the first beat always passes.
        if (!beat || !double.IsFinite(time) || time - LastAdmitted < MinimumGap) return;
        LastAdmitted = time;
        Admitted = true;
        Pulse = 1;
    }
}
