using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace PelleRix.Win.Core.Model;

/// <summary>
/// The part of the console's settings file that arrived after the version it was born in,
/// so one decoder and one encoder serve every load and the save, and no reader forgets
/// a feature the next writer then throws away.
///
/// What lives here rather than on <see cref="AppSettings"/>: anything with a shape of its own
/// (per-strip styles, a list of app keys, a map of delays), so AppSettings keeps to the values
/// it sets and reads. Nothing here touches the network, the clock or a file — it is bytes to
/// memory to bytes.
/// </summary>
public static class SettingsExtras
{
    /// <summary>Reads the document the way the console's loader does.</summary>
    /// <param name="obj">the parsed root — the caller has already decided it is an object</param>
    /// <param name="file">the file to fill in</param>
    /// <param name="log">receives the sentences this reader logs, when given one</param>
    /// <returns>false only when the scene list is not a list: the caller then keeps its
    /// defaults</returns>
    public static bool Decode(JsonObject obj, SettingsFile file, System.Action<string>? log = null)
    {
        // A broken scene does not cost the others: each object is decoded on its own, the rest
        // come through.
        try
        {
            // DecodeList hands back null when "scenes" is not a list; skipped counts the scene
            // objects it could not decode.
            var scenes = SceneFile.DecodeList(obj["scenes"], out var skipped);
            if (scenes is null)
            {
                log?.Invoke("settings: scenes is not a list");
                // Returning before anything is assigned leaves the caller's scenes as they were,
                // which is what the false result promises.
                return false;
            }
            file.Scenes = scenes;
            if (skipped > 0)
                log?.Invoke($"settings: {skipped} unreadable scene(s) dropped");
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            log?.Invoke("settings: scenes not readable, none used: " + ex.Message);
            // A thrown exception, unlike a non-list value, replaces the scenes with an empty list
            // rather than keeping the caller's.
            file.Scenes = new List<ConsoleScene>();
        }

        // The solo state from the same file: the per-app safe overrides and whether solo is
        // restored on launch. Read apart from the scenes, so a broken scene list cannot cost it.
        try
        {
            file.SoloSafe = ReadBoolMap(obj["soloSafe"]);
            // Absent, null or non-boolean values all read as off.
            file.RememberSolo = ReadBool(obj["rememberSolo"]) == true;

            // The soloed set, lower-cased and without repeats.
            file.Soloed = ReadStringList(obj["soloed"]);
            // The ducking block, decoded by its own type.
            file.Duck = DuckSettings.Decode(obj["duck"]);

            // Per-strip style: empty keys and plain styles are not kept.
            file.Strips = new Dictionary<string, StripStyle>(StringComparer.Ordinal);
            // A "strips" value that is not an object gives no styles at all.
            if (obj["strips"] is JsonObject strips)
            {
                foreach (var kv in strips)
                {
                    if (kv.Key.Length == 0) continue;
                    var style = StripStyle.Decode(kv.Value);
                    // Keys are lower-cased, so "Foo" and "foo" collapse into one entry and the
                    // later one in the document wins.
                    if (style is not null && !style.IsPlain) file.Strips[kv.Key.ToLowerInvariant()] = style;
                }
            }

            // Levelled outputs: a file that says nothing means on.
            file.AlignOutputs = ReadBool(obj["alignOutputs"]) ?? true;
            // Measured alignment delays: a reading made on this computer between sessions, so the
            // level does not wait for a fresh mic test on every launch.
            file.SpeakerDelays = SpeakerCalibration.DecodeSpeakerDelays(obj["speakerDelays"]);

            // Output anchoring. An absent key means on; the anchor names are kept only when they
            // are not empty.
            file.AnchorOutput = ReadBool(obj["anchorOutput"]) ?? true;
            // ReadString gives null for anything but a JSON string, so a number here is read as
            // "".
            file.EverythingElse = ReadString(obj["everythingElse"]) ?? "";
            var previous = ReadString(obj["anchorPrevious"]);
            // Empty is stored as null, matching the encode, which writes these two keys only when
            // they are non-empty.
            file.AnchorPrevious = string.IsNullOrEmpty(previous) ? null : previous;
            var anchored = ReadString(obj["anchoredTo"]);
            file.AnchoredTo = string.IsNullOrEmpty(anchored) ? null : anchored;
            file.AnchorMovedSystemOutput = ReadBool(obj["anchorMovedSystemOutput"]) == true;

            // The settings lock — ignored unless it is exactly true, so a file that never heard
            // of it, or one that was hand-edited into something the encoder never writes, comes
            // up off rather than half-on.
            file.ShowLock = ReadBool(obj["showLock"]) == true;

            // Which app clocks; an empty value names none.
            file.ClockMaster = ReadString(obj["clockMaster"]) ?? "";
            file.RouteClockMode = RouteClock.ModeFrom(ReadString(obj["routeClock"]));

            // Hot-key control. An absent block keeps the built-in defaults; a readable one
            // replaces them, and an unreadable one is kept as it was read so the save writes it
            // back unchanged instead of writing over it.
            file.HotKeys = null;
            // Both are cleared first, so a file object reused across loads carries no hot-key
            // block from an earlier read.
            file.HotKeysUnreadable = null;
            if (obj["hotKeys"] is { } hotKeyNode)
            {
                // HotKeyRules decodes from text, hence the round trip through ToJsonString.
                var decoded = HotKeyRules.Decode(hotKeyNode.ToJsonString());
                if (decoded.Readable)
                    file.HotKeys = decoded.Bindings;
                else
                    // Kept as it was read; this build binds its own keys for this run.
                    file.HotKeysUnreadable = hotKeyNode.DeepClone();
            }
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            // Fields assigned before the exception keep what they read; the ones after it keep
            // what the file object already held.
            log?.Invoke("settings: feature state not readable, defaults used: " + ex.Message);
        }

        // True even when the block above failed: only a scene value that is not a list gives
        // false.
        return true;
    }

