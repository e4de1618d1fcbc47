using System;
using System.Collections.Generic;
using System.Linq;

namespace PelleRix.Win.Core.Model;

// Rate-change alerts need a device that has SETTLED in call mode, not one that is passing through it.
//
// Nothing announces on seeing a rate change. A sink has to hold call mode continuously for the
// settle window before it is reported. Leaving call mode inside the window cancels it silently.
//
// The instant is the caller's argument, so the whole lifecycle tests without sleeping.
public sealed class CallModeTracker(double settleSeconds = CallModeTracker.DefaultSettleSeconds)
{
    public const double DefaultSettleSeconds = 1.0;

    /// <summary>
    /// A negative window becomes 0, and then a device is due at the first Settled call after it
    /// enters.
    /// </summary>
    public double SettleSeconds { get; } = Math.Max(0, settleSeconds);

    readonly HashSet<string> _announced = [];
    readonly Dictionary<string, double> _pending = [];
    readonly List<string> _order = [];   // entry order: a deterministic message list for ties

    // Fold this poll's readings in. A device missing from the readings counts as having left call mode.
    public void Observe(IReadOnlyDictionary<string, bool> callMode, double now)
    {
        foreach (var (uid, inCall) in callMode)
        {
            if (inCall)
            {
                // Already announced or already pending: no second episode until it leaves.
                if (!_announced.Contains(uid) && !_pending.ContainsKey(uid))
                {
                    // The entry instant comes from the first true reading, and later true readings
                    // do not restart the window.
                    _pending[uid] = now;
                    _order.Add(uid);
                }
            }
            else
            {
                _announced.Remove(uid);   // a later call is a new episode
                if (_pending.Remove(uid)) _order.RemoveAll(u => u == uid);
            }
        }
        // Drops state for devices absent from this poll, so a device that disappears and returns
        // starts a fresh window.
        _announced.RemoveWhere(uid => !callMode.ContainsKey(uid));
        foreach (var uid in _pending.Keys.ToList())
            if (!callMode.ContainsKey(uid)) { _pending.Remove(uid); _order.RemoveAll(u => u == uid); }
    }

    // UIDs that have held call mode long enough to announce, in entry order. They are marked
    // announced so they are not reported again until they leave call mode.
    public IReadOnlyList<string> Settled(double now)
    {
        var due = new List<string>();
        foreach (var uid in _order)
            if (_pending.TryGetValue(uid, out var t) && now - t >= SettleSeconds) due.Add(uid);
        foreach (var uid in due) { _pending.Remove(uid); _order.RemoveAll(u => u == uid); _announced.Add(uid); }
        return due;
    }

    public int PendingCount => _pending.Count;
}
