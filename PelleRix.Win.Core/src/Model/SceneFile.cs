using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelleRix.Win.Core.Model;

/// <summary>The saved-snapshot document: its own format marker, sibling of SettingsFile.</summary>
public static class SceneFile
{
    public const string Format = "pellerix-scenes";
    public const int Version = 1;
    public const string FileExtension = "json";

    // The reference date is the macOS port's. It is part of THE FORMAT, not of either
    // platform — kept so a scene file means the same instant whichever build reads it.
    private static readonly DateTime ReferenceDate = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    /// <summary>
    /// The dated timestamp is omitted for a legacy scene with no known time, rather than
    /// writing a false "just now".
    /// </summary>
    public static JsonObject EncodeScene(ConsoleScene scene)
    {
        // Uppercase hyphenated form. Decode parses the id with Guid.TryParse, so either case reads
        // back to the same Guid.
        JsonObject o = new()
        {
            ["id"] = scene.Id.ToString("D").ToUpperInvariant(),
            ["name"] = scene.Name,
            ["routes"] = EncodeRoutes(scene.Routes),
        };
        if (scene.SavedAt is { } saved)
            o["savedAt"] = (saved.ToUniversalTime() - ReferenceDate).TotalSeconds;
        return o;
    }

    public static JsonArray EncodeList(IEnumerable<ConsoleScene> scenes)
    {
        JsonArray a = [];
        foreach (ConsoleScene s in scenes) a.Add(EncodeScene(s));
        return a;
    }

    /// <summary>The whole saved-scenes document — the `scenes.json` text, indented for
    /// human reading.</summary>
    public static string Encode(IEnumerable<ConsoleScene> scenes) => new JsonObject
    {
        ["format"] = Format,
        ["version"] = Version,
        ["scenes"] = EncodeList(scenes),
    }.ToJsonString(Pretty);

    /// <summary>
    /// Read the text either way a scene document can be shaped: {format, version,
    /// scenes} as this app writes it, or a bare array — a bare array has no marker to
    /// check. Null = not readable as scenes at all; let the caller fall back.
    /// </summary>
    public static (List<ConsoleScene> Scenes, int Unreadable)? Decode(string text)
    {
        JsonNode? root;
        // Malformed JSON, or a top-level key given twice (refused once Count builds the object),
        // means "not scenes" rather than an error.
        try { root = JsonNode.Parse(text); _ = (root as JsonObject)?.Count; }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { return null; }
        JsonNode? listNode = root switch
        {
            JsonArray a => a,
            JsonObject o => o["scenes"] as JsonArray,
            _ => null,
        };
        if (listNode is null) return null;
        return DecodeList(listNode, out int unreadable) is { } list ? (list, unreadable) : null;
    }

    /// <summary>Decode every scene in a JsonNode list — null if it isn't a list, with a
    /// count of the malformed entries left behind.</summary>
    public static List<ConsoleScene>? DecodeList(JsonNode? node, out int unreadable)
    {
        unreadable = 0;
        List<ConsoleScene> list = [];
        if (node is null) return list;               // no list = no scenes
        if (node is not JsonArray a) return null;    // present but not a list: genuinely unreadable
        foreach (JsonNode? e in a)
        {
            // Order is kept. A bad entry only raises the count; it never stops the rest of the
            // list.
            if (DecodeScene(e) is { } s) list.Add(s);
            else unreadable++;
        }
        return list;
    }

    public static ConsoleScene? DecodeScene(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        try
        {
            // A scene without a string name is dropped whole, and so is one whose name
            // SceneBook.CleanName rejects.
            if (o["name"] is not JsonValue v || !v.TryGetValue<string>(out string? rawName)) return null;
            if (SceneBook.CleanName(rawName) is not { } name) return null;
            // A missing or unparseable id gets a fresh Guid, so that scene's id changes on every
            // read until it is saved again.
            Guid id = o["id"] is JsonValue idv && idv.TryGetValue<string>(out string? idText)
                && Guid.TryParse(idText, out Guid g) ? g : Guid.NewGuid();
            List<AppRoutePreference> routes = o["routes"] is JsonArray ra ? DecodeRoutes(ra) : [];
            DateTime? saved = null;
            // 1e10 seconds is about 317 years either side of 2001, which keeps AddSeconds inside
            // DateTime's range.
            if (o["savedAt"] is JsonValue sv && sv.TryGetValue<double>(out double secs)
                && double.IsFinite(secs) && Math.Abs(secs) < 1e10)
                // Past the horizon a ticks conversion would throw in this catch and lose
                // the whole scene; real dates sit decades inside it.
                saved = ReferenceDate.AddSeconds(secs);
            return new ConsoleScene(name, routes, id, saved);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Encode routes through the same write pipeline as a settings file, via one
    /// throwaway document.</summary>
    public static JsonArray EncodeRoutes(IEnumerable<AppRoutePreference> routes)
    {
        // Routes go through the settings writer, so a route in a scene file and one in a settings
        // file always have the same JSON shape.
        string wrapped = new Settings("", new SettingsFile { Routes = routes.ToList() }).Encode();
        JsonNode doc = JsonNode.Parse(wrapped)!;
        // DeepClone detaches the array from the parsed document. A JsonNode can have only one
        // parent, and the caller adds this array to a scene object.
        return doc["routes"]!.DeepClone().AsArray();
    }

    /// <summary>The inverse read, on an already-encoded array — same per-setting isolation
    /// as settings, so one damaged entry is dropped, never the whole scene.</summary>
    public static List<AppRoutePreference> DecodeRoutes(JsonArray array)
    {
        JsonArray applicable = [];
        foreach (JsonNode? e in array)
        {
            // Entries are filtered here so that the settings reader only sees entries that already
            // carry both key strings.
            if (e is not JsonObject o) continue;    // a non-object entry is dropped
            try
            {
                if (o["bundleID"] is JsonValue bv && bv.TryGetValue<string>(out _))
                    if (o["deviceUID"] is JsonValue dv && dv.TryGetValue<string>(out _))
                        applicable.Add(JsonNode.Parse(o.ToJsonString())!);
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException) { }
        }
        JsonObject wrapped = new() { ["routes"] = applicable };
        // If the settings reader rejects the wrapped document, the scene keeps no routes rather
        // than failing.
        return Settings.Decode(wrapped.ToJsonString(), null)?.Routes ?? [];
    }
}
