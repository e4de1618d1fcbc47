using System;
using System.Linq;

namespace PelleRix.Win.Core.Model;

// The 25 equalizer bands: centres at 1000 x 10^(n/10) Hz, from about 50 Hz to 12.5 kHz, and
// their display labels.
public static class EqualizerBands
{
    public const int Count = 25;

    /// <summary>
    /// n runs from -13 to 11. n = -13 gives about 50.1 Hz, n = 0 gives 1 kHz, and n = 11 gives
    /// about 12.59 kHz.
    /// </summary>
    public static readonly double[] Centres =
        Enumerable.Range(-13, Count).Select(n => 1000.0 * Math.Pow(10.0, n / 10.0)).ToArray();

    /// <summary>
    /// Must stay 25 entries in the order of Centres, since SkippedBandLabels reads both with the
    /// same index.
    /// </summary>
    public static readonly string[] Labels =
    {
        "50", "63", "80", "100", "125", "160", "200", "250", "315", "400", "500", "630", "800",
        "1k", "1.25k", "1.6k", "2k", "2.5k", "3.15k", "4k", "5k", "6.3k", "8k", "10k", "12.5k",
    };

    // True when a band's centre is at or above 0.45 x the sample rate, so it is left flat.
    public static bool LeftFlat(double frequency, double sampleRate) =>
        sampleRate > 0 && frequency >= sampleRate * 0.45;
}
