using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace KeyPress {

    // Drag-and-drop tokens and the keyboard template of the builder's on-screen keyboard, and
    // the ordered-token model behind the builder's chip rail.

    internal static class BuilderDrag
    {
        /// <summary>
        /// Private clipboard format name; TryReadToken accepts only data stored under it, so drops
        /// from other applications or plain text are ignored.
        /// </summary>
        public const string Format = "KeyPress.BuilderToken";

        // Wraps a token string in a data object under the private format.
        public static DataObject MakeToken(string token)
        {
            var d = new DataObject();
            d.SetData(Format, token);
            return d;
        }

        // Reads a token back: tests presence of the format, then casts to string.
        public static bool TryReadToken(IDataObject data, out string token)
        {
            // Every failure path leaves token null and returns false.
            token = null;
            if (data == null) return false;
            if (!data.GetDataPresent(Format)) return false;
            object d = data.GetData(Format);
            if (d == null) return false;
            string s = d as string;
            if (s == null) return false;
            token = s;
            return true;
        }

        /// <summary>
        /// Wait tokens carry no prefix or value; the match is exact and case-sensitive.
        /// </summary>
        public static bool IsWait(string token) { return token == "wait"; }
        public static bool IsMod(string token)
        {
            return token != null && token.StartsWith("mod:", StringComparison.Ordinal);
        }
        public static bool IsKey(string token)
        {
            return token != null && token.StartsWith("key:", StringComparison.Ordinal);
        }
        /// <summary>
        /// Text after the first colon: "mod:ctrl" gives "ctrl", "key:;" gives ";". Null or a token
        /// without a colon gives "".
        /// </summary>
        public static string Value(string token)
        {
            if (token == null) return "";
            int colon = token.IndexOf(':');
            return colon < 0 ? "" : token.Substring(colon + 1);
        }

        // Grouping rule for the template key pool. Takes a bare stable id (no "key:"/"mod:" prefix).
        public static string Category(string id)
        {
            if (id == null || id.Length == 0) return "Other";
            if (id.Length == 1 && id[0] >= 'a' && id[0] <= 'z') return "Letters";
            if (id.Length == 1 && id[0] >= '0' && id[0] <= '9') return "Numbers";
            // A digit must follow the "f", e.g. "f10"; the single letter "f" is already taken as a
            // letter above.
            if (id[0] == 'f' && id.Length > 1 && id[1] >= '0' && id[1] <= '9') return "Function keys";
            if (id == "insert" || id == "home" || id == "end" || id == "pageup" || id == "pagedown")
                return "Navigation";
            // Prefix match, so "numlock" and "numenter" also group under Numpad, matching the
            // Numpad flag set in Add.
            if (id.StartsWith("num", StringComparison.Ordinal)) return "Numpad";
            return "Other";
        }

        // Fixed physical layout (one entry per unique stable id; unit = 1.0u = one key). Coordinates
        // measured in u, computed into Layout once.
        private static KeyDef[] Build()
        {
            // The rows after the function row start at y 1.5, leaving a 0.5u gap. Within a row
            // each key's X is the previous key's X plus its width: tab is 1.5u wide, so "q" starts
            // at 1.5; caps is 1.75u, so "a" starts at 1.75. Ids must stay unique because Layout
            // holds one entry per id.
            List<KeyDef> list = new List<KeyDef>();
            // row 0
            Add(list, "esc", 0, 0);
            Add(list, "f1", 2, 0); Add(list, "f2", 3, 0); Add(list, "f3", 4, 0); Add(list, "f4", 5, 0);
            Add(list, "f5", 6.5f, 0); Add(list, "f6", 7.5f, 0); Add(list, "f7", 8.5f, 0); Add(list, "f8", 9.5f, 0);
            Add(list, "f9", 11, 0); Add(list, "f10", 12, 0); Add(list, "f11", 13, 0); Add(list, "f12", 14, 0);
            Add(list, "prtsc", 15.5f, 0); Add(list, "scrlk", 16.5f, 0); Add(list, "pause", 17.5f, 0);
            // row 1
            Add(list, "`", 0, 1.5f);
            Add(list, "1", 1, 1.5f); Add(list, "2", 2, 1.5f); Add(list, "3", 3, 1.5f); Add(list, "4", 4, 1.5f);
            Add(list, "5", 5, 1.5f); Add(list, "6", 6, 1.5f); Add(list, "7", 7, 1.5f); Add(list, "8", 8, 1.5f);
            Add(list, "9", 9, 1.5f); Add(list, "0", 10, 1.5f); Add(list, "-", 11, 1.5f); Add(list, "=", 12, 1.5f);
            Add(list, "backspace", 13, 1.5f, 2, 1);
            Add(list, "insert", 15.5f, 1.5f); Add(list, "home", 16.5f, 1.5f); Add(list, "pageup", 17.5f, 1.5f);
            Add(list, "numlock", 19, 1.5f); Add(list, "num/", 20, 1.5f); Add(list, "num*", 21, 1.5f); Add(list, "num-", 22, 1.5f);
            // row 2
            Add(list, "tab", 0, 2.5f, 1.5f, 1);
            Add(list, "q", 1.5f, 2.5f); Add(list, "w", 2.5f, 2.5f); Add(list, "e", 3.5f, 2.5f); Add(list, "r", 4.5f, 2.5f);
            Add(list, "t", 5.5f, 2.5f); Add(list, "y", 6.5f, 2.5f); Add(list, "u", 7.5f, 2.5f); Add(list, "i", 8.5f, 2.5f);
            Add(list, "o", 9.5f, 2.5f); Add(list, "p", 10.5f, 2.5f); Add(list, "[", 11.5f, 2.5f); Add(list, "]", 12.5f, 2.5f);
            Add(list, "\\", 13.5f, 2.5f, 1.5f, 1);
            Add(list, "delete", 15.5f, 2.5f); Add(list, "end", 16.5f, 2.5f); Add(list, "pagedown", 17.5f, 2.5f);
            // num+ here and numenter below are 2u tall and span two rows, so no key is placed at x
            // 22 on the row under either of them.
            Add(list, "num7", 19, 2.5f); Add(list, "num8", 20, 2.5f); Add(list, "num9", 21, 2.5f); Add(list, "num+", 22, 2.5f, 1, 2);
            // row 3
            Add(list, "caps", 0, 3.5f, 1.75f, 1);
            Add(list, "a", 1.75f, 3.5f); Add(list, "s", 2.75f, 3.5f); Add(list, "d", 3.75f, 3.5f); Add(list, "f", 4.75f, 3.5f);
            Add(list, "g", 5.75f, 3.5f); Add(list, "h", 6.75f, 3.5f); Add(list, "j", 7.75f, 3.5f); Add(list, "k", 8.75f, 3.5f);
            Add(list, "l", 9.75f, 3.5f); Add(list, ";", 10.75f, 3.5f); Add(list, "'", 11.75f, 3.5f);
            Add(list, "enter", 12.75f, 3.5f, 2.25f, 1);
            Add(list, "num4", 19, 3.5f); Add(list, "num5", 20, 3.5f); Add(list, "num6", 21, 3.5f);
            // row 4
            Add(list, "shift", 0, 4.5f, 2.25f, 1);
            Add(list, "z", 2.25f, 4.5f); Add(list, "x", 3.25f, 4.5f); Add(list, "c", 4.25f, 4.5f); Add(list, "v", 5.25f, 4.5f);
            Add(list, "b", 6.25f, 4.5f); Add(list, "n", 7.25f, 4.5f); Add(list, "m", 8.25f, 4.5f); Add(list, ",", 9.25f, 4.5f);
            Add(list, ".", 10.25f, 4.5f); Add(list, "/", 11.25f, 4.5f);
            Add(list, "shiftr", 12.25f, 4.5f, 2.75f, 1);
            Add(list, "up", 16.5f, 4.5f);
            Add(list, "num1", 19, 4.5f); Add(list, "num2", 20, 4.5f); Add(list, "num3", 21, 4.5f);
            Add(list, "numenter", 22, 4.5f, 1, 2);
            // row 5
            Add(list, "ctrl", 0, 5.5f, 1.25f, 1);
            Add(list, "win", 1.25f, 5.5f, 1.25f, 1);
            Add(list, "alt", 2.5f, 5.5f, 1.25f, 1);
            Add(list, "space", 3.75f, 5.5f, 6.25f, 1);
            Add(list, "alt2", 10, 5.5f, 1.25f, 1);
            Add(list, "win2", 11.25f, 5.5f, 1.25f, 1);
            Add(list, "menu", 12.5f, 5.5f, 1.25f, 1);
            Add(list, "ctrl2", 13.75f, 5.5f, 1.25f, 1);
            Add(list, "left", 15.5f, 5.5f); Add(list, "down", 16.5f, 5.5f); Add(list, "right", 17.5f, 5.5f);
            Add(list, "num0", 19, 5.5f, 2, 1);
            Add(list, "num.", 21, 5.5f);
            return list.ToArray();
        }

        private static void Add(List<KeyDef> list, string id, float x, float y)
        {
            // Default size is one key pitch, 1u by 1u.
            Add(list, id, x, y, 1f, 1f);
        }

        private static void Add(List<KeyDef> list, string id, float x, float y, float w, float h)
        {
            KeyDef def = new KeyDef();
            def.Id = id;
            def.Label = LabelFor(id);
            def.X = x; def.Y = y; def.W = w; def.H = h;
            // Same "num" prefix rule as Category, so numlock and numenter are in the numpad
            // cluster too.
            def.Numpad = id.StartsWith("num", StringComparison.Ordinal);
            list.Add(def);
        }

        // Display label for a stable id (Build() only).
        private static string LabelFor(string id)
        {
            switch (id)
            {
                case "esc": return "Esc";
                case "backspace": return "Bksp";
                case "pageup": return "PgUp";
                case "pagedown": return "PgDn";
                case "insert": return "Ins";
                case "delete": return "Del";
                case "caps": return "Caps";
                case "prtsc": return "PrtSc";
                case "scrlk": return "ScrLk";
                case "up": return "↑";
                case "down": return "↓";
                case "left": return "←";
                case "right": return "→";
                case "numlock": return "Num";
                case "numenter": return "Ent";
                case "space": return "";
                case "shiftr": return "Shift";
                case "alt2": return "Alt";
                case "win2": return "Win";
                case "ctrl2": return "Ctrl";
                case "num/": return "/";
                case "num*": return "*";
                case "num-": return "-";
                case "num.": return ".";
                // Ids without a special label show as the id itself, so letters stay lowercase
                // here ("a") and function keys read "f10".
                default: return id;
            }
        }

        // Pre-loaded "Added" zone content of a new keyboard deck, as stable ids in this order.
        public static readonly string[] DefaultAddedKeys = {
            "ctrl", "alt", "shift", "win", "enter", "tab", "esc",
            "space", "backspace", "delete", "up", "down", "left", "right" };

        /// <summary>
        /// Build reads no static field, so this initializer does not depend on the order of the
        /// static fields above it.
        /// </summary>
        public static readonly KeyDef[] Layout = Build();
    }

    // Physical key on the keyboard template.
    public sealed class KeyDef
    {
        public string Id;          // stable id (e.g. "f10", ";")
        public string Label;       // display text
        public float X, Y, W, H;   // x/y/w/h in u (1.0u = one key pitch)
        public bool Numpad;        // numpad cluster
    }

    // One raw recorded token. Kind is "mod" (modifier), "key" (one key), "sep" or "wait".
    // A contiguous modifier run followed by a key makes one chip; "sep" closes a pending
    // modifier run; a run at the end means modifiers recorded without a key yet.
    internal sealed class BuilderAtom
    {
        public string Kind;   // mod | key | sep | wait
        public string Label;  // display label
        public string Code;   // canonical code; null for sep/wait
        public int Ms;        // wait: clamped 0..10000
    }

    // One display chip = one step. Type "combo" (modifiers+key) or "wait".
    internal sealed class BuilderChip
    {
        public string Type;        // combo | wait
        public bool Valid;         // contributes to HasValidSteps()
        public bool ModsOnly;      // modifiers without a key; not valid
        public bool Sealed;        // the modifier run was closed by a separator or wait (vs. unfinished)
        public List<BuilderAtom> Tokens;   // mods (+ the final key)
        public List<string> Codes;         // canonical codes in chip order
        public List<BuilderAtom> Consumed; // raw tokens of this chip, incl. an absorbed separator
        public int Ms;             // wait chips
    }

    // Ordered-token recorder behind the pointer form of the send-keys builder.
    internal sealed class BuilderModel
    {
        public List<BuilderAtom> Raw;
        public int WaitMs;          // default wait duration for new wait chips (0..10000)
        public event EventHandler Changed;

        public BuilderModel()
        {
            Raw = new List<BuilderAtom>();
            // Default pause for new wait chips; it already lies within the 0..10000 clamp range.
            WaitMs = 700;
        }

        private void RaiseChanged()
        {
            // The handler is copied to a local before the null test so the test and the call see
            // the same delegate.
            EventHandler h = Changed;
            if (h != null) h(this, EventArgs.Empty);
        }

        private static BuilderChip NewChip()
        {
            BuilderChip c = new BuilderChip();
            c.Tokens = new List<BuilderAtom>();
            c.Codes = new List<string>();
            c.Consumed = new List<BuilderAtom>();
            return c;
        }

        // Display chips from the raw sequence, in order. Maximal runs split at "wait" or sep;
        // a run is ONE combo only when its last token is a key (confirmed by that key).
        public List<BuilderChip> Chips()
        {
            // Worked example: mod ctrl, mod shift, key a, wait 700, mod alt gives three chips: a
            // valid combo ctrl+shift+a, a wait of 700, and an unsealed modifier-only alt that is
            // not valid.
            List<BuilderChip> chips = new List<BuilderChip>();
            List<BuilderAtom> pending = new List<BuilderAtom>();
            for (int i = 0; i < Raw.Count; i++)
            {
                BuilderAtom t = Raw[i];
                switch (t.Kind)
                {
                    case "mod":
                        pending.Add(t);
                        break;
                    case "sep":
                        // A separator with no pending modifiers yields no chip and is consumed by
                        // none, so it stays in Raw where RemoveChip and Reorder never touch it.
                        FlushMods(chips, pending, true, t);
                        break;
                    case "key":
                    {
                        BuilderChip c = NewChip();
                        c.Type = "combo";
                        c.ModsOnly = false;
                        c.Sealed = false;
                        // Validity depends only on the final key; the modifiers before it are not
                        // checked. A key whose code is null or a modifier code such as "ctrl"
                        // makes the chip invalid.
                        c.Valid = IsValidKeyCode(t.Code);
                        for (int m = 0; m < pending.Count; m++)
                        {
                            c.Tokens.Add(pending[m]);
                            c.Codes.Add(pending[m].Code);
                            c.Consumed.Add(pending[m]);
                        }
                        c.Tokens.Add(t);       // the final key last
                        c.Codes.Add(t.Code);
                        c.Consumed.Add(t);
                        chips.Add(c);
                        pending.Clear();
                        break;
                    }
                    case "wait":
                    {
                        // The pending run is sealed, but the wait is not absorbed into it: the
                        // wait gets its own chip, so removing the modifier chip leaves the wait in
                        // place.
                        FlushMods(chips, pending, true, null);   // wait breaks a run
                        BuilderChip w = NewChip();
                        w.Type = "wait";
                        w.Valid = true;
                        w.ModsOnly = false;
                        w.Sealed = false;
                        w.Ms = t.Ms;
                        w.Consumed.Add(t);
                        chips.Add(w);
                        break;
                    }
                }
            }
            // Only a run still pending at the end is unsealed; a key added after it joins it.
            FlushMods(chips, pending, false, null);      // trailing unfinished run: not valid
            return chips;
        }

        // A modifier run that ends without a confirming key: either separator-sealed or
        // still being composed.
        private static void FlushMods(List<BuilderChip> chips, List<BuilderAtom> pending,
            bool sealedFlag, BuilderAtom sepTok)
        {
            if (pending.Count == 0) return;
            BuilderChip c = NewChip();
            c.Type = "combo";
            c.Valid = false;
            c.ModsOnly = true;
            c.Sealed = sealedFlag;
            for (int m = 0; m < pending.Count; m++)
            {
                c.Tokens.Add(pending[m]);
                c.Codes.Add(pending[m].Code);
                c.Consumed.Add(pending[m]);
            }
            // Because the separator belongs to the chip, RemoveChip and Reorder remove or move it
            // together with its modifiers, so the run stays sealed.
            if (sepTok != null) c.Consumed.Add(sepTok);   // absorbed: one chip by design
            chips.Add(c);
            pending.Clear();
        }

        // Join in chip order with "; ", codes of a combo with "+".
        public string BuilderString()
        {
            List<BuilderChip> ch = Chips();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < ch.Count; i++)
            {
                // Worked example: the chips above serialize as "ctrl+shift+a; wait 700; alt".
                // Modifier-only chips are written too, and an empty Raw gives "".
                if (i > 0) sb.Append("; ");
                BuilderChip c = ch[i];
                if (c.Type == "wait")
                {
                    sb.Append("wait ");
                    // Invariant culture keeps the number as plain digits whatever the UI culture.
                    sb.Append(c.Ms.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    for (int j = 0; j < c.Codes.Count; j++)
                    {
                        if (j > 0) sb.Append("+");
                        sb.Append(c.Codes[j]);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wait length of the sequence's latest wait step, as the chip's –/+ buttons left it, or
        /// WaitMs when the sequence has no wait.
        /// </summary>
        public int NextWaitMs()
        {
            for (int i = Raw.Count - 1; i >= 0; i--)
                if (Raw[i].Kind == "wait") return Raw[i].Ms;
            return WaitMs;
        }

        public bool HasValidSteps()
        {
            List<BuilderChip> ch = Chips();
            // An empty sequence is not valid, and a single invalid chip (modifier-only or unknown
            // key) fails the whole sequence. Wait chips are always valid.
            if (ch.Count == 0) return false;
            for (int i = 0; i < ch.Count; i++)
                if (!ch[i].Valid) return false;
            return true;
        }

        /// <summary>
        /// Codes are stored unchecked; a bad code surfaces only as an invalid chip in Chips().
        /// </summary>
        public void AddMod(string code, string label)
        {
            BuilderAtom a = new BuilderAtom();
            a.Kind = "mod";
            a.Code = code;
            a.Label = label;
            Raw.Add(a);
            RaiseChanged();
        }

        public void AddKey(string code, string label)
        {
            BuilderAtom a = new BuilderAtom();
            a.Kind = "key";
            a.Code = code;
            a.Label = label;
            Raw.Add(a);
            RaiseChanged();
        }

        public void AddWait(int ms)
        {
            BuilderAtom a = new BuilderAtom();
            a.Kind = "wait";
            // The stored wait is clamped, so an out-of-range request is kept as 0 or 10000 rather
            // than rejected.
            a.Ms = ClampWait(ms);
            Raw.Add(a);
            RaiseChanged();
        }

        // Inserts a key token directly after the chip's last raw token (or at the end when
        // that token is not found).
        public void InsertKeyIntoMods(BuilderChip c, string code, string label)
        {
            if (c == null) return;
            BuilderAtom nk = new BuilderAtom();
            nk.Kind = "key";
            nk.Code = code;
            nk.Label = label;
            int at = -1;
            // For an unsealed modifier-only chip the last consumed token is its last modifier, so
            // the key lands right after it and Chips() joins them into one combo. A chip from an
            // older list whose tokens have left Raw is not found, and the key is appended instead.
            if (c.Consumed != null && c.Consumed.Count > 0)
                at = IndexOfRef(Raw, c.Consumed[c.Consumed.Count - 1]);
            if (at >= 0) Raw.Insert(at + 1, nk);
            else Raw.Add(nk);
            RaiseChanged();
        }

        public void RemoveChip(BuilderChip c)
        {
            if (c == null) return;
            // BuilderAtom does not override Equals, so Contains matches by reference and only this
            // chip's own atoms are removed, even where another atom has equal fields.
            Raw.RemoveAll(delegate(BuilderAtom a) { return c.Consumed != null && c.Consumed.Contains(a); });
            RaiseChanged();
        }

        // Inserts a separator directly after the chip's last raw token, closing its modifier run.
        public bool EndMods(BuilderChip c)
        {
            // Returns false, without raising Changed, when the chip's last token is no longer in
            // Raw.
            if (c == null || c.Consumed == null || c.Consumed.Count == 0) return false;
            int at = IndexOfRef(Raw, c.Consumed[c.Consumed.Count - 1]);
            if (at < 0) return false;
            BuilderAtom sep = new BuilderAtom();
            sep.Kind = "sep";
            Raw.Insert(at + 1, sep);
            RaiseChanged();
            return true;
        }

        // Move chip `from` so it lands at old-index `to`. A drop whose `to` equals from or
        // from + 1 is a no-op.
        public void Reorder(int from, int to)
        {
            // Chips are rebuilt here, so from and to refer to the current chip list, not to one
            // the caller obtained earlier.
            List<BuilderChip> ch = Chips();
            if (from < 0 || from >= ch.Count) return;
            int n = ch.Count;
            if (to < 0) to = 0;
            if (to > n) to = n;
            // Worked example with chips A, B, C: from 0 to 2 gives B, A, C; from 2 to 0 gives C,
            // A, B; from 0 to 0 or 1 leaves the order unchanged.
            if (to == from || to == from + 1) return;
            List<BuilderAtom> moving = ch[from].Consumed;
            // Every chip consumes at least one atom, so Consumed[0] exists.
            BuilderAtom anchor = to < n ? ch[to].Consumed[0] : null;   // anchor = first token of ch[to]
            List<BuilderAtom> newList = new List<BuilderAtom>();
            for (int i = 0; i < Raw.Count; i++)
            {
                BuilderAtom t = Raw[i];
                if (moving.Contains(t)) continue;   // moved group: removed here, reinserted at anchor
                if (anchor != null && ReferenceEquals(t, anchor))
                {
                    newList.AddRange(moving);       // moving chip lands in front of ch[to]
                    anchor = null;
                }
                newList.Add(t);
            }
            if (anchor != null) newList.AddRange(moving);
            Raw.Clear();
            Raw.AddRange(newList);
            RaiseChanged();
        }

        public void Clear()
        {
            // No Changed event when already empty.
            if (Raw.Count == 0) return;
            Raw.Clear();
            RaiseChanged();
        }

        public void SetWaitMs(int ms)
        {
            // Raises Changed even when the clamped value is unchanged.
            WaitMs = ClampWait(ms);
            RaiseChanged();
        }

        private static int ClampWait(int ms)
        {
            // Worked example: -5 becomes 0, 12000 becomes 10000.
            if (ms < 0) return 0;
            if (ms > 10000) return 10000;
            return ms;
        }

        private static int IndexOfRef(List<BuilderAtom> list, BuilderAtom a)
        {
            // Atoms have no value identity (two separators are indistinguishable by their fields),
            // so positions are found by reference.
            for (int i = 0; i < list.Count; i++)
                if (ReferenceEquals(list[i], a)) return i;
            return -1;
        }

        // ---- canonical code / label mappings ----------------------------------
        // id -> canonical code, or null when the id has no code (e.g. pause/menu/prtsc/scrlk/numlock).
        // Punctuation ids map to named aliases.
        public static string CodeForDeckId(string id)
        {
            if (id == null) return null;
            switch (id)
            {
                // Left and right modifier ids collapse to one code, e.g. "ctrl2" gives "ctrl".
                case "ctrl": case "ctrl2": return "ctrl";
                case "alt": case "alt2": return "alt";
                case "shift": case "shiftr": return "shift";
                case "win": case "win2": return "win";
                case "enter": return "enter";
                case "tab": return "tab";
                case "esc": return "esc";
                case "space": return "space";
                case "backspace": return "backspace";
                case "delete": return "delete";
                case "insert": return "insert";
                case "home": return "home";
                case "end": return "end";
                case "pageup": return "pageup";
                case "pagedown": return "pagedown";
                case "up": return "up";
                case "down": return "down";
                case "left": return "left";
                case "right": return "right";
                case ";": return "semicolon";
                case ",": return "comma";
                case "=": return "equals";
                case "-": return "minus";
                case ".": return "period";
                case "/": return "slash";
                case "\\": return "backslash";
                case "[": return "lbracket";
                case "]": return "rbracket";
                case "'": return "quote";
                case "`": return "grave";
            }
            // Ids not listed above, such as "num7" or "pause", reach this fallback and get null
            // unless they are a letter, digit or f1..f12.
            return SingleCharCode(id);
        }

        // id -> display label, or null for unknown stable ids.
        public static string LabelForDeckId(string id)
        {
            if (id == null) return null;
            switch (id)
            {
                case "ctrl": case "ctrl2": return "Ctrl";
                case "alt": case "alt2": return "Alt";
                case "shift": case "shiftr": return "Shift";
                case "win": case "win2": return "Win";
                case "enter": return "Enter";
                case "tab": return "Tab";
                case "esc": return "Esc";
                case "space": return "Space";
                case "backspace": return "Backspace";
                case "delete": return "Delete";
                case "insert": return "Insert";
                case "home": return "Home";
                case "end": return "End";
                case "pageup": return "PageUp";
                case "pagedown": return "PageDown";
                case "up": return "Arrow Up";
                case "down": return "Arrow Down";
                case "left": return "Arrow Left";
                case "right": return "Arrow Right";
                case ";": return "Semicolon";
                case ",": return "Comma";
                case "=": return "Equals";
                case "-": return "Minus";
                case ".": return "Period";
                case "/": return "Slash";
                case "\\": return "Backslash";
                case "[": return "L Bracket";
                case "]": return "R Bracket";
                case "'": return "Quote";
                case "`": return "Grave";
            }
            if (id.Length == 1)
            {
                char c = id[0];
                // Letters are shown uppercase ("a" gives "A"); digits are shown as they are.
                if (c >= 'a' && c <= 'z') return char.ToUpperInvariant(c).ToString();
                if (c >= '0' && c <= '9') return id;
            }
            int f = FunctionNumber(id);
            // "f10" gives "F10"; anything else, such as "num7" or "f13", gives null.
            return f > 0 ? "F" + f.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        // A final key is valid when it is one of the named aliases, a lowercase letter,
        // a decimal digit or f1..f12.
        internal static bool IsValidKeyCode(string code)
        {
            // The modifier codes ctrl, alt, shift and win are not listed, so a combo whose final
            // key is a modifier is never valid. Uppercase letters, "f0" and "f13" are rejected
            // too.
            if (code == null) return false;
            switch (code)
            {
                case "enter": case "tab": case "esc": case "space": case "backspace": case "delete":
                case "insert": case "home": case "end": case "pageup": case "pagedown":
                case "up": case "down": case "left": case "right": case "semicolon": case "comma":
                case "equals": case "minus": case "period": case "slash": case "backslash":
                case "lbracket": case "rbracket": case "quote": case "grave":
                    return true;
            }
            if (code.Length == 1)
            {
                char c = code[0];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) return true;
            }
            return FunctionNumber(code) > 0;
        }

        // Lowercase a..z, 0..9 or f1..f12 map to themselves; everything else has no code.
        private static string SingleCharCode(string id)
        {
            if (id.Length == 1)
            {
                char c = id[0];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) return id;
            }
            int f = FunctionNumber(id);
            // The number is re-emitted, so "f01" maps to the code "f1".
            return f > 0 ? "f" + f.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        // N>0 for ids "f1".."f12". Strict decimal digits only (no sign/space).
        private static int FunctionNumber(string id)
        {
            if (id == null || id.Length < 2 || id[0] != 'f') return 0;
            int n;
            // NumberStyles.None rejects signs and spaces: "f+1" and "f 1" give 0, while "f01"
            // gives 1.
            if (!int.TryParse(id.Substring(1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out n)) return 0;
            return (n >= 1 && n <= 12) ? n : 0;
        }
    }
}
