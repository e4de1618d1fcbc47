using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.Core.Model;

// Ducking: while an app in the user's trigger list is playing, other apps are turned down by a set
// depth and restored when the trigger stops.

public sealed class DuckSettings(bool enabled = false, IEnumerable<string>? triggers = null, float depthDB = DuckSettings.DefaultDepthDB)
{
    // The depth below the clean signal, in dB.
    public const float MinDepthDB = 3;
    public const float MaxDepthDB = 30;
    public const float DefaultDepthDB = 12;

    public bool Enabled { get; } = enabled;
    public IReadOnlyList<string> Triggers { get; } = triggers is null ? new List<string>() : new List<string>(triggers);
    /// <summary>
    /// Depth is stored clamped: 1 becomes 3, 50 becomes 30, and NaN becomes 12.
    /// </summary>
    public float DepthDB { get; } = Clamped(depthDB);

    // Finite or the default; finite and inside the bound or the bound.
    public static float Clamped(float depth) =>
        !float.IsFinite(depth) ? DefaultDepthDB : Math.Min(Math.Max(depth, MinDepthDB), MaxDepthDB);

    /// <summary>
    /// Matching ignores case, so trigger entries that differ only in case name the same app.
    /// </summary>
    public bool IsTrigger(string appKey) => Triggers.Any(t => string.Equals(t, appKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Trigger lists are compared in order and case-sensitively, unlike IsTrigger, so reordering
    /// the triggers makes two settings differ.
    /// </summary>
    public bool SameAs(DuckSettings? other) =>
        other is not null && Enabled == other.Enabled && DepthDB == other.DepthDB
        && Triggers.Count == other.Triggers.Count && Triggers.SequenceEqual(other.Triggers);

    // The saved form. Null when the node is not an object. Individually wrong fields keep their
    // defaults rather than failing the whole load.
    public static DuckSettings? Decode(JsonNode? node)
    {
        if (node is not JsonObject obj) return null;
        var enabled = false;
        var triggers = new List<string>();
        // The depth arrives DEFAULTED and clamped: a NaN, an infinite or a negative saved depth
        // loads as a finite value in range.
        var depth = DefaultDepthDB;
        if (obj["enabled"] is JsonValue e && e.TryGetValue(out bool b)) enabled = b;
        // One non-string element discards the whole array and leaves no triggers, rather than
        // keeping the good entries.
        if (obj["triggers"] is JsonArray arr)
        {
            var strings = new List<string>();
            var allStrings = true;
            foreach (var item in arr)
            {
                if (item is JsonValue v && v.TryGetValue(out string? s) && s is not null) strings.Add(s);
                else { allStrings = false; break; }
            }
            if (allStrings) triggers = strings;
        }
        // A double too large for a float casts to infinity, which the constructor turns into the
        // default depth.
        if (obj["depthDB"] is JsonValue dv && dv.TryGetValue(out double d)) depth = (float)d;
        return new DuckSettings(enabled, triggers, depth);
    }

    public JsonObject ToJson()
    {
        var arr = new JsonArray();
        foreach (var t in Triggers) arr.Add(t);
        return new JsonObject { ["enabled"] = Enabled, ["triggers"] = arr, ["depthDB"] = DepthDB };
    }
}

public static class Duck
{
    // How fast the envelope moves: dB per second toward the target. Fast in, slow out.
    public const float AttackDBPerSecond = 150;
    public const float ReleaseDBPerSecond = 20;
    public const double Tick = 0.025;
    public const int TicksPerDetection = 10;

    /// <summary>
    /// The depth is clamped here too, so a raw value still gives -3 to -30 dB while active.
    /// </summary>
    public static float TargetDB(bool active, float depthDB) => active ? -DuckSettings.Clamped(depthDB) : 0;

    // One slew step: current toward target at the attack rate when descending, the release rate
    // when recovering, clamped so it never overshoots.
    // A non-finite current or a non-positive step lands on the target (or 0 for a non-finite target).
    public static float Slew(float currentDB, float targetDB, double seconds)
    {
        if (!float.IsFinite(currentDB) || !float.IsFinite(targetDB) || seconds is not > 0)
            return float.IsFinite(targetDB) ? targetDB : 0;
        // At the 0.025 s tick, ducking to -12 moves 3.75 dB a tick and arrives in four ticks.
        // Recovering moves 0.5 dB a tick and takes 24 ticks.
        return currentDB > targetDB
            ? Math.Max(targetDB, currentDB - AttackDBPerSecond * (float)seconds)
            : Math.Min(targetDB, currentDB + ReleaseDBPerSecond * (float)seconds);
    }

    // Amplitude factor for a dB value: 0 dB is 1, -20 dB is a tenth, and a non-finite or
    // non-negative value is 1.
    public static float Factor(float db) => float.IsFinite(db) && db < 0 ? MathF.Pow(10, db / ReleaseDBPerSecond) : 1;

    // True while any app in the trigger list is playing.
    public static bool TriggerActive(IReadOnlyCollection<string> triggers, IEnumerable<AppInfo> apps) =>
        triggers.Count != 0
        && apps.Any(a => a.IsPlaying && triggers.Any(t => string.Equals(t, a.Key, StringComparison.OrdinalIgnoreCase)));

    // An app may be ducked when it has a key, is not protected and is not itself a trigger.
    public static bool MayDuck(string appKey, bool isProtected, DuckSettings settings) =>
        !string.IsNullOrEmpty(appKey) && !isProtected && !settings.IsTrigger(appKey);

    /// <summary>
    /// Uses the app's own key and protection flag, so an app with an empty key is never ducked.
    /// </summary>
    public static bool MayDuck(AppInfo app, DuckSettings settings) => MayDuck(app.Key, app.IsProtected, settings);
}
