namespace PelleRix.Win.Core.Model;

/// The kinds in the order the events drawer shows its toggles, with their names.
public static class EventLogKinds
{
    public static readonly IReadOnlyList<EventLogKind> All = Enum.GetValues<EventLogKind>();

    /// What the drawer calls the kind (toggle label, spoken row).
    public static string Title(EventLogKind kind) => kind switch
    {
        EventLogKind.Route => "Route",
        EventLogKind.Device => "Device",
        EventLogKind.Level => "Level",
        EventLogKind.Error => "Error",
        _ => "System",
    };

    /// The prefix of the kind in the text log and in copied lines, e.g. "device:".
    public static string Tag(EventLogKind kind) => Title(kind).ToLowerInvariant() + ":";
}
