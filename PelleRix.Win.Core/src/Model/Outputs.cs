/*
 * Enums and constants for outputs, routing and calibration. No enum here sets explicit numbers, so
 * each value is its declared position, and reordering members changes those numbers.
 * AggregateUIDPrefix is BundleID followed by ".agg.".
 */
namespace PelleRix.Win.Core.Model;

public enum EventLogKind { Route, Device, Level, Error, System }

public enum ChannelMode { Stereo, Left, Right, Mono }

public enum CrossoverRole { Low, High }

public static class AnchorNames
{
    public const string BundleID = "com.pellerix.app";
    public const string AggregateUIDPrefix = "com.pellerix.app.agg.";
}

public enum AnchorActionKind { None, Wait, Anchor, Restore, Forget }

public enum FirstOutputChange { Unchanged, Changed, ClearRoute }

public enum CalibrationRowState { Idle, Waiting, Measuring, Measured, Failed }

public enum SpeakerCalibrationFailureKind { TooFewClicks, Unsteady }

public enum RouteClockChoice { Speaker, Fixed }

public enum RouteClockMode { Auto, Speaker, Fixed }

public enum RouteHealthLevel { Good, Unsteady, Dropping }

public enum SetUpAction { None, AddOutput, Create, NoOutput }
