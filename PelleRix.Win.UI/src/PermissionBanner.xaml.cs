/*
 * Shows or hides a notice about apps held back for want of capture permission, polling the
 * window's model once a second while loaded. Each tick asks the model whether the banner should
 * show, fills the text from the denied count and first denied name, and raises a live-region
 * announcement only when the banner goes from hidden to visible. The buttons call into the model
 * or window, then refresh at once.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

/// <summary>
/// The permission notice on the window. While the model says the banner should show - apps held
/// back because capture was denied - it states how many and offers the Setup Guide, the privacy
/// settings page and a retry. Dismiss hides it through the model; it is announced each time it
/// appears.
/// </summary>
public partial class PermissionBanner : System.Windows.Controls.UserControl
{
    private readonly System.Windows.Threading.DispatcherTimer _poll = new()
    {
        // Re-checked once a second, and only while this banner is loaded.
        Interval = TimeSpan.FromSeconds(1),
    };
    private ConsoleModel? _model;
    /// <summary>
    /// Last text written to NoticeText; it is cleared when the banner hides, so text shown again
    /// after a hide is written anew.
    /// </summary>
    private string _shownText = "";

    public PermissionBanner()
    {
        InitializeComponent();
        SetupGuideKey.Content = "SETUP GUIDE";
        SetupGuideKey.ToolTip = "Step by step, with a check that notices when PelleRix can capture apps";
        AutomationProperties.SetName(SetupGuideKey, "Setup Guide");
        AutomationProperties.SetHelpText(SetupGuideKey, "Step by step, with a check that notices when PelleRix can capture apps");
        OpenSettingsKey.Content = "OPEN SETTINGS";
        OpenSettingsKey.ToolTip = "Opens Settings › Privacy & security › Microphone";
        AutomationProperties.SetName(OpenSettingsKey, "Open Settings");
        AutomationProperties.SetHelpText(OpenSettingsKey, "Opens Settings › Privacy & security › Microphone");
        TryAgainLabel.Text = "TRY AGAIN";
        TryAgainKey.ToolTip = "Try to start the held-back apps now instead of waiting";
        AutomationProperties.SetName(TryAgainKey, "Try Again");
        AutomationProperties.SetHelpText(TryAgainKey, "Try to start the held-back apps now instead of waiting");
        _poll.Tick += (_, _) => Update();
        Loaded += (_, _) =>
        {
            // The model is taken from the hosting MainWindow on the first load that finds one, and
            // kept after that.
            _model ??= (Window.GetWindow(this) as MainWindow)?.FeatureModel;
            Update();
            _poll.Start();
        };
        // Stops polling while the banner is out of the tree; the next Loaded starts it again.
        Unloaded += (_, _) => _poll.Stop();
    }

    private void Update()
    {
        if (_model == null) { Visibility = Visibility.Collapsed; return; }
        if (!_model.PermissionBannerVisible())
        {
            if (Visibility != Visibility.Collapsed) Visibility = Visibility.Collapsed;
            _shownText = "";
            return;
        }
        string text = PermissionNotice.BannerText(_model.DeniedStripCount, _model.FirstDeniedName);
        // Read before Visibility is changed, so the announcement fires only on the step from
        // hidden to shown, not on every tick.
        bool appearing = Visibility != Visibility.Visible;
        // Skips the write when the text is unchanged.
        if (text != _shownText)
        {
            _shownText = text;
            NoticeText.Text = text;
        }
        if (appearing)
        {
            Visibility = Visibility.Visible;
            Announce(NoticeText);
        }
    }

    private void SetupGuide_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.ShowSetupGuide();
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        _model?.OpenPrivacySettings();
    }

    private void TryAgain_Click(object sender, RoutedEventArgs e)
    {
        _model?.TryAgainAll();
        // Refreshes at once rather than waiting for the next tick.
        Update();
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        if (_model == null) return;
        _model.PermissionBannerDismissed = true;
        Update();
    }

    private static void Announce(UIElement element)
    {
        // Builds no peer when no assistive client is listening for live-region changes.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
        UIElementAutomationPeer.CreatePeerForElement(element)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
