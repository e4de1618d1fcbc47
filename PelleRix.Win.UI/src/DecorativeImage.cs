using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace PelleRix.Win.UI;

/// <summary>
/// An Image that UI Automation ignores completely, as <see cref="DecorativeText"/> does for text.
///
/// Meant for pictures that only decorate, such as the launch logo, which a screen reader would
/// otherwise announce as an unnamed image.
/// </summary>
public sealed class DecorativeImage : Image
{
    protected override AutomationPeer OnCreateAutomationPeer()
        => new DecorativeImagePeer(this);
}

/// <summary>
/// The peer that makes <see cref="DecorativeImage"/> invisible: neither a
/// control element nor a content element.
/// </summary>
internal sealed class DecorativeImagePeer : ImageAutomationPeer
{
    public DecorativeImagePeer(DecorativeImage owner) : base(owner) { }

    protected override bool IsControlElementCore() => false;
    protected override bool IsContentElementCore() => false;
}
