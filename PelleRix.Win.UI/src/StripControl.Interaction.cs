using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelleRix.Win.Core.Engine;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

public partial class StripControl
{
    // State shown on the SOLO button, so repaints happen only on change. The label and
    // edge follow soloed + silenced.
    (bool Soloed, bool SoloSafe, bool Silenced, string Name)? _soloShown;

    // The silenced case shows on the button as "(SOLO)" and as an amber edge, colour
    // being a second signal rather than the first.

    /// <summary>Re-evaluate the solo repaint whenever the model reports a change.</summary>
    void UpdateSolo(bool force = false)
    {
        var entry = Entry;
        var model = Model;
        if (entry == null || model == null) return;
        var state = (model.IsSoloed(entry.Key), model.IsSoloSafe(entry.Key),
                     model.IsSoloSilenced(entry.Key), entry.Name);
        // Skipped when nothing changed, unless forced.
        if (!force && _soloShown is { } shown && shown == state) return;
        _soloShown = state;
        var (isSoloed, soloSafe, silenced, name) = state;

        SoloKey.IsChecked = isSoloed;
        // Silenced takes priority over solo-safe for the label. The lock still shows for solo-safe
        // either way.
        SoloKey.Content = silenced ? "(SOLO)" : soloSafe ? "SOLO SAFE" : "SOLO";
        // The structural cue: the top edge turns amber while another app's solo silences this strip.
        SoloEdge.Visibility = silenced ? Visibility.Visible : Visibility.Collapsed;
        UpdateSoloLock();
        // The foreground is the colour cue.
        if (silenced) SoloKey.SetResourceReference(Control.ForegroundProperty, "Amber");
        else SoloKey.ClearValue(Control.ForegroundProperty);

        string tip = isSoloed
            ? $"Unsolo {name}. Alt-click: solo only {name}."
            : silenced
                ? $"Silenced because another app is soloed. Click to solo {name} too; " +
                  $"Alt-click to solo only {name}."
                : $"Solo {name}: every other routed app goes silent, except solo-safe ones. " +
                  $"Alt-click: solo only {name}.";
        SoloKey.ToolTip = soloSafe
            ? tip + " Solo-safe: another app's solo never silences it."
            : tip;
        AutomationProperties.SetName(SoloKey,
            soloSafe ? name + " solo, solo safe" : name + " solo");
        // Narrator should say why the button is highlighted even when it is not amber.
        string status = isSoloed ? "Soloed" : silenced ? "Silenced by solo" : "Off";
        AutomationProperties.SetItemStatus(SoloKey, soloSafe ? status + ", solo safe" : status);
        AutomationProperties.SetHelpText(SoloKey,
            soloSafe ? "Solo-safe. Alt-click solos only this app." : "Alt-click solos only this app.");
    }

    // The now-playing line: one truncated text line, hidden while nothing is announced.
    void ShowNowPlaying(StripEntry entry)
    {
        string line = entry.NowPlayingLine;
        NowPlayingLineText.Text = line;
        // An empty line gets no tooltip and hides the whole row.
        NowPlayingLineText.ToolTip = line.Length > 0 ? line : null;
        NowPlayingLineText.Visibility = line.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(NowPlayingLineText,
            line.Length > 0 ? entry.Name + " now playing: " + line : "");
    }

