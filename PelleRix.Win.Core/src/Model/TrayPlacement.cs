namespace PelleRix.Win.Core.Model;

/// <summary>A rectangle in device-independent pixels: a monitor work area, the flyout window, etc.
/// Coordinate origin top-left, y down.</summary>
public readonly record struct PlacementRect(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;
}

/// <summary>Pure tray-flyout placement. The flyout goes in the bottom-right corner of the work area, inset by
/// a margin. If the window is larger than the work area, it is clamped onto it. All values are in
/// device-independent (dip) units.</summary>
public static class TrayPlacement
{
    /// <summary>Top-left of the flyout for a window of <c>width</c>×<c>height</c> inside the monitor <c>work</c>
    /// area, inset by <c>margin</c>. The result is clamped onto the work area so it never escapes it.</summary>
    public static PlacementRect Place(PlacementRect work, double width, double height, double margin)
    {
        // Non-finite or non-positive sizes count as 0, and the window is never larger than the
        // work area.
        double w = Math.Min(Positive(width), Positive(work.Width));
        double h = Math.Min(Positive(height), Positive(work.Height));
        double m = double.IsFinite(margin) ? Math.Max(margin, 0) : 0;

        double targetLeft = work.Right - w - m;
        double targetTop = work.Bottom - h - m;
        // The Max keeps the upper bound at or above the lower one, as Math.Clamp requires.
        // Example: work 0,0,1920×1040, window 360×500 and margin 12 give left 1548, top 528.
        double left = Math.Clamp(targetLeft, work.Left, Math.Max(work.Left, work.Right - w));
        targetTop = Math.Clamp(targetTop, work.Top, Math.Max(work.Top, work.Bottom - h));
        return new PlacementRect(left, targetTop, w, h);
    }
    private static double Positive(double v) => double.IsFinite(v) && v > 0 ? v : 0;
}
