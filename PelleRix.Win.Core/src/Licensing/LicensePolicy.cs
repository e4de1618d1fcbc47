using System.Text.Json;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PelleRix.Win.Core.Licensing;

/// <summary>
/// The decisions behind the trial and the licence, as pure functions over values - no I/O, no
/// wall clock, no key. Everything that can be unit-tested lives here; the JSON arrives from
/// elsewhere.
///
/// Trial starts on the first launch and lasts 90 days by real calendar time; once it has run
/// out the app stays blocked until a purchase. A signed token may ARRIVE at any time - that is
/// how people actually buy - and once verified it never ages out.
/// </summary>
public static class LicensePolicy
{
    /// <summary>
    /// The trial length in 24-hour days added to the start; also the upper bound of the days-left
    /// count.
    /// </summary>
    public const int TrialDays = 90;

    /// <summary>
    /// How far "now" may sit behind the newest time the app has observed before that is read
    /// as the clock being moved on purpose, rather than ordinary clock skew.
    /// </summary>
    public static readonly TimeSpan RollbackAllowance = TimeSpan.FromDays(1);

    /// <summary>How stale a stored online check may be before the next launch makes one.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(7);

    /// <summary>Anything earlier is treated as an unset or corrupt stamp.</summary>
    public static readonly DateTime EarliestPlausible = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Anything later is treated as a corrupt stamp, which would otherwise mean "never expires".</summary>
    public static readonly DateTime LatestPlausible = new(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A stored licence must carry exactly this product and version, or it reads as absent.
    /// </summary>
    public const string Product = "pellerix";
    public const int Version = 1;

    /// <summary>Parses the server's "YYYY-MM-DD" dates; null for anything else.</summary>
    public static DateTime? ParseDate(string text)
        => DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
            : null;

    /// <summary>
    /// Reads a stored licence, or null when it is not one. Deliberately lenient about missing
    /// fields: an old file without an <c>id</c> must still parse, so an id mismatch is caught
    /// by the signature check downstream rather than mistaken for garbage here.
    /// </summary>
    public static LicensePayload? ReadLicense(byte[] payload)
    {
        // Only malformed JSON becomes null here and in the readers below; any other exception
        // reaches the caller.
        try
        {
            var licence = JsonSerializer.Deserialize<LicensePayload>(payload);
            // Version and product must match exactly; a mismatch reads the same as no licence.
            return licence is null || licence.V != Version || licence.Product != Product ? null : licence;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a trial token, or null when it is not one. The machine binding is checked on
    /// every read.
    /// </summary>
    public static TrialToken? ReadTrialToken(byte[] payload, string machine)
    {
        try
        {
            var token = JsonSerializer.Deserialize<TrialToken>(payload);
            // A token bound to another machine id reads as absent, so copied to a different
            // machine it gives nothing.
            return token is null || token.V != Version || token.Machine != machine ? null : token;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a signed activation, or null when it is absent, foreign or for another machine.
    /// The id is checked too, so a token handed over for a different key is not this key.
    /// </summary>
    public static ActivationToken? ReadActivationToken(byte[] payload, string machine, string licenceId)
    {
        try
        {
            var token = JsonSerializer.Deserialize<ActivationToken>(payload);
            // Version, machine and id are compared ordinally and must all match exactly.
            return token is null || token.V != Version || token.Machine != machine || token.Id != licenceId
                ? null
                : token;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Days left in the trial as of <paramref name="now"/>: how many of the <see cref="TrialDays"/>
    /// have not yet elapsed, by real calendar time from <paramref name="trialStart"/>.
    ///
    /// <paramref name="latestSeen"/> is the greatest wall-clock time the app has observed since
    /// the stamp was set. Time can only stand still or move forward - the one exception is ending
    /// daylight saving, where the clock may repeat an hour - so once an instant has been seen,
    /// no later reading may fall behind it by more than <see cref="RollbackAllowance"/>. Left
    /// unmeasured, acting on an earlier reading would hand back the days already spent: exactly
    /// what moving the clock back to restart a 90 day trial is after.
    ///
    /// Day-granular: equal to time remaining rounded up to a whole day.
    /// </summary>
    public static int TrialDaysLeft(DateTime now, DateTime trialStart, DateTime? latestSeen)
    {
        // The measurement alone decides this, before time is counted as passing: a rolled-back
        // clock can leave that count negative or inside the window again.
        if (latestSeen is { } seen && now < seen - RollbackAllowance)
            return 0;

        // A watermark ahead of now but within the allowance stands in for now, so a small backward
        // step wins back no time.
        var measuredNow = latestSeen is { } watermark && watermark > now ? watermark : now;
        var end = trialStart + TimeSpan.FromDays(TrialDays);
        if (measuredNow >= end) return 0;

        // A start at 00:00 on day 0 ends at 00:00 on day 90; at 01:00 on day 89 that is 23 hours
        // away, which rounds up to 1. One hour after the start it is about 89.96 days, which
        // rounds up to 90.
        var days = (int)Math.Ceiling((end - measuredNow).TotalDays);
        // A start later than now would give more than TrialDays, so the clamp caps it at 90. The
        // lower bound never binds here, as the remainder is positive.
        return Math.Clamp(days, 1, TrialDays);
    }

    /// <summary>Whether an instant could plausibly be the current wall clock at all.</summary>
    public static bool IsPlausible(DateTime instant) => instant >= EarliestPlausible && instant < LatestPlausible;

    /// <summary>
    /// The earliest plausible anchor among <paramref name="candidates"/>, never later than
    /// <paramref name="now"/>. A turned-back clock is the one way "now" can come out before an
    /// anchor that follows it - a trial started since the attack would then report full, and a
    /// token signed since then would read as not yet valid.
    /// </summary>
    public static DateTime EarliestStart(IEnumerable<DateTime> candidates, DateTime now)
    {
        DateTime? best = null;
        foreach (var candidate in candidates)
        {
            // Implausible stamps, and stamps more than the allowance ahead of now, are skipped
            // entirely.
            if (!IsPlausible(candidate) || candidate > now + RollbackAllowance) continue;
            if (best is { } b && candidate >= b) continue;
            best = candidate;
        }
        // With no candidate left, or only ones not before now, the anchor is now itself, so an
        // empty list starts the trial at this launch.
        return best is { } s && s < now ? s : now;
    }

    /// <summary>
    /// The updated observation watermark for a clock with this reading, or null when it is not
    /// usable. With nothing seen yet, a plausible reading starts the record; an implausible one
    /// starts nothing, so it cannot block the launch that follows.
    /// </summary>
    public static DateTime? LatestAfterServerTime(DateTime? latestSeen, DateTime serverTime)
    {
        if (!IsPlausible(serverTime)) return null;
        if (latestSeen is not { } seen) return serverTime;
        // A server time behind the watermark by more than the allowance replaces it and lowers the
        // watermark. One that is equal, or behind by less, leaves the watermark alone and yields
        // null.
        return serverTime > seen || seen - serverTime > RollbackAllowance ? serverTime : null;
    }

    /// <summary>
    /// Whether a fresh online check is owed. No record means: check now. A record in the future
    /// beyond any plausible skew is ignored rather than trusted, so one bad write cannot
    /// postpone checks indefinitely from the same clock.
    /// </summary>
    public static bool CheckIsDue(DateTime now, DateTime? lastCheck)
    {
        if (lastCheck is not { } last) return true;
        if (now - last >= CheckInterval) return true;
        // A check stamped up to one day ahead still waits for the interval; one stamped further
        // ahead makes a check due now.
        return last > now + TimeSpan.FromDays(1);
    }

    public static DateTime? ParseStored(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d))
            return null;
        // RoundtripKind keeps a trailing Z as UTC and converts an offset through local time; a
        // stamp with neither is taken as UTC as written.
        return d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime();
    }

    /// <summary>
    /// The round-trip "o" form ends in Z, which ParseStored reads back as UTC to the tick.
    /// </summary>
    public static string FormatStored(DateTime value)
        => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Picks the state. A verified licence wins over everything and never expires; a build
    /// without a public key is unlocked as development while the trial clock lasts; a genuine
    /// trial counts.
    /// </summary>
    public static LicenseState Evaluate(DateTime now, bool hasPublicKey,
        LicensePayload? licence, DateTime trialStart, DateTime? latestSeen)
    {
        // Without a public key a parsed licence is not honoured, and the trial clock decides.
        if (licence != null && hasPublicKey) return new LicenseState.Licensed(licence.Name);

        var days = TrialDaysLeft(now, trialStart, latestSeen);
        // Both builds share the same clock and expiry; they differ only in which unlocked state
        // they report.
        if (!hasPublicKey)
            return days > 0 ? new LicenseState.Development(days) : new LicenseState.Expired();
        return days > 0 ? new LicenseState.Trial(days) : new LicenseState.Expired();
    }

    /// <summary>
    /// Whether a decoded server verdict says the licence shown by this machine is gone.
    /// Unknown verdicts touch nothing; only a verdict the server affirms removes it.
    /// </summary>
    public static bool ServerVerdictRemovesLicence(string status)
        => status == "revoked" || status == "bound";

    /// <summary>
    /// The machine id the token is signed for. Hashing puts one alphabet and one length on
    /// every id that could ever be fed in, and keeps the raw hardware id off the wire. The
    /// suffix keeps this machine's ids out of any other product's space.
    /// </summary>
    public static string MachineIdFor(string hardwareId)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hardwareId + ":pellerix"))).ToLowerInvariant();
}
