namespace PelleRix.Win.Core.Model;

/// <summary>
/// One user-facing change: the covered keys point from this edit's own
/// "before" to this edit's own "after". Editable only through
/// <see cref="Absorb"/> and <see cref="Clone"/>.
/// </summary>
public sealed class ConsoleEdit
{
    public string Name { get; set; }
    public ConsoleSlice Before { get; private set; }
    public ConsoleSlice After { get; private set; }

    /// <summary>
    /// Both slices are cloned, so the caller can reuse or change the slices it passed in.
    /// </summary>
    public ConsoleEdit(string name, ConsoleSlice before, ConsoleSlice after)
    {
        Name = name;
        Before = before.Clone();
        After = after.Clone();
        // Each side is padded to the same coverage. A key covered on only one side becomes "no
        // route" on the other. For example, adding a route for "x" gives a Before that covers "x"
        // with no route, so undo removes it.
        Before.Covered.UnionWith(After.Covered);
        After.Covered.UnionWith(Before.Covered);
        // Hidden is one value, not one entry per app, so the coverage
        // padding above never carries it across: when only one side has
        // it, the other side gets a copy.
        if (Before.Hidden is not null && After.Hidden is null)
        {
            After.Hidden = new HashSet<string>(Before.Hidden);
        }
        if (After.Hidden is not null && Before.Hidden is null)
        {
            Before.Hidden = new HashSet<string>(After.Hidden);
        }
    }

    /// <summary>An edit that changed nothing is never recorded.</summary>
    public bool IsNoOp => Before.SameAs(After);

    /// <summary>Every key either side covers, in a stable order.</summary>
    public IReadOnlyList<string> Keys
    {
        get
        {
            // Both sides already cover the same keys after the constructor runs. Taking the union
            // still keeps this correct after Absorb.
            var all = new HashSet<string>(Before.Covered);
            all.UnionWith(After.Covered);
            var keys = all.ToList();
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }
    }

    /// <summary>
    /// Merges the later edit of one continuing sequence: keeps the oldest
    /// "before" for keys already covered, adopts the later "before" for
    /// keys not covered yet, and always takes the newest "after".
    /// </summary>
    public void Absorb(ConsoleEdit later)
    {
        // Keys are listed first because Adopt may add to Before.Covered while the loop runs.
        foreach (var key in later.Before.Covered.ToList())
        {
            Before.Adopt(key, later.Before);
        }
        // The newest After replaces the old one key by key. A later "no route" removes an earlier
        // route.
        foreach (var key in later.After.Covered.ToList())
        {
            After.Covered.Add(key);
            if (later.After.Routes.TryGetValue(key, out var route))
            {
                After.Routes[key] = ConsoleSlice.CloneRoute(route);
            }
            else
            {
                After.Routes.Remove(key);
            }
        }
        // Only a missing hidden list is filled in from the later edit, so the oldest Before stays
        // as it was.
        if (Before.Hidden is null && later.Before.Hidden is not null)
        {
            Before.Hidden = new HashSet<string>(later.Before.Hidden);
        }
        if (later.After.Hidden is not null)
        {
            After.Hidden = new HashSet<string>(later.After.Hidden);
        }
    }

    /// <summary>The same edit the other way round: its "after" becomes "before".</summary>
    public ConsoleEdit Inverted => new(Name, After, Before);

    /// <summary>A deep copy (both slices are cloned).</summary>
    public ConsoleEdit Clone() => new(Name, Before, After);
}

/// <summary>
/// The session's linear edit history: a bounded undo stack whose entries
/// remember their own "before"/"after" slices, with a redo stack that is
/// cleared on any new edit. Nothing here is ever persisted. Timestamps are
/// plain doubles in seconds (the caller's clock and epoch); the model never
/// reads a clock itself.
/// </summary>
public sealed class ConsoleHistory
{
    public const int DefaultLimit = 200;

    /// <summary>
    /// Window, in seconds since the step's last edit, for coalescing
    /// consecutive edits of one control.
    /// </summary>
    public const double CoalesceWindow = 1.0;

    /// <summary>
    /// One entry on the undo or redo stack. Ids come from a counter that only grows, and Clear does
    /// not reset it.
    /// </summary>
    public sealed class Step
    {
        public int Id { get; init; }
        public ConsoleEdit Edit { get; init; }

        /// <summary>The control key for continuous gestures; null otherwise.</summary>
        public string? Key { get; init; }

        /// <summary>When the first edit of this step happened.</summary>
        public double Started { get; init; }

        /// <summary>
        /// When the step was last edited: a later edit of the same key
        /// coalesces only within <see cref="CoalesceWindow"/> of this,
        /// and the window keeps sliding with each absorbed edit.
        /// </summary>
        public double Touched { get; set; }

        /// <summary>A sealed step never coalesces again.</summary>
        public bool Sealed { get; set; }

