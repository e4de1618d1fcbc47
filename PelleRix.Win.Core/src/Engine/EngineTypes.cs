namespace PelleRix.Win.Core.Engine;

public enum RouteState { Starting, Running, FadingOut, Stopped, Failed }

public enum SessionState { Inactive, Active, Expired }

public enum SilenceMode { None, Mute, Attenuate }

public enum VisualPalette { Spectrum, Rainbow, Neon, Sunset, Ocean, Acid, Natural, Mono }

public enum VisualPerformance { Auto, Best, LowPower }

public enum VisualTheme { Night, Sky, Black }

public enum VisualsSourceKind { WholeMix, App, Output }

/// <summary>Declared in the picker's order; saved by name, so the names match VisualControls' modes.</summary>
public enum VisualsMode { Mandala, Spectrum, Scope, Rings, Spiral, Tree, Rainbow, Laser, Disco, Flowers, Starfield, Lava, Circuit, Psychedelic, Julia, SpaceRocks, Maze, Ocean, Forest }

// The next four are cast from the native engine's ints, so their numbers are fixed here and the
// engine uses the same ones. DeviceState and FormFactor mirror Windows' DEVICE_STATE_* and
// EndpointFormFactor values.
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8 }

public enum FormFactor { Network = 0, Speakers = 1, LineOut = 2, Headphones = 3, Headset = 5, Handset = 6, Spdif = 8, Hdmi = 9, Unknown = 10 }

public enum EventKind { RouteFailed = 1 }

/// <summary>Zero is success; the names of the rest are shown in the event log.</summary>
public enum EngineResult { Ok = 0, InvalidArgument = 1, DeviceNotFound = 2, AppNotFound = 3, DeviceLost = 4, Failed = 5 }

/// <summary>What a device format reader can report; a combination of flags.</summary>
[Flags]
public enum DeviceFormatCapabilities { None = 0, RateAndChannels = 1, Transport = 2, Buffer = 4, Latency = 8 }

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

/// <summary>
/// This is a mutable value type, like <see cref="OceanFoam"/>: update elements through the array
/// or by ref.
/// </summary>
public struct FlowerBloom
{
    public double X;
    public double Y;
    public double Age;
    public double Life;
    public double Angle;
    public int Band;
    public int Petals;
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
