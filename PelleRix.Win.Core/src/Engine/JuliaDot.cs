namespace PelleRix.Win.Core.Engine;

/// One rotated, scaled dot. X and Y already carry the scale; the renderer
/// draws them where they stand.
public readonly struct JuliaDot
{
    /// <summary>
    /// Band indexes the levels array that Build was given.
    /// </summary>
    public JuliaDot(int band, double x, double y, double size)
    {
        Band = band;
        X = x;
        Y = y;
        Size = size;
    }

    public int Band { get; }
    public double X { get; }
    public double Y { get; }
    public double Size { get; }
}
