namespace PelleRix.Win.Core.Licensing;

/// <summary>
/// What the licence check decided. Each case is a sealed record, so the UI branches over a
/// fixed set of states.
///
/// A trial starts at 90 days, counts down by real calendar time, and once it has run out the
/// app runs licence-only. Time handling lives in <see cref="LicensePolicy"/>.
/// </summary>
public abstract record LicenseState
{
    /// <summary>
    /// The only answer the rest of the app asks. True on every path that lets the user work
    /// on the audio, whether or not they are licensed; false means the lock screen is up.
    /// </summary>
    public bool Unlocked => this is Trial or Licensed or Development;

    /// <summary>The headline text the panel and the readout show.</summary>
    public string Text => this switch
    {
        Trial t => $"Trial · {t.DaysLeft} day{(t.DaysLeft == 1 ? "" : "s")} left",
        Licensed l => "Licensed to " + l.Name,
        Development d => $"Trial · {d.DaysLeft} day{(d.DaysLeft == 1 ? "" : "s")} left",
        _ => "Trial over",
    };

    /// <summary>
    /// Inside the trial window. The count is computed from times, not stored.
    /// </summary>
    public sealed record Trial(int DaysLeft) : LicenseState;

    /// <summary>A verified licence, with the licensee's name.</summary>
    public sealed record Licensed(string Name) : LicenseState;

    /// <summary>
    /// Carries nothing: the trial window has closed with no verified licence. It is the only case
    /// for which Unlocked is false, and Text falls through to "Trial over" for it. Evaluate returns
    /// it both for a spent trial and for a detected clock rollback, so the UI cannot tell the two
    /// apart.
    /// </summary>
    public sealed record Expired : LicenseState;

    /// <summary>
    /// Build with no public key compiled in: unlocked while the trial window lasts, and a
    /// distinct state so it is never confused with a shipping build - which compiles the key
    /// in, and can never be this state.
    /// </summary>
    public sealed record Development(int DaysLeft) : LicenseState;
}
