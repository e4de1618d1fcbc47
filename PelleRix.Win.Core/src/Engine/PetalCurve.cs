namespace PelleRix.Win.Core.Engine;

/// <summary>
/// One filled outline: its tip and its two sides.
/// </summary>
public readonly record struct PetalCurve(
    double TipX, double TipY, double LeftX, double LeftY, double RightX, double RightY);
