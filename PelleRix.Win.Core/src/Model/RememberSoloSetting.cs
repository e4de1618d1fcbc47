using System;
using System.Collections.Generic;
using System.Linq;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// How solo writes what it remembers, as the same small rules the names and the console-wide
/// mute settle the same way.
/// </summary>
public static class RememberSoloSetting
{
    /// <summary>
    /// Set the choice. Turning it off forgets the saved list: the rows stay soloed right now,
    /// so nothing is lost, and switching the setting back on can only start from what is
    /// soloed then. Turning it on writes what is soloed now, which is what an app shut today
    /// starts on tomorrow. Reports whether anything changed, so a choice that already reads
    /// that way is not written to disk again.
    /// </summary>
    public static bool Set(SettingsFile file, bool on, IEnumerable<string> soloed)
    {
        // An unchanged choice returns false, so the caller can skip writing the file.
        if (file.RememberSolo == on)
        {
            return false;
        }

        file.RememberSolo = on;
        // Turning off stores an empty list rather than null, so readers never meet a missing list.
        file.Soloed = on ? SoloedToSave(soloed) : new List<string>();
        return true;
    }

    /// <summary>
    /// What the settings file is given to keep: each identifier once, whatever case the rows
    /// are soloed under. The set of soloed rows is compared ignoring case, so naming one row
    /// twice in any writing of it is the same claim and has no business being written twice.
    /// </summary>
    public static List<string> SoloedToSave(IEnumerable<string> soloed)
    {
        // Entries are trimmed and lowercased with the invariant culture, and blanks are dropped.
        // "App.exe " and "app.exe" therefore save as one entry.
        var carried = soloed
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Ordinal sorting makes the same set of soloed rows always write the same list, in any
        // order it arrived.
        carried.Sort(StringComparer.Ordinal);
        return carried;
    }
}
