using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public sealed partial class ConsoleModel
{
    /// <summary>Raised when the visuals window should be shown (true) or hidden (false).</summary>
    public event Action<bool>? VisualsToggleRequested;

    public void SetVisuals(bool on)
    {
        if (VisualsOn != on)
        {
            VisualsOn = on;
            Settings.File.VisualsEnabled = on;
            Settings.Save(Log);
            Changed(nameof(VisualsOn));
        }
        // Raised even when unchanged, so the window can be asked for again.
        VisualsToggleRequested?.Invoke(on);
    }

    /// <summary>The visuals window closed: stop feeding it and remember it as off.</summary>
    public void VisualsDidClose()
    {
        SetVisualsShown(false);
        // Closing saves only when visuals were on.
        if (!VisualsOn) return;
        VisualsOn = false;
        Settings.File.VisualsEnabled = false;
        Settings.Save(Log);
        Changed(nameof(VisualsOn));
    }

    public void SetVisualsShown(bool shown)
    {
        VisualsShown = shown;
        // The route targets follow the shown state immediately, not at the next meter tick.
        Routes.SetVisualsTargets(shown ? VisualsRouteIds() : Array.Empty<uint>());
    }

    IEnumerable<uint> VisualsRouteIds() => VisualsChoiceRouteIds();
}
