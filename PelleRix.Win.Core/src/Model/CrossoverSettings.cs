using System;
using System.Linq;
using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.Core.Model;

// Reads and writes the saved crossover of a route's devices.
public static class CrossoverSettings
{
    /// <summary>
    /// The main device is checked first, so if an extra output shares its UID, the main device's
    /// crossover is returned. UIDs match ignoring case, and an empty main or extra UID never
    /// matches.
    /// </summary>
    public static Crossover? CrossoverFor(this AppRoutePreference p, string uid)
    {
        if (!string.IsNullOrEmpty(p.DeviceUID) && string.Equals(uid, p.DeviceUID, StringComparison.OrdinalIgnoreCase))
            return p.DeviceCrossover;
        var o = p.ExtraOutputs?.FirstOrDefault(
            o => !string.IsNullOrEmpty(o.Uid) && string.Equals(o.Uid, uid, StringComparison.OrdinalIgnoreCase));
        return o?.Crossover;
    }

    // Persists a crossover for one of the preference's devices. False when no device with that
    // identity is chosen.
    public static bool SetCrossover(this AppRoutePreference p, Crossover crossover, string uid)
    {
        if (!string.IsNullOrEmpty(p.DeviceUID) && string.Equals(uid, p.DeviceUID, StringComparison.OrdinalIgnoreCase))
        {
            p.DeviceCrossover = crossover;
            return true;
        }

        // Extras are searched in list order, and only the first match is set.
        var o = p.ExtraOutputs?.FirstOrDefault(o => string.Equals(o.Uid, uid, StringComparison.OrdinalIgnoreCase));
        if (o is null) return false;
        o.Crossover = crossover;
        return true;
    }
}