    void Bind()
    {
        var entry = Entry;
        if (entry == null) return;
        _binding = true;
        NameText.Text = entry.Name;
        StatusLine.Text = entry.Status;
        ShowNowPlaying(entry);

        // The controls only speak through their automation name; a bare "slider" tells a
        // Narrator user nothing about whose it is.
        AutomationProperties.SetName(Fader, entry.Name + " volume");
        AutomationProperties.SetName(BalanceSlider, entry.Name + " balance");
        AutomationProperties.SetName(MuteKey, "Mute " + entry.Name);
        AutomationProperties.SetName(EqKey, "Equalizer for " + entry.Name);
        AutomationProperties.SetName(AddOutput, "Add an output for " + entry.Name);
        AutomationProperties.SetName(MoreMenuKey, "More options for " + entry.Name);
        AutomationProperties.SetName(Dial, entry.Name + " VU level");
        AutomationProperties.SetName(Pair, entry.Name + " level, left and right");

        UpdateSolo(force: true);

        // The lamps carry the strip's name in their automation name and their tooltip, and
        // say what this meter's level is measured at.
        DialGlow.ClipName = entry.Name + " clipped. Clear the clip lamp.";
        DialGlow.ToolTip = entry.IsRouted
            ? "VU: " + entry.Name + " as its speaker gets it (the louder channel); 0 dBFS reads +3. " +
              "Glows red from -3 dBFS."
            : "VU: Windows' own meter for " + entry.Name + " (not per channel, before anything of " +
              "ours). Routed, it reads after the equalizer and limiter.";
        PairGlow.ToolTip = entry.IsRouted
            ? entry.Name + ": left and right, as its speaker gets them"
            : "Left and right light up once the app is routed.";

        // -60 dB or lower sits on the bottom stop (-21), which reads −∞. Anything else is clamped
        // to -20..12, so -45 dB shows at -20. Fader_ValueChanged maps the stop back to -60.
        Fader.Value = entry.VolumeDB <= -60f ? -21.0 : Math.Clamp(entry.VolumeDB, -20f, 12f);
        FaderReadout.Text = ReadoutText(Fader.Value);
        MuteKey.IsChecked = entry.Muted;
        BalanceSlider.Value = entry.Balance;
        BalanceReadout.Text = BalanceText(entry.Balance);
        EqKey.IsChecked = entry.UsesEqualizer;

        // Chips: the first few, then "+N more" opens the rest in place.
        bool overflow = entry.Outputs.Count > ChipsShown;
        // Cleared once everything fits, so the next overflow starts collapsed instead of at "show
        // fewer".
        if (!overflow) _showAll = false;
        var shown = _showAll ? entry.Outputs : entry.Outputs.Take(ChipsShown).ToList();
        Chips.ItemsSource = shown;
        int hidden = entry.Outputs.Count - shown.Count;
        MoreKey.Visibility = overflow ? Visibility.Visible : Visibility.Collapsed;
        MoreKey.Content = _showAll ? "show fewer" : $"+{hidden} more";
        AutomationProperties.SetName(MoreKey,
            _showAll ? "Show fewer outputs" : $"Show {hidden} more outputs");

        FillAddList(entry);
        Glow(entry);
        ApplyStripStyle();
        _binding = false;
    }

    void FillAddList(StripEntry entry)
    {
        if (Model == null) return;
        // The first row, with an empty key, is the placeholder. SelectionChanged ignores it, and
        // SelectedIndex 0 returns to it.
        var items = new List<KeyValuePair<string, string>>
        {
            new("", "+ add output…")
        };
        // Only outputs the strip does not already have are offered, the system default included.
        if (!entry.Outputs.Any(o => o.Uid == "@system-default"))
            items.Add(new KeyValuePair<string, string>("@system-default", "System Default"));
        foreach (var d in Model.Devices)
            if (!entry.Outputs.Any(o => o.Uid == d.Id))
                items.Add(new KeyValuePair<string, string>(d.Id, d.Name));
        // SequenceEqual compares both key and name of each row.
        if (AddOutput.ItemsSource is List<KeyValuePair<string, string>> existing && existing.SequenceEqual(items))
        {
            // The identical menu must not be rebuilt while it is open: that yanks it shut.
            if (!AddOutput.IsDropDownOpen)
                AddOutput.SelectedIndex = 0;
            return;
        }
        AddOutput.ItemsSource = items;
        AddOutput.DisplayMemberPath = nameof(KeyValuePair<string, string>.Value);
        AddOutput.SelectedIndex = 0;
    }

    void Glow(StripEntry entry)
    {
        (GlowLayer.Effect as System.Windows.Media.Effects.DropShadowEffect)?.BeginAnimation(
            System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, null);
        // Any value other than 1, 2 or 3 removes the halo and returns the border to Hairline.
        switch (entry.Glow)
        {
            case 1: SetGlow("PulseBlue", "PulseBlueColor", pulse: true); break;
            case 2: SetGlow("Green", "GreenColor", pulse: false); break;
            case 3: SetGlow("Green", "PulseBlueColor", pulse: true); break;
            default:
                GlowLayer.Effect = null;
                GlowLayer.Visibility = Visibility.Collapsed;
                AppBox.SetResourceReference(Border.BorderBrushProperty, "Hairline");
                break;
        }
    }

