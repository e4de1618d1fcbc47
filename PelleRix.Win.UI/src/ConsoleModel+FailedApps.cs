using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public sealed partial class ConsoleModel
{
    /// <summary>The strips this console is currently holding back (Could not start).</summary>
    public IReadOnlyList<StripEntry> FailedStrips() => Strips.Where(s => s.IsDenied).ToList();

    /// <summary>Retries every currently failed strip: clears each one's denied state, reconciles and
    /// refreshes once, and returns the strips still failed afterwards.</summary>
    public IReadOnlyList<StripEntry> RetryFailedRoutes()
    {
        var failed = FailedStrips();
        if (failed.Count == 0) return failed;
        // Every denied state is cleared before one reconcile, not one reconcile per strip.
        foreach (var s in failed) Routes.ClearDenied(s.Key);
        Reconcile();
        Refresh();             // re-read: whatever stopped failing now shows its real status
        return FailedStrips();
    }
}
