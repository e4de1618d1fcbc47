/*
 * Draws a player picture and a status caption from the console model, refreshing on each WPF
 * rendering frame while the window is visible and not minimised. The constructor checks the key
 * for the model's current style, and SetShown adds or removes the frame hook as the window's state
 * changes. OnFrame asks `_motion` whether a frame is due and passes the seconds since the last
 * drawn frame to Draw. Draw picks a candidate, advances the motion, and updates the picture and
 * caption. Checking a device key stores the style in the model and redraws at once.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI
{
  public partial class PlayerWindow : Window
  {
    // The status line is the only text here; long titles truncate.
    private const int CaptionChars = 80;

    private readonly PlayerPicker _picker = new();
    private readonly PlayerMotion _motion = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly ConsoleModel _model;

    private PlayerStyle _device;
    private double _lastFrame;
    private bool _rendering;
    /// <summary>
    /// Starts true so that checking the key in the constructor does not run DeviceKey_Checked and
    /// write the style back to the model.
    /// </summary>
    private bool _binding = true;

    public PlayerWindow(ConsoleModel model)
    {
      _model = model;
      InitializeComponent();
      _device = model.NowPlayingStyle;
      KeyFor(_device).IsChecked = true;
      _binding = false;

      // Rendering runs only while the window is visible and not minimised.
      Loaded += (_, _) => SetShown(true);
      StateChanged += (_, _) => SetShown(IsVisible && WindowState != WindowState.Minimized);
      IsVisibleChanged += (_, _) => SetShown(IsVisible && WindowState != WindowState.Minimized);
      Closed += (_, _) => SetShown(false);
    }

    private RadioButton KeyFor(PlayerStyle device) => device switch
    {
      PlayerStyle.Cassette => CassetteKey,
      PlayerStyle.CD       => CdKey,
      PlayerStyle.LaserDisc => LaserDiscKey,
      _ => GramophoneKey
    };

    private void SetShown(bool shown)
    {
      // The `_rendering` flag keeps OnFrame subscribed at most once, even when Loaded,
      // StateChanged and IsVisibleChanged all report shown.
      if (shown && !_rendering)
      {
        CompositionTarget.Rendering += OnFrame;
        _rendering = true;
        // Resetting the timestamp stops the first frame after a hide from receiving the whole
        // hidden period as dt.
        _lastFrame = _clock.Elapsed.TotalSeconds;
        Draw(0);
      }
      else if (!shown && _rendering)
      {
        CompositionTarget.Rendering -= OnFrame;
        _rendering = false;
      }
    }

    private void OnFrame(object sender, EventArgs e)
    {
      var now = _clock.Elapsed.TotalSeconds;
      if (!_motion.FrameDue(now)) return;
      // dt counts from the last drawn frame, so callbacks skipped by FrameDue add up: draws at
      // 1.00 s and 1.05 s give dt 0.05.
      var dt = now - _lastFrame;
      _lastFrame = now;
      Draw(dt);
    }

    private void Draw(double dt)
    {
      var now = _clock.Elapsed.TotalSeconds;
      var model = _model;
      var picked = _picker.Pick(model.PlayerCandidates(), now);
      var animate = PlayerPick.IsPlaying(picked, model.PlayerPaused);

      // With no candidate picked, the level falls to 0.
      _motion.Advance(dt, picked?.Level ?? 0, animate, ConsoleModel.ReduceMotion);
      Picture.Show(_device, _motion.Time, _motion.Level, animate, PlayerCaption.TapeLabel(picked));

      var info = PlayerCaption.Session(model.NowPlayingSessions, picked);
      var caption = PlayerCaption.Text(picked, info, CaptionChars);
      // Only a changed caption is assigned, so the automation name is not reset on every frame.
      if (Caption.Text != caption)
      {
        Caption.Text = caption;
        AutomationProperties.SetName(Caption, caption);
      }
    }

    private void DeviceKey_Checked(object sender, RoutedEventArgs e)
    {
      if (_binding || sender is not RadioButton rb || rb.Tag is not string tag) return;
      _device = PlayerStyles.Parse(tag);
      _model.SetNowPlayingStyle(_device);
      // A hidden window skips this and draws the new style when SetShown(true) runs.
      if (_rendering) Draw(0);
    }
  }
}
