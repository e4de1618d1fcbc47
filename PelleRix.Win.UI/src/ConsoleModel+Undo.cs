using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public sealed partial class ConsoleModel
{
    /// <summary>Raised when the answer to "can undo?" may have changed.</summary>
    public event Action? UndoStateChanged;
    /// <summary>Raised after an undo or redo step has been applied to the settings.</summary>
    public event Action? HistoryApplied;
    /// <summary>A one-line account of why Undo/Redo could not finish.</summary>
    public event Action<string>? UndoFailed;

    public bool CanUndo => _undo?.History.CanUndo ?? false;
    public bool CanRedo => _undo?.History.CanRedo ?? false;
    public string? UndoName => _undo?.History.UndoName;
    public string? RedoName => _undo?.History.RedoName;
    /// <summary>The history for the Edit menu: undo entries as recorded, redo entries in the
    /// order Redo would take them.</summary>
    public (IReadOnlyList<ConsoleHistory.Step> Undos, IReadOnlyList<ConsoleHistory.Step> Redos) HistorySteps
    {
        get
        {
            if (_undo == null) return (Array.Empty<ConsoleHistory.Step>(), Array.Empty<ConsoleHistory.Step>());
            var redos = _undo.History.RedoSteps.ToList();
            // Reversed so the step Redo would take next comes first.
            redos.Reverse();
            return (_undo.History.UndoSteps.ToList(), redos);
        }
    }

    /// <summary>Turns recording on: the current settings become the baseline. Idempotent.</summary>
    public void StartUndo()
    {
        if (_undo != null) return;
        _undo = new UndoRecorder(ConsoleHistory.DefaultLimit);
        // The baseline is the settings at this moment; edits made before recording began cannot be
        // undone.
        _undo.Rebaseline(Settings.File.Routes, Settings.File.UserHidden);
        // The handler observes edits whenever LimitNotice is raised, which every Reconcile does.
        PropertyChanged += OnPropertyChangedForUndo;
    }

    void OnPropertyChangedForUndo(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every Reconcile raises LimitNotice, so each reconcile is a point to observe the edits.
        if (e.PropertyName != nameof(LimitNotice)) return;
        ObserveForUndo();
    }

    void ObserveForUndo()
    {
        // Skipped while history is being applied, so a restore is never recorded as a new edit.
        if (_undo == null || _applyingHistory) return;
        if (_undo.Observe(Settings.File.Routes, Settings.File.UserHidden, Seconds, DisplayNameFor))
            UndoStateChanged?.Invoke();
    }

    /// <summary>A drag (or any button hold) ended: observe and seal, so the burst is one undoable step.</summary>
    public void EndUndoGesture()
    {
        if (_undo == null) return;
        ObserveForUndo();
        // Observing before sealing puts the gesture's last change inside the sealed step.
        _undo.History.Seal();
    }

    public void Undo()
    {
        if (_undo == null) return;
        // Pending edits are observed first, so they become a step before anything is popped.
        ObserveForUndo();
        var step = _undo.History.PopUndo();
        if (step == null) return;
        if (!ApplyHistory(step.Edit.Before, step.Edit.Keys))
        {
            // A failed undo goes back onto the history after the partial restore.
            _undo.History.RestoreAfterFailedUndo();
            UndoFailed?.Invoke($"Couldn't undo {step.Name}: part of it could not be put back.");
        }
        UndoStateChanged?.Invoke();
    }

    public void Redo()
    {
        if (_undo == null) return;
        ObserveForUndo();
        // Nothing to redo after observing: only the state event is raised.
        if (!_undo.History.CanRedo) { UndoStateChanged?.Invoke(); return; }
        var step = _undo.History.PopRedo();
        if (step == null) return;
        if (!ApplyHistory(step.Edit.After, step.Edit.Keys))
        {
            _undo.History.RestoreAfterFailedRedo();
            UndoFailed?.Invoke($"Couldn't redo {step.Name}: part of it could not be put back.");
        }
        UndoStateChanged?.Invoke();
    }

    /// <summary>Moves through the history until <paramref name="id"/> is the most recent applied
    /// step; null undoes everything. Unknown ids move nothing.</summary>
    public void JumpToHistoryStep(int? id)
    {
        if (_undo == null) return;
        var h = _undo.History;
        // For a redo id, redo from the top until that step is applied.
        if (id is int wanted && h.RedoSteps.Any(s => s.Id == wanted))
        {
            while (h.RedoSteps.Count > 0)
            {
                int top = h.RedoSteps[^1].Id;
                Redo();
                if (top == wanted) break;
                // A step that fails and stays on top would loop forever, so the walk stops.
                if (h.RedoSteps.Count > 0 && h.RedoSteps[^1].Id == top) break;   // a failed step may not advance
            }
            return;
        }
        // Unknown ids move nothing. A null id undoes everything.
        if (id is int known && !h.UndoSteps.Any(s => s.Id == known)) return;
        // Undo until the wanted step is on top, stopping when an undo fails to move.
        while (h.UndoSteps.Count > 0 && h.UndoSteps[^1].Id != id) { int top = h.UndoSteps[^1].Id; Undo(); if (h.UndoSteps.Count > 0 && h.UndoSteps[^1].Id == top) break; }
    }

    bool ApplyHistory(ConsoleSlice slice, IReadOnlyList<string> keys)
    {
        bool ok;
        // Set before Restore and cleared in finally, so Commit's reconcile is never observed as an
        // edit.
        _applyingHistory = true;
        try
        {
            var anchors = Exclusions.Standard;
            // Uses the same protected test as IsProtectedApp, and the same 100-app cap as the
            // settings store.
            ok = UndoRecorder.Restore(
                Settings.File.Routes, Settings.File.UserHidden, slice, keys,
                k => anchors.IsProtected(k) || _apps.Any(a => a.IsProtected && string.Equals(a.Key, k, StringComparison.OrdinalIgnoreCase)),
                Settings.MaxInputs);
            foreach (var key in keys) Routes.ClearDenied(key);
            // Apps absent from the restored slice also lose their solo state, which is saved only
            // when any did.
            bool soloPatch = false;
            foreach (var key in keys)
                if (!slice.Routes.ContainsKey(key) && Routes.Solo.Remove(key)) soloPatch = true;
            if (soloPatch) SaveSolo();
            Commit();
            // The restored settings become the new baseline, so they are not recorded as a fresh
            // edit.
            _undo.Rebaseline(Settings.File.Routes, Settings.File.UserHidden);
        }
        finally { _applyingHistory = false; }
        HistoryApplied?.Invoke();
        return ok;
    }

    string DisplayNameFor(string key)
    {
        var app = _apps.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
        // The running name comes first, then the stored display name, then the key itself.
        if (app is { Name.Length: > 0 }) return app.Name;
        var pref = Settings.Preference(key);
        return pref is { DisplayName.Length: > 0 } ? pref.DisplayName : key;
    }
}
