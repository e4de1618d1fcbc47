/*
 * Small enums for app categories, drop failures, player styles and strip colours.
 */
namespace PelleRix.Win.Core.Model;

public enum AppCategory { Music, Podcast, Video, Game, Call }

public enum AppDropFailure { None, NotAnApp, Protected }

public enum PlayerStyle { Gramophone, Cassette, CD, LaserDisc }

public enum StripColour { Violet, Magenta, Rose, Lime, Slate }
