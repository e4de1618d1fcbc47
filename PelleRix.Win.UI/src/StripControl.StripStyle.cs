/*
 * Shows a strip's colour and link group and offers menus to change them. Dependency properties
 * expose the brush, the link number and paired visibilities for the template to bind to.
 * ApplyStripStyle copies the model's style into those properties and into the tooltips and
 * automation text of the strip and its keys. The MORE menu and the strip's own colour and link
 * buttons build their menus with the same item builders, so both show the same choices and check
 * marks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public partial class StripControl
{
    /// <summary>
    /// This is set by resource reference to the chosen colour's brush and cleared back to null when
    /// no colour is chosen.
    /// </summary>
    public static readonly DependencyProperty StripBrushProperty =
        DependencyProperty.Register(nameof(StripBrush), typeof(Brush), typeof(StripControl), new PropertyMetadata(null));
    /// <summary>
    /// ApplyStripStyle keeps this and NoColourVisibility opposite. The defaults (Collapsed here,
    /// Visible there) match the no-colour state.
    /// </summary>
    public static readonly DependencyProperty StripColourVisibilityProperty =
        DependencyProperty.Register(nameof(StripColourVisibility), typeof(Visibility), typeof(StripControl),
            new PropertyMetadata(Visibility.Collapsed));
    public static readonly DependencyProperty NoColourVisibilityProperty =
        DependencyProperty.Register(nameof(NoColourVisibility), typeof(Visibility), typeof(StripControl),
            new PropertyMetadata(Visibility.Visible));
    public static readonly DependencyProperty LinkVisibilityProperty =
        DependencyProperty.Register(nameof(LinkVisibility), typeof(Visibility), typeof(StripControl),
            new PropertyMetadata(Visibility.Collapsed));
    /// <summary>
    /// This holds the link group number as text, or "" when the strip is not linked.
    /// </summary>
    public static readonly DependencyProperty LinkTextProperty =
        DependencyProperty.Register(nameof(LinkText), typeof(string), typeof(StripControl),
            new PropertyMetadata(""));

    public Brush? StripBrush
    {
        get => (Brush?)GetValue(StripBrushProperty);
        set => SetValue(StripBrushProperty, value);
    }

    public Visibility StripColourVisibility
    {
        get => (Visibility)GetValue(StripColourVisibilityProperty);
        set => SetValue(StripColourVisibilityProperty, value);
    }

    public Visibility NoColourVisibility
    {
        get => (Visibility)GetValue(NoColourVisibilityProperty);
        set => SetValue(NoColourVisibilityProperty, value);
    }

    public Visibility LinkVisibility
    {
        get => (Visibility)GetValue(LinkVisibilityProperty);
        set => SetValue(LinkVisibilityProperty, value);
    }

    public string LinkText
    {
        get => (string)GetValue(LinkTextProperty);
        set => SetValue(LinkTextProperty, value);
    }

    /// <summary>
    /// This gesture line always forms the fader's tooltip and help text, with more text added when
    /// the strip is linked.
    /// </summary>
    const string FaderHelpText = "Double-click for 0 dB; hold Shift for fine steps";
    /// <summary>
    /// This stays false until the first apply. Without it, a strip with no colour would match the
    /// initial null _stripColourShown, and the visibilities would never be set.
    /// </summary>
    bool _stripColourApplied;
    StripColour? _stripColourShown;

    /// <summary>
    /// Passed to the model's linked volume and mute setters as their last argument.
    /// </summary>
    static bool CtrlDown() => (Keyboard.Modifiers & ModifierKeys.Control) != 0;

    /// <summary>
    /// Adds the "Strip colour" and "Link" submenus to the MORE menu. They are filled by the same
    /// builders that the strip's own buttons use.
    /// </summary>
    void AddStripItems_Style(ContextMenu menu)
    {
        var entry = Entry;
        var model = Model;
        if (entry == null || model == null) return;
        menu.Items.Add(new Separator());
        var colourMenu = new MenuItem { Header = "Strip colour" };
        AutomationProperties.SetName(colourMenu, "Strip colour");
        foreach (var item in StyleColourItems(entry, model)) colourMenu.Items.Add(item);
        menu.Items.Add(colourMenu);
        var linkMenu = new MenuItem { Header = "Link" };
        AutomationProperties.SetName(linkMenu, "Link");
        foreach (var item in StyleLinkItems(entry, model)) linkMenu.Items.Add(item);
        menu.Items.Add(linkMenu);
    }

    void ApplyStripStyle()
    {
        var entry = Entry;
        var model = Model;
        if (entry == null || model == null) return;
        // This re-reads the whole style on each call. Only the colour reference is guarded against
        // repeats; link text, tooltips and automation text are rewritten every time.
        var style = model.StripStyleFor(entry.Key);
        // The strip's colour is a dynamic resource reference, so switching colour does not
        // re-apply the whole strip's style. Only set the reference when it actually changed.
        if (!_stripColourApplied || _stripColourShown != style.Colour)
        {
            if (style.Colour is { } colour)
            {
                // A resource reference, not a fixed brush, so the strip's colour follows a theme
                // change without another apply.
                SetResourceReference(StripBrushProperty, StripColours.BrushKey(colour));
                StripColourVisibility = Visibility.Visible;
                NoColourVisibility = Visibility.Collapsed;
            }
            else
            {
                // Clearing the value returns StripBrush to its null default, not to a brush.
                ClearValue(StripBrushProperty);
                StripColourVisibility = Visibility.Collapsed;
                NoColourVisibility = Visibility.Visible;
            }
            _stripColourShown = style.Colour;
            _stripColourApplied = true;
        }
        var link = style.Link;
        LinkVisibility = link.HasValue ? Visibility.Visible : Visibility.Collapsed;
        // The number is formatted with the invariant culture, so it reads the same in any locale.
        LinkText = link.HasValue ? link.Value.ToString(CultureInfo.InvariantCulture) : "";

        // The strip's own automation name is built from the app's name and its style, so Narrator
        // can tell colour and link without seeing them.
        AutomationProperties.SetName(this, StripStyleText.Label(entry.Name, style));
        // The colour and link buttons are looked up by name; if the template has neither, these
        // updates are skipped.
        if (FindName("ColourKey") is Button colourKey)
        {
            string tip = StripStyleText.ColourKeyTip(entry.Name, style.Colour);
            colourKey.ToolTip = tip;
            AutomationProperties.SetName(colourKey, "Strip colour for " + entry.Name);
            AutomationProperties.SetItemStatus(colourKey, style.Colour is { } colour ? StripColours.Name(colour) : "None");
            AutomationProperties.SetHelpText(colourKey, tip);
        }
        if (FindName("LinkKey") is Button linkKey)
        {
            if (link is { } group)
            {
                // The partners' names feed both the tooltip and the item status. With no partners
                // the status reads "No other strip yet".
                var others = model.LinkPartners(entry).Select(p => p.Name).ToList();
                string tip = StripStyleText.LinkKeyTip(group, others);
                linkKey.ToolTip = tip;
                AutomationProperties.SetName(linkKey, "Link " + group + " for " + entry.Name);
                AutomationProperties.SetItemStatus(linkKey,
                    others.Count == 0 ? "No other strip yet" : "With " + string.Join(", ", others));
                AutomationProperties.SetHelpText(linkKey, tip);
            }
            else
            {
                // When the strip is not linked, the link key's tooltip, help text and status are
                // all reset, so nothing stale remains from an earlier group.
                linkKey.ToolTip = null;
                AutomationProperties.SetName(linkKey, "Link for " + entry.Name);
                AutomationProperties.SetItemStatus(linkKey, "Not linked");
                AutomationProperties.SetHelpText(linkKey, "");
            }
        }

        string muteTip = StripStyleText.MuteTip(entry.Name, entry.Muted, link.HasValue);
        MuteKey.ToolTip = muteTip;
        // The key already reads as muted; its help text only carries the tip when linked.
        AutomationProperties.SetHelpText(MuteKey, link.HasValue ? muteTip : "");

        // The fader's help is the static gesture line (or, when linked, it carries the tip's
        // gesture line too); the live value reaches Narrator through its automation value.
        string faderHelp = StripStyleText.LinkedHelp(FaderHelpText, link);
        Fader.ToolTip = faderHelp;
        AutomationProperties.SetHelpText(Fader, faderHelp);
    }

    void ColourKey_Click(object sender, RoutedEventArgs e)
    {
        // This does nothing unless there is an entry, there is a model, and the sender is a
        // Button.
        if (Entry is not { } entry || Model is not { } model || sender is not Button key) return;
        OpenStyleMenu(key, "Strip colour", StyleColourItems(entry, model));
    }

    void LinkKey_Click(object sender, RoutedEventArgs e)
    {
        if (Entry is not { } entry || Model is not { } model || sender is not Button key) return;
        OpenStyleMenu(key, "Link", StyleLinkItems(entry, model));
    }

    /// <summary>
    /// Opens a menu under the given button and names it for automation. The items are built fresh
    /// for each open, so their check marks reflect the current style.
    /// </summary>
    static void OpenStyleMenu(Button key, string name, List<MenuItem> items)
    {
        var menu = new ContextMenu { PlacementTarget = key, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        AutomationProperties.SetName(menu, name);
        foreach (var item in items) menu.Items.Add(item);
        menu.IsOpen = true;
    }

    /// <summary>
    /// The first item is "None", followed by one item per colour in StripColours.All. An item is
    /// checked when it equals the current colour, so exactly one item is checked when the current
    /// colour is among them.
    /// </summary>
    static List<MenuItem> StyleColourItems(StripEntry entry, ConsoleModel model)
    {
        var current = model.StripStyleFor(entry.Key).Colour;
        var items = new List<MenuItem>
        {
            StyleMenuItem("None", StyleSwatch(null), isCurrent: current == null,
                action: () => model.SetStripColour(entry, null))
        };
        foreach (var candidate in StripColours.All)
        {
            var pick = candidate;
            items.Add(StyleMenuItem(StripColours.Name(pick), StyleSwatch(pick),
                isCurrent: current == pick,
                action: () => model.SetStripColour(entry, pick)));
        }
        return items;
    }

    /// <summary>
    /// First it gathers, for each link group, the names of the other strips in it. The key set is
    /// seeded with this strip's key, so this strip and any peer that repeats a key (ignoring case)
    /// are skipped. For example, peers A (group 2), B (no link), C (group 2) and "a" give {2: [A,
    /// C]}.
    /// </summary>
    static List<MenuItem> StyleLinkItems(StripEntry entry, ConsoleModel model)
    {
        var current = model.StripStyleFor(entry.Key).Link;
        var groups = new Dictionary<int, List<string>>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { entry.Key };
        foreach (var peer in model.ConsoleEntries())
        {
            if (!keys.Add(peer.Key)) continue;
            if (model.StripStyleFor(peer.Key).Link is not { } group) continue;
            if (!groups.TryGetValue(group, out var names))
            {
                names = new List<string>();
                groups[group] = names;
            }
            names.Add(peer.Name);
        }

        var items = new List<MenuItem>
        {
            StyleMenuItem("Not linked", null, isCurrent: current == null,
                action: () => model.SetLink(entry, null))
        };
        // After "Not linked", one item is listed for each group from 1 to LinkGroups.Count,
        // including groups that no other strip uses yet.
        for (int group = 1; group <= LinkGroups.Count; group++)
        {
            var others = groups.TryGetValue(group, out var otherStrips) ? otherStrips : [];
            string title = StripStyleText.LinkTitle(group, others);
            // A for-loop variable is shared by all iterations, so each lambda needs this
            // per-iteration copy. Without it, every item would set the same group: the loop's
            // final value, LinkGroups.Count + 1.
            int linkGroup = group;
            items.Add(StyleMenuItem(title, null, isCurrent: current == linkGroup,
                action: () => model.SetLink(entry, linkGroup)));
        }
        return items;
    }

    /// <summary>
    /// The string header is replaced by a row holding an optional swatch and the text. The
    /// automation name is therefore set to the text, because the header is no longer a string
    /// Narrator can read. The item's check mark shows whether this choice is the current one.
    /// </summary>
    static MenuItem StyleMenuItem(string text, UIElement? swatch, bool isCurrent, Action action)
    {
        var item = Item(text, action);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (swatch != null) row.Children.Add(swatch);
        row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        item.Header = row;
        item.IsCheckable = true;
        item.IsChecked = isCurrent;
        AutomationProperties.SetName(item, text);
        return item;
    }

    /// <summary>
    /// Colour first, word second. Every value has its word in the row text too, so colour
    /// is never carrying meaning alone; the empty state reads as "no colour" in every theme.
    /// </summary>
    static Ellipse StyleSwatch(StripColour? colour)
    {
        // The swatch is 12 by 12 and not hit-testable, so clicks pass through to the menu item.
        var swatch = new Ellipse { Width = 12, Height = 12, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        if (colour is { } present)
        {
            swatch.SetResourceReference(Shape.FillProperty, StripColours.BrushKey(present));
        }
        else
        {
            // With no colour, the swatch is a dashed 2-on, 2-off outline drawn with the "Muted"
            // brush, so it reads as empty in any theme.
            swatch.StrokeThickness = 1.2;
            swatch.StrokeDashArray = new DoubleCollection { 2, 2 };
            swatch.SetResourceReference(Shape.StrokeProperty, "Muted");
        }
        return swatch;
    }
}
