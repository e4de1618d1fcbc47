/*
 * Holds the help text as plain data. Each section is a HelpSection record that pairs a title with
 * a body, and HelpContent exposes seventeen of them as one fixed list, built once from an array
 * literal. Nothing here computes, formats or localizes text, so a reader of Sections gets the
 * titles and bodies exactly as written, in the order written. The figures in the bodies, such as
 * 60 dB, 25 bands, ±12 dB in 0.5 dB steps, 100 pairs, 30 seconds and 7 days, are literals inside
 * the strings. The shortcut and menu names are also just text. None of them follow the code that
 * implements the behaviour, so each must be edited by hand when that behaviour changes.
 */
namespace PelleRix.Win.Core.Model;

/// <summary>
/// One section of the help text: a title and its body.
/// </summary>
public sealed record HelpSection(string Title, string Body);

/// <summary>
/// A static holder with no state beyond Sections, so there is nothing to construct, reset or
/// dispose. Every caller sees the same list for the life of the process.
/// </summary>
public static class HelpContent
{
    /// <summary>
    /// The field is initialized once, when the class is first used, and is readonly, so the
    /// reference never changes afterwards. It is typed as IReadOnlyList over an array, so callers
    /// get index and count access but no Add or Remove through this type. Entry order is the
    /// reading order: moving an entry here moves where it comes back when the list is enumerated.
    /// Each body is one string with no line breaks or markup, so any splitting into paragraphs or
    /// styling has to happen wherever the text is shown. Several bodies contain non-ASCII
    /// characters such as ×, …, ›, ± and ✕, so the file must keep an encoding that preserves them.
    /// </summary>
    public static readonly IReadOnlyList<HelpSection> Sections = new[]
    {
        new HelpSection(
            "Every app is a channel strip",
            "CHANNELS shows the running apps that use sound, the ones playing now first. NOT RUNNING lists apps you set up before that are closed now; their settings wait and apply again when the app starts. Each strip has its own outputs, equalizer, level, mute and balance. With eight or more apps, a search box above the channels (Ctrl+F) shows only the apps whose name matches."),
        new HelpSection(
            "Send an app to a speaker",
            "Choose a speaker in the add output list under OUTPUTS on the app's strip. PelleRix plays the app's sound there and turns the app down 60 dB on its usual speaker, because Windows has no documented way to keep it silent there otherwise. A green dot beside an output means the app is playing there now; × removes the output. System Default follows whichever speaker Windows uses by default."),
        new HelpSection(
            "Many speakers at once",
            "Add more outputs to send the same app to several speakers at the same time; it is designed for up to 100. When a strip has many, a +N more key shows the rest. Several apps can share one speaker too. The OUTPUT BUS at the top lists every speaker and how many routes play on it. PelleRix runs at most 100 app-and-speaker pairs at once and says so if more are wanted."),
        new HelpSection(
            "Equalizer and presets",
            "EQ on a strip opens the equalizer for one output: 25 bands on the standard one-third-octave frequencies (50 Hz to 12.5 kHz), ±12 dB each in 0.5 dB steps, with Bass (a shelf at 100 Hz) and Preamp. Presets include Voice, Dance, Game, Bass, Treble, Rock, Pop, Classical and Loudness; FLAT puts everything back to 0 dB and IN switches the equalizer in or out. Each output of each app has its own: pick the output at the top, or use COPY TO ALL OUTPUTS. Beside every band a meter shows what actually leaves for that speaker."),
        new HelpSection(
            "New devices",
            "When a speaker, headset or other audio device appears while PelleRix is open, a banner across the top names it and offers ROUTE HERE to send the app playing now to it; the window's edge flashes for a moment. When a speaker goes away, the banner says which apps keep playing on their other outputs."),
        new HelpSection(
            "Level, mute and balance",
            "The fader sets the app's level in decibels, up to +12 dB, without touching any speaker's own volume. A peak limiter is built to hold loud passages at full scale instead of distorting them. MUTE silences the app and BALANCE moves it left or right. Double-click the fader to put it back to 0 dB, or the balance to centre it."),
        new HelpSection(
            "Precise control and the keyboard",
            "Hold Shift while dragging the fader or the balance for fine steps. Tab moves between the controls; the arrow keys move the one in focus, and Shift with an arrow moves it by the fine step. F11 switches the console to full screen and back."),
        new HelpSection(
            "Playing in two places",
            "The … menu on a strip chooses what happens on the app's usual speaker while it is routed: Turn the app down on its usual speaker (60 dB), the default, or Also play on its usual speaker to hear it in both places. PelleRix changes only that app's own volume there and puts it back as it was when the route ends."),
        new HelpSection(
            "Solo and calls",
            "SOLO on a strip silences every other routed app; Alt-click it to solo only that app, and ✕ SOLO at the top clears it. An app marked Solo safe in its … menu is never silenced by another app's solo. With Auto-duck for calls on in the MORE menu, apps marked Duck under calls are turned down while an app marked Is a call app plays."),
        new HelpSection(
            "Scenes",
            "MORE › Scenes saves the whole console under a name: every app's outputs, levels, mute, balance and equalizers. Save current as scene names it Scene 1, Scene 2 and so on; Rename scene, Move scene up, Move scene down and Delete scene manage the list. Choose a scene to recall it. The first nine also have the shortcuts Ctrl+Alt+1 to 9 by default, which work from any app while PelleRix is running."),
        new HelpSection(
            "Pausing",
            "The ROUTING key at the top pauses everything: each app plays where Windows sends it, and your choices are kept for when you turn it back on. Ctrl+Alt+Shift+P does the same from any app by default. MORE › Shortcuts… shows every global shortcut and lets you change it."),
        new HelpSection(
            "The tray mixer",
            "Click PelleRix's icon in the notification area of the taskbar for a small mixer with every strip's volume, mute and level. Right-click the icon for Show mixer, Open PelleRix and Quit."),
        new HelpSection(
            "If an app cannot be captured",
            "PelleRix picks up each app's sound with Windows' own per-app capture, so it can play it on another speaker. Nothing is recorded to disk and the sound never leaves this PC. Windows privacy settings can block this capture; it is not yet confirmed which ones do. If a strip's app could not be captured, open Settings › Privacy & security › Microphone and check that Microphone access and Let desktop apps access your microphone are on, then choose TRY AGAIN on the notice at the top of the console (or Try Again in the strip's … menu). PelleRix also tries again by itself every 30 seconds. The Setup Guide (the SETUP GUIDE… key at the top of this window, or MORE › Setup Guide…) walks through it and updates by itself once an app's sound comes through."),
        new HelpSection(
            "When a speaker disconnects",
            "The app keeps playing on its other outputs, or goes back to where Windows plays it when none is left, and is sent to the speaker again by itself when it reconnects."),
        new HelpSection(
            "Good to know",
            "PelleRix for Windows is built for Windows 11. It never changes which speaker Windows uses by default or any speaker's own volume. Speakers are not time-aligned: the same app on two speakers in one room can echo, and Bluetooth adds delay. MORE › Open at login starts PelleRix when you sign in to Windows. For a plain re-route with nothing in the path, Windows can do it itself: Settings › System › Sound › App volume and device preferences."),
        new HelpSection(
            "When something goes wrong",
            "Choose MORE › Export diagnostics…. It writes a text file to the place you choose, describing your devices, apps, routes and recent routing events. Nothing is sent anywhere unless you send the file yourself."),
        new HelpSection(
            "Privacy",
            "The sound PelleRix routes never leaves this PC and nothing is recorded to disk. No account, no analytics. Your choices are kept only on this PC, in PelleRix's own settings file. The direct-download version checks its trial and licence with PelleRix's licence server: it sends a hashed machine ID (made from this PC's hardware ID, which itself is never sent) when the trial starts, and the licence key with that ID when you activate or deactivate it and at a re-check at most every 7 days."),
    };
}