    /// <summary>Writes those settings the same way the console's save does.</summary>
    /// <param name="node">the root to add them to; its other members are left exactly as read</param>
    /// <param name="file">the values to write</param>
    public static void Encode(JsonObject node, SettingsFile file)
    {
        node["scenes"] = SceneFile.EncodeList(file.Scenes);
        var safeNode = new JsonObject();
        // Keys are written in ordinal order, so the same settings always produce the same text.
        foreach (var kv in file.SoloSafe.OrderBy(e => e.Key, StringComparer.Ordinal))
            safeNode[kv.Key] = kv.Value;
        node["soloSafe"] = safeNode;
        node["rememberSolo"] = file.RememberSolo;
        var soloedNode = new JsonArray();
        foreach (var key in file.Soloed) soloedNode.Add(key);
        node["soloed"] = soloedNode;
        if (file.Duck is not null) node["duck"] = file.Duck.ToJson();
        var stripsNode = new JsonObject();
        // The same filter the decode applies, so a strip set back to plain drops out of the file.
        foreach (var kv in file.Strips.Where(e => e.Key.Length > 0 && !e.Value.IsPlain).OrderBy(e => e.Key, StringComparer.Ordinal))
            stripsNode[kv.Key] = kv.Value.ToJson();
        node["strips"] = stripsNode;
        node["alignOutputs"] = file.AlignOutputs;

        // Measured alignment delays, one whole number of samples per interface, clamped to the
        // bounds the calibration allows. A zero is left out: the absence and the value are the
        // same fact here.
        var speakerDelayNode = new JsonObject();
        foreach (var kv in file.SpeakerDelays.Where(e => e.Key.Length > 0).OrderBy(e => e.Key, StringComparer.Ordinal))
        {
            // The zero test runs on the clamped value, so anything the clamp brings to zero is
            // left out too.
            var samples = SpeakerCalibration.ClampSpeakerDelay(kv.Value);
            if (samples > 0) speakerDelayNode[kv.Key] = samples;
        }
        node["speakerDelays"] = speakerDelayNode;
        node["anchorOutput"] = file.AnchorOutput;
        node["everythingElse"] = file.EverythingElse;
        if (!string.IsNullOrEmpty(file.AnchorPrevious)) node["anchorPrevious"] = file.AnchorPrevious;
        if (!string.IsNullOrEmpty(file.AnchoredTo)) node["anchoredTo"] = file.AnchoredTo;
        node["anchorMovedSystemOutput"] = file.AnchorMovedSystemOutput;
        node["showLock"] = file.ShowLock;
        node["clockMaster"] = file.ClockMaster;
        node["routeClock"] = RouteClock.Name(file.RouteClockMode);

        // A hot-key block this build could not read is written back exactly as it was read;
        // otherwise the bindings, when there are any, are encoded.
        if (file.HotKeysUnreadable is not null)
            node["hotKeys"] = file.HotKeysUnreadable.DeepClone();
        else if (file.HotKeys is not null)
            node["hotKeys"] = HotKeyRules.Encode(file.HotKeys);
    }

    /// <summary>
    /// Only a JSON true or false counts; the string "true" or a number gives null.
    /// </summary>
    private static bool? ReadBool(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<bool>(out var b) ? b : (bool?)null;

    private static string? ReadString(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;

    /// <summary>The document's map of app key -> flag, for the decode above.</summary>
    /// <remarks>
    /// An absent block is an empty map. One entry that is not a boolean is taken as the whole
    /// block being unreadable, and the result is empty too. Keys are lower-cased and empty keys
    /// are skipped.
    /// </remarks>
    private static Dictionary<string, bool> ReadBoolMap(JsonNode? node)
    {
        var map = new Dictionary<string, bool>(StringComparer.Ordinal);
        if (node is not JsonObject obj) return map;
        foreach (var kv in obj)
        {
            var flag = ReadBool(kv.Value);
            // One non-boolean value empties the whole map, entries read before it included:
            // {"a":true,"b":1} gives {}.
            if (flag is null) return new Dictionary<string, bool>(StringComparer.Ordinal);
            // The value is checked before the key, so an empty key with a bad value still empties
            // the map.
            if (kv.Key.Length > 0) map[kv.Key.ToLowerInvariant()] = flag.Value;
        }
        return map;
    }

    /// <summary>
    /// A persisted list of app keys. A missing key is an empty list; once present it must be a
    /// flat array of strings. One member that is not a string empties the whole list; empty
    /// strings and repeats are skipped.
    /// </summary>
    private static List<string> ReadStringList(JsonNode? node)
    {
        var list = new List<string>();
        if (node is not JsonArray arr) return list;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var el in arr)
        {
            var s = ReadString(el);
            // One non-string member, JSON null included, empties the list: ["a", 1] gives [].
            if (s is null) return new List<string>();
            var key = s.ToLowerInvariant();
            // Lower-casing happens before the repeat check, so ["Foo","foo"] gives ["foo"].
            if (key.Length > 0 && seen.Add(key)) list.Add(key);
        }
        return list;
    }
}
