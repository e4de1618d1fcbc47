namespace PelleRix.Win.Core.Engine;

public enum RouteState { Starting, Running, FadingOut, Stopped, Failed }

public enum SessionState { Inactive, Active, Expired }

public enum SilenceMode { None, Mute, Attenuate }

public enum VisualPalette { Spectrum, Rainbow, Neon, Sunset, Ocean, Acid, Natural, Mono }

public enum VisualPerformance { Auto, Best, LowPower }

public enum VisualTheme { Night, Sky, Black }

public enum VisualsSourceKind { WholeMix, App, Output }

/// <summary>
/// This is a mutable value type. A copy taken out of a List is changed on its own, so update
/// elements through the array or by ref.
/// </summary>
public struct OceanFoam
{
    public double X;
    public double Y;
    public double Vx;
    public double Vy;
    public double Age;
    public double Life;
    public int Band;
}

public struct SpaceRock
{
    public double X;
    public double Y;
    public double Vx;
    public double Vy;
    public double R;
    public double Angle;
    public double Spin;
    public int Sides;
    public int Band;
    public int Seed;
}

public struct SpaceShot
{
    public double X;
    public double Y;
    public double Vx;
    public double Vy;
    public double Age;
    public double Life;
    public int Band;
}
