namespace PelleRix.Win.Core.Model;

/// <summary>
/// The wording and the per-step rules of the guided setup, in one place, so a listener can read the
/// same sentences the window speaks (GUIDED-SETUP.md: "plain language, short sentences.
/// PelleRix's voice: polite and a little understated").
///
/// Core on purpose: the rules here (which step needs someone to do something, when the Done button
/// finishes, which status glyph a permission earns, what the chime is called on the output you
/// have) are decisions and belong under test rather than beside the markup.
/// </summary>
public static class SetupGuideText
{
    /// <summary>The title of the guide's window.</summary>
    public const string WindowTitle = "Set Up PelleRix";
    public const double WindowWidth = 560d;
    public const double WindowMinHeight = 500d;

    /// <summary>A noun of the product, not an anglicisation of it.</summary>
    public const string Wordmark = "PelleRix";
    public const string WordmarkName = "PelleRix";

    /// <summary>
    /// How often an open setup guide asks the engine again while permission is not granted, so a
    /// switch changed in Windows settings is noticed without the user having to press anything.
    /// </summary>
    public const double RecheckSeconds = 2.5;

    /// <summary>Number of moments a setup window has; <see cref="Onboarding.Step"/> covers them.</summary>
    public const int StepCount = 4;

    // ---- Buttons and links ----
    public const string SkipLabel = "SKIP SETUP";
    /// <summary>
    /// Each Label is the on-screen capitals text and the matching Name is its accessible name, so
    /// the two change together.
    /// </summary>
    public const string SkipName = "Skip setup";
    public const string SkipTip = "Close this guide. It stays under HELP › Setup Guide.";
    public const string BackLabel = "BACK";
    public const string BackName = "Back";

    // ---- Welcome (intro paragraphs, document order) ----
    public const string WelcomeTitle = "Every app, on the speaker you choose.";

    /// <summary>Two paragraphs, shown in order (GUIDED-SETUP.md §4 step 1).</summary>
    public static readonly string[] WelcomeProse =
    {
        "PelleRix sends each app's sound to the speakers you pick, with its own volume and equalizer. Your default output and device volumes stay as they are.",
        "Setting up takes two steps: check that PelleRix can capture apps, then play a test chime.",
    };

    // ---- Permission ----
    public const string PermissionTitle = "Let PelleRix capture apps";
    public const string PermissionProse = "PelleRix captures each app's sound so it can play it on the speaker you choose. Windows privacy settings can block apps from capturing sound.";
    public const string PermissionHelp = "Open Settings › Privacy & security › Microphone and check that Microphone access and Let desktop apps access your microphone are on. Then send an app that is playing to a speaker on the console. This window notices by itself when sound comes through.";
    /// <summary>
    /// The 30 seconds is written into the sentence and is not RecheckSeconds; changing either
    /// leaves the other as it is.
    /// </summary>
    public const string PermissionNote = "Changed a switch and an app still could not be captured? PelleRix tries it again by itself every 30 seconds.";

    /// <summary>Opens the Windows privacy page that covers app capture.</summary>
    public const string OpenSettingsLabel = "OPEN SETTINGS";
    public const string OpenSettingsName = "Open privacy settings";
    /// <summary>
    /// Names the same Settings path as PermissionHelp; the two sentences change together.
    /// </summary>
    public const string OpenSettingsTip = "Opens Settings › Privacy & security › Microphone";
    public const string CheckAgainLabel = "CHECK AGAIN";
    public const string CheckAgainName = "Check again";

    /// <summary>Spoken when an open guide notices capture has started working.</summary>
    public const string GrantedAnnouncement = "PelleRix is capturing apps now.";

    // ---- Test tone ----
    public const string TestToneTitle = "Play a test chime";

    /// <summary>
    /// Used when Windows names no interface, so the prose and the button still read as a sentence
    /// rather than leaving a hole in the middle of it.
    /// </summary>
    public const string DefaultOutputFallback = "your default output";
    /// <summary>
    /// ChimeKeyLabel swaps this with PlayingLabel on the same key.
    /// </summary>
    public const string PlayChimeLabel = "PLAY TEST CHIME";

    /// <summary>
    /// The key's label while the audition is going. The same key, not a second one: a second
    /// button would have to be disabled while the first played, and a disabled button is a button
    /// that looks broken rather than one that is busy.
    /// </summary>
    public const string PlayingLabel = "Playing…";
    public const string PlayChimeName = "Play test chime";

    /// <summary>Shown when the engine refused to start the chime.</summary>
    public const string ChimeFailed = "The chime could not play.";
    /// <summary>
    /// YesName and NoName spell out the question, since "Yes" and "No" read alone carry none of it.
    /// </summary>
    public const string YesLabel = "YES";
    public const string YesName = "Yes, I heard the chime";
    public const string NoLabel = "NO";
    public const string NoName = "No, I did not hear the chime";
    /// <summary>
    /// What ChimeOutcome returns once the answer is yes.
    /// </summary>
    public const string AllSet = "All set.";

    // ---- Done ----
    public const string DoneTitle = "Ready";

