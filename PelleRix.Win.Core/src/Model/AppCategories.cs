using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace PelleRix.Win.Core.Model
{
    /// <summary>
    /// What a captured app is for, and which preset that suggests.
    /// </summary>
    /// <remarks>
    /// The evidence is this product's own catalogue of bundle identifiers first, with the
    /// store category as a fallback. An app with no evidence answers nothing, and a caller
    /// without an answer keeps the behaviour it has today.
    /// </remarks>
    public static class AppCategories
    {
        /// <summary>Declaration order, the same order every presented list uses: music, podcasts, films, games, calls.</summary>
        public static readonly AppCategory[] All =
        {
            AppCategory.Music, AppCategory.Podcast, AppCategory.Video, AppCategory.Game, AppCategory.Call
        };

        /// <summary>The persisted configuration's raw word for a category. Do not change these.</summary>
        public static string RawValue(this AppCategory category)
        {
            // These words are what FromRawValue reads back; renaming one makes saved entries
            // decode to nothing.
            switch (category)
            {
                case AppCategory.Music:
                    return "music";

                case AppCategory.Podcast:
                    return "podcast";

                case AppCategory.Video:
                    return "video";

                case AppCategory.Game:
                    return "game";

                case AppCategory.Call:
                    return "call";

                // Reached only by an enum value outside the five declared categories.
                default:
                    throw new ArgumentOutOfRangeException(nameof(category));
            }
        }

        /// <summary>The configuration's reading of a raw word, or nothing for a word this build does not know.</summary>
        public static AppCategory? FromRawValue(string raw)
        {
            foreach (AppCategory category in All)
            {
                // Matching through RawValue means a category needs only an entry in All and in
                // RawValue to be readable.
                if (category.RawValue() == raw)
                {
                    return category;
                }
            }
            return null;
        }

        /// <summary>The configuration's reading of one JSON node: a value that is not a known word yields nothing rather than failing.</summary>
        public static AppCategory? Decode(JsonNode node)
        {
            // A null node, a number, an object or an unknown word all yield null rather than
            // throwing.
            return (node as JsonValue) is JsonValue value && value.TryGetValue<string>(out string raw)
                ? FromRawValue(raw)
                : null;
        }

        /// <summary>What the categories section is about, for the sentence that leads with the noun.</summary>
        public static string Title(this AppCategory category)
        {
            switch (category)
            {
                case AppCategory.Music:
                    return "music";

                case AppCategory.Podcast:
                    return "podcasts and spoken word";

                case AppCategory.Video:
                    return "films and video";

                case AppCategory.Game:
                    return "games";

                case AppCategory.Call:
                    return "calls";

                default:
                    throw new ArgumentOutOfRangeException(nameof(category));
            }
        }

        /// <summary>The engine's own list entry for this category, exactly as in its preset data.</summary>
        public static string SuggestedPresetName(this AppCategory category)
        {
            switch (category)
            {
                case AppCategory.Music:
                    return "Loudness";

                // Podcasts and calls share the Voice preset.
                case AppCategory.Podcast:
                    return "Voice";

                case AppCategory.Video:
                    return "Movie";

                case AppCategory.Game:
                    return "Game";

                case AppCategory.Call:
                    return "Voice";

                default:
                    throw new ArgumentOutOfRangeException(nameof(category));
            }
        }

        /// <summary>True when <see cref="SuggestedPresetName"/> is actually present among the engine's presets; call sites should gate the prompt's wording on this rather than assuming it.</summary>
        public static bool HasSuggestedPreset(this AppCategory category,
                                              IEnumerable<string> availablePresets = null)
        {
            string name = category.SuggestedPresetName();
            // Without a list the engine's own names are used. The match is exact and
            // case-sensitive.
            return (availablePresets ?? PresetSuggestion.EnginePresetNames).Contains(name);
        }

        /// <summary>Why the suggestion exists, phrased as what it hears like rather than what it does.</summary>
        public static string Reason(this AppCategory category)
        {
            switch (category)
            {
                case AppCategory.Music:
                    return "fuller bass and treble when listening quietly";

                case AppCategory.Podcast:
                    return "clearer speech, less rumble";

                case AppCategory.Video:
                    return "clearer dialogue with a little weight underneath";

                case AppCategory.Game:
                    return "footsteps and effects stand out";

                case AppCategory.Call:
                    return "clearer voices, less rumble";

                default:
                    throw new ArgumentOutOfRangeException(nameof(category));
            }
        }

        /// <summary>
        /// Every entry here is lowercase, as Classify compares against a lowercased id.
        /// </summary>
        private static readonly string[] NeverSuggested =
        {
            // Browsers: a tab is rarely music, and what it does play belongs to the page.
            "com.google.chrome", "org.mozilla.firefox", "com.apple.safari", "com.microsoft.edgemac",
            "com.brave.browser", "company.thebrowser.browser", "com.operasoftware.opera",
            "com.vivaldi.vivaldi",
            // Production software: EQ would be actively unwanted while using it.
            "com.apple.garageband10", "com.apple.logic10", "com.ableton.live",
        };

        /// <summary>
        /// The bundle identifier first, the store category only when the identifier is not
        /// known. An identifier suggests nothing at all when it is a browser or a production
        /// tool, whatever the store said.
        /// </summary>
        public static AppCategory? Classify(string bundleID, string appStoreCategory)
        {
            // Lowercased so matching ignores case; a null id becomes empty and matches nothing.
            string id = (bundleID ?? "").ToLowerInvariant();
            // Checked before Known and the store category, so a browser or production tool never
            // gets a suggestion.
            if (Matches(id, NeverSuggested))
            {
                return null;
            }
            // The first category whose list matches wins, so list order matters if an id is ever
            // in two lists.
            foreach ((AppCategory category, string[] ids) in Known)
            {
                if (Matches(id, ids))
                {
                    return category;
                }
            }
            // Only the ending is read. E.g. anything ending in "-games" or ".games" is a game.
            string store = (appStoreCategory ?? "").ToLowerInvariant();
            // A store category is only consulted for the categories it can tell apart without
            // a finer list than this product carries.
            if (store.EndsWith("-games", StringComparison.Ordinal)
                || store.EndsWith(".games", StringComparison.Ordinal))
            {
                return AppCategory.Game;
            }
            if (store.EndsWith(".music", StringComparison.Ordinal))
            {
                return AppCategory.Music;
            }
            // Entertainment is treated as video.
            if (store.EndsWith(".video", StringComparison.Ordinal)
                || store.EndsWith(".entertainment", StringComparison.Ordinal))
            {
                return AppCategory.Video;
            }
            return null;
        }

        private static bool Matches(string id, string[] list)
        {
            foreach (string entry in list)
            {
                // A prefix must end at a dot: "com.apple.music.helper" matches "com.apple.music",
                // but "com.apple.musicx" does not.
                if (id == entry || id.StartsWith(entry + ".", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static readonly (AppCategory category, string[] ids)[] Known =
        {
            (AppCategory.Music, new[] { "com.spotify.client", "com.apple.music", "com.tidal.desktop",
                "com.amazon.music", "com.deezer.deezer-desktop", "com.plexapp.plexamp", "com.pandora.desktop",
                "com.soundcloud.desktop" }),
            (AppCategory.Podcast, new[] { "com.apple.podcasts", "com.audible.iphone", "com.apple.voicememos",
                "com.apple.books" }),
            (AppCategory.Video, new[] { "org.videolan.vlc", "com.apple.tv", "com.apple.quicktimeplayerx",
                "com.colliderli.iina", "tv.plex.desktop", "com.plexapp.plexmediaplayer", "com.netflix.netflix",
                "com.disney.disneyplus", "com.amazon.aiv.aivapp", "com.firecore.infuse", "io.mpv" }),
            (AppCategory.Game, new[] { "com.valvesoftware.steam" }),
            (AppCategory.Call, new[] { "us.zoom.xos", "com.microsoft.teams2", "com.microsoft.teams",
                "com.hnc.discord", "com.apple.facetime", "com.tinyspeck.slackmacgap", "net.whatsapp.whatsapp",
                "com.apple.ichat", "com.skype.skype", "com.cisco.webexmeetingsapp" }),
        };
    }
}
