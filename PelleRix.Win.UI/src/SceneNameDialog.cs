using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI
{
  /// <summary>
  /// The small modal name prompt, shared by save-as (labelled button) and rename.
  /// Input is cleaned like library names; Cancel returns nothing and changes nothing.
  /// Escape cancels via IsCancel's DialogResult=false.
  /// </summary>
  public partial class SceneNameDialog : Window
  {
    // A blank OK shows a message and the dialog remains open.
    private const string BlankNameMessage = "Type a name for the scene.";

    // owner may be null or not yet loaded; then we centre on the screen instead.
    public static string? Ask(Window? owner, string title, string message, string initial,
                              string okLabel)
    {
      var dialog = new SceneNameDialog(title, message, initial, okLabel);
      if (owner is { IsLoaded: true })
      {
        dialog.Owner = owner;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
      }
      else
      {
        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
      }
      // Cancel, Escape or closing the window gives null; OK returns the cleaned name, not the raw
      // text.
      return dialog.ShowDialog() == true ? SceneBook.CleanName(dialog.NameBox.Text) : null;
    }

    private SceneNameDialog(string title, string message, string initial, string okLabel)
    {
      InitializeComponent();

      TitleText.Text = title;
      MessageText.Text = message;
      AutomationProperties.SetName(this, title);
      AutomationProperties.SetHelpText(this, message);

      // Keep in step with the "Up to 24 characters." hint in the XAML.
      NameBox.MaxLength = SceneBook.MaxNameLength;
      NameBox.Text = initial;
      OkButton.Content = okLabel;

      // This only hides an error already shown; typing never raises one.
      NameBox.TextChanged += (_, _) =>
      {
        // The error clears as soon as the text makes a usable name.
        if (ErrorText.Visibility == Visibility.Visible &&
            SceneBook.CleanName(NameBox.Text) != null)
        {
          ErrorText.Text = "";
          ErrorText.Visibility = Visibility.Collapsed;
        }
      };

      // Selecting all lets typing replace the initial name outright.
      Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };

      // A window with no title bar can still be dragged by any chrome pixel that is not a control.
      MouseLeftButtonDown += (_, e) =>
      {
        // Presses on buttons, their content or the text box must reach the control instead of
        // starting a drag.
        if (e.OriginalSource is not (ButtonBase or ContentPresenter or TextBox))
        {
          // DragMove throws if the left button is no longer down; that press is dropped.
          try { DragMove(); } catch (InvalidOperationException) { }
        }
      };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
      if (SceneBook.CleanName(NameBox.Text) == null)
      {
        ShowError(BlankNameMessage);
        NameBox.Focus();
        return;   // the window remains open
      }
      // Setting DialogResult closes the modal window and ends ShowDialog.
      DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ShowError(string text)
    {
      ErrorText.Text = text;
      ErrorText.Visibility = Visibility.Visible;
      // The validation message announces itself rather than sitting unread.
      UIElementAutomationPeer.CreatePeerForElement(ErrorText)
        ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
  }
}