    /// <summary>The guide restates itself here, so finishing the guide is not losing it.</summary>
    public const string DoneNote = "This guide is under HELP › Setup Guide on the console whenever you want it again.";

    /// <summary>The tips shown on the last step, in order.</summary>
    public static readonly string[] DoneTips =
    {
        "Play something in any app. It appears on the console as a channel strip.",
        "Under Outputs on its strip, choose a speaker. The sound moves straight away.",
        "The PelleRix icon in the notification area has a small mixer for everyday changes: volume, mute and output per app.",
    };

    // ---- Per-step rules ----

    public static Onboarding.Step Next(Onboarding.Step step) => step switch
    {
        Onboarding.Step.Welcome => Onboarding.Step.Permission,
        Onboarding.Step.Permission => Onboarding.Step.TestTone,
        Onboarding.Step.TestTone => Onboarding.Step.Done,
        _ => Onboarding.Step.Done,
    };

    /// <summary>
    /// Both ends hold: Previous of Welcome, or of any unnamed value, is Welcome, and Next of Done
    /// is Done, so an extra press never leaves the four steps.
    /// </summary>
    public static Onboarding.Step Previous(Onboarding.Step step) => step switch
    {
        Onboarding.Step.Done => Onboarding.Step.TestTone,
        Onboarding.Step.TestTone => Onboarding.Step.Permission,
        Onboarding.Step.Permission => Onboarding.Step.Welcome,
        _ => Onboarding.Step.Welcome,
    };

    /// <summary>
    /// Counts from the enum's number plus one, so a step with value 2 reads "Step 3 of 4"; it reads
    /// right only while the steps are numbered from zero in guide order.
    /// </summary>
    public static string StepDotsText(Onboarding.Step step) =>
        $"Step {(int)step + 1} of {StepCount}";

    /// <summary>
    /// Any value not named, Done included, gets the Done title.
    /// </summary>
    public static string StepTitle(Onboarding.Step step) => step switch
    {
        Onboarding.Step.Welcome => WelcomeTitle,
        Onboarding.Step.Permission => PermissionTitle,
        Onboarding.Step.TestTone => TestToneTitle,
        _ => DoneTitle,
    };

    /// <summary>Skip exists to get out of doing something; the last step has nothing to get out of.</summary>
    public static bool ShowsSkip(Onboarding.Step step) => step != Onboarding.Step.Done;

    /// <summary>Back exists only where another step came before this one.</summary>
    public static bool ShowsBack(Onboarding.Step step) => step != Onboarding.Step.Welcome;

    /// <summary>
    /// "CONTINUE" while the current step's job is done, "CONTINUE ANYWAY" while permission has
    /// not landed: the step is skippable and must say so (GUIDED-SETUP.md Q8). The last step's
    /// button opens the console and says so; its accessible name says the same.
    /// </summary>
    public static string PrimaryLabel(Onboarding.Step step, bool granted) => step switch
    {
        Onboarding.Step.Welcome => "CONTINUE",
        Onboarding.Step.Permission => granted ? "CONTINUE" : "CONTINUE ANYWAY",
        Onboarding.Step.TestTone => "CONTINUE",
        _ => "OPEN PELLERIX",
    };

    /// <summary>
    /// Keep these branches level with PrimaryLabel: the same words in sentence case.
    /// </summary>
    public static string PrimaryName(Onboarding.Step step, bool granted) => step switch
    {
        Onboarding.Step.Welcome => "Continue",
        Onboarding.Step.Permission => granted ? "Continue" : "Continue anyway",
        Onboarding.Step.TestTone => "Continue",
        _ => "Open PelleRix",
    };

    /// <summary>Only the last step's button closes the window and opens the console.</summary>
    public static bool PrimaryFinishes(Onboarding.Step step) => step == Onboarding.Step.Done;

    /// <summary>
    /// The "how to allow it" sentences are only true while capture is refused: once apps are being
    /// captured, naming the Windows switches above them teaches the grant to someone who has just
    /// received it, which is the opposite of what the wizard is for.
    /// </summary>
    public static bool ShowsPermissionHelp(PermissionState state) =>
        !state.IsGranted;

    /// <summary>
    /// Only while the guide is actually on this step, and only while capture has not started: once
    /// it has, nothing the engine reports will get better and the work of repeating it stops.
    /// </summary>
    public static bool ShouldRecheck(Onboarding.Step step, PermissionState state) =>
        step == Onboarding.Step.Permission && !state.IsGranted;

    /// <summary>
    /// The glyph that says what a permission's status line means, for the people who cannot see
    /// the color.
    /// </summary>
    public static string StatusGlyph(PermissionKind kind) => kind switch
    {
        PermissionKind.Granted => "✓",
        PermissionKind.Refused => "✕",
        _ => "○",
    };

    // ---- Test tone ----

    /// <summary>
    /// A trimmed output name, or the fallback when Windows gave nothing usable.
    /// Blank and whitespace-only names count as absent, which is what a card that has not filled
    /// in yet, or one that reports an empty friendly name, looks like from here.
    /// </summary>
    public static string OutputDisplayName(string? outputName) =>
        string.IsNullOrWhiteSpace(outputName) ? DefaultOutputFallback : outputName.Trim();

