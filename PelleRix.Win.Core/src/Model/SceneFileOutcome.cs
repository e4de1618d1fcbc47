namespace PelleRix.Win.Core.Model;

/// <summary>
/// What sharing a scene did: success writes no message; failure carries
/// the sentence to show.
/// </summary>
public sealed record SceneFileOutcome(bool Ok, string? Message);
