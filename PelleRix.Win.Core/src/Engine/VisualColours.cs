namespace PelleRix.Win.Core.Engine;

/// <summary>
/// A visual's colours, a step at a time across the hue circle.
/// </summary>
public static class VisualColours
{
    /// <summary>
    /// At 0.04 turns a second, the cycle goes round once every 25 seconds.
    /// </summary>
    public const double CycleTurnsPerSecond = 0.04;

    /// <summary>The colour at one index of a visual's palette, moved along by the cycle.</summary>
    public static (double R, double G, double B) Rgb(VisualPalette palette, int index, int count, double cycle, bool light)
    {
        var rgb = new double[3];
        // The palette goes across as its integer value and light as 1 or 0.
        NativeMethods.alloy_engine_visual_rgb((int)palette, index, count, cycle, light ? 1 : 0, rgb);
        return (rgb[0], rgb[1], rgb[2]);
    }
}
