namespace PelleRix.Win.Core.Model;

/// <summary>
/// The action itself names the owning feature, so no adapter has to infer the owner from row text.
/// </summary>
public enum ChipMenuAction
{
    None,               // a row that only opens its children
    OpenDelay,
    OpenBass,
    SetSplit,
    SetSend,
}
