namespace PelleRix.Win.Core.Model;

/// One logged event. Ids only ever grow, so newest first is falling Id.
public sealed record LoggedEvent(ulong Id, DateTime At, EventLogKind Kind, string Message);
