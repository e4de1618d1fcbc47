using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.Core.Model;

public sealed class Settings
{
    /// <summary>
    /// Shared by Decode, DecodeRoute and Encode, so saved text reads back the same way. Enums are
    /// written as camelCase strings, integers are still accepted, and null properties are left out.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    public SettingsFile File { get; private set; }
    public string Path { get; }
    public Settings(string path, SettingsFile file) { Path = path; File = file; }

    /// <summary>The usual location, in the same folder as the log files (CLI.md §7).</summary>
    public static string DefaultPath()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // For example %LOCALAPPDATA%\PelleRix\settings.json.
        return System.IO.Path.Combine(folder, "PelleRix", "settings.json");
    }

    /// <summary>
    /// Maximum number of input sources (i.e. real apps, not groups) that can route at
    /// once — the ceiling of what a system-wide routing tool dares to promise (CLI.md §2).
    /// </summary>
    public const int MaxInputs = 100;

    /// <summary>
    /// Never fails: no file yet, or a file that will not read, both start empty. One
    /// unreadable route is dropped on its own; the rest are kept.
    /// </summary>
    public static Settings Load(string path, Action<string> log = null)
    {
        // LoadFile returns null for a missing, unreadable or non-settings file, and each of those
        // starts from defaults.
        return new Settings(path, LoadFile(path, log) ?? new SettingsFile());
    }

    /// <summary>Shared by the expert window and the daemon, so Save rewrites the whole file without losing the other's keys (CLI.md §2).</summary>
    public static SettingsFile LoadFile(string path, Action<string> log = null)
    {
        // No file yet is the normal first run, so it is not logged.
        if (!System.IO.File.Exists(path)) return null;
        string text;
        try { text = System.IO.File.ReadAllText(path); }
        catch (Exception ex)
        {
            log?.Invoke($"settings: could not read {path}: {ex.Message}");
            return null;
        }

        // Decode returns null for text that is not JSON, JSON that is not an object, or extras
        // that SettingsExtras refuses; all three are moved aside below.
        var decoded = Decode(text, log);
        if (decoded != null) return decoded;

        // Not JSON at all: move it aside under a new name, so the next write does not
        // bury what is there.
        var aside = UnreadablePath(path);
        // Without overwrite, an existing aside file is never replaced. If the move fails, the file
        // stays at path and the next Save replaces it.
        try { System.IO.File.Move(path, aside); log?.Invoke($"settings: unreadable file moved to {aside}"); }
        catch (Exception ex)
        { log?.Invoke($"settings: could not move the unreadable file aside: {ex.Message}"); }
        return null;
    }

    /// <summary>A name for an unreadable file: not "settings.json" again, so the next write does not overwrite it.</summary>
    public static string UnreadablePath(string path)
    {
        var dir = System.IO.Path.GetDirectoryName(path) ?? ".";
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        // Named in UTC to the second, e.g. settings.json becomes
        // settings.unreadable-yyyyMMdd-HHmmss.json. Two moves in the same second get the same
        // name; the second Move then throws and is logged.
        return System.IO.Path.Combine(dir, $"{name}.unreadable-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
    }

    /// <summary>
    /// <c>null</c> when the text is not a settings file at all. No app value can do that:
    /// every type is enums, strings and numbers, which bind to anything. A single route
    /// whose field will not read is dropped, back to its default, and said about.
    /// </summary>
    public static SettingsFile Decode(string text, Action<string> log = null)
    {
        JsonNode node;
        // Count builds the top-level object now, so a doubled top-level key is refused here
        // rather than on the first property read below.
        try { node = JsonNode.Parse(text); _ = (node as JsonObject)?.Count; }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { log?.Invoke($"settings: not JSON: {ex.Message}"); return null; }
        // Valid JSON that is not an object, such as an array, a number or the literal null, is not
        // a settings file either.
        if (node is not JsonObject root) return null;

        // When missing or of the wrong type, version reads as 1, paused as false and theme as
        // null.
        var file = new SettingsFile
        {
            Version = root["version"] is JsonValue v && v.TryGetValue(out int ver) ? ver : 1,
            Paused = root["paused"] is JsonValue p && p.TryGetValue(out bool pa) && pa,
            Theme = root["theme"] is JsonValue t && t.TryGetValue(out string th) ? th : null,
        };
        // Optional, so a file that does not have the key keeps the default rather than being zeroed (CLI.md §2).
        if (root["glowFollowsMusic"] is JsonValue gf && gf.TryGetValue(out bool g)) file.GlowFollowsMusic = g;
        // Only the exact, case-sensitive "gold" is taken; any other value keeps the default.
        if (root["glowColours"] is JsonValue gc && gc.TryGetValue(out string gcv) && gcv == "gold") file.GlowColours = "gold";
        // Live streaming visualizer. Unset keeps the default, and a value of the wrong type is skipped.
        if (root["visualsEnabled"] is JsonValue ve && ve.TryGetValue(out bool vb)) file.VisualsEnabled = vb;
        if (root["visualsMode"] is JsonValue vm && vm.TryGetValue(out string vms)) file.VisualsMode = vms;
        if (root["visualsPalette"] is JsonValue vpl && vpl.TryGetValue(out string vpls)) file.VisualsPalette = vpls;
        // Math.Clamp passes NaN through, so non-finite values are refused first. Finite values are
        // clamped, e.g. 10 becomes 4.0 and 0.1 becomes 0.25.
        if (root["visualsSensitivity"] is JsonValue vs && vs.TryGetValue(out double vss) && double.IsFinite(vss))
            file.VisualsSensitivity = Math.Clamp(vss, VisualControls.SensitivityMin, VisualControls.SensitivityMax);
        if (root["visualsCycle"] is JsonValue vcy && vcy.TryGetValue(out bool vcyb)) file.VisualsCycle = vcyb;
        if (root["playerStyle"] is JsonValue ps && ps.TryGetValue(out string pss)) file.PlayerStyle = pss;
        if (root["launchSound"] is JsonValue lsd && lsd.TryGetValue(out bool lsdb)) file.LaunchSound = lsdb;
        if (root["launchLogo"] is JsonValue llo && llo.TryGetValue(out bool llob)) file.LaunchLogo = llob;
        if (root["narrowStrips"] is JsonValue ns && ns.TryGetValue(out bool nsb)) file.NarrowStrips = nsb;
        if (root["visualsShapes"] is JsonObject shapes)
        {
            // Count and entry size are bounded BEFORE reading: this dictionary is unbounded,
            // so they are what keeps a hand-edited file from growing it without end at every
            // Save (CLI.md §2).
            try
            {
                foreach (var (band, val) in shapes)
                {
                    // Entries past the 64th, in file order, are ignored without a log line.
                    if (file.VisualsShapes.Count >= 64) break;
                    // Cheap first, expensive second: a key over 64 chars — far past any band
                    // name — is dropped before its value is read.
                    if (band.Length is 0 or > 64 || val is not JsonValue jv) continue;
                    if (!jv.TryGetValue(out string sh) || string.IsNullOrEmpty(sh) || sh.Length > 64) continue;
                    file.VisualsShapes[band] = sh;
                }
            }
            catch (ArgumentException ex)
            {
                // A hand-edited or doubled key would otherwise throw out of Decode, which
                // Load does not catch — the expert window refuses to start at all.
                file.VisualsShapes.Clear();
                // The whole dictionary is cleared, not just the bad entry, because the loop
                // stopped part way.
                log?.Invoke($"settings: visuals shapes dropped: {ex.Message}");
            }
        }
        // Read as double so whole and fractional numbers both bind; VisualControls decides the
        // range.
        if (root["visualsCount"] is JsonValue vco && vco.TryGetValue(out double vcon)) file.VisualsCount = VisualControls.ClampCount(vcon);
        if (root["visualsDetail"] is JsonValue vde && vde.TryGetValue(out double vden)) file.VisualsDetail = VisualControls.ClampDetail(vden);
        if (root["visualsSymmetry"] is JsonValue vsy && vsy.TryGetValue(out double vsyn)) file.VisualsSymmetry = VisualControls.ClampSymmetry(vsyn);
        if (root["visualsSpeed"] is JsonValue vsp && vsp.TryGetValue(out double vspn)) file.VisualsSpeed = VisualControls.ClampSpeed(vspn);
        if (root["visualsGlow"] is JsonValue vgl && vgl.TryGetValue(out double vgln)) file.VisualsGlow = VisualControls.ClampGlow(vgln);
        if (root["visualsFollowGlow"] is JsonValue vfg && vfg.TryGetValue(out bool vfgb)) file.VisualsFollowGlow = vfgb;
        if (root["visualsTheme"] is JsonValue vth && vth.TryGetValue(out string vthn)) file.VisualsTheme = vthn;
        if (root["visualsPerformance"] is JsonValue vpf && vpf.TryGetValue(out string vpfn)) file.VisualsPerformance = vpfn;
        if (root["visualsSource"] is JsonValue vsr && vsr.TryGetValue(out string vsrs)) file.VisualsSource = vsrs;

        // The expert window's copy of the known apps and the blacklist (CLI.md §7).
        if (!SettingsExtras.Decode(root, file, log)) return null;

        // Stored lower-case. Empty strings and non-string entries are skipped.
        if (root["userHidden"] is JsonArray hidden)
            foreach (var h in hidden)
                if (h is JsonValue hv && hv.TryGetValue(out string hs) && hs.Length > 0)
                    file.UserHidden.Add(hs.ToLowerInvariant());

        // Array items that are not objects are skipped without a log line.
        if (root["routes"] is JsonArray routes)
            foreach (var item in routes)
                if (item is JsonObject obj)
                    try
                    {
                        var one = DecodeRoute(obj, log);
                        // A route without an app key cannot match any app, so it is dropped.
                        if (one == null || string.IsNullOrEmpty(one.AppKey)) continue;
                        // An extra output without a uid cannot reach a device. This also removes
                        // an output whose every field DecodeRoute refused.
                        one.ExtraOutputs?.RemoveAll(o => string.IsNullOrEmpty(o.Uid));
                        // Non-finite or negative volume resets to 1, not 0, and anything above 4
                        // is capped. E.g. -0.5 gives 1 and 7 gives 4.
                        if (!float.IsFinite(one.Volume) || one.Volume < 0f) one.Volume = 1f;
                        if (one.Volume > AppRoutePreference.MaxVolume) one.Volume = AppRoutePreference.MaxVolume;

                        // The equaliser is per app (CLI.md §2). A secondary copy that does
                        // not carry one has it herited — otherwise switching it on would
                        // need a settings.json entry per output.
                        if (one.Equalizer != null && one.ExtraOutputs != null)
                            foreach (var extra in one.ExtraOutputs)
                                extra.Equalizer ??= one.Equalizer.Clone();

                        // Routes past MaxInputs, in file order, are dropped without a log line.
                        if (file.Routes.Count < MaxInputs) file.Routes.Add(one);
                    }
                    catch (Exception ex) when (ex is JsonException or ArgumentException)
                    {
                        log?.Invoke($"settings: one route dropped: {ex.Message}");
                    }
        return file;
    }

    /// <summary>
    /// One route, field by field. A field whose value will not read back is dropped on its
    /// own — it keeps its default, the rest of the route keeps its own values, and the log
    /// says which one it was. What cannot happen: an enum written by a newer version kills
    /// the whole file and with it every other route.
    /// </summary>
    static AppRoutePreference DecodeRoute(JsonObject route, Action<string> log)
    {
        // Fast path: the whole route in one go. Only a JsonException falls through to the
        // field-by-field read.
        try { return JsonSerializer.Deserialize<AppRoutePreference>(route, Options); }
        catch (JsonException) { }

        // A deep copy, so replacing extraOutputs below leaves the caller's tree as it was.
        var copy = JsonNode.Parse(route.ToJsonString()).AsObject();
        if (copy["extraOutputs"] is JsonArray extras)
        {
            var kept = new JsonArray();
            foreach (var item in extras)
                if (item is JsonObject o)
                {
                    // Each output is filtered on its own. One that keeps no field stays as an
                    // empty object and is removed later in Decode for its missing uid.
                    kept.Add(ReadableFields<RouteOutput>(o, log));
                }
            copy["extraOutputs"] = kept;
        }
        // If the reassembled route still fails, the exception reaches Decode, which drops this
        // route only.
        return JsonSerializer.Deserialize<AppRoutePreference>(ReadableFields<AppRoutePreference>(copy, log), Options);
    }

    /// <summary>One field at a time is the only way to say which one was refused, so this costs a serialize per field and runs only on a file that did not decode in one go.</summary>
    static JsonObject ReadableFields<T>(JsonObject source, Action<string> log)
    {
        var kept = new JsonObject();
        foreach (var (name, value) in source)
        {
            // A JSON null is skipped, so the field keeps its default.
            if (value is null) continue;
            var text = value.ToJsonString();
            try
            {
                // Probes a one-field object as T, e.g. {"volume":"loud"}; only whether it throws
                // matters. Serialize quotes and escapes the name.
                JsonSerializer.Deserialize<T>($"{{{JsonSerializer.Serialize(name)}:{text}}}", Options);
                // Parsed afresh because value still belongs to source, and a node can have only
                // one parent.
                kept[name] = JsonNode.Parse(text);
            }
            catch (JsonException ex) { log?.Invoke($"settings: field {name} not readable, default used: {ex.Message}"); }
        }
        return kept;
    }

    /// <summary>
    /// Builds the text Save writes. Neither the live File nor its routes are changed.
    /// </summary>
    public string Encode()
    {
        // A separate object, so nulling equalisers below never touches the live File; the
        // collections are copied for the same reason.
        var clean = new SettingsFile
        {
            Version = File.Version,
            Paused = File.Paused,
            Theme = File.Theme,
            UserHidden = File.UserHidden.ToList(),
            GlowFollowsMusic = File.GlowFollowsMusic,
            GlowColours = File.GlowColours,
            VisualsEnabled = File.VisualsEnabled,
            VisualsMode = File.VisualsMode,
            VisualsPalette = File.VisualsPalette,
            VisualsSensitivity = File.VisualsSensitivity,
            VisualsCycle = File.VisualsCycle,
            PlayerStyle = File.PlayerStyle,
            LaunchSound = File.LaunchSound,
            LaunchLogo = File.LaunchLogo,
            NarrowStrips = File.NarrowStrips,
            VisualsShapes = new Dictionary<string, string>(File.VisualsShapes, StringComparer.Ordinal),
            VisualsCount = File.VisualsCount,
            VisualsDetail = File.VisualsDetail,
            VisualsSymmetry = File.VisualsSymmetry,
            VisualsSpeed = File.VisualsSpeed,
            VisualsGlow = File.VisualsGlow,
            VisualsFollowGlow = File.VisualsFollowGlow,
            VisualsTheme = File.VisualsTheme,
            VisualsPerformance = File.VisualsPerformance,
            VisualsSource = File.VisualsSource,
        };
        // Each route is round-tripped into a copy, so the live preferences keep their equalisers.
        foreach (var pref in File.Routes)
        {
            // Through the same serializer options as a load, so what is saved cannot be
            // read back as something else.
            var copy = JsonSerializer.Deserialize<AppRoutePreference>(
                JsonSerializer.Serialize(pref, Options), Options);

            // An empty equaliser saves as nothing: it was never chosen (CLI.md §2).
            if (copy.Equalizer is not null && !copy.Equalizer.IsWorthSaving) copy.Equalizer = null;
            if (copy.ExtraOutputs is not null)
                foreach (var extra in copy.ExtraOutputs)
                    if (extra.Equalizer is not null && !extra.Equalizer.IsWorthSaving) extra.Equalizer = null;

            clean.Routes.Add(copy);
        }

        // SettingsExtras adds its keys to the node before it becomes text, so one file holds both.
        var node = JsonSerializer.SerializeToNode(clean, Options)!.AsObject();
        SettingsExtras.Encode(node, File);
        return node.ToJsonString(Options);
    }

    /// <summary>
    /// Writes the file to disk through a temporary file. A failure stops here, with a
    /// line in the log, rather than reaching the audio.
    /// </summary>
    public void Save(Action<string> log = null)
    {
        // Save never throws. A failure is only logged, and the in-memory settings stay as they
        // were.
        try
        {
            // On first run the folder may not exist yet; creating a folder that already exists
            // does nothing.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            // Written beside the target and then moved over it, so a reader sees the old file or
            // the new one, never half of one. A .tmp left by a crash is overwritten next time.
            var tmp = Path + ".tmp";
            System.IO.File.WriteAllText(tmp, Encode());
            System.IO.File.Move(tmp, Path, overwrite: true);
        }
        catch (Exception ex)
        { log?.Invoke($"settings: could not save: {ex.Message}"); }
    }

    /// <summary>True once there are as many routes as the engine can open at once.</summary>
    public bool IsFull => File.Routes.Count >= MaxInputs;

    // ------------------------------------------------- queries on the loaded file

    public AppRoutePreference Preference(string appKey)
        => File.Routes.FirstOrDefault(r => string.Equals(r.AppKey, appKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Stores the route. At the ceiling a NEW key is refused — an existing one is always
    /// stored. Returns false when refused, with nothing changed (CLI.md §2).
    /// </summary>
    public bool Upsert(AppRoutePreference pref)
    {
        // Matched case-insensitively, and a replacement takes the new pref's casing.
        int i = File.Routes.FindIndex(r => string.Equals(r.AppKey, pref.AppKey, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) File.Routes[i] = pref;
        else
        {
            // Checked only for a new key, after the lookup, so an existing route can still be
            // updated at the ceiling.
            if (IsFull) return false;
            File.Routes.Add(pref);
        }
        return true;
    }

    /// <summary>Deleting a route is permanent: what was separated is recorded nowhere else (CLI.md §2).</summary>
    public void Remove(string appKey)
        => File.Routes.RemoveAll(r => string.Equals(r.AppKey, appKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>The user blacklist as lookups: entries are not case-sensitive (CLI.md §2).</summary>
    public HashSet<string> UserHidden
        => new(File.UserHidden, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every (route, app session, output) triple that can sound right now. One route
    /// with two outputs is two triples; a disabled route, or an output whose device is
    /// absent, contributes nothing; two outputs that resolve to the same physical device
    /// do not both join in. <c>uid</c> may carry the <c>@system-default</c> alias of
    /// §21.2a (CLI.md §5, §21.2).
    /// </summary>
    public static List<ApplicablePair> Applicable(
        IEnumerable<AppRoutePreference> prefs,
        IReadOnlyList<AppInfo> apps,
        IReadOnlyList<DeviceInfo> devices,
        string defaultDeviceId)
    {
        var result = new List<ApplicablePair>();
        // Only active output devices can take a route, and lookups by id ignore case.
        var spare = devices
            .Where(d => !d.IsInput && d.State == DeviceState.Active)
            .ToDictionary(d => d.Id, d => d, StringComparer.OrdinalIgnoreCase);

        foreach (var pref in prefs)
        {
            if (!pref.Enabled) continue;
            // Of several candidates under the same key, a playing one wins, then the one
            // with the most sessions (CLI.md §21.2f).
            var app = apps
                .Where(a => !a.IsProtected && string.Equals(a.Key, pref.AppKey, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(a => a.IsPlaying)
                .ThenByDescending(a => a.SessionCount)
                .FirstOrDefault();
            // Not running right now: the route waits for it (CLI.md §4).
            if (app == null) continue;

            // Tracked per route: one device may serve two routes, but only once within a route.
            // E.g. "@system-default" plus the default's own id yields one pair, from whichever
            // output is listed first.
            var sourced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var output in pref.Outputs)
            {
                // The alias resolves to the current default device. With no default, or
                // a device that is gone, the output is skipped; each device joins once
                // (§21.2a).
                var uid = output.Uid == "@system-default" ? defaultDeviceId : output.Uid;
                // The alias match is exact and case-sensitive. The uid is marked as used before
                // the lookup; a device that is absent stays absent for the rest of this route
                // anyway.
                if (uid == null || !sourced.Add(uid) || !spare.TryGetValue(uid, out var device)) continue;
                result.Add(new ApplicablePair(pref, app, device, output));
            }
        }
        return result;
    }
}
