/*
 * Builds a fresh MORE context menu on each click and opens it under the MORE key. The first rows
 * cover a retry for denied apps, the two silence modes, solo and solo-safe, and the duck and
 * call-app toggles. After them come the feature sections (style, device info, per-output options),
 * then hide and forget. Each row is a plain MenuItem whose Click runs a captured action. Rows that
 * change solo state call UpdateSolo(force: true) themselves, so the SOLO button repaints at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public partial class StripControl
{
    void MoreMenu_Click(object sender, RoutedEventArgs e)
    {
        if (Entry == null || Model == null) return;
        var menu = new ContextMenu();
        if (Entry.IsDenied)
            menu.Items.Add(Item("Try Again", () => Model.TryAgain(Entry)));
        // The strip's saved preference reads as the truth.
        SilenceMode silence = Model.Settings.Preference(Entry.Key)?.EffectiveSilence
                              ?? SilenceMode.Attenuate;
        // With no saved preference the mode counts as Attenuate, so this row is checked. Any mode
        // other than None also checks this row, which means exactly one of the two rows carries
        // the check.
        menu.Items.Add(Item("Turn the app down on its usual speaker (60 dB)"
                            + (silence != SilenceMode.None ? " ✓" : ""),
            () => Model.SetSilence(Entry, SilenceMode.Attenuate)));
        menu.Items.Add(Item("Also play on its usual speaker"
                            + (silence == SilenceMode.None ? " ✓" : ""),
            () => Model.SetSilence(Entry, SilenceMode.None)));
        menu.Items.Add(new Separator());
        // The rows below use the model, strip and key as they were when the menu opened, not as
        // Entry and Model read at click time.
        var model = Model;
        var strip = Entry;
        var key = strip.Key;
        menu.Items.Add(Item("Solo only this app", () =>
        {
            model.ToggleSolo(key, true);
            UpdateSolo(force: true);
        }));
        // Solo-safe: another app's solo leaves it playing.
        var safe = Item("Solo safe: another app's solo never silences it", () =>
        {
            model.ToggleSoloSafe(key);
            UpdateSolo(force: true);
        });
        safe.IsCheckable = true;
        safe.IsChecked = model.IsSoloSafe(key);
        menu.Items.Add(safe);
        // Duck under calls: when a call app plays, this strip goes down; a call app gets a
        // marker instead.
        bool callApp = model.DuckConfig.IsTrigger(key);
        var duck = Item("Duck under calls", () =>
        {
            // The row reads the current duck state at click time and sets the opposite, so it
            // toggles even if the state changed since the menu opened.
            model.SetDuckable(strip, !model.IsDuckable(key));
        });
        duck.IsCheckable = true;
        duck.IsChecked = model.IsDuckable(key);
        // Ducking is offered only to apps that are not call apps and that already have a saved
        // preference.
        duck.IsEnabled = !callApp && model.Settings.Preference(key) != null;
        duck.ToolTip = "Turn this app down while a call app plays. Needs a speaker chosen, and Auto-duck on in MORE.";
        menu.Items.Add(duck);
        var called = Item("Is a call app", () =>
        {
            // This row marks or unmarks the app as a call app, again by flipping the state read at
            // click time.
            model.SetDuckTrigger(key, !model.DuckConfig.IsTrigger(key));
        });
        called.IsCheckable = true;
        called.IsChecked = callApp;
        called.ToolTip = "While this app plays, apps marked Duck under calls are turned down. PelleRix only listens to it.";
        menu.Items.Add(called);
        AddFeatureStripItems(menu);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Hide this app", () => Model.Hide(Entry)));
        menu.Items.Add(Item("Forget this app's settings", () =>
        {
            // The Entry is read again at click time, and the settings are forgotten only after the
            // user confirms.
            if (Entry is { } entry && ThemedDialog.Confirm(Window.GetWindow(this), "Forget this app's settings?", $"{entry.Name}'s outputs, level, balance and equalizer go back to their defaults.", "Forget", true))
                Model?.Forget(entry);
        }));
        menu.PlacementTarget = MoreMenuKey;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Adds the sections in a fixed order: colour and link, then device info, then per-output
    /// options. Each section returns without adding anything when it has nothing to show.
    /// </summary>
    void AddFeatureStripItems(ContextMenu menu)
    {
        AddStripItems_Style(menu);
        AddStripItems_Info(menu);
        AddStripItems_Outputs(menu);
    }

    /// <summary>
    /// Wraps a header and an action into a MenuItem whose Click runs the action.
    /// </summary>
    static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }
}
