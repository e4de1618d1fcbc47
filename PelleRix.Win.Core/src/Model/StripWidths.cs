namespace PelleRix.Win.Core.Model;

/// <summary>
/// The fader strip's column widths, one place. They only pay off together: a
/// ratio row wider than its title budget truncates it into "10:…", and a strip
/// that outgrows its column falls out of the console's fixed height.
/// </summary>
public static class StripWidths
{
    public const double Full = 196;

    /// <summary>
    /// Narrow, not compact: the meter and the fader survive, and only the
    /// secondary controls give way. One chip, so one chip's label has to fit.
    /// </summary>
    public const double Narrow = 132;

    public const double Chrome = 18;

    public const double LevelBlock = 108;

    /// <summary>"Press 10:1 down" is the widest chip+key row a narrow strip shows.</summary>
    public const double NarrowWidestRow = 88;

    public const double SoloSafeKey = 84;
    public const int FullChips = 3;

    public const int NarrowChips = 1;

    public static double Width(bool narrow) => narrow ? Narrow : Full;

    /// <summary>
    /// Full gives 196 - 18 = 178 usable, and Narrow gives 132 - 18 = 114.
    /// </summary>
    public static double Inside(bool narrow) => Width(narrow) - Chrome;

    public static int ChipsShown(bool narrow) => narrow ? NarrowChips : FullChips;
}
