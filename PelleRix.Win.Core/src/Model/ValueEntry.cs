using System;
using System.Globalization;

namespace PelleRix.Win.Core.Model;

/// <summary>Values typed into a control.</summary>
public static class ValueEntry
{
    /// <summary>
    /// A signed dB value within ±<paramref name="range"/>: "+3", "-1.5 dB" and the "−" the console
    /// shows all read. Null when the text is not a number or lies outside the range.
    /// </summary>
    public static float? SignedDB(string text, float range)
    {
        var t = text.Trim().Replace('\u2212', '-');
        if (t.EndsWith("db", StringComparison.OrdinalIgnoreCase)) t = t[..^2].TrimEnd();
        if (!float.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value)) return null;
        return Math.Abs(value) <= range ? value : null;
    }
}
