namespace PelleRix.Win.Core.Engine;

/// <summary>One engine state transition, as the polling loop receives it.</summary>
public sealed record EngineEvent(EventKind Kind, string Id, uint Route, int Code);
