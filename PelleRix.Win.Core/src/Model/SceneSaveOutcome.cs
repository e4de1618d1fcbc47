namespace PelleRix.Win.Core.Model;

/// <summary>
/// What a scene save produced: the saved scene and, when the save was
/// refused, the sentence explaining why.
/// </summary>
public sealed record SceneSaveOutcome(ConsoleScene Saved, string? Refusal);
