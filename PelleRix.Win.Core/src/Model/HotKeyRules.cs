/*
 * Holds the rules for global shortcuts: the default chords, conversion between chords and text
 * such as "Ctrl+Alt+P", checks that refuse chords Windows keeps for itself, and detection of two
 * actions sharing one chord. Saved settings are a JSON object with one text value per action.
 * Decode starts from Defaults, applies each valid saved entry, then removes every later duplicate,
 * so the map it returns never gives one chord to two actions. Encode writes every action, with ""
 * for an unbound one, which Decode reads back as unbound.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace PelleRix.Win.Core.Model
{
    /// <summary>
    /// Readable is false only when the text is not JSON or its root is not an object; Bindings then
    /// hold the defaults.
    /// </summary>
    public sealed record HotKeyDecodeResult(Dictionary<HotKeyAction, KeyChord> Bindings, List<string> Problems, bool Readable);
    public static class HotKeyRules
    {
        /// <summary>
        /// Windows virtual-key codes. Letters and digits have no constants because their codes
        /// equal the uppercase ASCII letter or the digit character, which KeyName and KeyFromName
        /// depend on.
        /// </summary>
        private const int VkBack = 0x08, VkTab = 0x09, VkReturn = 0x0D, VkEscape = 0x1B, VkSpace = 0x20;
        private const int VkPrior = 0x21, VkNext = 0x22, VkEnd = 0x23, VkHome = 0x24, VkLeft = 0x25, VkUp = 0x26, VkRight = 0x27, VkDown = 0x28;
        private const int VkInsert = 0x2D, VkDelete = 0x2E, VkF1 = 0x70, VkF4 = 0x73, VkF12 = 0x7B, VkF24 = 0x87;
        private const HotKeyModifiers Ctrl = HotKeyModifiers.Control, Alt = HotKeyModifiers.Alt, Shift = HotKeyModifiers.Shift;
        /// <summary>
        /// Counts from RecallScene1, so digit 3 gives RecallScene1 + 2; digits outside 1..9 give
        /// null.
        /// </summary>
        public static HotKeyAction? SceneAction(int digit) => digit >= 1 && digit <= 9 ? HotKeyAction.RecallScene1 + digit - 1 : null;
        /// <summary>
        /// Inverse of SceneAction: RecallScene1 + 2 gives 3, and any action outside the nine scene
        /// slots gives null.
        /// </summary>
        public static int? SceneDigit(HotKeyAction action) { int n = (int)action - (int)HotKeyAction.RecallScene1 + 1; return n >= 1 && n <= 9 ? n : null; }
        public static bool TryActionFromName(string name, out HotKeyAction action)
        {
            action = default;
            if (string.IsNullOrWhiteSpace(name)) return false;
            string trimmed = name.Trim();
            // A leading letter is required because Enum.TryParse also accepts numeric text such as
            // "5".
            if (!((trimmed[0] >= 'A' && trimmed[0] <= 'Z') || (trimmed[0] >= 'a' && trimmed[0] <= 'z'))) return false;
            // IsDefined also refuses comma-joined names, which TryParse would combine into a value
            // no action has.
            return Enum.TryParse(trimmed, ignoreCase: true, out action) && Enum.IsDefined(typeof(HotKeyAction), action);
        }
        /// <summary>
        /// Scene actions get a numbered title; an action not listed falls back to its enum name.
        /// </summary>
        public static string ActionTitle(HotKeyAction action) => SceneDigit(action) is int n ? $"Recall scene {n}" : action switch
        {
            HotKeyAction.TogglePause => "Pause or resume routing", HotKeyAction.ToggleShowLock => "Show Lock on or off",
            HotKeyAction.OpenConsole => "Open the console", HotKeyAction.OpenNowPlaying => "Open Now Playing",
            HotKeyAction.ToggleVisualizer => "Show or hide the Visualizer", _ => action.ToString()
        };
        public static bool IsAvailable(HotKeyAction action) => Enum.IsDefined(action);
        public static string ClashText(KeyChord chord, HotKeyAction taken)
        {
            // Format gives null for a key it cannot name, hence the generic wording.
            string keys = Format(chord) ?? "That shortcut";
            return IsAvailable(taken) ? $"{keys} is already used by \"{ActionTitle(taken)}\"." : $"{keys} is kept for \"{ActionTitle(taken)}\", which is not available yet. Choose other keys.";
        }
        /// <summary>
        /// A new dictionary is built on each call, so a caller such as Decode can change it freely.
        /// In '0' + i the digit's character code is also its virtual-key code, giving Ctrl+Alt+1 to
        /// Ctrl+Alt+9.
        /// </summary>
        public static Dictionary<HotKeyAction, KeyChord> Defaults()
        {
            var d = new Dictionary<HotKeyAction, KeyChord>
            {
                [HotKeyAction.TogglePause] = new(Ctrl | Alt | Shift, 'P'), [HotKeyAction.ToggleShowLock] = new(Ctrl | Alt | Shift, 'L'),
                [HotKeyAction.OpenConsole] = new(Ctrl | Alt | Shift, 'O'), [HotKeyAction.OpenNowPlaying] = new(Ctrl | Alt | Shift, 'N'),
                [HotKeyAction.ToggleVisualizer] = new(Ctrl | Alt | Shift, 'V'),
            };
            for (int i = 1; i <= 9; i++) d[HotKeyAction.RecallScene1 + i - 1] = new(Ctrl | Alt, '0' + i);
            return d;
        }
        /// <summary>
        /// Modifiers are always written in the order Ctrl, Alt, Shift, Win, then the key, so
        /// Control|Alt with 'P' gives "Ctrl+Alt+P". The output is text that Parse reads back.
        /// </summary>
        public static string? Format(KeyChord chord)
        {
            string? name = KeyName(chord.VirtualKey);
            if (name == null) return null;
            var parts = new List<string>(5);
            if (chord.Modifiers.HasFlag(HotKeyModifiers.Control)) parts.Add("Ctrl");
            if (chord.Modifiers.HasFlag(HotKeyModifiers.Alt)) parts.Add("Alt");
            if (chord.Modifiers.HasFlag(HotKeyModifiers.Shift)) parts.Add("Shift");
            if (chord.Modifiers.HasFlag(HotKeyModifiers.Win)) parts.Add("Win");
            parts.Add(name); return string.Join("+", parts);
        }
        public static KeyChord? Parse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var named = text.Split('+'); HotKeyModifiers mods = HotKeyModifiers.None;
            // Every part but the last must be a modifier name, and one named twice or unknown
            // makes the whole text invalid. For example "ctrl + shift + f5" gives Control|Shift
            // with F5. Bare "A" parses with no modifiers, which Validate refuses.
            for (int i = 0; i < named.Length - 1; i++) { var m = ModifierFromName(named[i].Trim()); if (m == HotKeyModifiers.None || mods.HasFlag(m)) return null; mods |= m; }
            int? key = KeyFromName(named[^1].Trim());
            return key is int k ? new KeyChord(mods, k) : null;
        }
        private static HotKeyModifiers ModifierFromName(string name) =>
            name.Equals("ctrl", StringComparison.OrdinalIgnoreCase) || name.Equals("control", StringComparison.OrdinalIgnoreCase) ? Ctrl :
            name.Equals("alt", StringComparison.OrdinalIgnoreCase) ? Alt :
            name.Equals("shift", StringComparison.OrdinalIgnoreCase) ? Shift :
            name.Equals("win", StringComparison.OrdinalIgnoreCase) || name.Equals("windows", StringComparison.OrdinalIgnoreCase) ? HotKeyModifiers.Win : HotKeyModifiers.None;
        /// <summary>
        /// The first name of each key is the one Format writes. Parsing accepts it without regard
        /// to case.
        /// </summary>
        private static readonly (string, int)[] NamedKeys = { ("Space", VkSpace), ("Tab", VkTab), ("Enter", VkReturn), ("Esc", VkEscape), ("Backspace", VkBack),
            ("PageUp", VkPrior), ("PageDown", VkNext), ("End", VkEnd), ("Home", VkHome), ("Left", VkLeft), ("Up", VkUp), ("Right", VkRight), ("Down", VkDown), ("Insert", VkInsert), ("Delete", VkDelete) };
        public static string? KeyName(int vk)
        {
            if ((vk >= 'A' && vk <= 'Z') || (vk >= '0' && vk <= '9')) return ((char)vk).ToString();
            // F1 to F24 are consecutive codes, so 0x74 gives "F5".
            if (vk >= VkF1 && vk <= VkF24) return "F" + (vk - VkF1 + 1);
            foreach (var (n, v) in NamedKeys) if (v == vk) return n;
            return null;
        }
        private static int? KeyFromName(string name)
        {
            if (name.Length == 1)
            {
                char c = name[0];
                // A lowercase letter becomes its uppercase code, since letter keys use the
                // uppercase value.
                if (c >= 'a' && c <= 'z') return c - 'a' + 'A';
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) return c;
                return null;
            }
            // A lone "F" has already been taken as the letter key by the single-character branch.
            if ((name.Length == 2 || name.Length == 3) && (name[0] == 'F' || name[0] == 'f'))
            {
                // A zero after the F refuses "F0" and padded forms like "F05". "F25" passes the
                // digit loop and is refused by the 1..24 range check.
                int n = 0; bool ok = name[1] != '0';
                for (int i = 1; i < name.Length && ok; i++) { if (name[i] < '0' || name[i] > '9') ok = false; else n = n * 10 + (name[i] - '0'); }
                return ok && n >= 1 && n <= 24 ? VkF1 + n - 1 : null;
            }
            foreach (var (n, v) in NamedKeys) if (n.Equals(name, StringComparison.OrdinalIgnoreCase)) return v;
            return KeyAliases.TryGetValue(name, out int alias) ? alias : null;
        }
        /// <summary>
        /// Used only when parsing. Format writes the NamedKeys name, so "Return" is saved again as
        /// "Enter".
        /// </summary>
        private static readonly Dictionary<string, int> KeyAliases = new(StringComparer.OrdinalIgnoreCase) { ["Return"] = VkReturn, ["Escape"] = VkEscape, ["PgUp"] = VkPrior, ["PgDn"] = VkNext, ["Ins"] = VkInsert, ["Del"] = VkDelete };
        /// <summary>
        /// The order of the checks decides which problem is reported. Win+Z counts as WinKey rather
        /// than NoModifier, and F12 is refused with any modifiers.
        /// </summary>
        public static ChordProblem Validate(KeyChord chord)
        {
            if (KeyName(chord.VirtualKey) == null) return ChordProblem.UnsupportedKey;
            if ((chord.Modifiers & HotKeyModifiers.Win) != 0) return ChordProblem.WinKey;
            if (chord.Modifiers == HotKeyModifiers.None) return ChordProblem.NoModifier;
            if (chord.Modifiers == HotKeyModifiers.Shift) return ChordProblem.ShiftOnly;
            if (chord.VirtualKey == VkF12 || Reserved.Contains(chord)) return ChordProblem.ReservedBySystem;
            return ChordProblem.None;
        }
        private static readonly HashSet<KeyChord> Reserved = new()
        {
            new(Alt, VkTab), new(Alt | Shift, VkTab), new(Alt | Ctrl, VkTab), new(Alt, VkF4),
            new(Alt, VkEscape), new(Alt, VkSpace), new(Ctrl, VkEscape), new(Ctrl | Shift, VkEscape), new(Alt | Ctrl, VkDelete),
        };
        /// <summary>
        /// ChordProblem.None, and any value not listed, gives empty text.
        /// </summary>
        public static string ProblemText(ChordProblem problem) => problem switch
        {
            ChordProblem.NoModifier => "A shortcut needs Ctrl or Alt held with the key.", ChordProblem.ShiftOnly => "Shift alone would take over typing; add Ctrl or Alt.",
            ChordProblem.WinKey => "Windows keeps every shortcut that uses the Windows key.", ChordProblem.ReservedBySystem => "Windows uses that shortcut itself.",
            ChordProblem.UnsupportedKey => "That key can't be used for a shortcut.", _ => ""
        };
        /// <summary>
        /// Actions are gathered by chord in enum order. Only chords held by two or more actions are
        /// returned, each group in enum order, and the groups are sorted by their first action.
        /// </summary>
        public static List<List<HotKeyAction>> Conflicts(IReadOnlyDictionary<HotKeyAction, KeyChord> bindings)
        {
            var used = new Dictionary<KeyChord, List<HotKeyAction>>();
            foreach (HotKeyAction a in Enum.GetValues<HotKeyAction>())
                if (bindings.TryGetValue(a, out var c)) { if (!used.TryGetValue(c, out var l)) used[c] = l = new(); l.Add(a); }
            return used.Values.Where(l => l.Count > 1).OrderBy(l => l[0]).ToList();
        }
        /// <summary>
        /// Returns the first action in enum order, other than except, that is bound to chord.
        /// </summary>
        public static HotKeyAction? ActionUsing(IReadOnlyDictionary<HotKeyAction, KeyChord> bindings, KeyChord chord, HotKeyAction except)
        {
            foreach (HotKeyAction a in Enum.GetValues<HotKeyAction>())
                if (a != except && bindings.TryGetValue(a, out var c) && c == chord) return a;
            return null;
        }
        public static JsonObject Encode(IReadOnlyDictionary<HotKeyAction, KeyChord> bindings)
        {
            var o = new JsonObject();
            foreach (HotKeyAction a in Enum.GetValues<HotKeyAction>())
                o[a.ToString()] = bindings.TryGetValue(a, out var c) ? Format(c) ?? "" : "";
            return o;
        }
        public static string EncodeText(IReadOnlyDictionary<HotKeyAction, KeyChord> bindings) => Encode(bindings).ToJsonString(Pretty);
        private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };
        /// <summary>
        /// Blank text means nothing was saved, so the defaults count as readable. Text that is not
        /// JSON gives the defaults with Readable false.
        /// </summary>
        public static HotKeyDecodeResult Decode(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new(Defaults(), new(), true);
            try { using var doc = JsonDocument.Parse(json); return Decode(doc.RootElement); }
            catch (JsonException) { return new(Defaults(), new() { "The saved shortcuts could not be read; the default shortcuts are in use and the saved text is kept." }, false); }
        }
        public static HotKeyDecodeResult Decode(JsonElement root)
        {
            var answer = Defaults(); var problems = new List<string>();
            const string damaged = "The saved shortcuts could not be read; the default shortcuts are in use and the saved text is kept.";
            // A root that is not an object is treated like unreadable text.
            if (root.ValueKind != JsonValueKind.Object) return new(answer, new() { damaged }, false);
            foreach (var p in root.EnumerateObject())
            {
                // Names are matched without regard to case. An action not named in the JSON keeps
                // its default.
                if (!TryActionFromName(p.Name, out var a)) { problems.Add($"Ignored the unknown shortcut \"{p.Name}\"."); continue; }
                var v = p.Value;
                // An explicit null or a blank string unbinds the action, while a value that is not
                // text keeps the default.
                if (v.ValueKind == JsonValueKind.Null) { answer.Remove(a); continue; }
                if (v.ValueKind != JsonValueKind.String) { problems.Add($"{a}: expected text, kept the default."); continue; }
                string t = v.GetString() ?? "";
                if (t.Trim().Length == 0) { answer.Remove(a); continue; }
                var c = Parse(t);
                if (c == null) { problems.Add($"{a}: \"{t}\" is not a shortcut, kept the default."); continue; }
                // A chord that parses but is refused by Validate also keeps the default, and the
                // reason goes into the problem message.
                var problem = Validate(c!.Value);
                if (problem != ChordProblem.None) { problems.Add($"{a}: \"{t}\" was refused: {ProblemText(problem)} Kept the default."); continue; }
                answer[a] = c!.Value;
            }
            // Saved chords can clash with each other or with a default, for example a saved
            // TogglePause of Ctrl+Alt+1 against RecallScene1's default. Whichever action comes
            // first in enum order keeps the chord, and the later one is left unbound. The result
            // still counts as readable.
            var used = new Dictionary<KeyChord, HotKeyAction>();
            foreach (HotKeyAction a in Enum.GetValues<HotKeyAction>())
            {
                if (!answer.TryGetValue(a, out var c)) continue;
                if (used.TryGetValue(c, out var first)) { answer.Remove(a); problems.Add($"{a} shares {Format(c)} with {first}; {a} has no shortcut."); continue; }
                used[c] = a;
            }
            return new(answer, problems, true);
        }
    }
}