        /// <summary>Display name for Edit menu items.</summary>
        public string Name => Edit.Name;

        public Step(int id, ConsoleEdit edit, string? key, double started, double touched, bool isSealed)
        {
            Id = id;
            Edit = edit;
            Key = key;
            Started = started;
            Touched = touched;
            Sealed = isSealed;
        }

        public Step Clone() => new(Id, Edit.Clone(), Key, Started, Touched, Sealed);
    }

    public int Limit { get; }
    public IReadOnlyList<Step> UndoSteps => _undo;
    public IReadOnlyList<Step> RedoSteps => _redo;

    private readonly List<Step> _undo = new();
    private readonly List<Step> _redo = new();
    private int _nextId = 1;

    public ConsoleHistory(int limit = DefaultLimit)
    {
        // A limit below 1 is raised to 1, so the newest step always fits.
        Limit = Math.Max(1, limit);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoName => _undo.Count > 0 ? _undo[^1].Name : null;
    public string? RedoName => _redo.Count > 0 ? _redo[^1].Name : null;

    /// <summary>
    /// Records a completed edit. With a <paramref name="key"/>, a repeat
    /// of the same not-sealed control within <see cref="CoalesceWindow"/>
    /// of the step's last edit is absorbed into it (continuous gestures),
    /// so one drag is pushed once; the window slides with each absorbed
    /// edit. Without a key one edit equals one step and the step is sealed.
    /// Any recorded edit clears redo; a no-op edit that is not absorbed
    /// leaves the stacks as they were. Returns whether anything was recorded.
    /// </summary>
    public bool Record(ConsoleEdit edit, double now, string? key = null)
    {
        if (key is not null && _undo.Count > 0)
        {
            var last = _undo[^1];
            // The window includes its edge. A step touched at 10.0 absorbs an edit at 11.0 but not
            // one at 11.01. A clock that moved backwards never coalesces.
            if (!last.Sealed && last.Key == key && now - last.Touched <= CoalesceWindow && now >= last.Touched)
            {
                last.Edit.Absorb(edit);
                last.Touched = now;
                // A gesture that ends where it began, such as a fader dragged out and back, is
                // removed entirely.
                var changed = !last.Edit.IsNoOp;
                if (!changed)
                {
                    _undo.RemoveAt(_undo.Count - 1);
                }
                // Redo is cleared even when the merged step was dropped, because the absorbed edit
                // still counts as a new edit.
                _redo.Clear();
                return changed;
            }
        }
        if (edit.IsNoOp)
        {
            return false;
        }
        // The previous step is settled now.
        if (_undo.Count > 0)
        {
            // A new step ends the previous step's gesture, so a return to the earlier control
            // starts its own step.
            _undo[^1].Sealed = true;
        }
        // Keyless steps are sealed at once. Keyed steps stay open until another step, an undo or
        // Seal closes them.
        _undo.Add(new Step(_nextId, edit.Clone(), key, now, now, key is null));
        _nextId++;
        Trim();
        _redo.Clear();
        return true;
    }

    private void Trim()
    {
        if (_undo.Count > Limit)
        {
            // Oldest steps go first. With a limit of 200 and 201 steps, only the first one is
            // removed.
            _undo.RemoveRange(0, _undo.Count - Limit);
        }
    }

    /// <summary>
    /// Marks the current step settled, so no later edit can keep
    /// coalescing into it.
    /// </summary>
    public void Seal()
    {
        if (_undo.Count > 0)
        {
            _undo[^1].Sealed = true;
        }
    }

    /// <summary>Moves the newest undo step to the redo stack; null when empty.</summary>
    public Step? PopUndo()
    {
        if (_undo.Count == 0)
        {
            return null;
        }
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // Sealing before the move means a step brought back by redo can never absorb a new drag.
        step.Sealed = true;
        _redo.Add(step);
        // A copy is returned, so the caller cannot change the stored step.
        return step.Clone();
    }

    /// <summary>Moves the newest redo step back onto the undo stack; null when empty.</summary>
    public Step? PopRedo()
    {
        if (_redo.Count == 0)
        {
            return null;
        }
        var step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        step.Sealed = true;
        _undo.Add(step);
        Trim();
        return step.Clone();
    }

    /// <summary>Puts a failed Undo's step back onto the undo stack.</summary>
    public void RestoreAfterFailedUndo()
    {
        // Assumes the top redo step is the one PopUndo just moved. Call this only right after that
        // undo fails. The step stays sealed.
        if (_redo.Count == 0)
        {
            return;
        }
        var step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(step);
    }

    /// <summary>Restores a failed Redo back onto the redo stack.</summary>
    public void RestoreAfterFailedRedo()
    {
        // The same pairing rule applies: call this only right after a failed PopRedo. A step that
        // Trim already dropped is not brought back.
        if (_undo.Count == 0)
        {
            return;
        }
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(step);
    }

    /// <summary>Empties both stacks.</summary>
    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
