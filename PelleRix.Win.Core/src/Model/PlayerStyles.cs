using System;
using System.Collections.Generic;
using System.Linq;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// The four players, in one fixed order. The order is also the order they cycle in, and the
/// setting that remembers the pick is read against it: a name the settings file does not
/// know comes back as the default, so a player that goes away between releases does not
/// strand anyone on a screen that no longer exists.
/// </summary>
/// <remarks>
/// This lives beside the model rather than in the shell because every bit of it is decided
/// without an audio device or a screen - which is why the art's numbers do too.
/// </remarks>
public static class PlayerStyles
{
    /// <summary>
    /// Every player, in the order they cycle.
    /// </summary>
    public static readonly IReadOnlyList<PlayerStyle> All =
    [
        PlayerStyle.Gramophone,
        PlayerStyle.Cassette,
        PlayerStyle.CD,
        PlayerStyle.LaserDisc,
    ];

    /// <summary>
    /// The name shown on the player and in the menu.
    /// </summary>
    public static string Title(PlayerStyle style) => style switch
    {
        PlayerStyle.Cassette => "Cassette",
        PlayerStyle.CD => "CD",
        PlayerStyle.LaserDisc => "Laser Disc",
        _ => "Gramophone",
    };

    /// <summary>
    /// The player a setting names. Not case sensitive, and "Laser Disc" and "LaserDisc" are
    /// both the same player. Anything else - an empty line, a name from a later release,
    /// something typed by hand - is the default, so the worst a setting can do is leave it
    /// where it started.
    /// </summary>
    public static PlayerStyle Parse(string? raw)
    {
        // Null, empty and whitespace-only settings all land on the default without being compared.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return PlayerStyle.Gramophone;
        }

        // The writer and the reader may not be running the same release, so the spaces in a
        // name are taken out of both before they are compared.
        var asked = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray());
        foreach (var candidate in All)
        {
            // The shown title has its spaces removed, so "Laser Disc" becomes "LaserDisc". The
            // enum name is also accepted, so either spelling in a settings file matches.
            var name = Title(candidate).Replace(" ", "", StringComparison.Ordinal);
            if (string.Equals(asked, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(asked, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        // The fallback is the same player Title falls back to, so an unknown setting and an
        // unknown enum value both show Gramophone.
        return PlayerStyle.Gramophone;
    }
}
