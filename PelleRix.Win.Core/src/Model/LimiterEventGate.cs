using System;
using System.Collections.Generic;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// Turns the latched clip lamps, read on every 50 ms meter tick, into one event per clip: a key
/// raises when it becomes clipped, stays quiet while it stays clipped, and may raise again once
/// it has cleared (the lamp is cleared by hand, or its strip went away). A lamp cleared and at
/// once lit again by music that still clips is the same clip, so a key raises at most once per
/// <see cref="RearmSeconds"/>; one that comes back sooner raises when that time is up.
/// </summary>
public sealed class LimiterEventGate
{
    public const double RearmSeconds = 5;

    private readonly HashSet<string> _raised = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _raisedAt = new(StringComparer.Ordinal);

    /// Keys arrive lower-cased from the caller. Returns only the keys that should raise a new event.
    public IEnumerable<string> Update(IEnumerable<string> clippedKeys, double nowSeconds)
    {
        var clipped = new HashSet<string>(clippedKeys, StringComparer.Ordinal);
        // A key that is no longer clipped has cleared and may raise again.
        _raised.IntersectWith(clipped);
        var raise = new List<string>();
        foreach (var key in clipped)
        {
            if (_raised.Contains(key)) continue;
            if (_raisedAt.TryGetValue(key, out var at) && nowSeconds - at < RearmSeconds) continue;
            _raised.Add(key);
            _raisedAt[key] = nowSeconds;
            raise.Add(key);
        }
        return raise;
    }
}
