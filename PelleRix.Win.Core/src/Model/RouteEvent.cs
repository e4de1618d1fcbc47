namespace PelleRix.Win.Core.Model;

/// One dated line of the show's event history.
public sealed record RouteEvent(DateTime At, string Text);
