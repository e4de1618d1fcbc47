using System.Windows;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public sealed partial class ConsoleModel
{
    /// <summary>Fired once a save, recall, rename, delete, move or import has changed the scene list.</summary>
    public event Action? ScenesChanged;

    /// <summary>The save prompt's suggested name.</summary>
    public string SuggestedSceneName() => SceneEditor.SuggestedName(Settings.File.Scenes);

    /// <summary>Whether a scene already carries this name.</summary>
    public bool SceneNameTaken(string name) => SceneEditor.NameTaken(name, Settings.File.Scenes);

    /// <summary>Whether this scene's apps are exactly what the console is doing right now.</summary>
    public bool IsSceneOnConsole(ConsoleScene scene) => SceneEditor.HoldsConsole(scene, Settings.File.Routes);

    /// <summary>Saves the console's current setup as a scene with this name; protected apps are left out.</summary>
    public SceneSaveOutcome SaveSceneNamed(string name)
    {
        // ScenesChanged fires only when something was saved.
        var o = SceneEditor.Save(Settings, name, Exclusions.Standard.IsProtected, Log);
        if (o.Saved != null) ScenesChanged?.Invoke();
        return o;
    }

    /// <summary>Recalls a scene by id: replaces the remembered app routes with the scene's own, logs the
    /// recall and reconciles. Returns the count of routes recalled, or null when the scene is gone or the
    /// controls are locked.</summary>
    public int? RecallScene(Guid id)
    {
        // Locked controls refuse before the scene is even looked up.
        if (Routes.IsLocked) return null;
        var scene = Settings.File.Scenes.FirstOrDefault(s => s.Id == id);
        if (scene == null) return null;
        // Protected apps are dropped, and each route goes through CopyRoute before it replaces the
        // remembered routes.
        var recalled = SceneBook.SanitizedRoutes(scene.Routes, IsProtectedApp)
            .Select(SceneBook.CopyRoute).ToList();
        Settings.File.Routes = recalled;
        // Every recalled app loses its denied state, so its routes are tried again.
        foreach (var pref in recalled) Routes.ClearDenied(pref.AppKey);
        NoteEvent(EventLogKind.System, EventWording.SceneRecalled(scene.Name, recalled.Count));
        Commit();
        ScenesChanged?.Invoke();
        return recalled.Count;
    }

    /// <summary>Recalls the scene a digit key stands for.</summary>
    public bool RecallSceneNumber(int n)
    {
        var scene = SceneBook.SceneForDigit(n, Settings.File.Scenes);
        return scene != null && RecallScene(scene.Id).HasValue;
    }

    /// <summary>Saves the console under the first free "Scene N" name; null when nothing was saved.</summary>
    public ConsoleScene? SaveCurrentScene()
    {
        var scenes = Settings.File.Scenes;
        // Picks the first free number. With "Scene 1" and "Scene 3" taken, this saves "Scene 2".
        int number = 1;
        while (SceneBook.IndexNamed("Scene " + number, scenes).HasValue) number++;
        var result = SceneBook.Saving("Scene " + number, Settings.File.Routes, scenes,
            key => Exclusions.Standard.IsProtected(key), null);
        // Null from Saving means nothing was written.
        if (result == null) return null;
        Settings.File.Scenes = result.Scenes;
        Settings.Save(Log);
        int count = result.Saved.Routes.Count;
        Log($"saved scene \"{result.Saved.Name}\" ({count} app{(count == 1 ? "" : "s")})");
        // The tray saves through here, so an open Scenes window hears of it too.
        ScenesChanged?.Invoke();
        return result.Saved;
    }

    public bool DeleteScene(Guid id) => SceneEditor.Delete(Settings, id, Log);

    /// <summary>Renames in place.</summary>
    public bool RenameScene(Guid id, string name) => SceneEditor.Rename(Settings, id, name, Log);

    /// <summary>Moves a scene in the list.</summary>
    public bool MoveScene(Guid id, int delta) => SceneEditor.Move(Settings, id, delta, Log);

    /// <summary>
    /// The ById wrappers raise ScenesChanged only on success. RecallScene raises it itself.
    /// </summary>
    public bool DeleteSceneById(Guid id) { var r = DeleteScene(id); if (r) ScenesChanged?.Invoke(); return r; }
    public bool RenameSceneById(Guid id, string name) { var r = RenameScene(id, name); if (r) ScenesChanged?.Invoke(); return r; }
    public bool MoveSceneById(Guid id, int delta) { var r = MoveScene(id, delta); if (r) ScenesChanged?.Invoke(); return r; }
    public bool RecallSceneById(Guid id) => RecallScene(id).HasValue;

    // --- Export/import of the scene list ---
    public SceneFileOutcome ExportScenes(string path) => SceneEditor.Export(path, Settings.File.Scenes, Settings.Path, Log);
    public SceneFileOutcome ImportScenes(string path)
    {
        var outcome = SceneEditor.Import(Settings, path, Exclusions.Standard.IsProtected, Log);
        if (outcome.Ok) ScenesChanged?.Invoke();
        return outcome;
    }
}