    void SetGlow(string ringBrush, string haloColour, bool pulse)
    {
        AppBox.SetResourceReference(Border.BorderBrushProperty, ringBrush);
        GlowLayer.SetResourceReference(Border.BorderBrushProperty, ringBrush);
        GlowLayer.Visibility = Visibility.Visible;
        // If the resource is missing or is not a Color, DeepSkyBlue is used.
        var colour = TryFindResource(haloColour) is Color c ? c : Colors.DeepSkyBlue;
        var blur = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = colour,
            BlurRadius = 18,
            ShadowDepth = 0,
            Opacity = 0.6
        };
        GlowLayer.Effect = blur;
        // When client-area animation is off, the halo stays steady at 0.6 opacity.
        if (pulse && SystemParameters.ClientAreaAnimation)
        {
            // Each way takes 0.9 s, so one full breath lasts 1.8 s.
            var breathe = new DoubleAnimation
            {
                From = 0.35,
                To = 0.9,
                Duration = TimeSpan.FromSeconds(0.9),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            blur.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, breathe);
        }
    }

    void Meters()
    {
        var entry = Entry;
        if (entry == null) return;
        Dial.Level = entry.Level;
        Pair.Left = entry.Sides.Left;
        Pair.Right = entry.Sides.Right;
        float clipLevel = entry.RedZone.Shown(ConsoleModel.ReduceMotion);
        // The clip lamp shows on the dial's glow, or on the pair's when the strip is narrow.
        DialGlow.Show(clipLevel, entry.RedZone.Clipped && !ClipLampOnPair);
        PairGlow.Show(clipLevel, entry.RedZone.Clipped && ClipLampOnPair);
    }

    void ClearClip()
    {
        if (Entry is { } entry) Model?.ClearClip(entry);
    }

    static bool ShiftDown() => (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

    /// <summary>
    /// Finer fader steps while shift is held (keyboard, click and drag all read
    /// Keyboard.Modifiers). Called from SizeChanged too: the step follows the fader's
    /// height, measured then.
    /// </summary>
    void UpdateSteps()
    {
        // ActualHeight is 0 before layout. The 100 px floor keeps the step sane until then, and
        // the balance slider's width gets a 60 px floor the same way.
        double height = Math.Max(Fader.ActualHeight, 100);
        bool fine = ShiftDown();
        _fine = fine;
        // Fine steps are 0.1 dB; otherwise the step follows the fader's height.
        float step = fine ? 0.1f : NativeAudioEngine.DbStep(height, 32);
        Fader.TickFrequency = step;
        Fader.SmallChange = step;
        // A large change is four steps, for example 0.4 dB while shift is held.
        Fader.LargeChange = step * 4;

        // The balance slider: 0.01 per tick when fine, otherwise following its width.
        float bStep = fine ? 0.01f : NativeAudioEngine.BalanceStep(Math.Max(BalanceSlider.ActualWidth, 60));
        BalanceSlider.TickFrequency = bStep;
        BalanceSlider.SmallChange = bStep;
    }

    void Slider_ModifierProbe(object sender, EventArgs e)
    {
        // Steps are recomputed only when the shift state differs from the one last applied.
        if (ShiftDown() != _fine) UpdateSteps();
    }

    void Slider_ModifierProbeKey(object sender, KeyEventArgs e) => Slider_ModifierProbe(sender, e);
    void Slider_ModifierProbeMove(object sender, MouseEventArgs e) => Slider_ModifierProbe(sender, e);
    void Slider_ModifierProbePress(object sender, MouseButtonEventArgs e) => Slider_ModifierProbe(sender, e);

    // Letting go of a fader or balance drag (or a held track click) seals its changes as one undo step.
    void Slider_GestureEnded(object sender, MouseButtonEventArgs e) => Model?.EndUndoGesture();

    string ReadoutText(double value)
    {
        // -20.5 lies halfway between the -21 stop and the -20 floor.
        if (value <= -20.5) return "−∞ dB";
        // Show as many decimals as the fader's step needs.
        float step = (float)Fader.TickFrequency;
        // A step of 1 or more shows 0 decimals, 0.5 shows 1, 0.25 shows 2, and smaller steps, 0.1
        // included, show 1. A value the chosen precision cannot hold gets 2: with a step of 1, 3.4
        // reads "+3.40 dB".
        int precision = step >= 1 ? 0 : step >= 0.5f ? 1 : step >= 0.25f ? 2 : 1;
        if (Math.Abs(value - Math.Round(value, precision)) > 0.005) precision = 2;
        string body = Math.Abs(value).ToString($"F{precision}", CultureInfo.InvariantCulture);
        // Zero reads "0 dB" with no sign. Negatives use U+2212 rather than a hyphen.
        string sign = Math.Abs(value) < 0.0005 ? "" : value > 0 ? "+" : "−";
        return sign + body + " dB";
    }

    static string BalanceText(double b)
    {
        // For example, -0.25 reads "L 25", and anything under 0.005 either way rounds to "C".
        int percent = (int)Math.Round(Math.Abs(b) * 100);
        if (percent == 0) return "C";
        return (b < 0 ? "L " : "R ") + percent.ToString(CultureInfo.InvariantCulture);
    }

    static string SpokenBalance(double b)
    {
        int percent = (int)Math.Round(Math.Abs(b) * 100);
        if (percent == 0) return "centre";
        return $"{(b < 0 ? "left" : "right")} {percent} percent";
    }

    void Fader_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        Slider_ModifierProbe(sender, e);
        FaderReadout.Text = ReadoutText(e.NewValue);
        // The readout follows every change. The model hears only user changes.
        if (_binding || Entry == null || Model == null) return;
        // Ctrl is passed through to the linked setter.
        Model.SetVolumeDBLinked(Entry, e.NewValue <= -20.5 ? -60f : (float)e.NewValue, CtrlDown());
    }

    // Double-clicking the fader snaps back to unity, as a hardware channel does.
    void Fader_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Fader.Value = 0;
    }

    void MuteKey_Click(object sender, RoutedEventArgs e)
    {
        if (Entry == null || Model == null) return;
        Model.SetMutedLinked(Entry, MuteKey.IsChecked == true, CtrlDown());
        // The key is reset to the model's answer, whatever its toggle state claimed.
        MuteKey.IsChecked = Entry.Muted; // the model's answer, whatever the key claimed
    }

    void SoloKey_Click(object sender, RoutedEventArgs e)
    {
        if (Entry == null || Model == null) return;
        Model.ToggleSolo(Entry.Key, (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
        // Forced, because the toggle may not change the model's status text.
        UpdateSolo(force: true);
    }

    void Balance_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        Slider_ModifierProbe(sender, e);
        BalanceReadout.Text = BalanceText(e.NewValue);
        if (_binding || Entry == null) return;
        Model?.SetBalance(Entry, (float)e.NewValue);
    }

    // Double-clicking the balance snaps back to centre.
    void Balance_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        BalanceSlider.Value = 0;
    }

    // Chip ×: the chip rides on the button's Tag.
    void RemoveChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is OutputChip chip && Entry != null)
            Model?.RemoveOutput(Entry, chip.Uid);
    }

    void MoreKey_Click(object sender, RoutedEventArgs e)
    {
        _showAll = !_showAll;
        Bind();
    }

    void AddOutput_DropDownOpened(object sender, EventArgs e)
    {
        // The catalog is live now (a device may have connected while the strip lives):
        // the list re-reads per open instead of going stale until the next rebind.
        if (Entry == null) return;
        // _binding stops the reset to the placeholder from being taken as a pick.
        _binding = true;
        FillAddList(Entry);
        _binding = false;
    }

    void AddOutput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_binding || Entry == null || AddOutput.SelectedItem is not KeyValuePair<string, string> item
            || item.Key.Length == 0) return;
        Model?.AddOutput(Entry, item.Key, item.Value);
    }

    // The equalizer window opens linked to its strip; at most one is open, and asking
    // for the same strip again brings the open one forward instead of stacking copies.
    void EqKey_Click(object sender, RoutedEventArgs e)
    {
        if (Entry == null || Model == null) return;
        // The toggle's own flip is undone. The key reflects only whether the entry uses the
        // equalizer.
        EqKey.IsChecked = Entry.UsesEqualizer;
        if (s_eqWindow != null)
        {
            if (s_eqKey == Entry.Key)
            {
                if (s_eqWindow.WindowState == WindowState.Minimized)
                    s_eqWindow.WindowState = WindowState.Normal;
                s_eqWindow.Activate();
                return;
            }
            // A different strip replaces the open window rather than stacking a second one.
            s_eqWindow.Close();
        }
        // As the owner, the main window keeps this window above it and minimises it along with
        // itself.
        var window = new EqualizerWindow(Model, Entry) { Owner = Window.GetWindow(this) };
        s_eqWindow = window;
        s_eqKey = Entry.Key;
        window.Closed += (_, _) =>
        {
            // Only clears the statics if they still name this window, so a replaced window's
            // Closed cannot wipe the new one.
            if (ReferenceEquals(s_eqWindow, window)) { s_eqWindow = null; s_eqKey = ""; }
        };
        window.Show();
    }
}
