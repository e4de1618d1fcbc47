namespace PelleRix.Win.Core.Model;

// Keyboard and committed-entry gestures for an equalizer fader: what one nudge, or one typed value,
// means. Stepped values are snapped to the step within the fader's range, typed values pass
// through the equalizer's own snap.
public static class EqFaderInput
{
    /// <summary>
    /// Keyboard nudges use this step unless a caller passes its own normal step.
    /// </summary>
    public const float NormalStep = 0.5f;
    public const float FineStep = 0.1f;

    // Normal step by default; the fine modifier uses the fine step.
    public static float Nudged(float current, int steps, bool fine) => Nudged(current, steps, fine, NormalStep);

    // Moves by the chosen step and snaps the result to that step within the 12 dB range.
    public static float Nudged(float current, int steps, bool fine, float normalStep)
    {
        var step = KeyNudge.Step(normalStep, FineStep, fine);
        // Snapping after the move keeps repeated nudges on the step grid and inside the 12 dB
        // range, even when current starts off the grid.
        return ControlScale.Snap(current + steps * step, step, EqualizerSetting.RangeDB);
    }

    // Null when the text is missing or not a valid gain; callers check before committing.
    public static float? Typed(string? text) =>
        text is null ? null : ValueEntry.SignedDB(text, EqualizerSetting.RangeDB) is { } db ? EqualizerSetting.Snap(db) : null;
}
