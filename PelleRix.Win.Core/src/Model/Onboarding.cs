using System.Text.Json.Nodes;

/// <summary>
/// Pure rules for first-run presentation and for the version gate that makes it
/// happen once. The UI decides when to show anything; this namespace only answers
/// whether the evidence says it should, and how a tolerant JSON value is read.
/// </summary>
namespace PelleRix.Win.Core.Model;

public static class Onboarding
{
    /// <summary>The onboarding version this build stamps when it is finished.</summary>
    public const int CurrentVersion = 1;

    /// <summary>JSON key holding the completed onboarding version.</summary>
    public const string CompletedKey = "onboardingCompletedVersion";

    public enum Step
    {
        Welcome,
        Permission,
        TestTone,
        Done
    }

    /// <summary>
    /// Frames a probe must have routed, 200 ms at 48 kHz, before silence counts
    /// as evidence.
    /// </summary>
    public const ulong MinFramesForVerdict = 9600;

    /// <summary>
    /// Shown only when not launched at login, not yet completed for this
    /// version, and no routes are saved.
    /// </summary>
    public static bool ShouldShow(
        int completedVersion,
        bool launchedAtLogin,
        int savedRouteCount)
    {
        // A login launch never shows setup, even on first run.
        if (launchedAtLogin) return false;
        if (completedVersion >= CurrentVersion) return false;
        // Any saved route means setup is not shown, whatever the stored version.
        return savedRouteCount == 0;
    }

    /// <summary>
    /// Missing, non-integer or negative values read as 0, meaning not completed.
    /// </summary>
    public static int DecodeCompletedVersion(JsonNode? node)
        => node is JsonValue value && value.TryGetValue(out int n)
            ? Math.Max(0, n)
            : 0;
}
