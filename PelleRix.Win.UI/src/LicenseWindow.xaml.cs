/*
 * Mirrors a LicenseManager's state into this window and sends user actions back to it.
 * RefreshAfter is the one place that sets control visibility, the detail text and the result
 * message. It runs at construction, on every Changed event and after each activate or deactivate.
 * The button handlers store a Tone in _tone and save the focused element before awaiting, so the
 * next refresh can colour and announce the message and put focus back when the refresh has
 * collapsed the control that held it.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelleRix.Win.Core.Licensing;

namespace PelleRix.Win.UI
{
    /// <summary>
    /// Shows the licence state, takes a key to activate, removes the licence from this computer,
    /// and links to the store when a store address ships beside the program.
    /// </summary>
    public partial class LicenseWindow : Window
    {
        private readonly LicenseManager _licence;
        private readonly string _storeUrl;
        /// <summary>
        /// Tone picked by the last activate or deactivate; it persists, so a later Changed refresh
        /// paints the message in the same tone until another action replaces it.
        /// </summary>
        private Tone _tone;

        private const string TrialDetail = "Days 1–90: everything works. After 90 days without a licence, routing is locked and every app plays where Windows sends it; your settings are kept.";

        public LicenseWindow(LicenseManager licence)
        {
            _licence = licence;
            InitializeComponent();

            // Read only from the program's own folder; a missing file leaves _storeUrl null and
            // the buy button untouched.
            string storeFile = Path.Combine(AppContext.BaseDirectory, "StoreURL.txt");
            _storeUrl = File.Exists(storeFile) ? File.ReadAllText(storeFile).Trim() : null;
            if (_storeUrl != null && _storeUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                BuyKey.Visibility = Visibility.Visible;
            }

            // Dispatcher.Invoke runs Refresh on this window's thread whichever thread raises
            // Changed.
            _licence.Changed += () => Dispatcher.Invoke(Refresh);
            Refresh();

            Loaded += (_, _) =>
            {
                // True only when keys can be checked and no licence is active, as set by the
                // Refresh call above.
                if (KeyBox.IsVisible && KeyBox.IsEnabled)
                {
                    KeyBox.Focus();
                }
            };
        }

        private void Refresh()
        {
            RefreshAfter(null, false);
        }

        /// <summary>
        /// fromAction forces a screen-reader announcement even when the message text is unchanged,
        /// so repeating a failed activation is spoken again.
        /// </summary>
        private void RefreshAfter(IInputElement focusBefore, bool fromAction)
        {
            bool licensed = _licence.State is LicenseState.Licensed;
            StateText.Text = _licence.State.Text;
            MachineText.Text = "machine " + _licence.MachineId.Substring(0, 12)
                + "… (a hash; the hardware id never leaves this computer)";

            // Key entry is offered only when this copy can verify keys and is not already
            // licensed.
            bool canEnterKey = _licence.HasPublicKey && !licensed;
            KeyLabel.Visibility = KeyBox.Visibility = ActivateKey.Visibility =
                canEnterKey ? Visibility.Visible : Visibility.Collapsed;
            KeyBox.IsEnabled = canEnterKey;
            ActivateKey.IsEnabled = canEnterKey;
            if (licensed)
            {
                KeyBox.Clear();
            }
            DeactivateKey.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;

            // Precedence: a missing public key overrides a pending activation, which overrides the
            // trial text; the trial text alone is hidden once licensed.
            Detail.Text = TrialDetail;
            Detail.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
            if (!_licence.HasPublicKey)
            {
                Detail.Text = "Licence keys can't be checked in this copy of PelleRix. Please download it again from the PelleRix website.";
                Detail.Visibility = Visibility.Visible;
            }
            else if (_licence.ActivationPending)
            {
                Detail.Text = "Licensed. This computer will be activated with the licence server the next time PelleRix is online.";
                Detail.Visibility = Visibility.Visible;
            }

            KeepFocusInside(focusBefore);

            // A refusal is used only when there is no LastMessage and is always shown as Bad,
            // whatever _tone holds; with both null the message is cleared to "".
            string refusal = _licence.LastMessage == null ? _licence.LastRefusal : null;
            ShowResult(_licence.LastMessage ?? refusal ?? "", refusal != null ? Tone.Bad : _tone, fromAction);
        }

        private static bool CanTakeFocus(UIElement element)
        {
            return element.IsVisible && element.IsEnabled && element.Focusable;
        }

        private bool InThisWindow(IInputElement element)
        {
            // False for null or for any element that is not a Visual.
            return element is Visual visual && (visual == this || IsAncestorOf(visual));
        }

        /// <summary>
        /// Keeps keyboard focus on something usable inside this window after a refresh has hidden
        /// or disabled the control that had it.
        /// </summary>
        private void KeepFocusInside(IInputElement focusBefore)
        {
            // Nothing to do while focus already sits on a usable control inside this window.
            IInputElement focused = Keyboard.FocusedElement;
            if (focused is UIElement current && current != this && IsAncestorOf(current) && CanTakeFocus(current))
            {
                return;
            }
            if (focusBefore == null && focused == this)
            {
                return;
            }
            // Neither the saved nor the current focus belongs here, so focus is not pulled away
            // from another window.
            if (!InThisWindow(focusBefore) && !InThisWindow(focused))
            {
                return;
            }

            // Prefer the control focused before the action; otherwise the key box, then the close
            // button.
            UIElement target = focusBefore is UIElement before && before != this && CanTakeFocus(before)
                ? before
                : new UIElement[] { KeyBox, CloseKey }.FirstOrDefault(CanTakeFocus);
            if (target == null)
            {
                return;
            }
            // An inactive window gets logical focus only, which WPF turns into keyboard focus when
            // the window is activated.
            if (IsActive)
            {
                target.Focus();
                return;
            }
            FocusManager.SetFocusedElement(this, target);
        }

        private void ShowResult(string text, Tone tone, bool announce)
        {
            // Compared before assignment so an unchanged text is not re-announced unless the
            // caller asks.
            bool changed = Message.Text != text;
            Message.Text = text;

            (string icon, string brush) = tone switch
            {
                Tone.Good => ("✓", "Green"),
                Tone.Bad => ("✕", "Red"),
                Tone.Wait => ("⚠", "Amber"),
                _ => ("", "TextDim"),
            };
            MessageIcon.Text = text.Length == 0 ? "" : icon;
            Message.SetResourceReference(TextBlock.ForegroundProperty, text.Length == 0 ? "TextDim" : brush);
            MessageIcon.SetResourceReference(TextBlock.ForegroundProperty, brush);

            // The prefix gives screen readers the tone that the icon and colour show; Tone.None
            // clears the name so the plain text is read.
            string spoken = text.Length == 0
                ? null
                : tone switch
                {
                    Tone.Good => "Success: " + text,
                    Tone.Bad => "Error: " + text,
                    Tone.Wait => "Warning: " + text,
                    _ => null,
                };
            if (spoken == null)
            {
                Message.ClearValue(AutomationProperties.NameProperty);
            }
            else
            {
                AutomationProperties.SetName(Message, spoken);
            }

            if ((changed || announce) && text.Length > 0)
            {
                UIElementAutomationPeer.CreatePeerForElement(Message)
                    ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            IInputElement focusBefore = Keyboard.FocusedElement;
            // Disabled during the await to stop a second request; the finally refresh re-enables
            // it by the canEnterKey rule even if ActivateAsync throws.
            ActivateKey.IsEnabled = false;
            try
            {
                LicenseManager.ActivateResult result = await _licence.ActivateAsync(KeyBox.Text, CancellationToken.None);
                // Unreachable and Busy are shown as waits, not errors; any other non-Ok result is
                // Bad.
                _tone = result switch
                {
                    LicenseManager.ActivateResult.Ok => Tone.Good,
                    LicenseManager.ActivateResult.Unreachable => Tone.Wait,
                    LicenseManager.ActivateResult.Busy => Tone.Wait,
                    _ => Tone.Bad,
                };
            }
            finally
            {
                RefreshAfter(focusBefore, true);
            }
        }

        private async void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            IInputElement focusBefore = Keyboard.FocusedElement;
            // The default button is No, so pressing Enter keeps the licence.
            if (MessageBox.Show(this,
                    "Remove the licence from this computer?\n\nIf this copy checks with a licence server, PelleRix tells it first; if the server can't be reached, nothing is removed and the licence stays active.\n\nOnce removed, the licence is still tied to this computer: you can enter the key again here later, but a new computer needs its own licence. Without a licence PelleRix follows the 90-day trial rules again; if the trial has already ended, routing is locked and every app plays where Windows sends it.",
                    "PelleRix", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                != MessageBoxResult.Yes)
            {
                return;
            }

            await _licence.DeactivateAsync(CancellationToken.None);
            // Still licensed means nothing was removed: a message starting "Please try" is treated
            // as a wait, anything else as an error; no longer licensed is Good.
            _tone = _licence.State is LicenseState.Licensed
                ? (_licence.LastMessage?.StartsWith("Please try", StringComparison.Ordinal) ?? false ? Tone.Wait : Tone.Bad)
                : Tone.Good;
            RefreshAfter(focusBefore, true);
        }

        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            if (_storeUrl == null)
            {
                return;
            }
            try
            {
                // UseShellExecute lets the shell open the address with the default handler.
                Process.Start(new ProcessStartInfo(_storeUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // No browser to hand the store page to; nothing else to do.
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// None, the default for _tone before any action, gives a dim message with no icon and no
        /// spoken prefix.
        /// </summary>
        private enum Tone
        {
            None = 0,
            Good = 1,
            Bad = 2,
            Wait = 3,
        }
    }
}
