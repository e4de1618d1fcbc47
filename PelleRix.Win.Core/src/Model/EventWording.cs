/*
 * Turns event facts into the log's fixed sentences, each a stateless method that returns a new
 * string. Names, counts and reasons go in as given, without checks or escaping. A flag either
 * picks one of two whole sentences or, for a connection, the word output or input.
 */
using System.Collections.Generic;
using System.Linq;

namespace PelleRix.Win.Core.Model;

/// <summary>The event log's sentences, one place for each, so the console and the drawer agree.</summary>
public static class EventWording
{
    public static string ShowLock(bool on) => on ? "Show Lock on: routing changes are held" : "Show Lock off";

    /// <summary>
    /// With zero deferred the budget is not shown; deferred 3 with budget 4 gives "3 app(s) wait:
    /// at most 4 routes run at once".
    /// </summary>
    public static string Budget(int deferred, int budget) =>
        deferred == 0 ? "every app is routed again" : $"{deferred} app(s) wait: at most {budget} routes run at once";

    public static string CouldNotRoute(string app, string device, string why) => $"Could not route {app} to {device}: {why}";

    public static string Rebuilt(string app, string device, string why) => $"{app} on {device} rebuilt: {why}";

    public static string Routed(string app, string device) => $"{app} routed to {device}";

    public static string Dropped(string app, string device, string why) => $"{app} on {device} dropped: {why}";

    /// <summary>
    /// The count goes in as given, so a count of 1 reads "(1 app(s))".
    /// </summary>
    public static string SceneRecalled(string name, int count) => $"Scene \"{name}\" recalled ({count} app(s))";

    public static string Licence(bool locked) => locked ? "Licence: routing locked" : "Licence: routing unlocked";

    public static string Paused(bool paused) => paused ? "Routing paused" : "Routing resumed";

    public static string Sleep(bool asleep) => asleep ? "Windows is going to sleep: routes stopped" : "Windows woke: routing again";

    /// <summary>
    /// For example ("Speakers", true, "USB") gives "Speakers connected (output, USB)".
    /// </summary>
    public static string DeviceConnected(string name, bool isOutput, string transport) =>
        $"{name} connected ({(isOutput ? "output" : "input")}, {transport})";

    /// <summary>Each affected app with the outputs it still plays on, or that it fell silent.</summary>
    public static string DeviceDisconnected(string name, IReadOnlyList<(string app, IReadOnlyList<string> remaining)> affected) =>
        $"{name} disconnected" + string.Concat(affected.Select(a =>
            a.remaining.Count == 0 ? $"; {a.app} has no output left" : $"; {a.app} still plays on {string.Join(", ", a.remaining)}"));

    public static string LimiterHolding(string app) => $"{app}: the limiter is holding the level down";
}
