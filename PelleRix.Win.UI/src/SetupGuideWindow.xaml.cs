/*
 * Runs a first-run setup window that moves through welcome, capture permission, a test chime and a
 * done page, with SetupGuideText choosing most labels and visibility and the ConsoleModel doing
 * the real work. Button handlers and the two timers change the step, permission and chime fields,
 * then call Render, which rebuilds the visible state from those fields, repairs keyboard focus and
 * raises live-region announcements. Permission is rechecked on a timer and on window activation
 * only while SetupGuideText.ShouldRecheck allows. A first grant also retries any denied strips.
 * Finishing or skipping marks onboarding complete through the model, while Escape only closes the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelleRix.Win.Core.Model;
using static PelleRix.Win.Core.Model.Onboarding;
using static PelleRix.Win.Core.Model.SetupGuideText;

namespace PelleRix.Win.UI;

/// <summary>Design §6.10: first-run setup with a local UI. No menus, no status bar; keyboard is
/// Tab/Shift+Tab, Enter or Space, Escape. Pure decisions are in <see cref="SetupGuideText"/>.</summary>
public partial class SetupGuideWindow : Window
{
    private readonly ConsoleModel _model;
    /// <summary>
    /// Polls permission every RecheckSeconds and should run only while ShouldRecheck holds;
    /// UpdateRecheckTimer keeps it in step with that rule.
    /// </summary>
    private readonly DispatcherTimer _recheckTimer;
    /// <summary>
    /// Marks the end of the chime: its first tick after ChimeSeconds calls ChimeEnded, which stops
    /// it again.
    /// </summary>
    private readonly DispatcherTimer _chimeTimer;
    /// <summary>
    /// Step indicator borders, indexed by the integer value of Step, so Step's values must run from
    /// 0 to 3 in dot order.
    /// </summary>
    private readonly Border[] _dots;
    private Step _step = Step.Welcome;
    private PermissionState _permission = PermissionState.Unknown;
    /// <summary>
    /// Set when a check sees permission turn granted. Render reads it to name and announce the
    /// status, and clears it only while on the Permission step.
    /// </summary>
    private bool _announceGrant;
    private ChimePhase _chime = ChimePhase.NotPlayed;
    /// <summary>
    /// Answer to the heard question: null until YES or NO is pressed, and reset on each new play.
    /// </summary>
    private bool? _heard;
    /// <summary>
    /// Whether the Play key had keyboard focus when it was clicked, so ChimeEnded knows whether to
    /// move focus to YES.
    /// </summary>
    private bool _chimeKeyHadFocus;

    public SetupGuideWindow(ConsoleModel model)
    {
        _model = model;
        InitializeComponent();
        Title = "Set Up PelleRix";
        AutomationProperties.SetName(this, "Set Up PelleRix");
        Width = WindowWidth;
        MinHeight = WindowMinHeight;
        // Caps the height at 90% of the work area but never below the minimum. For example, a
        // 1000-pixel work area gives 900, and a work area too small for the minimum gives a
        // MaxHeight equal to MinHeight.
        MaxHeight = Math.Max(WindowMinHeight, SystemParameters.WorkArea.Height * 0.9);
        _dots = new[] { Dot0, Dot1, Dot2, Dot3 };
        _recheckTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(RecheckSeconds),
        };
        // Each tick rechecks while that is still wanted and otherwise stops the timer, so it winds
        // down once the step or the permission changes.
        _recheckTimer.Tick += (_, _) =>
        {
            if (SetupGuideText.ShouldRecheck(_step, _permission))
                CheckPermission();
            else
                _recheckTimer.Stop();
        };
        _chimeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(TestTone.ChimeSeconds),
        };
        _chimeTimer.Tick += (_, _) => ChimeEnded();
        FillFixedTexts();
        PreviewKeyDown += Window_PreviewKeyDown;
        // Rechecks whenever the window is activated again, for example on coming back from
        // Settings, under the same ShouldRecheck rule as the timer.
        Activated += (_, _) =>
        {
            if (SetupGuideText.ShouldRecheck(_step, _permission))
                CheckPermission();
        };
        // Escape and the close box skip Complete, so the timers are stopped here as well.
        Closed += (_, _) =>
        {
            _recheckTimer.Stop();
            _chimeTimer.Stop();
        };
        Loaded += (_, _) => PrimaryButton.Focus();
        // The first render announces no title, since no step change has happened yet.
        Render(announceStep: false);
    }

    private void FillFixedTexts()
    {
        WordmarkText.Text = "PelleRix";
        AutomationProperties.SetName(WordmarkText, "PelleRix");
        // Requires WelcomeProse to hold at least two entries.
        WelcomeProse1.Text = SetupGuideText.WelcomeProse[0];
        WelcomeProse2.Text = SetupGuideText.WelcomeProse[1];
        PermissionProseText.Text = "PelleRix captures each app's sound so it can play it on the " +
            "speaker you choose. Windows privacy settings can block apps from capturing sound.";
        PermissionHelpText.Text = "Open Settings › Privacy & security › Microphone and check that " +
            "Microphone access and Let desktop apps access your microphone are on. Then send an app " +
            "that is playing to a speaker on the console. This window notices by itself when sound " +
            "comes through.";
        PermissionNoteText.Text = "Changed a switch and an app still could not be captured? " +
            "PelleRix tries it again by itself every 30 seconds.";
        SetKey(OpenSettingsButton, "OPEN SETTINGS", "Open privacy settings");
        OpenSettingsButton.ToolTip = "Opens Settings › Privacy & security › Microphone";
        AutomationProperties.SetHelpText(OpenSettingsButton,
            "Opens Settings › Privacy & security › Microphone");
        SetKey(CheckAgainButton, "CHECK AGAIN", "Check again");
        SetKey(YesButton, "YES", "Yes, I heard the chime");
        SetKey(NoButton, "NO", "No, I did not hear the chime");
        Style? dim = (Style?)FindResource("Dim");
        FontFamily? mono = (FontFamily?)FindResource("MonoFont");
        // Builds one auto-height row per tip, with a 1-based number in column 0 and the wrapping
        // tip text in column 1. For example, three tips give rows 0 to 2, numbered 1, 2 and 3.
        for (int i = 0; i < SetupGuideText.DoneTips.Length; i++)
        {
            TipsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var number = new TextBlock
            {
                Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontFamily = mono,
                FontSize = 13.33,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 10, 8),
                VerticalAlignment = VerticalAlignment.Top,
            };
            // Uses a resource reference rather than a fixed brush, so the number follows any
            // change to the Accent resource.
            number.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            var tip = new TextBlock
            {
                Text = SetupGuideText.DoneTips[i],
                Style = dim,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                Margin = new Thickness(0, 0, 0, 8),
            };
            Grid.SetRow(number, i);
            Grid.SetColumn(number, 0);
            Grid.SetRow(tip, i);
            Grid.SetColumn(tip, 1);
            TipsGrid.Children.Add(number);
            TipsGrid.Children.Add(tip);
        }
        DoneNoteText.Text = "This guide is under HELP › Setup Guide on the " +
            "console whenever you want it again.";
        SetKey(SkipButton, "SKIP SETUP", "Skip setup");
        // design §15: Skip's title must say what a first-time user must know.
        SkipButton.ToolTip = "Close this guide. It stays under HELP › Setup Guide.";
        AutomationProperties.SetHelpText(SkipButton,
            "Close this guide. It stays under HELP › Setup Guide.");
        SetKey(BackButton, "BACK", "Back");
    }

    /// <summary>
    /// Sets the visible caps label and a separate automation name, so screen readers hear plain
    /// words instead of the on-screen text.
    /// </summary>
    private static void SetKey(Button key, string label, string name)
    {
        key.Content = label;
        AutomationProperties.SetName(key, name);
    }

    private void GoTo(Step next)
    {
        // Leaving TestTone while the chime plays stops the timer and resets the phase, so no later
        // ChimeEnded marks it Played.
        if (next != Step.TestTone && _chime == ChimePhase.Playing)
        {
            _chimeTimer.Stop();
            _chime = ChimePhase.NotPlayed;
        }
        // Only a real change of step is announced; a GoTo to the current step re-renders silently.
        bool movedAway = next != _step;
        _step = next;
        if (next == Step.Permission)
            CheckPermission(render: false);
        UpdateRecheckTimer();
        Render(announceStep: movedAway);
    }

    private void CheckPermission(bool render = true)
    {
        PermissionState current = _model.CheckPermission();
        bool wasGranted = _permission.IsGranted;
        _permission = current;
        // Only a change from not granted to granted counts as a new grant, so repeated granted
        // checks announce nothing and do not retry again.
        if (current.IsGranted && !wasGranted)
        {
            _announceGrant = true;
            // §1.3: first successful check is the one place auto capture is allowed —
            // don't leave the strips as Denied when permission just appeared.
            if (_model.DeniedStripCount > 0)
                _model.TryAgainAll();
        }
        UpdateRecheckTimer();
        if (render)
            Render(announceStep: false);
    }

    /// <summary>Re-check permission only while the wait makes it worthwhile (design line 36).</summary>
    private void UpdateRecheckTimer()
    {
        bool want = SetupGuideText.ShouldRecheck(_step, _permission);
        // Toggles the timer only when the wanted state and the running state differ.
        if (want && !_recheckTimer.IsEnabled)
            _recheckTimer.Start();
        else if (!want && _recheckTimer.IsEnabled)
            _recheckTimer.Stop();
    }

    private void ChimeEnded()
    {
        _chimeTimer.Stop();
        // Guards against a tick arriving after GoTo or a new play has already changed the phase.
        if (_chime != ChimePhase.Playing)
            return;
        _chime = ChimePhase.Played;
        Render(announceStep: false);
        Announce(HeardQuestionText);
        // A keyboard user's Play button is disabled, so move to YES — but only when they were
        // using it: a group announcement must not steal a mouse or screen-reader user's focus.
        if (_chimeKeyHadFocus && YesButton.IsVisible)
            YesButton.Focus();
        // Cleared every time, so the next play decides focus afresh.
        _chimeKeyHadFocus = false;
    }

    private void Render(bool announceStep)
    {
        // Focus is read before any visibility change, because collapsing a panel can take the
        // focused element out of view.
        bool hadFocus = IsKeyboardFocusWithin;
        DependencyObject? focused = Keyboard.FocusedElement as DependencyObject;
        bool granted = _permission.IsGranted;

        for (int i = 0; i < _dots.Length; i++)
        {
            // For example, on the step with value 2, dot 2 is 18 wide and accented, and the other
            // dots are 7 wide on Hairline.
            bool active = i == (int)_step;
            _dots[i].Width = active ? 18 : 7;
            _dots[i].SetResourceReference(Border.BackgroundProperty, active ? "Accent" : "Hairline");
        }
        AutomationProperties.SetName(Dots, SetupGuideText.StepDotsText(_step));

        string title = SetupGuideText.StepTitle(_step);
        StepTitleText.Text = title;
        WordmarkText.Visibility = Show(_step == Step.Welcome);
        WelcomePanel.Visibility = Show(_step == Step.Welcome);
        PermissionPanel.Visibility = Show(_step == Step.Permission);
        TestTonePanel.Visibility = Show(_step == Step.TestTone);
        DonePanel.Visibility = Show(_step == Step.Done);

        string status = PermissionNotice.StatusText(_permission, false);
        StatusText.Text = status;
        StatusGlyphText.Text = SetupGuideText.StatusGlyph(_permission.Kind);
        StatusGlyphText.SetResourceReference(TextBlock.ForegroundProperty,
            PermissionNotice.StatusBrushKey(_permission.Kind));
        // design §15.1: granted means it WORKED, not that it was checked.
        AutomationProperties.SetName(StatusText,
            granted && _announceGrant ? "PelleRix is capturing apps now." : status);
        PermissionHelpPanel.Visibility = Show(SetupGuideText.ShowsPermissionHelp(_permission));

        string chimeTarget = _model.ChimeOutputName;
        TestToneProseText.Text = SetupGuideText.TestToneProse(chimeTarget);
        bool playing = _chime == ChimePhase.Playing;
        SetKey(PlayChimeButton, SetupGuideText.ChimeKeyLabel(playing),
            playing ? "Playing…" : "Play test chime");
        PlayChimeButton.IsEnabled = !playing;
        HeardQuestionText.Text = SetupGuideText.HeardQuestion(chimeTarget);
        HeardPanel.Visibility = Show(SetupGuideText.ShowsHeardQuestion(_chime, _heard));
        string? outcome = SetupGuideText.ChimeOutcome(_chime, _heard, chimeTarget);
        // Compares against the text left by the previous render, so an unchanged outcome is not
        // announced again on each render.
        bool outcomeChanged = (outcome ?? "") != ChimeOutcomeText.Text;
        ChimeOutcomeText.Text = outcome ?? "";
        ChimeOutcomeText.Visibility = Show(outcome != null);

        SkipButton.Visibility = Show(SetupGuideText.ShowsSkip(_step));
        BackButton.Visibility = Show(SetupGuideText.ShowsBack(_step));
        SetKey(PrimaryButton, SetupGuideText.PrimaryLabel(_step, granted),
            SetupGuideText.PrimaryName(_step, granted));

        // If the focused element was just hidden or disabled, such as the Play key while it plays,
        // focus moves to the primary key so it is not lost.
        if (hadFocus && focused != null && !IsShown(focused))
            PrimaryButton.Focus();
        if (announceStep)
            Announce(StepTitleText);
        // The grant is announced only on the Permission step; on other steps the flag waits for
        // that step's render.
        if (_announceGrant && _step == Step.Permission)
        {
            _announceGrant = false;
            Announce(StatusText);
        }
        if (outcomeChanged && outcome != null)
            Announce(ChimeOutcomeText);
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Walks up the visual tree and returns false if any element on the way is not Visible or is
    /// disabled, or if the walk never reaches this window.
    /// </summary>
    private bool IsShown(DependencyObject d)
    {
        DependencyObject? node = d;
        while (node is Visual && node != this)
        {
            if (node is UIElement e && (e.Visibility != Visibility.Visible || !e.IsEnabled))
                return false;
            node = VisualTreeHelper.GetParent(node);
        }
        return node == this;
    }

    private static void Announce(TextBlock target)
    {
        // Empty text raises nothing, and a null peer also means no event is raised.
        if (target.Text.Length > 0)
            UIElementAutomationPeer.CreatePeerForElement(target)?.RaiseAutomationEvent(
                AutomationEvents.LiveRegionChanged);
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => _model.OpenPrivacySettings();

    private void CheckAgain_Click(object sender, RoutedEventArgs e)
    {
        // Retries denied strips before rechecking permission.
        if (_model.DeniedStripCount > 0)
            _model.TryAgainAll();
        CheckPermission();
    }

    private void PlayChime_Click(object sender, RoutedEventArgs e)
    {
        if (_chime == ChimePhase.Playing)
            return;
        _heard = null;
        // Decide now, before disabling the button takes keyboard focus with it.
        _chimeKeyHadFocus = PlayChimeButton.IsKeyboardFocusWithin;
        if (!_model.PlayTestChime())
        {
            // A failed start skips the timer and drops the focus flag, since no ChimeEnded will
            // follow.
            _chime = ChimePhase.Failed;
            _chimeKeyHadFocus = false;
            Render(announceStep: false);
            return;
        }
        _chime = ChimePhase.Playing;
        _chimeTimer.Stop();
        _chimeTimer.Start();   // restart so a quick re-click doesn't leave a stale question up
        Render(announceStep: false);
    }

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        _heard = true;
        Render(announceStep: false);
        // After YES, focus moves on to the primary key; after NO, it goes back to Play for another
        // try.
        PrimaryButton.Focus();
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        _heard = false;
        Render(announceStep: false);
        PlayChimeButton.Focus();
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => Complete();

    private void Back_Click(object sender, RoutedEventArgs e) => GoTo(SetupGuideText.Previous(_step));

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        // On the finishing step the primary key completes the guide instead of advancing.
        if (SetupGuideText.PrimaryFinishes(_step))
            Complete();
        else
            GoTo(SetupGuideText.Next(_step));
    }

    private void Complete()
    {
        _recheckTimer.Stop();
        _chimeTimer.Stop();
        // Only this path marks onboarding complete; Escape and the close box just close the
        // window.
        _model.CompleteOnboarding();
        Close();
    }

    /// <summary>Escape closes the guide without finishing it.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        // Handled in the preview phase, so the focused control never also acts on Escape.
        e.Handled = true;
        Close();
    }
}
