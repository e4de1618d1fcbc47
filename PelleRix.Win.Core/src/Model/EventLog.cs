using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PelleRix.Win.Core.Model;

/// <summary>
/// The show's recent events for the events drawer: kept in memory only, the oldest dropped past
/// the capacity. The person's own names (their Windows user name and profile folder) are taken
/// out of every message as it is appended, so neither the drawer nor a copy ever shows them.
/// </summary>
public sealed class EventLog
{
    public const string NameMask = "[user]";

    private readonly List<LoggedEvent> _entries = [];
    private readonly IReadOnlyList<string> _systemNames;
    private ulong _lastId;

    public EventLog(int capacity, IReadOnlyList<string> systemNames)
    {
        Capacity = capacity;
        _systemNames = systemNames;
    }

    public int Capacity { get; }

    /// Oldest first.
    public IReadOnlyList<LoggedEvent> Entries => _entries;

    /// <summary>
    /// The names a message must never show: the Windows user name and the profile folder's name
    /// (they differ when the account was renamed), longest first so a longer name is masked whole
    /// before a shorter one inside it.
    /// </summary>
    public static IReadOnlyList<string> SystemNames()
    {
        var names = new List<string> { Environment.UserName };
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length > 0) names.Add(Path.GetFileName(profile.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
        return names.Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(n => n.Length)
            .ToList();
    }

    /// Stored in UTC when no time is given; RouteManager passes its own UTC clock.
    public LoggedEvent Append(EventLogKind kind, string message, DateTime? at = null)
    {
        var ev = new LoggedEvent(++_lastId, at ?? DateTime.UtcNow, kind, Masked(message, _systemNames));
        _entries.Add(ev);
        if (_entries.Count > Capacity) _entries.RemoveRange(0, _entries.Count - Capacity);
        return ev;
    }

    /// <summary>
    /// The events of the given kinds whose message contains the text (ignoring case; blank text
    /// matches all), newest first. The drawer merges its rows on the falling Id.
    /// </summary>
    public List<LoggedEvent> Filtered(IEnumerable<EventLogKind> kinds, string text)
    {
        var wanted = kinds.ToHashSet();
        var needle = (text ?? "").Trim();
        var shown = new List<LoggedEvent>();
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            var ev = _entries[i];
            if (!wanted.Contains(ev.Kind)) continue;
            if (needle.Length > 0 && !ev.Message.Contains(needle, StringComparison.OrdinalIgnoreCase)) continue;
            shown.Add(ev);
        }
        return shown;
    }

    /// The events as copied text, one line each, in the order given.
    public static string Text(IEnumerable<LoggedEvent> events, IReadOnlyList<string>? systemNames)
    {
        var names = systemNames ?? SystemNames();
        return string.Join(Environment.NewLine, events.Select(ev => Line(ev, names)));
    }

    /// <summary>
    /// "14:03:22 device: …". Messages were masked on the way in; null names mask again with this
    /// machine's names, so a line never carries them whoever built the event.
    /// </summary>
    public static string Line(LoggedEvent ev, IReadOnlyList<string>? systemNames)
        => Time(ev.At) + " " + EventLogKinds.Tag(ev.Kind) + " " + Masked(ev.Message, systemNames ?? SystemNames());

    /// Local wall-clock time; a UTC or unspecified time is taken as UTC.
    public static string Time(DateTime at)
        => (at.Kind == DateTimeKind.Local ? at : at.ToLocalTime()).ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    private static string Masked(string message, IReadOnlyList<string> names)
    {
        foreach (var name in names)
            if (name.Length > 0) message = message.Replace(name, NameMask, StringComparison.OrdinalIgnoreCase);
        return message;
    }
}
