using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// What the tray mixer shows and does, without WinUI: the heading, the switch
/// states and the first-output rule.
/// </summary>
public static class TrayMixerLogic
{
    public const string EmptyText = "Nothing is playing right now.";
    public const string ScenesHelp = "Recall a scene or save the console as one";
    public const string FixHelp = "Try the failing routes again; if one still fails, the console opens to show why";

    /// <summary>
    /// Either the lock or a pause turns routing off.
    /// </summary>
    public static bool RoutingOff(bool locked, bool paused) => paused || locked;

    public static string Heading(bool locked, bool paused)
        => locked ? "Routing off" : paused ? "Routing paused" : "Playing now";

    public static string PauseTitle(bool paused) => paused ? "Resume Routing" : "Pause Routing";

    public static string PauseHelp(bool locked, string? shortcut)
        => locked ? "Routing is off until PelleRix is licensed" : WithShortcut("Pause or resume routing", shortcut);

    public static string PlayerHelp(string? shortcut) => WithShortcut("Open the Now Playing player", shortcut);

    public static string VisualsHelp(bool on, string? shortcut)
        => WithShortcut(on ? "Visualizer on: click to close it" : "Open the Visualizer", shortcut);

    public static string ConsoleHelp(string? shortcut) => WithShortcut("Open the console", shortcut);

    private static string WithShortcut(string text, string? shortcut)
        => shortcut is null ? text : $"{text} ({shortcut})";

    /// <summary>
    /// The routes in one canonical form for comparison: the scene file's own
    /// encoding, so two route sets compare by what the file would store.
    /// </summary>
    public static string RoutesFingerprint(IEnumerable<AppRoutePreference> routes)
        => SceneFile.EncodeRoutes(routes).ToJsonString();

    /// <summary>Whether a saved scene still describes what is routed right now.</summary>
    public static bool IsCurrent(ConsoleScene scene, IEnumerable<AppRoutePreference> current)
        => RoutesFingerprint(scene.Routes) == RoutesFingerprint(current);

    public static string SceneTitle(IReadOnlyList<ConsoleScene> scenes, IEnumerable<AppRoutePreference> current)
    {
        if (scenes.Count == 0)
        {
            return "Scenes";
        }
        // Computed once. If several scenes match, the first in list order names the title.
        var now = RoutesFingerprint(current);
        foreach (var scene in scenes)
        {
            if (RoutesFingerprint(scene.Routes) == now)
            {
                return "Scene: " + scene.Name;
            }
        }
        return "Scenes";
    }

    /// <summary>What the outputs menu shows beside the second sender's button.</summary>
    public static string OutputLabel(IReadOnlyList<(string Uid, string Name)> outputs, string? defaultDeviceName)
    {
        string systemDefault = defaultDeviceName is null
            ? "System Default"
            : "System Default (" + defaultDeviceName + ")";
        if (outputs.Count == 0)
        {
            return systemDefault;
        }
        // The "@system-default" entry shows the System Default label, including the device name
        // when one is known.
        return string.Join(" + ", outputs.Select(o => o.Uid == "@system-default" ? systemDefault : o.Name));
    }

    public static string OutputHelp(string appName, int outputCount)
        => outputCount > 1
            ? "Choose the first output; the others stay. Add or remove outputs on the console."
            : "Choose where " + appName + " plays";

    public sealed record OutputMenuItem(string? Uid, string Name, bool Checked);

    /// <summary>The tray's menu: System Default first, then the devices, the first checked.</summary>
    public static IReadOnlyList<OutputMenuItem> OutputMenu(string? firstUid, IEnumerable<(string Uid, string Name)> devices)
    {
        // Null, empty and "@system-default" all mean System Default. The null-uid item stands for
        // it.
        bool systemChecked = string.IsNullOrEmpty(firstUid) || firstUid == "@system-default";
        var items = new List<OutputMenuItem> { new(Uid: null, "System Default", systemChecked) };
        foreach (var (uid, name) in devices)
        {
            items.Add(new OutputMenuItem(uid, name, string.Equals(uid, firstUid, System.StringComparison.OrdinalIgnoreCase)));
        }
        return items;
    }

    /// <summary>
    /// The tray's first-output rule on the sender's own preference: swap with
    /// the chosen extra output (a one-output menu reads as the per-output
    /// settings it edits), promote a device into a now-empty route, or clear a
    /// route nothing is set on. Null uid is System Default.
    /// </summary>
    public static FirstOutputChange SetFirstOutput(AppRoutePreference pref, string? uid, string? name)
    {
        // With no extras this is a fresh list not attached to pref, so the search below finds
        // nothing.
        var outputs = pref.ExtraOutputs ?? new List<RouteOutput>();
        if (uid is not null)
        {
            if (string.Equals(uid, pref.DeviceUID, System.StringComparison.OrdinalIgnoreCase))
            {
                return FirstOutputChange.Unchanged;
            }
            int idx = outputs.FindIndex(o => string.Equals(o.Uid, uid, System.StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                // The first output's fields are saved before being overwritten, because the old
                // first output takes the extra's slot.
                var replacement = outputs[idx];
                string oldUid = pref.DeviceUID;
                string? oldName = pref.DeviceName;
                float? oldVol = pref.DeviceVolume;
                var oldEq = pref.Equalizer;
                var oldCompare = pref.Compare;
                pref.DeviceUID = replacement.Uid;
                pref.DeviceName = replacement.Name;
                pref.DeviceVolume = replacement.Volume;
                pref.Equalizer = replacement.Equalizer;
                pref.Compare = replacement.Compare;
                if (string.IsNullOrEmpty(oldUid))
                {
                    outputs.RemoveAt(idx);
                }
                else
                {
                    replacement.Uid = oldUid;
                    replacement.Name = oldName;
                    replacement.Volume = oldVol;
                    replacement.Equalizer = oldEq;
                    replacement.Compare = oldCompare;
                }
                return FirstOutputChange.Changed;
            }
            // A device that is not an extra takes over only uid and name. Volume, equalizer and
            // compare stay as they were.
            pref.DeviceUID = uid;
            pref.DeviceName = name;
            return FirstOutputChange.Changed;
        }
        // Nothing else is set here: at most one output, every equalizer flat, volume within 0.001
        // of 1, unmuted and balance centred. The !(x > 0.001) form also treats NaN as unset.
        if (pref.Outputs.Count <= 1
            && !pref.Outputs.Any(o => !o.EffectiveEqualizer.IsFlat)
            && !(System.Math.Abs(pref.Volume - 1f) > 0.001)
            && !pref.IsMuted
            && !(System.Math.Abs(pref.EffectiveBalance) > 0.001))
        {
            return FirstOutputChange.ClearRoute;
        }
        if (pref.DeviceUID == "@system-default")
        {
            return FirstOutputChange.Unchanged;
        }
        pref.DeviceUID = "@system-default";
        pref.DeviceName = "System Default";
        return FirstOutputChange.Changed;
    }

    /// <summary>The tray's banner extra for a routing failure; empty means no banner.</summary>
    public static string FixText(IReadOnlyList<string> failingNames) => failingNames.Count switch
    {
        0 => "",
        1 => "Routing for " + failingNames[0] + " could not start.",
        _ => $"Routing for {failingNames.Count} apps could not start."
    };
}
