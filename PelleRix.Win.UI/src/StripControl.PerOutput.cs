/*
 * Adds a "Speaker options" submenu to the MORE menu, with one entry for each of the strip's
 * outputs. Each entry is filled from ChipMenuItems. Outputs with no rows are left out, and the
 * whole submenu is left out when none remain.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public partial class StripControl
{
    void AddStripItems_Outputs(ContextMenu menu)
    {
        var entry = Entry;
        if (entry == null || Model == null || entry.Outputs.Count == 0) return;
        var outputMenu = new MenuItem { Header = "Speaker options" };
        AutomationProperties.SetHelpText(outputMenu, "Bass and more for one of " + entry.Name + "'s speakers");
        // ToList takes a snapshot of the outputs, so the loop reads a fixed list.
        foreach (var chip in entry.Outputs.ToList())
        {
            // MenuText doubles each underscore, so a device name is not read as an access key.
            var sub = new MenuItem { Header = MenuText(chip.Name) };
            foreach (var row in ChipMenuItems(chip)) sub.Items.Add(row);
            if (sub.Items.Count > 0) outputMenu.Items.Add(sub);
        }
        if (outputMenu.Items.Count > 0) menu.Items.Add(outputMenu);
    }
}
