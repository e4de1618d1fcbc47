using System.Collections.Generic;

namespace PelleRix.Win.Core.Model
{
    /// <summary>
    /// The yes/no behind 'the app you just added suits this preset; apply it?'.
    /// </summary>
    public static class PresetSuggestion
    {
        public static readonly string[] EnginePresetNames =
        {
            "Flat", "Voice", "Dance", "Game", "Bass", "Treble", "Rock", "Pop", "Classical",
            "Loudness", "Movie",
        };

        /// <summary>
        /// Offers only for a categorised, undismissed app whose preset exists and whose equalizer
        /// is flat and unnamed or named Flat.
        /// </summary>
        public static bool ShouldOffer(AppCategory? category, EqualizerSetting heard, bool dismissed,
                                       IEnumerable<string> availablePresets = null)
        {
            if (category == null || dismissed)
            {
                return false;
            }
            AppCategory known = category.Value;
            // No prompt is offered for a preset that is missing from the list given.
            if (!known.HasSuggestedPreset(availablePresets))
            {
                return false;
            }
            // Only an app whose equalizer is still flat is asked about; one already set up
            // is left alone.
            return (heard.PresetName == null || heard.PresetName == "Flat") && heard.IsFlat;
        }
    }
}
