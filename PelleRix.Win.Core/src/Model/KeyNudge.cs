namespace PelleRix.Win.Core.Model;

/// <summary>What one arrow key press means for a fader.</summary>
public static class KeyNudge
{
    public enum Arrow { Up, Down, Left, Right }

    /// <summary>The fine step while the fine modifier (Alt) is held, else the normal one.</summary>
    public static float Step(float normalStep, float fineStep, bool fine) => fine ? fineStep : normalStep;

    /// <summary>
    /// Signed steps: a vertical fader moves on Up and Down, a horizontal one on Right and Left;
    /// null for an arrow that does not move it.
    /// </summary>
    public static int? Steps(Arrow arrow, bool vertical) => (arrow, vertical) switch
    {
        (Arrow.Up, true) or (Arrow.Right, false) => 1,
        (Arrow.Down, true) or (Arrow.Left, false) => -1,
        _ => null,
    };
}
