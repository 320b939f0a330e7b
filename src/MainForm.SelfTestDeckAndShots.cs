/*
 * Self-test sections and screenshot helpers that drive the main form's real controls, layout
 * passes and handlers, and pass each named predicate to C. SectionScroll, SectionDeck,
 * SectionAnimation and SectionModel check layout, key reachability, deck animation and the chip
 * model against the SendKeys parser and runner budget. SectionInteract runs its sub-sections
 * between UiInteractPrepare and UiInteractRestore, and DisposeInteractBuilders runs before the
 * restore. The sections share the form's _swallowUntilTick, _recordingRow and _interactBuilders
 * state, and call NeutralizeGestureSave after each step that sets gesture text.
 * CaptureInteractShots saves PNGs of the builder and window instead of asserting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace KeyPress
{
    internal partial class MainForm
    {
        // ---- scroll: every builder can be brought into view with ScrollControlIntoView, and the
        // scroll areas cover the Activity card and the gesture card. ----

        private bool KbCardInvariants()
        {
            // The card must be parented to _main and must host _kbTarget. Any layout that
            // reparents either one fails every later check at once.
            if (_kbCard == null || _kbCard.Parent != _main) return false;
            if (_kbTarget == null || _kbTarget.Parent != _kbCard) return false;
            if (_kbCard.Height < 150) return false;
            // the keyboard card sits below the gesture card with a clear 24 px gap.
            if (ContentTop(_kbCard) != ContentTop(_gestCard) + _gestCard.Height + 24) return false;
            // exactly one gesture detail is shown, and it is inside the keyboard card.
            if (VisibleBuilderCount() != 1) return false;
            // Exactly one builder is visible at this point, so this returns that builder. The
            // checks below pin it to a fixed 39 px offset and its own full desired height.
            SendKeysBuilder vb = VisibleGestureBuilder();
            if (vb == null || vb.Parent != _kbCard) return false;
            if (vb.Width <= 0 || vb.Height <= 0) return false;
            if (vb.Top != 39) return false;
            if (vb.Height != vb.DesiredHeight) return false; // no stray inner scrollbar
            if (vb.Bottom > _kbCard.Height) return false;     // not clipped by its own card
            return true;
        }

        /// <summary>
        /// Opens all three gesture builders with a key so the content is at its tallest, then lays
        /// out at 898x656, the same size UiInteractRestore sets.
        /// </summary>
        private void SectionScroll()
        {
            // GestureAt maps the indices 0..2 to the three gestures, so every builder gets the
            // same content and is opened.
            for (int i = 0; i < 3; i++)
            {
                ApplyGestureForTest(GestureAt(i), 4, "a");
                GestureBuilder(GestureAt(i)).SetOpen(true);
            }
            ClientSize = new Size(898, 656);
            LayoutControls();
            Pump();
            // The gesture card's bottom is captured after this one layout, so the predicate below
            // compares against it even after later scrolling moves things.
            int gestBottom = _gestCard.Bottom;

            C("ui.scroll.autoscroll-covers-activity",
                () => _sidebar.AutoScrollMinSize.Height >= _activityCard.Bottom);
            C("ui.scroll.autoscroll-covers-gesture",
                () => _main.AutoScrollMinSize.Height >= gestBottom);

            // ScrollOk only reports whether scrolling and pumping ran without throwing. These
            // checks do not verify the final scroll position.
            C("ui.scroll.into-view-tap", () => ScrollOk(_tapBuilder));
            C("ui.scroll.into-view-hold", () => ScrollOk(_holdBuilder));
            C("ui.scroll.into-view-dbl", () => ScrollOk(_dblBuilder));
            C("ui.scroll.into-view-state", () =>
                ScrollOk(_tapBuilder) && ScrollOk(_holdBuilder) && ScrollOk(_dblBuilder) && _tapBuilder.Visible);
        }

        /// <summary>
        /// Any exception from ScrollControlIntoView or from the message pump becomes false rather
        /// than aborting the section.
        /// </summary>
        private bool ScrollOk(SendKeysBuilder b)
        {
            try { _main.ScrollControlIntoView(b); Pump(); return true; }
            catch { return false; }
        }

        // ---- deck layout & reachability: full vs compact width, and that every key is still
        // reachable by panning. ----

        private void SectionDeck()
        {
            // A fresh deck is added to the form only for this section, so the live builders' decks
            // are not disturbed. It is removed and disposed at the end.
            KeyboardDeck deck = new KeyboardDeck();
            Controls.Add(deck);
            deck.SetBounds(0, 0, 600, deck.Height);
            // Both the bounds and the deck's own client width are set to 600, so board widths
            // larger than that force panning.
            deck.TestSetClientWidth(600);
            deck.SetCompact(false);
            deck.TestRelayout();
            // The width is copied into a local, so the predicate does not depend on the compact
            // state the deck switches to next.
            int fullW = deck.TestBoardWidth;
            C("ui.deck.full.board-width-916", () => fullW == KeyboardDeckLayout.FullBoardWidth);

            KeyDef[] layout = BuilderDrag.Layout;
            for (int i = 0; i < layout.Length; i++)
            {
                // The id is copied into a per-iteration local, so each lambda captures its own key
                // instead of the shared loop index.
                string id = layout[i].Id;
                C("ui.deck.full.reach.k" + SafeName(id), () => Reachable(deck, id, true));
            }

            deck.SetCompact(true);
            deck.TestRelayout();
            int compactW = deck.TestBoardWidth;
            C("ui.deck.compact.board-width-736", () => compactW == KeyboardDeckLayout.CompactBoardWidth);

            // Keys whose id starts with "num" must vanish from the compact board entirely. They
            // must not even be partly reachable, and exactly four such ids are expected in
            // BuilderDrag.Layout.
            int numCount = 0;
            for (int i = 0; i < layout.Length; i++)
            {
                string id = layout[i].Id;
                if (id.StartsWith("num", StringComparison.Ordinal))
                {
                    numCount++;
                    C("ui.deck.compact.num-not-hittable.k" + SafeName(id), () => !Reachable(deck, id, false));
                }
            }
            C("ui.deck.compact.num-count", () => numCount == 4);

            // every non-num key must remain reachable in the compact board by panning.
            for (int i = 0; i < layout.Length; i++)
            {
                string id = layout[i].Id;
                if (id.StartsWith("num", StringComparison.Ordinal)) continue;
                C("ui.deck.compact.reach.k" + SafeName(id), () => Reachable(deck, id, false));
            }

            // Full width is restored before disposal, so nothing in the teardown runs against the
            // compact state.
            deck.SetCompact(false);
            Controls.Remove(deck);
            deck.Dispose();
        }

        // Whether the key can be panned fully into view, or (unless fullOnly) at least partly.
        private static bool Reachable(KeyboardDeck deck, string id, bool fullOnly)
        {
            // TestBoardLocalKeyRect gives the key's position on the unscrolled board. A zero-size
            // rectangle means the key is not laid out on this board, as with the num keys when
            // compact.
            Rectangle local = deck.TestBoardLocalKeyRect(id);
            if (local.Width <= 0 || local.Height <= 0) return false;
            int board = deck.TestBoardWidth;
            int inner = deck.TestInnerWidth;
            int pad = deck.TestDeckPad;
            if (inner <= 0) return false;
            // If the board fits, no pan is possible. The key must lie within the padded viewport
            // at scroll 0.
            if (board <= inner)
            {
                deck.TestSetScrollX(0);
                Rectangle r = deck.TestKeyRect(id);
                return r.Left >= pad && r.Right <= pad + inner;
            }
            // The valid pan range is [minPan, maxPan]: pans that put the key's right edge inside
            // the viewport without pushing its left edge out, clamped to 0..maxX. For example, a
            // board of 916 and an inner width of 600 give maxX 316. A key at X 800 with width 40
            // gives minPan 240 and maxPan 316, so the method pans to 240.
            int maxX = board - inner;
            int minPan = Math.Max(0, (local.X + local.Width) - inner);
            int maxPan = Math.Min(maxX, local.X);
            if (minPan <= maxPan)
            {
                // After panning, the deck's own key rectangle is read back. The result therefore
                // reflects how the deck really positions keys, not only the arithmetic above.
                deck.TestSetScrollX(minPan);
                Rectangle r = deck.TestKeyRect(id);
                return r.Left >= pad && r.Right <= pad + inner;
            }
            if (fullOnly) return false;
            // The partial case uses any pan that leaves at least one pixel of the key overlapping
            // the viewport. Here lo is the smallest such pan and hi the largest, both clamped to
            // 0..maxX.
            int lo = Math.Max(0, local.X - inner + 1);
            int hi = Math.Min(maxX, local.X + local.Width - 1);
            if (lo <= hi)
            {
                deck.TestSetScrollX(lo);
                Rectangle r = deck.TestKeyRect(id);
                return r.Right > pad && r.Left < pad + inner;
            }
            return false;
        }

        /// <summary>
        /// Builds the check-name suffix for a key id. Lowercase letters and digits are kept, and
        /// uppercase letters are lowercased. Listed punctuation becomes a named suffix, and any
        /// other char becomes '-' plus its decimal code. For example, "F5" gives "f5" and a space
        /// gives "-32".
        /// </summary>
        private static string SafeName(string id)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
                else if (c >= 'A' && c <= 'Z') sb.Append(char.ToLowerInvariant(c));
                else if (c == '/') sb.Append("-slash");
                else if (c == '*') sb.Append("-star");
                else if (c == '-') sb.Append("-minus");
                else if (c == '.') sb.Append("-dot");
                else if (c == '\\') sb.Append("-bslash");
                else if (c == ';') sb.Append("-semi");
                else if (c == '=') sb.Append("-equals");
                else if (c == ',') sb.Append("-comma");
                else if (c == '[') sb.Append("-lbr");
                else if (c == ']') sb.Append("-rbr");
                else if (c == '\'') sb.Append("-quote");
                else if (c == '`') sb.Append("-tick");
                else sb.Append('-').Append(((int)c).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // ---- animation: hand starts + clears, done fires once, sim empties ----

        private void SectionAnimation()
        {
            // The animation runs on the live Tap builder's deck, once per column name, and always
            // on key "a".
            KeyboardDeck deck = _tapBuilder.Deck;
            string[] cols = new string[] { "tap", "double", "hold" };
            for (int c = 0; c < cols.Length; c++)
            {
                string col = cols[c];
                // The callback increments done, so a second completion call makes done 2 and fails
                // "done-once".
                int done = 0;
                bool started = true;
                string err = null;
                try
                {
                    // If AnimateGestureKey throws, started becomes false and the wait loop below
                    // still runs for up to 8000 ms, because done stays 0.
                    deck.AnimateGestureKey("a", col, delegate
                    {
                        done++;
                        try { deck.HandStop(); } catch { }
                    });
                }
                catch (Exception ex) { started = false; err = Flat(ex.Message); }
                int start = Environment.TickCount;
                // The loop pumps messages so the animation's callbacks can run on this thread. It
                // stops at the first completion or after 8000 ms.
                while (done == 0 && Environment.TickCount - start < 8000)
                {
                    Application.DoEvents();
                    Thread.Sleep(15);
                }
                // HandStop is called again whether or not the callback ran, so a timed-out
                // animation cannot leak into the next column. Its exceptions are ignored.
                try { deck.HandStop(); } catch { }
                Application.DoEvents();
                // State is copied to locals after the final pump. The checks then test that the
                // simulated keys are cleared and the hand is hidden.
                int sim = deck.TestSimKeyCount;
                bool tap = deck.TestHandTap;
                bool hand = deck.TestHandVisible;
                string p = "ui.anim." + col + ".";
                C(p + "started", () => started);
                C(p + "done-once", () => done == 1);
                C(p + "sim-keys-empty", () => sim == 0);
                C(p + "hand-stopped", () => !hand);
            }
        }

        // ---- builder model mirror: the chip model is the single source of sendkeys ----

        // A curated long sequence: typed via Set (encode path) and compared with its exact string.
        private void CheckSequence(string id, Action<BuilderModel> build, string expected)
        {
            // This is the live Tap builder's model, so the section reuses and clears whatever
            // chips it held.
            BuilderModel m = _tapBuilder.Chips.Model;
            m.Clear();
            build(m);
            string s = m.BuilderString();
            C("ui.model." + id + ".builder-string", () => s == expected);
            C("ui.model." + id + ".valid", () => m.HasValidSteps());
            string typed = null;
            string err = null;
            try
            {
                // This pushes the model into the Tap input through the Set path.
                // NeutralizeGestureSave follows immediately so the set value is not persisted.
                _tapBuilder.TestSetFromChips();
                NeutralizeGestureSave();
                typed = _tapInput.Text;
            }
            catch (Exception ex) { err = Flat(ex.Message); }
            C("ui.model." + id + ".set-roundtrip", () => err == null && typed == expected);
            SendKeysParseResult pr = null;
            // If Parse throws, pr stays null, and both parse checks below fail instead of the
            // section stopping.
            try { pr = SendKeysParser.Parse(typed); } catch { }
            C("ui.model." + id + ".parse-valid", () => pr != null && pr.Valid && !pr.Empty);
            List<BuilderChip> cs = m.Chips();
            // The parser's step count must equal the model's chip count for the sequence.
            C("ui.model." + id + ".parse-agrees",
                () => pr != null && pr.Valid && pr.Steps.Count == cs.Count);
        }

        /// <summary>
        /// Gesture.Tap is applied first, so the Set path in CheckSequence writes into _tapInput.
        /// </summary>
        private void SectionModel()
        {
            // Route Set into the Tap builder.
            ApplyGestureForTest(Gesture.Tap, 4, "");
            // This is the same model instance CheckSequence clears. The lone-modifier checks below
            // reuse it after the four sequences.
            BuilderModel m = _tapBuilder.Chips.Model;
            CheckSequence("win-a-wait-enter", delegate(BuilderModel mm)
            {
                mm.AddMod("win", "Win"); mm.AddKey("a", "A"); mm.AddWait(700); mm.AddKey("enter", "Enter");
            }, "win+a; wait 700; enter");
            CheckSequence("ctrl-shift-esc", delegate(BuilderModel mm)
            {
                mm.AddMod("ctrl", "Ctrl"); mm.AddMod("shift", "Shift"); mm.AddKey("esc", "Esc");
            }, "ctrl+shift+esc");
            CheckSequence("punctuation", delegate(BuilderModel mm)
            {
                mm.AddKey("semicolon", "Semicolon"); mm.AddKey("equals", "Equals"); mm.AddKey("comma", "Comma");
                mm.AddKey("period", "Period"); mm.AddKey("slash", "Slash");
            }, "semicolon; equals; comma; period; slash");
            CheckSequence("ctrl-f5", delegate(BuilderModel mm)
            {
                mm.AddMod("ctrl", "Ctrl"); mm.AddKey("f5", "F5");
            }, "ctrl+f5");

            // a lone modifier is invalid in the model and in the parser (no trailing-plus step).
            m.Clear();
            // A single ctrl chip with no key is the case checked below. The model must report no
            // valid steps, and the parser must reject both "ctrl" and "ctrl+".
            m.AddMod("ctrl", "Ctrl");
            C("ui.model.lone-mod.invalid", () => !m.HasValidSteps());
            C("ui.model.lone-mod.parse-invalid", () => !SendKeysParser.Parse("ctrl").Valid);
            C("ui.model.lone-mod-plus.parse-invalid", () => !SendKeysParser.Parse("ctrl+").Valid);

            // the Wait ceiling is enforced by the parser and feeds the runner's age budget.
            C("ui.model.budget.wait-10000", () =>
                ActionRunner.EffectiveMaxAgeMs(new ActionDef("sendkeys", "wait 10000")) == 16000L);
            C("ui.model.budget.wait-parse", () =>
            {
                SendKeysParseResult pr = SendKeysParser.Parse("wait 10000");
                return pr.Valid && pr.Steps.Count == 1 && pr.Steps[0].Kind == SendKeysStepKind.Wait
                    && pr.Steps[0].WaitMs == 10000;
            });
            // 10000 ms is accepted as a single Wait step, while 10001 is rejected. The ceiling is
            // inclusive.
            C("ui.model.budget.wait-over", () => !SendKeysParser.Parse("wait 10001").Valid);
            C("ui.model.budget.sequence", () =>
                ActionRunner.EffectiveMaxAgeMs(new ActionDef("sendkeys", "win+a; wait 10000; enter")) == 16000L);

            // The model is left empty so later sections start from no chips.
            m.Clear();
        }

        // ---- widget & event smoke: real handlers, clicks and keys for every gesture ----

        private void SectionInteract()
        {
            // Prepare and restore bracket all sub-sections. The extra builders are disposed before
            // restore runs its final layout.
            UiInteractPrepare();
            SectionInteractRecord();
            SectionInteractDeck();
            SectionInteractDrop();
            SectionInteractChips();
            SectionInteractWait();
            SectionInteractSimulate();
            SectionInteractTheme();
            SectionInteractConfig();
            SectionInteractScroll();
            SectionInteractFuzz();
            DisposeInteractBuilders();
            UiInteractRestore();
        }

        private void UiInteractPrepare()
        {
            UiTestPrepare();
            // Zero means the swallow guard is off and -1 means no row is recording. Both are reset
            // so an earlier section cannot leave a recording running.
            _swallowUntilTick = 0;
            _recordingRow = -1;
            // no test may write the application config.
            NeutralizeGestureSave();
            ClientSize = new Size(898, 656);
            LayoutControls();
            Pump();
        }

        // Tests may have enabled dark mode, shrunk the window or opened a builder: none of these may
        // leak, so restore the real default window state afterwards.
        private void UiInteractRestore()
        {
            _swallowUntilTick = 0;
            _recordingRow = -1;
            NeutralizeGestureSave();
            // Dark mode is turned off only when it is on. The three gestures are then cleared to
            // the (0, "") state before the final layout.
            if (Palette.IsDark) SetDark(false);
            for (int i = 0; i < 3; i++) ApplyGestureForTest(GestureAt(i), 0, "");
            ClientSize = new Size(898, 656);
            LayoutControls();
            Pump();
        }

        /// <summary>
        /// Like SafeName but coarser, since every non-alphanumeric char becomes '-'. For example,
        /// "ctrl+shift+esc" gives "ctrl-shift-esc".
        /// </summary>
        private static string InteractId(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= 'a' && c <= 'z') sb.Append(c);
                else if (c >= '0' && c <= '9') sb.Append(c);
                else if (c >= 'A' && c <= 'Z') sb.Append(char.ToLowerInvariant(c));
                else sb.Append('-');
            }
            return sb.ToString();
        }

        // Pumps until cond() or the timeout; asserts below simply read the state afterwards.
        private void PumpUntil(Func<bool> cond, int timeoutMs)
        {
            // The method returns nothing either way. A final DoEvents runs even after a timeout,
            // so callers must re-check the state themselves.
            int start = Environment.TickCount;
            while (!cond() && Environment.TickCount - start < timeoutMs)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Uses plain == string comparison, which is ordinal, and returns 0 for a list with no
        /// matches.
        /// </summary>
        private static int CountOf(List<string> list, string value)
        {
            int n = 0;
            for (int i = 0; i < list.Count; i++) if (list[i] == value) n++;
            return n;
        }

        private static bool EqArr(int[] a, int[] b)
        {
            // Null on either side counts as unequal, even when both are null.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // DrawToBitmap exercises the whole paint path without failing on a zero-area control.
        private static bool RepaintOk(Control c)
        {
            try
            {
                // A null or zero-area control counts as a successful repaint, because a Bitmap
                // cannot have a zero dimension.
                if (c == null || c.Width <= 0 || c.Height <= 0) return true;
                // Each side is capped at 2400 px so a very large control does not allocate a huge
                // bitmap. Only the top-left part is then drawn.
                int w = Math.Min(c.Width, 2400);
                int h = Math.Min(c.Height, 2400);
                using (Bitmap bmp = new Bitmap(w, h))
                {
                    c.DrawToBitmap(bmp, new Rectangle(0, 0, w, h));
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Creates a standalone builder on the form for interaction tests. It is tracked in
        /// _interactBuilders so DisposeInteractBuilders can remove any that a test did not drop
        /// itself.
        /// </summary>
        private SendKeysBuilder MakeTestBuilder()
        {
            SendKeysBuilder b = new SendKeysBuilder(null, null);
            Controls.Add(b);
            b.SetBounds(0, 0, 620, 120);
            b.SetAction("sendkeys");
            Pump();
            _interactBuilders.Add(b);
            return b;
        }

        private void DropInteractBuilder(SendKeysBuilder b)
        {
            if (b == null) return;
            // Removal and disposal errors are ignored, but the builder is still taken out of the
            // tracking list.
            try { Controls.Remove(b); b.Dispose(); } catch { }
            _interactBuilders.Remove(b);
        }

        private void DisposeInteractBuilders()
        {
            for (int i = 0; i < _interactBuilders.Count; i++)
            {
                // Each builder gets its own try, so one failing disposal does not leave the rest
                // on the form.
                try { Controls.Remove(_interactBuilders[i]); _interactBuilders[i].Dispose(); } catch { }
            }
            _interactBuilders.Clear();
        }

        // ---- snapshots for manual visual review: the builder and the whole window as PNG,
        // plus the gap layout, the hold ring and a simulated sequence. ----
        internal void CaptureInteractShots(string dir)
        {
            // A directory error is ignored here. The later bmp.Save calls would then throw from
            // this method.
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
            UiTestPrepare();
            ApplyGestureForTest(Gesture.Tap, 4, "win+a; wait 700; enter");
            SendKeysBuilder b = _tapBuilder;
            // The model is rebuilt chip by chip after ApplyGestureForTest, so the shot shows the
            // chips for exactly "win+a; wait 700; enter".
            BuilderModel m = b.TestModel;
            m.Clear();
            m.AddMod("win", "Win"); m.AddKey("a", "A"); m.AddWait(700); m.AddKey("enter", "Enter");
            b.SetOpen(true);
            LayoutControls();
            Pump();
            SaveControlPng(b, Path.Combine(dir, "interact-builder-valid.png"));

            // Set disabled while the model is invalid.
            m.Clear(); m.AddMod("ctrl", "Ctrl");
            // Clearing the typed text and raising the change handler makes the builder re-evaluate
            // the lone-ctrl model before the shot.
            b.TypedText = "";
            b.OnTypedTextChanged();
            Pump();
            SaveControlPng(b, Path.Combine(dir, "interact-builder-invalid-set-disabled.png"));

            LayoutControls();
            Pump();
            SaveControlPng(this, Path.Combine(dir, "interact-window.png"));

            CaptureGapShots(dir);
            CaptureHoldRingShot(dir);
            CaptureSlowSimShot(dir);
        }

        // Opens all three rows and names the shot after whether the gesture card kept its place
        // and its gap to the key detail.
        private void CaptureGapShots(string dir)
        {
            // The gap to the key detail is measured before any row opens. The check then compares
            // both the card's absolute top, which is expected at 116, and that gap after all rows
            // open.
            ResetGapLayout(760, 500);
            int expectedTop = 116;
            int gapBefore = _gestCard.Top - KeyDetailBottom();
            for (int i = 0; i < 3; i++) ReproRow(i, true);
            // Scroll is reset to the top before layout, so a scrolled view is not mistaken for a
            // moved card.
            _main.AutoScrollPosition = new Point(0, 0);
            LayoutControls();
            Pump();
            bool moved = _gestCard.Top != expectedTop || _gestCard.Top - KeyDetailBottom() != gapBefore;
            // The file name is the only outcome. Nothing is asserted here.
            string name = moved ? "gap-before.png" : "gap-after.png";
            SaveControlPng(this, Path.Combine(dir, name));
        }

        // Hold ring captured partway through the hold animation.
        private void CaptureHoldRingShot(string dir)
        {
            ApplyGestureForTest(Gesture.Hold, 4, "a");
            _holdBuilder.SetOpen(true);
            ClientSize = new Size(898, 656);
            LayoutControls();
            Pump();

            KeyboardDeck deck = _holdBuilder.Deck;
            // The hand is started and pumped before the animation begins, so the ring is drawn
            // with the hand present.
            deck.HandStart();
            Pump();
            int done = 0;
            deck.AnimateGestureKey("a", "hold", delegate
            {
                done++;
                try { deck.HandStop(); } catch { }
            });
            // The first shot is taken once RingMaxN reaches 0, or after 6000 ms if it never does.
            PumpUntil(delegate { return KeyboardDeck.RingMaxN == 0; }, 6000);
            SaveControlPng(deck, Path.Combine(dir, "hold-ring-1s.png"));
            PumpUntil(delegate { return done == 1; }, 8000);
            // The hand is stopped and all three gestures are cleared, so the next capture starts
            // from the default state.
            deck.HandStop();
            Pump();
            for (int i = 0; i < 3; i++) ApplyGestureForTest(GestureAt(i), 0, "");
            LayoutControls();
            Pump();
        }

        // Simulated win+a sequence captured while its keys are held.
        private void CaptureSlowSimShot(string dir)
        {
            SendKeysBuilder b = _tapBuilder;
            ApplyGestureForTest(Gesture.Tap, 4, "win+a; wait 700; enter");
            b.SetOpen(true);
            ClientSize = new Size(898, 656);
            LayoutControls();
            Pump();

            KeyboardDeck deck = b.Deck;
            deck.HandStart();
            Pump();
            int done = 0;
            // Only the win and a codes are animated, not the full Tap sequence.
            deck.AnimateCodes(new string[] { "win", "a" }, delegate { done++; });
            // The shot is taken while both keys are held and before the completion callback has
            // run, with 5000 ms as the limit.
            PumpUntil(delegate { return done == 0 && deck.TestHoldsCount == 2; }, 5000);
            SaveControlPng(b, Path.Combine(dir, "slow-sim.png"));
            PumpUntil(delegate { return done == 1; }, 8000);
            deck.HandStop();
            Pump();
            for (int i = 0; i < 3; i++) ApplyGestureForTest(GestureAt(i), 0, "");
            LayoutControls();
            Pump();
        }

        private static void SaveControlPng(Control c, string path)
        {
            if (c == null) return;
            // Each zero dimension is raised to 1, because a Bitmap needs positive width and
            // height.
            int w = c.Width > 0 ? c.Width : 1;
            int h = c.Height > 0 ? c.Height : 1;
            using (Bitmap bmp = new Bitmap(w, h))
            {
                c.DrawToBitmap(bmp, new Rectangle(0, 0, w, h));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        // ---- shortcut recording through the real record path: Record click, then a synthetic
        // KeyDown through OnFormKeyDown, asserted against the recorded value. ----

        private void SectionInteractRecord()
        {
            // combos, keys and mods are parallel arrays, where index i pairs an expected recorded
            // string with the key and modifiers sent. For example, Shift|Control with Escape must
            // record "ctrl+shift+esc", and Keys.Return must record "enter".
            string[] combos = new string[] { "ctrl+a", "alt+f4", "shift+home", "enter", "ctrl+shift+esc", "esc" };
            Keys[] keys = new Keys[] {
                Keys.A, Keys.F4, Keys.Home, Keys.Return, Keys.Escape, Keys.Escape };
            Keys[] mods = new Keys[] {
                Keys.Control, Keys.Alt, Keys.Shift, Keys.None, Keys.Shift | Keys.Control, Keys.None };
            for (int row = 0; row < 3; row++)
            {
                Gesture g = GestureAt(row);
                KeycapButton recordBtn = GestureRecord(g);
                FramedInput input = GestureInput(g);
                for (int i = 0; i < combos.Length; i++)
                {
                    string combo = combos[i];
                    // UiGestureNames is indexed by row, the same index GestureAt uses, so each
                    // check name carries its gesture.
                    string p = "ui.interact.record." + UiGestureNames[row] + "." + InteractId(combo) + ".";
                    // fresh per combo: a seeded value (and a placeholder that already flipped to the
                    // recording prompt) would hide a lost clear.
                    NeutralizeGestureSave();
                    _swallowUntilTick = 0;
                    ApplyGestureForTest(g, 4, "seed");
                    // Clicking Record must clear the seeded "seed" text and switch the placeholder
                    // and button to their recording states. These are captured before the key is
                    // sent.
                    OnRecordClicked(g);
                    bool clearedOnRecord = input.Text == "";
                    bool placeholderRecording = input.Placeholder == "Press your shortcut...";
                    bool recordPressing = recordBtn != null && recordBtn.IsRecording && recordBtn.Text == "Press...";
                    // The modifier flags and key code are combined into one KeyData value and sent
                    // through the form's real KeyDown handler.
                    OnFormKeyDown(this, new KeyEventArgs(mods[i] | keys[i]));
                    bool placeholderRestored = input.Placeholder == "e.g. win+a; wait 700; enter";
                    string got = input.Text;
                    bool stopped = _recordingRow == -1 && recordBtn != null && !recordBtn.IsRecording && recordBtn.Text == "Record";
                    // Recording arms a swallow deadline. This requires it to lie in the future and
                    // at most 1300 ms away.
                    int ms = _swallowUntilTick - Environment.TickCount;
                    bool swallow = _swallowUntilTick != 0 && ms > 0 && ms <= 1300;
                    bool toast = _toast != null && _toast.Text != null
                        && _toast.Text.IndexOf("Recorded one combo", StringComparison.Ordinal) >= 0;
                    SendKeysParseResult pr = SendKeysParser.Parse(got);
                    C(p + "value", () => got == combo);
                    C(p + "recording-stopped", () => stopped);
                    C(p + "swallow-armed", () => swallow);
                    C(p + "toast", () => toast);
                    C(p + "valid", () => pr != null && pr.Valid);
                    C(p + "cleared-on-record", () => clearedOnRecord);
                    C(p + "placeholder-recording", () => placeholderRecording);
                    C(p + "record-pressing", () => recordPressing);
                    C(p + "placeholder-restored", () => placeholderRestored);
                    NeutralizeGestureSave();
                    _swallowUntilTick = 0;
                }
            }

            // a lone modifier is not a usable combo: nothing recorded, recording continues.
            for (int row = 0; row < 3; row++)
            {
                Gesture g = GestureAt(row);
                string p = "ui.interact.record." + UiGestureNames[row] + ".bare-mod.";
                NeutralizeGestureSave();
                _swallowUntilTick = 0;
                ApplyGestureForTest(g, 4, "seed");
                OnRecordClicked(g);
                string before = GestureInput(g).Text;
                // ControlKey is the bare key code, not the Control modifier flag. This models
                // pressing only Ctrl, which must neither record nor end recording.
                OnFormKeyDown(this, new KeyEventArgs(Keys.ControlKey));
                bool still = _recordingRow == row;
                bool unchanged = GestureInput(g).Text == before;
                C(p + "still-recording", () => still);
                C(p + "value-unchanged", () => unchanged);
                // Recording is still active here, so it is ended directly rather than through the
                // Record button.
                CancelRecordForTest();
                NeutralizeGestureSave();
            }

            // Escape records plain esc, stops recording and arms the swallow guard.
            for (int row = 0; row < 3; row++)
            {
                Gesture g = GestureAt(row);
                string p = "ui.interact.record." + UiGestureNames[row] + ".escape.";
                NeutralizeGestureSave();
                _swallowUntilTick = 0;
                ApplyGestureForTest(g, 4, "seed");
                OnRecordClicked(g);
                // Escape during recording is recorded as the combo "esc". It does not cancel the
                // recording.
                OnFormKeyDown(this, new KeyEventArgs(Keys.Escape));
                bool isEsc = GestureInput(g).Text == "esc" && _recordingRow == -1;
                bool armed = _swallowUntilTick != 0;
                C(p + "records-esc", () => isEsc);
                C(p + "stops-and-arms", () => armed);
                NeutralizeGestureSave();
                _swallowUntilTick = 0;
            }

            // While the swallow guard is armed the next key is consumed and the recorded value kept.
            NeutralizeGestureSave();
            ApplyGestureForTest(Gesture.Tap, 4, "seed");
            OnRecordClicked(Gesture.Tap);
            // Recording ctrl+a arms the swallow guard. The next key, B, must be marked Handled,
            // must disarm the guard back to 0, and must leave "ctrl+a" in place.
            OnFormKeyDown(this, new KeyEventArgs(Keys.A | Keys.Control));
            string v1 = _tapInput.Text;
            KeyEventArgs e2 = new KeyEventArgs(Keys.B);
            OnFormKeyDown(this, e2);
            C("ui.interact.record.swallow.consumes", () => e2.Handled && _swallowUntilTick == 0);
            C("ui.interact.record.swallow.value-kept", () => v1 == "ctrl+a" && _tapInput.Text == "ctrl+a");

            // The guard and recording row are reset, so the remaining interaction sections start
            // idle.
            NeutralizeGestureSave();
            _swallowUntilTick = 0;
            _recordingRow = -1;
        }

        // End a started record without clicking: back to idle exactly like break-by-other-input.
        private void CancelRecordForTest()
        {
            // The row is read before it is reset. When nothing was recording, the method only
            // rewrites -1 and returns.
            int row = _recordingRow;
            _recordingRow = -1;
            if (row < 0) return;
            Gesture g = GestureFromRow(row);
            KeycapButton key = GestureRecord(g);
            // The button is put back to its idle state directly, matching what the record checks
            // above expect after recording stops.
            if (key != null) { key.IsRecording = false; key.Text = "Record"; }
        }
    }
}
