/*
 * Builds the bass and delay popups that open to the right of an output chip, each a styled panel
 * of title, control row, note and a bottom row of two keys. ShowBass pushes every slider move to
 * the speaker through its callback. ShowDelay keeps a working value that the box, steppers and No
 * Delay change, and sends it through its callback only when Enter, Done or closing finds it
 * differs from the last value sent. Both build their popup with NewPopup, wire the keys, and then
 * hand it to Open, which shows it and moves keyboard focus into it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PelleRix.Win.Core.Model;
using WPFSlider = System.Windows.Controls.Slider;

namespace PelleRix.Win.UI;

/// <summary>
/// The two editors the output chip's menu opens beside itself. Bass is a detented slider from
/// -12 to +12 dB that applies to the speaker as it moves. Delay is a box of 0-1000 milliseconds
/// plus -/+. Each is a small popup styled from the anchor's resources, with the same panel,
/// push keys and theme as the rest of the chip menu.
/// </summary>
internal static class OutputChipEditors
{
    /// <summary>
    /// Fixed widths of the bass and delay panels; Gap is the bottom margin between stacked rows.
    /// </summary>
    private const double BassWidth = 280;
    private const double DelayWidth = 260;
    private const double Gap = 8;

    /// <summary>
    /// Bass for one output. The popup opens to the right of the anchor. The slider applies to
    /// this speaker as the handle moves, and Same on All Speakers applies the current value to
    /// every speaker of the app.
    /// </summary>
    public static Popup ShowBass(
        FrameworkElement anchor,
        string appName,
        string speakerName,
        float startDB,
        Action<float> setThisSpeaker,
        Action<float> setAllSpeakers)
    {
        string title = "Bass for " + speakerName;
        var panel = new StackPanel();
        panel.Children.Add(Title(anchor, title));

        var slider = new WPFSlider
        {
            Minimum = -EqualizerSetting.RangeDB,
            Maximum = EqualizerSetting.RangeDB,
            TickFrequency = 0.5,
            SmallChange = 0.5,
            LargeChange = 2,
            ToolTip = "Double-click for 0 dB",
            VerticalAlignment = VerticalAlignment.Center,
        };
        Styled(slider, anchor, "Detent");
        AutomationProperties.SetName(slider, $"{appName} bass on {speakerName}");
        var readout = Styled(new TextBlock
        {
            FontSize = 13.33,
            MinWidth = 72,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, anchor, "Readout");
        AutomationProperties.SetName(readout, $"{appName} bass on {speakerName}, readout");

        // True while the slider gets its starting value, so that seeding updates the readout but
        // does not push a value to the speaker.
        bool seeding = true;
        float current() => EqualizerSetting.Snap((float)slider.Value);
        void showLevel(float dB)
        {
            string text = OutputChipMenu.BassText(dB);
            readout.Text = text;
            AutomationProperties.SetItemStatus(slider, text);
        }
        // The readout follows every move, and the speaker gets the snapped value once seeding is
        // over.
        slider.ValueChanged += (_, e) =>
        {
            showLevel((float)e.NewValue);
            if (seeding) return;
            setThisSpeaker(EqualizerSetting.Snap((float)e.NewValue));
        };
        // Going to 0 through Value raises ValueChanged, so a double-click also applies 0 dB to
        // this speaker when the value was not already 0.
        slider.MouseDoubleClick += (_, _) =>
        {
            slider.Value = 0;
        };

        // ValueChanged fires only when Value actually changes, so a start of 0 dB on a slider that
        // already sits at 0 raises no event; the explicit showLevel makes sure the readout is
        // filled in that case too.
        float steered = EqualizerSetting.Snap(startDB);
        slider.Value = steered;
        showLevel(steered);
        seeding = false;

        // The star column gives the slider all spare width, and the auto column fits the readout,
        // whose MinWidth of 72 keeps the slider from shifting as the text changes.
        var row = new Grid { Margin = new Thickness(0, 0, 0, Gap) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(slider, 0);
        Grid.SetColumn(readout, 1);
        row.Children.Add(slider);
        row.Children.Add(readout);
        panel.Children.Add(row);
        panel.Children.Add(Note(anchor, $"Only this speaker. Same on All Speakers sets every speaker of {appName}."));

        var (popup, well) = NewPopup(anchor, title, BassWidth, panel);
        var allKey = KeyButton(anchor, "Same on All Speakers", $"Same bass on all of {appName}'s speakers");
        // Sends the snapped value the slider holds at the moment of the click, not the starting
        // value.
        allKey.Click += (_, _) => setAllSpeakers(current());
        var done = KeyButton(anchor, "Done", "Done, close " + title);
        done.IsDefault = true;
        done.Click += (_, _) => popup.IsOpen = false;
        panel.Children.Add(BottomRow(allKey, done));
        // Nothing needs applying on close, since the slider has already pushed each value. Enter
        // from a button is left alone so the button handles its own press; Enter from anywhere
        // else, such as the slider, closes the pane.
        well.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && !(e.OriginalSource is ButtonBase))
            {
                popup.IsOpen = false;
                e.Handled = true;
            }
        };
        Open(popup, slider);
        return popup;
    }

    /// <summary>
    /// Delay for one output. A box of 0-1000 milliseconds plus -/+; Enter in the box or Done
    /// applies what shows, and Escape closes the pane. Closing by any route applies the value
    /// last taken from the box or the steppers.
    /// </summary>
    public static Popup ShowDelay(
        FrameworkElement anchor,
        string speakerName,
        int startMs,
        Action<int> apply)
    {
        string title = "Delay for " + speakerName + " (ms)";
        // ms is clamped but lastApplied keeps the raw start, so a start outside the range makes
        // the first applyIfChanged send the clamped value even if nothing was edited.
        int ms = SpeakerCalibration.ClampSpeakerDelay(startMs);
        int lastApplied = startMs;

        var panel = new StackPanel();
        panel.Children.Add(Title(anchor, title));

        var box = new TextBox { Width = 70, Text = ms.ToString(CultureInfo.InvariantCulture), VerticalAlignment = VerticalAlignment.Center };
        box.SetResourceReference(Control.FontFamilyProperty, "MonoFont");
        box.SetResourceReference(Control.BackgroundProperty, "WellFill");
        box.SetResourceReference(Control.ForegroundProperty, "Text");
        box.SetResourceReference(Control.BorderBrushProperty, "Hairline");
        AutomationProperties.SetName(box, title);
        AutomationProperties.SetHelpText(box, "0 to 1000 milliseconds");

        void shown()
        {
            box.Text = ms.ToString(CultureInfo.InvariantCulture);
        }
        // Reads the box through ParseDelay with the current ms as its second argument, then
        // rewrites the box so it shows the value actually held.
        void absorb()
        {
            ms = OutputChipMenu.ParseDelay(box.Text, ms);
            shown();
        }
        // Calls apply only when ms differs from the last value sent, so Done followed by the
        // Closed handler sends a value once, not twice.
        void applyIfChanged()
        {
            if (ms == lastApplied) return;
            lastApplied = ms;
            apply(ms);
        }
        // The box is read first so that a typed but unentered value is the base; for example, with
        // ms at 30 and 40 typed, + gives 41, not 31.
        void step(int by)
        {
            absorb();
            ms = Math.Clamp(ms + by, SpeakerCalibration.MinSpeakerDelay, SpeakerCalibration.MaxSpeakerDelay);
            shown();
        }
        var less = KeyButton(anchor, "−", $"Less delay for {speakerName}, 1 ms");
        less.Margin = new Thickness(8, 0, 0, 0);
        less.Click += (_, _) => step(-1);
        var more = KeyButton(anchor, "+", $"More delay for {speakerName}, 1 ms");
        more.Margin = new Thickness(4, 0, 0, 0);
        more.Click += (_, _) => step(1);
        var stepper = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, Gap) };
        stepper.Children.Add(box);
        stepper.Children.Add(less);
        stepper.Children.Add(more);
        stepper.Children.Add(Styled(new TextBlock
        {
            FontSize = 13.33,
            Text = "0–1000",
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, anchor, "Dim"));
        // Index 3 is the range label, the fourth child added to the stepper row.
        AutomationProperties.SetName(stepper.Children[3], "Range 0 to 1000 milliseconds");
        panel.Children.Add(stepper);
        panel.Children.Add(Note(anchor, "Added to the automatic speaker alignment. Enter or Done applies."));

        var (popup, well) = NewPopup(anchor, title, DelayWidth, panel);
        var clear = KeyButton(anchor, "No Delay", "No delay for " + speakerName);
        // Only shows 0 and stores it in ms; it is sent on Enter, Done or close like any other
        // edit.
        clear.Click += (_, _) =>
        {
            ms = 0;
            shown();
        };
        var done = KeyButton(anchor, "Done", "Done, apply " + title);
        done.IsDefault = true;
        done.Click += (_, _) =>
        {
            absorb();
            applyIfChanged();
            popup.IsOpen = false;
        };
        panel.Children.Add(BottomRow(clear, done));
        // The branches are checked in order. Escape closes without reading the box, so a typed but
        // unentered value is dropped, while a value already taken into ms is still sent by the
        // Closed handler. Enter in the box applies and keeps the pane open with the text selected
        // for the next entry. Enter elsewhere, other than on a button, applies and closes. Up and
        // Down in the box step by one.
        well.PreviewKeyDown += (_, e) =>
        {
            bool typing = ReferenceEquals(e.OriginalSource, box);
            if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && typing)
            {
                absorb();
                applyIfChanged();
                box.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && !(e.OriginalSource is ButtonBase))
            {
                absorb();
                applyIfChanged();
                popup.IsOpen = false;
                e.Handled = true;
            }
            else if (typing && (e.Key == Key.Up || e.Key == Key.Down))
            {
                step(e.Key == Key.Up ? 1 : -1);
                box.SelectAll();
                e.Handled = true;
            }
        };
        // Closing by any route applies the last value taken from the box or the steppers.
        popup.Closed += (_, _) => applyIfChanged();
        Open(popup, box);
        return popup;
    }

    /// <summary>
    /// Looks the style key up from the anchor outward through its resources; when nothing is found
    /// the element keeps its default look.
    /// </summary>
    private static T Styled<T>(T element, FrameworkElement anchor, string key) where T : FrameworkElement
    {
        if (anchor.TryFindResource(key) is Style style)
            element.Style = style;
        return element;
    }

    /// <summary>
    /// Tab cycles inside the panel and arrow keys stay within it, so keyboard focus does not drift
    /// back to the window behind. The popup is returned closed so the caller can wire it before
    /// Open shows it.
    /// </summary>
    private static (Popup popup, Border well) NewPopup(FrameworkElement anchor, string title, double width, UIElement content)
    {
        var well = Styled(new Border { Padding = new Thickness(12), Width = width, Child = content }, anchor, "Panel");
        AutomationProperties.SetName(well, title);
        KeyboardNavigation.SetTabNavigation(well, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(well, KeyboardNavigationMode.Contained);
        var popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Right,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = well,
        };
        return (popup, well);
    }

    private static TextBlock Title(FrameworkElement anchor, string text)
    {
        var block = Styled(new TextBlock { FontWeight = FontWeights.SemiBold, Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, Gap) }, anchor, "Body");
        AutomationProperties.SetName(block, text);
        return block;
    }

    private static TextBlock Note(FrameworkElement anchor, string text)
    {
        var block = Styled(new TextBlock { FontSize = 13.33, Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, Gap) }, anchor, "Dim");
        AutomationProperties.SetName(block, text);
        return block;
    }

    private static Button KeyButton(FrameworkElement anchor, string caption, string spoken)
    {
        var button = Styled(new Button { Content = caption, VerticalAlignment = VerticalAlignment.Center }, anchor, "PushKey");
        AutomationProperties.SetName(button, spoken);
        return button;
    }

    private static DockPanel BottomRow(Button left, Button done)
    {
        // With LastChildFill off, Done keeps its own width at the right edge instead of stretching
        // across the row.
        var row = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(done, Dock.Right);
        done.Margin = new Thickness(4, 0, 0, 0);
        row.Children.Add(left);
        row.Children.Add(done);
        return row;
    }

    /// <summary>
    /// Focus is set through the dispatcher at Input priority, after the popup has opened and laid
    /// out its content. The IsOpen check skips it if the popup closed in the meantime, and a text
    /// box gets its text selected so typing replaces it.
    /// </summary>
    private static void Open(Popup popup, System.Windows.Controls.Control focus)
    {
        popup.IsOpen = true;
        popup.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (!popup.IsOpen) return;
            System.Windows.Input.Keyboard.Focus(focus);
            if (focus is TextBox box) box.SelectAll();
        });
    }
}
