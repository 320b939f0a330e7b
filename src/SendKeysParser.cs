using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace KeyPress
{
    // ---- Send-keys parse result -------------------------------------------
    //
    // Parse() never throws. It returns one of three states:
    //   Valid  - plausible: NON-EMPTY && every step parsed && nothing invalid
    //   Empty  - nothing defines a key (blank input)
    //   Error  - had a part, but it is invalid
    // `Error` holds the first invalid step's one-liner message.

    internal class SendKeysParseResult
    {
        /// <summary>
        /// Valid, Empty and a non-null Error never occur together: null or blank input gives only
        /// Empty, a failed part gives only Error, and Valid is set only after every part parsed.
        /// </summary>
        public bool Valid;
        public bool Empty;
        public string Error;
        /// <summary>
        /// Holds the steps in order, up to and including the first invalid one; parts after it are
        /// never parsed. Parse always leaves this non-null.
        /// </summary>
        public List<SendKeysStep> Steps;
    }

    internal enum SendKeysStepKind { Combo, Wait }

    // One separated step. `Key` is always the canonical key name (e.g. 'f5',
    // 'space') and `Modifiers` the canonical modifiers (ctrl/alt/shift/win) in
    // source order; both are empty for a Wait step.

    internal class SendKeysStep
    {
        public bool Valid;
        public string Error;
        public SendKeysStepKind Kind;
        /// <summary>
        /// Modifiers and Key are assigned only for a valid combo, so Wait steps and failed combos
        /// leave both null.
        /// </summary>
        public List<string> Modifiers;
        public string Key;
        /// <summary>
        /// Set only for a valid Wait step, in 0..10000; it stays 0 otherwise.
        /// </summary>
        public int WaitMs;
    }

    // Strict, no-throw parser for typed send-keys sequences.
    //
    // Grammar: parts separated by ';' or ',' (whitespace ignored). Each part is a combo
    // 'mod+mod+key' or a wait 'wait N' (N in 0..10000). A combo's LAST '+' term is
    // always its key; the terms before it must be modifiers (ctrl/alt/shift/win).

    internal static class SendKeysParser
    {
        /// <summary>
        /// Anchored, so the whole trimmed part must be the wait. 'wait' alone or 'wait -5' does not
        /// match, is parsed as a combo and fails as an unknown key.
        /// </summary>
        private static readonly Regex WaitPattern = new Regex(
            @"^wait\s+([0-9]+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static SendKeysParseResult Parse(string text)
        {
            SendKeysParseResult result = new SendKeysParseResult();
            result.Steps = new List<SendKeysStep>();

            // Null counts as blank input, not as an error.
            if (text == null)
            {
                result.Empty = true;
                return result;
            }

            // ';' and ',' always separate parts, so they can never be key terms; the names
            // 'semicolon' and 'comma' stand in for them.
            string[] parts = text.Split(new char[] { ';', ',' });
            int partCount = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                string trimmed = parts[i].Trim();
                // Blank parts from doubled or trailing separators, as in 'a;;b,', are skipped and
                // not counted.
                if (trimmed.Length == 0) continue;
                partCount++;

                SendKeysStep step = ParseStep(trimmed);
                result.Steps.Add(step);
                // Stopping at the first invalid part keeps Error on the earliest failure.
                if (!step.Valid)
                {
                    result.Error = step.Error;
                    return result;
                }
            }

            // Input made only of blank parts, such as ' ; , ', gives Empty rather than Error.
            if (partCount == 0)
            {
                result.Empty = true;
                return result;
            }

            result.Valid = true;
            return result;
        }

        // Parse one separated part.
        private static SendKeysStep ParseStep(string part)
        {
            SendKeysStep step = new SendKeysStep();

            Match m = WaitPattern.Match(part);
            if (m.Success)
            {
                step.Kind = SendKeysStepKind.Wait;
                int ms;
                // The pattern already allows digits only, so TryParse fails only on overflow.
                // 'wait 99999999999' then gets the same range message as 'wait 10001'. Leading
                // zeros are accepted: 'wait 007' is 7 ms.
                if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out ms)
                    || ms > 10000)
                {
                    step.Error = "wait must be 0-10000";
                    return step;
                }
                step.WaitMs = ms;
                step.Valid = true;
                return step;
            }

            // Combo: split on '+', trim each term, drop empties.
            string[] raw = part.Split(new char[] { '+' });
            // Empty terms are dropped, so '+' is never a key term. 'ctrl++' leaves only 'ctrl' and
            // fails as needing a key; 'plus' names that key.
            List<string> terms = new List<string>();
            for (int i = 0; i < raw.Length; i++)
            {
                string t = raw[i].Trim();
                if (t.Length == 0) continue;
                terms.Add(t);
            }

            step.Kind = SendKeysStepKind.Combo;

            if (terms.Count == 0)
            {
                step.Error = "needs a key";
                return step;
            }

            // The LAST term is always the key; the rest must be modifiers.
            string keyTerm = terms[terms.Count - 1];
            // A lone modifier such as 'shift', or a combo ending in one, reports a missing key
            // rather than an unknown key.
            if (CanonicalModifier(keyTerm) != null)
            {
                step.Error = "needs a key";
                return step;
            }

            List<string> mods = new List<string>();
            // Duplicates are kept: 'ctrl+ctrl+a' gives two 'ctrl' entries.
            for (int i = 0; i < terms.Count - 1; i++)
            {
                string c = CanonicalModifier(terms[i]);
                if (c == null)
                {
                    step.Error = "unknown modifier: \"" + terms[i] + "\"";
                    return step;
                }
                mods.Add(c);
            }

            string key;
            ushort vk;
            bool extended;
            // Only the canonical name is stored. The vk code and extended flag are dropped here
            // and must be looked up again through TryResolve.
            if (!ResolveKey(keyTerm, out key, out vk, out extended))
            {
                step.Error = "unknown key: \"" + keyTerm + "\"";
                return step;
            }

            step.Modifiers = mods;
            step.Key = key;
            step.Valid = true;
            return step;
        }

        /// <summary>Resolves any accepted key name (the key names below + common aliases)
        /// to its Win32 virtual-key code, or returns false.</summary>
        public static bool TryResolve(string key, out ushort vk, out bool extended)
        {
            string canonical;
            return ResolveKey(key, out canonical, out vk, out extended);
        }

        /// <summary>Win32 virtual-key code of a modifier name — ctrl/alt/shift/
        /// win — or 0 when the token is not one. Lets a consumer turn a resolved combo's
        /// Modifiers into held vk codes without keeping its own modifier table.</summary>
        public static int ModifierVk(string mod)
        {
            // Aliases resolve too, so 'control' and 'meta' give the ctrl and win codes. Win always
            // maps to the left Windows key.
            string c = CanonicalModifier(mod);
            if (c == "ctrl") return KeySender.VK_CONTROL;
            if (c == "alt") return KeySender.VK_MENU;
            if (c == "shift") return KeySender.VK_SHIFT;
            if (c == "win") return KeySender.VK_LWIN;
            return 0;
        }

        // Canonical modifier name for a token, or null when it is not a modifier.
        // Only ctrl/alt/shift/win (plus the full names) are modifiers.
        private static string CanonicalModifier(string token)
        {
            if (token == null) return null;
            // Invariant lowercasing keeps matching independent of the current culture.
            string t = token.Trim().ToLowerInvariant();
            if (t == "ctrl" || t == "control") return "ctrl";
            if (t == "alt") return "alt";
            if (t == "shift") return "shift";
            if (t == "win" || t == "windows" || t == "meta") return "win";
            return null;
        }

        // Canonical key name + VK code (+ extended flag) for a key token, or false.
        private static bool ResolveKey(string token, out string canonical, out ushort vk, out bool extended)
        {
            canonical = null;
            vk = 0;
            extended = false;

            if (string.IsNullOrEmpty(token)) return false;
            string t = token.Trim().ToLowerInvariant();

            // Single letter or single digit -> A-Z / 0-9.
            if (t.Length == 1)
            {
                char c = t[0];
                if (c >= 'a' && c <= 'z')
                {
                    canonical = t;
                    // Letter codes run on from 0x41 for 'a', so 'c' gives 0x43. Digit codes run on
                    // from 0x30, so '7' gives 0x37.
                    vk = (ushort)(0x41 + (c - 'a'));
                    return true;
                }
                if (c >= '0' && c <= '9')
                {
                    canonical = t;
                    vk = (ushort)(0x30 + (c - '0'));
                    return true;
                }
            }

            // f1 .. f12.
            int fnum;
            // NumberStyles.None accepts digits only. 'f05' becomes canonical 'f5', while 'f0',
            // 'f13' or 'f+1' fall through to the named keys and fail. A lone 'f' was already taken
            // as a letter above.
            if (t.Length >= 2 && t[0] == 'f'
                && int.TryParse(t.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out fnum)
                && fnum >= 1 && fnum <= 12)
            {
                canonical = "f" + fnum.ToString(CultureInfo.InvariantCulture);
                // VK_F1..VK_F12 are consecutive, so f5 gives VK_F1 + 4.
                vk = (ushort)(KeySender.VK_F1 + (fnum - 1));
                return true;
            }

            return ResolveNamed(t, out canonical, out vk, out extended);
        }

        // Special keys + keyboard punctuation by lowercase name. Punctuation maps to
        // unshifted VK_OEM keys; shifted US glyphs (':' '_' '+' '"' '{' '}' '|' '~') are
        // deliberately NOT supported.
        private static bool ResolveNamed(string value, out string canonical, out ushort vk, out bool extended)
        {
            canonical = null;
            vk = 0;
            extended = false;

            // This is an exact match on the lowercased name. Aliases collapse to one canonical
            // name, so resolving a stored Key again returns the same code.
            switch (value)
            {
                // --- special keys ---
                case "enter": case "return": canonical = "enter"; vk = KeySender.VK_RETURN; return true;
                case "tab": canonical = "tab"; vk = KeySender.VK_TAB; return true;
                case "esc": case "escape": canonical = "esc"; vk = KeySender.VK_ESCAPE; return true;
                case "space": canonical = "space"; vk = KeySender.VK_SPACE; return true;
                case "backspace": canonical = "backspace"; vk = KeySender.VK_BACK; return true;
                // Only these navigation keys set extended. They share scan codes with the numeric
                // keypad keys and are told apart by that flag.
                case "insert": canonical = "insert"; vk = KeySender.VK_INSERT; extended = true; return true;
                case "delete": case "del": canonical = "delete"; vk = KeySender.VK_DELETE; extended = true; return true;
                case "home": canonical = "home"; vk = KeySender.VK_HOME; extended = true; return true;
                case "end": canonical = "end"; vk = KeySender.VK_END; extended = true; return true;
                case "pageup": canonical = "pageup"; vk = KeySender.VK_PRIOR; extended = true; return true;
                case "pagedown": canonical = "pagedown"; vk = KeySender.VK_NEXT; extended = true; return true;
                case "up": canonical = "up"; vk = KeySender.VK_UP; extended = true; return true;
                case "down": canonical = "down"; vk = KeySender.VK_DOWN; extended = true; return true;
                case "left": canonical = "left"; vk = KeySender.VK_LEFT; extended = true; return true;
                case "right": canonical = "right"; vk = KeySender.VK_RIGHT; extended = true; return true;

                // --- punctuation keys (VK_OEM) ---
                case "semicolon": canonical = "semicolon"; vk = KeySender.VK_OEM_1; return true;   // ;
                case "equals": canonical = "equals"; vk = KeySender.VK_OEM_PLUS; return true;      // =
                case "comma": canonical = "comma"; vk = KeySender.VK_OEM_COMMA; return true;       // ,
                case "minus": canonical = "minus"; vk = KeySender.VK_OEM_MINUS; return true;       // -
                case "period": canonical = "period"; vk = KeySender.VK_OEM_PERIOD; return true;    // .
                case "slash": canonical = "slash"; vk = KeySender.VK_OEM_2; return true;           // /
                case "grave": canonical = "grave"; vk = KeySender.VK_OEM_3; return true;           // `
                case "lbracket": canonical = "lbracket"; vk = KeySender.VK_OEM_4; return true;     // [
                case "backslash": canonical = "backslash"; vk = KeySender.VK_OEM_5; return true;   // \
                case "rbracket": canonical = "rbracket"; vk = KeySender.VK_OEM_6; return true;     // ]
                case "quote": canonical = "quote"; vk = KeySender.VK_OEM_7; return true;           // '
                // This uses the same vk as 'equals' with no shift added, so 'plus' sends the
                // unshifted key. Its canonical name stays 'plus'.
                case "plus": canonical = "plus"; vk = KeySender.VK_OEM_PLUS; return true;          // =
            }

            return false;
        }
    }
}
