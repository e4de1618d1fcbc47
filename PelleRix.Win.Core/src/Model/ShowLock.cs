namespace PelleRix.Win.Core.Model;

/// <summary>
/// The console's settings lock, as a policy rather than as a window: which settings actions
/// the lock lets through and what the console does when a rebuild of the routes would
/// otherwise change a strip's appearance on its own. Everything here is a decision over
/// values, so the lock is decided under test rather than under a clicked button — the
/// window only asks for a verdict before it acts on anything.
/// </summary>
public static class ShowLock
{
    /// <summary>
    /// Whether a setting action may run while the lock is on.
    ///
    /// <para>
    /// Anchoring and forgetting are refused, and everything else allowed: those two actions
    /// change what the console keeps, and so what the next restart puts back.
    /// </para>
    ///
    /// <para>
    /// Allowing everything else is deliberate: highlighting and muting an app are the console
    /// being watched rather than edited, keyboard control stays usable in a running show, and
    /// a checklist of the actions that ARE allowed would have to be kept complete by hand.
    /// </para>
    /// </summary>
    public static bool Allows(AnchorActionKind action, bool locked) =>
        !locked || action is not (AnchorActionKind.Anchor or AnchorActionKind.Forget);

    /// <summary>
    /// Whether a refresh the console decided on its own may rebuild what it asks of the
    /// router while the lock is on.
    ///
    /// <para>
    /// Refused wholesale rather than only when the list changed. The lock only holds a rebuild
    /// back, it never discards one, so the list is asked for afresh the moment it is switched
    /// off and whatever has changed since shows then.
    /// </para>
    /// </summary>
    public static bool AllowsAutomaticRebuild(bool locked) => !locked;

    /// <summary>
    /// Which of a listing's apps the console actually asks about, when the lock is on: the
    /// ones it already keeps a snapshot for, in the listing's own order.
    /// </summary>
    /// <remarks>
    /// The rebuild asks of exactly these and no others even when the listing contains one the
    /// snapshot does not — an app that started sounding between two polls would otherwise be
    /// asked about here, handed back, and shown, which is a strip the lock did not keep.
    /// The matching compares identities verbatim on purpose: a fold-case match here would let
    /// two spellings inherit one another's position.
    /// </remarks>
    /// <param name="fresh">the apps the router listing names now, in its order</param>
    /// <param name="previous">the apps the current snapshot names</param>
    public static List<string> AutoApps(IEnumerable<string> fresh, IEnumerable<string> previous, bool locked)
    {
        // Unlocked, the listing passes through whole, new apps included, in its own order.
        if (!locked) return fresh.ToList();
        // Ordinal: "App" and "app" are two different apps here, as the matching rule above
        // requires.
        var kept = new HashSet<string>(previous, StringComparer.Ordinal);
        // Filters the fresh list, so its order is kept and apps that have left it are not put
        // back: fresh [b, a, c] with previous [a, b, d] gives [b, a].
        return fresh.Where(kept.Contains).ToList();
    }
}
