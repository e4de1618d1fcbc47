/*
 * Adds a read-only block to the MORE menu for each live route of this strip's app. Routes are
 * sorted to follow the order of the strip's output chips, and each block shows a device name, a
 * caption, an optional technical line and a health line. All rows are disabled menu items, and
 * their tooltips are forced to show anyway.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public partial class StripControl
{
    void AddStripItems_Info(ContextMenu menu)
    {
        var entry = Entry;
        var model = Model;
        if (entry == null || model == null) return;

        var chips = entry.Outputs;
        // Routes are sorted by the position of the chip whose Uid matches the route's output,
        // ignoring case. Routes with no matching chip get int.MaxValue, so they sort last, and
        // ties are broken by ordinal device id. For example, chips [A, B] with routes to B, X and
        // A give A, B, X.
        var routes = model.Routes.LiveRoutesFor(entry.Key)
            .OrderBy(r =>
            {
                var i = chips.FindIndex(c => string.Equals(c.Uid, r.OutputUid, StringComparison.OrdinalIgnoreCase));
                return i >= 0 ? i : int.MaxValue;
            })
            .ThenBy(r => r.DeviceId, StringComparer.Ordinal)
            .ToList();
        // With no live routes nothing is added, not even the separator.
        if (routes.Count == 0) return;

        menu.Items.Add(new Separator());
        foreach (var route in routes)
        {
            // The name falls back from the device catalog to the matching chip's name and then to
            // the raw device id, so it is never null.
            var deviceName = model.Devices.FirstOrDefault(d => d.Id == route.DeviceId)?.Name
                             ?? chips.FirstOrDefault(c => string.Equals(c.Uid, route.OutputUid, StringComparison.OrdinalIgnoreCase))?.Name
                             ?? route.DeviceId;
            var (identityLine, technicalLine) = model.OutputCaption(route.DeviceId);
            string tip = model.OutputHelp(route.DeviceId, deviceName);
            menu.Items.Add(DeviceInfoRow(deviceName, tip, header: true));
            menu.Items.Add(DeviceInfoRow(identityLine, tip));
            // The caption's second line is optional; when it is null, that row is left out.
            if (technicalLine is not null)
                menu.Items.Add(DeviceInfoRow(technicalLine, tip));
            menu.Items.Add(DeviceInfoRow(model.HealthText(route.Key),
                "How steady this route has been, and its counts since MORE › Reset Counters"));
        }
    }

    /// <summary>
    /// Builds a menu row that is only for reading. It is disabled so a click does nothing, and
    /// ShowOnDisabled lets its tooltip still appear. Because the header is a TextBlock and not a
    /// string, the automation name is set to the text so Narrator can read the row.
    /// </summary>
    static MenuItem DeviceInfoRow(string text, string toolTip, bool header = false)
    {
        var block = new TextBlock { Text = text };
        if (header) block.FontWeight = FontWeights.SemiBold;
        var item = new MenuItem
        {
            Header = block,
            IsEnabled = false,
            ToolTip = toolTip,
        };
        ToolTipService.SetShowOnDisabled(item, true);
        AutomationProperties.SetName(item, text);
        return item;
    }
}