    /// <summary>
    /// The step's paragraph. It names the output because the question it opens is about one, and
    /// it says what "default" means so that changing the output is something the person already
    /// knows how to do rather than a thing the guide has to explain.
    /// </summary>
    public static string TestToneProse(string? outputName) =>
        (string.IsNullOrWhiteSpace(outputName)
            ? "PelleRix plays a soft two-note chime on Windows' default output."
            : "PelleRix plays a soft two-note chime on " + outputName.Trim() + ", Windows' default output.")
        + " Turn it up a little if needed. To test another speaker, choose it as the default output in Settings › System › Sound first.";

    /// <summary>
    /// One key, two labels: true gives "Playing…", false the play label.
    /// </summary>
    public static string ChimeKeyLabel(bool playing) => playing ? PlayingLabel : PlayChimeLabel;

    /// <summary>The question is open only once the chime has played and nobody has answered yet.</summary>
    public static bool ShowsHeardQuestion(ChimePhase phase, bool? heard) =>
        phase == ChimePhase.Played && heard is null;

    /// <summary>The question, asked about the output by name.</summary>
    public static string HeardQuestion(string? outputName) =>
        "Did you hear it on " + OutputDisplayName(outputName) + "?";

    /// <summary>The one useful thing to try when the answer is no (GUIDED-SETUP.md §4 step 3).</summary>
    public static string NotHeardAdvice(string? outputName) =>
        "Check that " + OutputDisplayName(outputName) + " is switched on, connected and not muted, and that its own volume is up, then play the chime again, or choose another default output in Settings › System › Sound.";

    /// <summary>
    /// What the step says under the button: a refused audition first, then an explicit answer,
    /// and nothing when nothing has been attempted or a played chime is still waiting on an
    /// answer (that is the question's job, not the prose's). One sentence only, so the answer and
    /// the advice never arrive in the same breath.
    /// </summary>
    public static string? ChimeOutcome(ChimePhase phase, bool? heard, string? outputName)
    {
        // Failed is checked first, so an answer left over from an earlier play is not shown after
        // a refused one.
        if (phase == ChimePhase.Failed) return ChimeFailed;
        // NotPlayed, Playing and an unanswered Played all give null; the heard question covers the
        // last.
        if (phase != ChimePhase.Played || heard is null) return null;
        // Yes gives one short sentence; no gives the advice that names the output.
        return heard.Value ? AllSet : NotHeardAdvice(outputName);
    }

    /// <summary>
    /// Every sentence the guide can show, for the launch gate: a placeholder that ships is a
    /// release that says nothing, and the default-output fallback is a branch of the app rather
    /// than of a platform, so the gate has to walk it rather than trust a sample.
    /// </summary>
    public static IEnumerable<string> AllTexts()
    {
        // Constants are listed by hand, here and below: a new string that is not yielded never
        // reaches the gate.
        yield return WindowTitle;
        yield return Wordmark;
        yield return WordmarkName;
        // Every value of the step enum is walked, so a new step's title, count and button texts
        // reach the gate with no change here.
        foreach (var step in Enum.GetValues<Onboarding.Step>())
        {
            yield return StepTitle(step);
            yield return StepDotsText(step);
            // Both grant states, since the permission step's button reads differently in each.
            yield return PrimaryLabel(step, granted: true);
            yield return PrimaryLabel(step, granted: false);
            yield return PrimaryName(step, granted: true);
            yield return PrimaryName(step, granted: false);
        }
        yield return SkipLabel;
        yield return SkipName;
        yield return SkipTip;
        yield return BackLabel;
        yield return BackName;
        foreach (var paragraph in WelcomeProse) yield return paragraph;
        yield return PermissionProse;
        yield return PermissionHelp;
        yield return PermissionNote;
        yield return OpenSettingsLabel;
        yield return OpenSettingsName;
        yield return OpenSettingsTip;
        yield return CheckAgainLabel;
        yield return CheckAgainName;
        yield return GrantedAnnouncement;
        // Walked for the fallback and for a named output, because each one is a different
        // sentence the gate has to have read.
        foreach (var name in new string?[] { null, "Speakers" })
        {
            yield return TestToneProse(name);
            yield return HeardQuestion(name);
            yield return NotHeardAdvice(name);
        }
        yield return PlayChimeLabel;
        yield return PlayingLabel;
        yield return PlayChimeName;
        yield return ChimeFailed;
        yield return YesLabel;
        yield return YesName;
        yield return NoLabel;
        yield return NoName;
        yield return AllSet;
        foreach (var tip in DoneTips) yield return tip;
        yield return DoneNote;
    }

    /// <summary>
    /// Where the test chime has got to. Played is the only phase that earns the heard question —
    /// asking "did you hear it" of a chime the engine refused would have the user listen for a
    /// sound that was never made.
    /// </summary>
    public enum ChimePhase { NotPlayed, Playing, Played, Failed }
}
