using System.Collections.Generic;

namespace PelleRix.Win.Core.Model
{
    /// <summary>
    /// The settings-file transitions for sync speakers and their clock master, and the phrases
    /// the menu and its reports use for them, so there is exactly one rendering of each wording.
    /// </summary>
    public static class AlignmentRules
    {
        /// <summary>The line reported when the clock master cannot change while Show Lock is on.</summary>
        public const string ClockMasterRefusedLine = "Clock Master: not while Show Lock is on";

        /// <summary>
        /// SetAlignOutputs: the line to report, or null when the transition changed nothing.
        /// </summary>
        public static string SetAlignOutputs(SettingsFile file, bool on)
        {
            // No change returns null, so setting the same state twice reports nothing.
            if (on == file.AlignOutputs)
            {
                return null;
            }
            file.AlignOutputs = on;
            return on ? "speaker sync on" : "speaker sync off";
        }

        /// <summary>SpeakerDelay: the remembered own delay, 0 when none is stored.</summary>
        public static int SpeakerDelay(SettingsFile file, string uid)
        {
            return file.SpeakerDelays.TryGetValue(uid, out int v) ? v : 0;
        }

        /// <summary>
        /// SetSpeakerDelay: stores a clamped own delay, removes a zero one, and reports the
        /// line in milliseconds; no report when nothing changed.
        /// </summary>
        public static string SetSpeakerDelay(SettingsFile file, string uid, string name, int ms)
        {
            int clamped = SpeakerCalibration.ClampSpeakerDelay(ms);
            // An empty uid is ignored. An absent entry reads as 0, so setting 0 on it reports
            // nothing.
            if (string.IsNullOrEmpty(uid) || clamped == SpeakerDelay(file, uid))
            {
                return null;
            }
            // Zero is never stored, because an absent entry already reads as 0.
            if (clamped == 0)
            {
                file.SpeakerDelays.Remove(uid);
            }
            else
            {
                file.SpeakerDelays[uid] = clamped;
            }
            // A speaker without a name is reported by its uid.
            string label = string.IsNullOrEmpty(name) ? uid : name;
            return clamped != 0 ? $"{label}: own delay {clamped} ms" : label + ": own delay removed";
        }

        /// <summary>
        /// ApplyCalibration: clamps and stores every measured delay, zero removing it, and
        /// turns sync off (its delays stay remembered); returns the summary line. The same
        /// clamp the type-a-number field applies, whatever was measured.
        /// </summary>
        public static string ApplyCalibration(SettingsFile file, IReadOnlyDictionary<string, int> delays,
                                              IReadOnlyDictionary<string, string> names)
        {
            foreach (var pair in delays)
            {
                // Empty keys are skipped rather than stored.
                if (pair.Key.Length == 0)
                {
                    continue;
                }
                int clamped = SpeakerCalibration.ClampSpeakerDelay(pair.Value);
                if (clamped == 0)
                {
                    file.SpeakerDelays.Remove(pair.Key);
                }
                else
                {
                    file.SpeakerDelays[pair.Key] = clamped;
                }
            }
            // Manual sync off: the measured delays are stored, nothing engages.
            file.AlignOutputs = false;
            // The summary receives the delays as measured, not the clamped values that were
            // stored.
            return SpeakerCalibration.Summary(delays, names);
        }

        public static string RouteClockLine(RouteClockMode mode)
        {
            return "route clock: " + RouteClock.Title(mode);
        }

        /// <summary>
        /// SetClockMaster: "" selects automatic, a device uid a specific speaker; the second
        /// value is the line to report, null when nothing changed.
        /// </summary>
        public static (bool accepted, string line) SetClockMaster(SettingsFile file, string uid, string name)
        {
            // Checked before Show Lock, so selecting the current master is accepted even while
            // locked.
            if (uid == file.ClockMaster)
            {
                return (true, null);
            }
            if (file.ShowLock)
            {
                return (false, ClockMasterRefusedLine);
            }
            file.ClockMaster = uid;
            // An empty uid means automatic; a named speaker falls back to its uid when it has no
            // name.
            string label = uid.Length == 0 ? "automatic (built-in)" : (string.IsNullOrEmpty(name) ? uid : name);
            return (true, "Clock Master: " + label);
        }

        /// <summary>
        /// The clock master's availability: while AnchorOutput is on and Show Lock is off.
        /// </summary>
        public static bool ClockMasterEnabled(SettingsFile file)
        {
            return file.AnchorOutput && !file.ShowLock;
        }

        /// <summary>"name…", with the value in parentheses once nonzero.</summary>
        public static string DelayMenuHeader(string name, int ms)
        {
            // Zero or negative values show the bare name.
            return ms <= 0 ? $"{name}…" : $"{name}… ({ms} ms)";
        }

        /// <summary>The delay dialog's title for an output.</summary>
        public static string DelayDialogTitle(string name)
        {
            return "Delay for " + name + " (ms)";
        }
    }
}
