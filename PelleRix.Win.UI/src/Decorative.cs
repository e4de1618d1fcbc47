using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace PelleRix.Win.UI;

/// <summary>
/// A TextBlock that UI Automation ignores completely.
///
/// Meant for decorative glyphs, which a screen reader would otherwise
/// read out as stray characters.
/// </summary>
public sealed class DecorativeText : TextBlock
{
    /// <summary>
    /// Returning the custom peer here is what keeps this text out of UI Automation.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
        => new DecorativeTextPeer(this);
}

/// <summary>
/// The peer that makes <see cref="DecorativeText"/> invisible: neither a
/// control element nor a content element.
/// </summary>
internal sealed class DecorativeTextPeer : TextBlockAutomationPeer
{
    public DecorativeTextPeer(DecorativeText owner) : base(owner) { }

    /// <summary>
    /// Both must be false; leaving either true keeps the glyph in that automation view, where a
    /// screen reader would read it.
    /// </summary>
    protected override bool IsControlElementCore() => false;
    protected override bool IsContentElementCore() => false;
}
