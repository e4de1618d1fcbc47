using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PelleRix.Win.Core.Model;

// Per-app "Don't suggest EQ" dismissals: persisted with no expiry, in their own file, through the
// shared JSON store lifecycle (read / move-aside / bounded decode / atomic write).
public sealed class EqSuggestionDismissals
{
    private readonly string _path;
    private readonly Action<string>? _log;
    /// <summary>
    /// Keys are matched case-sensitively, so app keys that differ only in case are separate
    /// dismissals.
    /// </summary>
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);
    private readonly bool _refuseSaves;
    private bool _refusalLogged, _capLogged;

    // The file in the app's folder under local application data.
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelleRix",
        "eq-suggestions-dismissed.json");

    // Most apps kept, whether read from the file or dismissed later; the first refusal at the cap
    // is logged once.
    public const int MaxEntries = 500;

    // Reads the saved keys. A file that exists but cannot be READ is never overwritten: the store
    // keeps its file and saves nothing for the session. A file whose contents are not a JSON array
    // is moved aside; if that fails too, saves are refused.
    public EqSuggestionDismissals(string path, Action<string>? log = null)
    {
        _path = path;
        _log = log;
        var result = JsonStoreFile.Read(path, log, "eq suggestions", out var text);
        // A missing file is not an error: the store starts empty and the first dismissal writes
        // the file.
        if (result == JsonStoreFile.ReadResult.Absent) return;
        if (result == JsonStoreFile.ReadResult.Failed) { _refuseSaves = true; return; }    // read failed: file untouched
        // An array with no usable strings decodes to an empty list, not null. It is kept in place
        // and replaced by the next save.
        if (Decode(text!, log) is { } keys)
        {
            foreach (var key in keys) _keys.Add(key);
            return;
        }
        // Unreadable contents: move it aside once.
        if (JsonStoreFile.MoveAside(path, log, "eq suggestions")) { MovedAside = true; return; }
        _refuseSaves = true;
    }

    // True when an unreadable file was moved aside at load.
    public bool MovedAside { get; }

    public IReadOnlySet<string> Keys => _keys;

    public bool Contains(string? appKey) => appKey is not null && _keys.Contains(appKey);

    // Adds and saves a key. False when the key was already dismissed, is empty, or the store is full.
    public bool Dismiss(string appKey)
    {
        if (string.IsNullOrEmpty(appKey) || _keys.Contains(appKey)) return false;
        // At the cap a new key is refused, not swapped for an older one, and the log line appears
        // once per store.
        if (_keys.Count >= MaxEntries)
        {
            if (!_capLogged) { _log?.Invoke($"eq suggestions: {MaxEntries} apps already dismissed; no more are kept"); _capLogged = true; }
            return false;
        }
        // When saves are refused the key is still kept in memory and the call returns true.
        _keys.Add(appKey);
        Save();
        return true;
    }

    private void Save()
    {
        // The file exists and could not be read or moved aside: saving would destroy it, so this
        // session runs on the memory copy.
        if (_refuseSaves)
        {
            if (!_refusalLogged) { _log?.Invoke($"eq suggestions: {_path} could not be read or moved aside, so dismissals are kept for this session only"); _refusalLogged = true; }
            return;
        }
        // Each save rewrites the whole set, not only the new key.
        var sorted = _keys.ToList();                       // deterministic bytes where the content is equal
        sorted.Sort(StringComparer.Ordinal);
        JsonStoreFile.WriteAtomic(_path, JsonSerializer.Serialize(sorted, WriteOptions), _log, "eq suggestions");
    }

    // The saved keys from the file's text: an array of non-empty strings, verbatim, deduplicated,
    // at most MaxEntries kept. Null when the text is not JSON or not an array - the one case the
    // store moves aside. Non-string or empty elements are skipped, and decoding stops at the cap.
    public static List<string>? Decode(string text, Action<string>? log = null)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch (JsonException ex) { log?.Invoke($"eq suggestions: not JSON: {ex.Message}"); return null; }
        using (doc)
        {
            // A JSON object or scalar returns null, the same as text that is not JSON, so it is
            // moved aside.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var keys = new List<string>();
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                // The cap counts kept keys, so duplicates and skipped elements do not use it up.
                if (keys.Count >= MaxEntries) break;                       // the same bound Dismiss keeps
                if (element.ValueKind == JsonValueKind.String && element.GetString() is { Length: > 0 } key && seen.Add(key))
                    keys.Add(key);
            }
            return keys;
        }
    }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
}
