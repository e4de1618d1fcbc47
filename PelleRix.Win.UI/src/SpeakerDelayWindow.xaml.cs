using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

/// <summary>
/// A numeric field for one speaker's calibration delay, 0 to 1000 milliseconds. Up and Down step
/// 1 ms from the keyboard, as do the buttons.
/// </summary>
public partial class SpeakerDelayWindow : Window
{
    private readonly ConsoleModel _model;
    private readonly string _uid;
    private int _draft;

    public SpeakerDelayWindow(ConsoleModel model, string uid, string name)
    {
        _model = model;
        _uid = uid;
        InitializeComponent();

        // The dialog title and accessible name say which speaker the delay is for.
        var title = AlignmentRules.DelayDialogTitle(name);
        TitleText.Text = title;
        Title = title;
        AutomationProperties.SetName(this, title);
        AutomationProperties.SetName(DelayBox, title);
        AutomationProperties.SetHelpText(DelayBox,
            "0 to 1000 milliseconds. "
            + "Up and Down step by 1. Enter applies, Escape cancels.");
        RangeText.Text =
            "0–1000";

        // The stored delay is clamped before it is shown.
        SetDraft(_model.SpeakerDelay(uid));

        DelayBox.PreviewKeyDown += DelayBox_PreviewKeyDown;
        Loaded += (_, _) =>
        {
            DelayBox.Focus();
            // Selected so typing replaces the number instead of appending to it.
            DelayBox.SelectAll();
        };
        MouseLeftButtonDown += (_, e) =>
        {
            // A press that lands on a button or its label belongs to the button; only a press on a
            // plain area of the dialog starts dragging it.
            if (e.OriginalSource is not (ButtonBase or System.Windows.Controls.ContentPresenter))
            {
                // DragMove throws when the left button is no longer down; the press is then
                // ignored.
                try { DragMove(); }
                catch (InvalidOperationException) { }
            }
        };
    }

    /// <summary>Shows <paramref name="ms"/> clamped, in invariant formatting.</summary>
    private void SetDraft(int ms)
    {
        _draft = SpeakerCalibration.ClampSpeakerDelay(ms);
        DelayBox.Text = _draft.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adopts the field's number when it parses, and keeps the standing draft when it doesn't.
    /// </summary>
    private void ReadField()
    {
        // Text that doesn't parse leaves the previous draft in place.
        if (SpeakerCalibration.ParseDelayDraft(DelayBox.Text) is { } ms)
        {
            _draft = ms;
        }
    }

    private void Step(int by)
    {
        // The typed number is read first so stepping starts from it: typing 250 then Up shows 251,
        // and at 1000 Up stays at 1000.
        ReadField();
        SetDraft(_draft + by);
        // Replacing the text moves the caret; it goes back to the end.
        DelayBox.CaretIndex = DelayBox.Text.Length;
    }

    private void DelayBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled so the arrow keys step the value rather than move the caret.
        if (e.Key == Key.Up)
        {
            Step(1);
            e.Handled = true;
        }
        else if (e.Key == Key.Down)
        {
            Step(-1);
            e.Handled = true;
        }
    }

    private void Less_Click(object sender, RoutedEventArgs e) => Step(-1);

    private void More_Click(object sender, RoutedEventArgs e) => Step(1);

    private void NoDelay_Click(object sender, RoutedEventArgs e) => SetDraft(0);

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // Picks up a number typed since the last step; Enter reaches here through IsDefault.
        ReadField();
        _model.SetSpeakerDelay(_uid, _draft);
        DialogResult = true;
    }
}
