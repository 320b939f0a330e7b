/*
 * Drives MainForm through scripted states and checks the resulting layout, scrolling, animation
 * and button behaviour, with a few row-label layout helpers at the end. Each section changes state
 * through the form's own members (ApplyGestureForTest, SelectGesture, SetDark, ClientSize, scroll
 * positions), then calls LayoutControls and Pump, so that the geometry has settled before a named
 * boolean condition is passed to C. Most sections put the window size, theme, gesture actions or
 * scroll position back when they finish, usually to 898×656 with scroll at the top. LayoutRowLabel
 * shrinks a row label's font by stepping through RowLabelSizes. Its fonts come from a per-size
 * cache, and TestLabelAvail repeats its width formula.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace KeyPress
{
    internal partial class MainForm : Form
    {
        // ===================== small internal test harness =====================

        // Scrolling: the main column covers all content, the Activity card is reachable in the sidebar,
        // the bottom position is clamped, and the keyboard deck's horizontal range in full and compact layouts.
        private void SectionInteractScroll()
        {
            // Gives all three gestures action 4 with text "a" and opens their builders, so the
            // main column holds its tallest content before its coverage is measured.
            for (int i = 0; i < 3; i++)
            {
                ApplyGestureForTest(GestureAt(i), 4, "a");
                GestureBuilder(GestureAt(i)).SetOpen(true);
            }
            // This is the reference size that the other sections also set, or return to, when they
            // finish.
            ClientSize = new Size(898, 656);
            LayoutControls(); Pump();
            // The expected content bottom leaves a 24 px margin below the keyboard card, and the
            // check allows 1 px of slack through contentBottom - 1.
            int contentBottom = _kbCard.Bottom + 24;
            // AutoScrollMinSize must cover everything down to the keyboard card.
            C("ui.interact.scroll.autoscroll-covers", delegate
            {
                return _main.AutoScrollMinSize.Height >= contentBottom - 1;
            });
            C("ui.interact.scroll.activity-below-card", delegate
            {
                return _activityCard.Parent == _sidebar;
            });
            C("ui.interact.scroll.gest-inside", delegate
            {
                // ContentTop works in content coordinates, so this check holds whatever the
                // current scroll offset is.
                return ContentTop(_gestCard) >= 0 && !(ContentTop(_gestCard) + _gestCard.Height > _main.AutoScrollMinSize.Height);
            });
            // Bottom: Activity reachable AND scroll position clamped (no over-scroll).
            _main.AutoScrollPosition = new Point(0, _main.AutoScrollMinSize.Height);
            // The requested position equals the full content height, which is past the reachable
            // range, so the position read back after Pump should be the clamped bottom.
            Pump();
            // maxY is the largest reachable offset, content height minus viewport height. For
            // example, 1200 minus 600 gives 600, and content that fits gives 0.
            // AutoScrollPosition.Y is negative when scrolled, so the check negates it and allows 1
            // px.
            int maxY = _main.AutoScrollMinSize.Height - _main.ClientSize.Height;
            if (maxY < 0) maxY = 0;
            C("ui.interact.scroll.bottom-clamped", delegate
            {
                return -_main.AutoScrollPosition.Y <= maxY + 1;
            });
            C("ui.interact.scroll.bottom-activity-reachable", delegate
            {
                return _activityCard.Height > 0 &&
                    !(_sidebar.AutoScrollMinSize.Height < _activityCard.Bottom);
            });
            // Scrolling back to the top leaves a known offset for the deck checks and for later
            // sections.
            _main.AutoScrollPosition = new Point(0, 0); Pump();
            // Keyboard deck: horizontal scroll range at 600 px width.
            KeyboardDeck deck = new KeyboardDeck();
            // The deck is added to the form only for these checks, then removed and disposed at
            // the end.
            Controls.Add(deck);
            // A fixed 600 px client width means the full and compact layouts are measured against
            // the same inner width.
            deck.TestSetClientWidth(600);
            deck.SetCompact(false);                            // full layout
            deck.TestRelayout();
            // The expected maximum scroll is board width minus inner width, for example 900 minus
            // 580 gives 320. It is read right after relayout, before any scroll setter runs.
            int maxFull = deck.TestBoardWidth - deck.TestInnerWidth;
            // A negative request is below the range, so the deck should clamp it to 0.
            deck.TestSetScrollX(-50);
            C("ui.interact.scroll.deck-full-lo", delegate { return deck.TestScrollX == 0; });
            // A request far beyond the range should clamp to maxFull.
            deck.TestSetScrollX(999999);
            C("ui.interact.scroll.deck-full-hi", delegate { return deck.TestScrollX == maxFull; });
            C("ui.interact.scroll.deck-full-max-positive", delegate
                { return maxFull > 0 && deck.TestMaxScroll == maxFull; });
            // After switching to compact, TestRelayout has to run before the board width is read
            // again, or maxCompact would reflect the full layout.
            deck.SetCompact(true);                             // compact layout
            deck.TestRelayout();
            int maxCompact = deck.TestBoardWidth - deck.TestInnerWidth;
            deck.TestSetScrollX(999999);
            C("ui.interact.scroll.deck-compact-hi", delegate { return deck.TestScrollX == maxCompact; });
            deck.TestSetScrollX(-1);
            C("ui.interact.scroll.deck-compact-lo", delegate { return deck.TestScrollX == 0; });
            C("ui.interact.scroll.deck-compact-max", delegate
                { return maxCompact > 0 && deck.TestMaxScroll == maxCompact; });
            // The horizontal range must shrink after switching to the compact layout.
            C("ui.interact.scroll.deck-compact-narrower", delegate { return maxCompact < maxFull; });
            // The deck is removed from Controls before it is disposed.
            Controls.Remove(deck); deck.Dispose();
        }

        // Seed-fixed fuzz: random gestures/resize; check invariants round by round.
        private void SectionInteractFuzz()
        {
            // The fixed seed replays the same 60 rounds every run, so a failing round number
            // points to a reproducible sequence.
            System.Random rnd = new System.Random(20261121);
            // W and H are paired by index, so a single random s picks both dimensions, for example
            // s = 6 gives 760×600.
            int[] W = { 898, 1280, 1600, 900, 860, 800, 760, 720 };
            int[] H = { 656, 800, 900, 660, 640, 620, 600, 560 };
            int[] acts = { 0, 1, 2, 3, 4 };         // action indexes; 4 = SendKeys
            bool origDark = Palette.IsDark;
            for (int r = 0; r < 60; r++)
            {
                // rnd.Next(6) yields 0 to 5. Values 0 and 1 share the first branch, so a random
                // gesture action is twice as likely as any other step, and 5 falls through to the
                // open-all-builders case.
                int act = rnd.Next(6);
                int gi = rnd.Next(3);
                if (act == 0 || act == 1)
                {
                    // The action is drawn from 0 to 4, and only action 4 receives the text "a";
                    // every other action gets "x".
                    int a = acts[rnd.Next(acts.Length)];
                    ApplyGestureForTest(GestureAt(gi), a, a == 4 ? "a" : "x");
                }
                else if (act == 2) SelectGesture(GestureAt(gi));
                else if (act == 3)
                {
                    int s = rnd.Next(W.Length);
                    ClientSize = new Size(W[s], H[s]);
                }
                else if (act == 4) SetDark(!Palette.IsDark);
                else
                {
                    // Many gestures in builder mode at once — layout must cover all.
                    for (int k = 0; k < 3; k++)
                        ApplyGestureForTest(GestureAt(k), 4, "a");
                    for (int k = 0; k < 3; k++)
                        GestureBuilder(GestureAt(k)).SetOpen(true);
                }
                // LayoutControls, PerformLayout and Pump all run before the invariants are
                // checked, so the check sees settled geometry.
                LayoutControls(); PerformLayout(); Pump();
                int round = r;
                // The round number is formatted with the invariant culture, so check names stay
                // the same on every locale.
                C("ui.interact.fuzz." + round.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    delegate { return FuzzInvariants(); });
            }
            // Restores the original theme and the reference size after all 60 rounds.
            SetDark(origDark); ClientSize = new Size(898, 656); LayoutControls(); Pump();
        }

        // Fuzz invariants: geometry safe, positive sizes, Activity fills, no overlap, keyboard card valid.
        private bool FuzzInvariants()
        {
            // Each test returns false on its first failure, so later conditions can rely on
            // earlier ones having passed.
            if (!NoNegativeGestureSizes()) return false;
            if (_gestCard.Width <= 0 || _gestCard.Height <= 0) return false;
            if (_activityCard.Width <= 0 || _activityCard.Height <= 0) return false;
            if (_activityCard.Parent != _sidebar) return false;                    // lands in second column
            // Allows 1 px of tolerance: the Activity card may start at most one pixel above the
            // general card's bottom.
            if (_activityCard.Top < _generalCard.Bottom - 1) return false; // fills below, no overlap
            if (!KbCardInvariants()) return false;
            // Gesture rows: width/height > 0, bottom inside card
            DividedRowPanel[] rows = { _gestRow1, _gestRow2, _gestRow3 };
            for (int i = 0; i < 3; i++)
            {
                if (rows[i].Width <= 0 || rows[i].Height <= 0) return false;
                // Row bottoms are compared with the card's Height, which treats row coordinates as
                // relative to the gesture card.
                if (rows[i].Bottom > _gestCard.Height) return false;
            }
            return true;
        }

        // Gesture card position and scroll range across gesture state changes, at 898×656 and 760×500.
        // Every run: gesture card at its default top, scroll range covers the card's bottom.
        // Restores 898×656 at the end.
        private void SectionReproGap()
        {
            // ws and hs are paired by index, giving the runs 898×656 and 760×500.
            int[] ws = { 898, 760 }, hs = { 656, 500 };
            for (int si = 0; si < ws.Length; si++)
            {
                int W = ws[si], H = hs[si];
                // The size tag, such as "898x656", uses the invariant culture so check names stay
                // stable.
                string sz = W.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" +
                    H.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Baseline first: with all gestures reset, top card at 116 and covers bottom.
                ResetGapLayout(W, H);
                // The literal 116 is also used in GapRun, so a change to the default gesture-card
                // top has to be made in every place it appears.
                C("ui.gap." + sz + ".default.top",
                    delegate { return _gestCard.Top == 116; });
                C("ui.gap." + sz + ".default.covers-bottom",
                    delegate { return _main.AutoScrollMinSize.Height >= _gestCard.Bottom + 24; });
                // Four runs: each row in turn, all three at once, and both again scrolled to the bottom.
                int w = W, h = H;
                // Each GapRun resets the layout first, so the four runs do not depend on what the
                // previous run left behind.
                GapRun(sz + ".eachrow", w, h, delegate
                {
                        for (int gi = 0; gi < 3; gi++) ReproRow(gi, false);
                });
                GapRun(sz + ".allthree", w, h, delegate { ReproAll(false); });
                GapRun(sz + ".eachrow.scrolled", w, h, delegate
                {
                    for (int gi = 0; gi < 3; gi++) ReproRow(gi, true);
                });
                GapRun(sz + ".allthree.scrolled", w, h, delegate { ReproAll(true); });
            }
            ClientSize = new Size(898, 656); LayoutControls(); Pump();
        }

        private int KeyDetailBottom() { return _bigKey.Bottom; }
        // Client coordinates -> content coordinates (adds the scrolled-away offset).
        private int ContentTop(Control c) { return c.Top - _main.AutoScrollPosition.Y; }

        /// <summary>
        /// Sets the window size, puts all three gestures on action 0 with empty text, and scrolls
        /// to the top before laying out. This gives every run the same starting point as the
        /// baseline checks.
        /// </summary>
        private void ResetGapLayout(int w, int h)
        {
            ClientSize = new Size(w, h);
            for (int gi = 0; gi < 3; gi++)
                ApplyGestureForTest(GestureAt(gi), 0, "");
            _main.AutoScrollPosition = new Point(0, 0);
            LayoutControls(); Pump();
        }

        private void ScrollMainToBottom()
        {
            // Overshooting the content height by 1000 asks for a position past the end, so the
            // main column lands on its clamped bottom whatever the content height is.
            _main.AutoScrollPosition = new Point(0, _main.AutoScrollMinSize.Height + 1000);
            Pump();
        }

        /// <summary>
        /// Selects one row and cycles it from none to SendKeys "a" and back to none, laying out
        /// after each change. With scrolled set, the main column is pushed to the bottom before
        /// each later change, so layout also runs while scrolled.
        /// </summary>
        private void ReproRow(int gi, bool scrolled)
        {
            SelectGesture(GestureAt(gi));
            ApplyGestureForTest(GestureAt(gi), 0, "");   // none
            LayoutControls(); Pump();
            if (scrolled) ScrollMainToBottom();
            ApplyGestureForTest(GestureAt(gi), 4, "a");  // SendKeys "a"
            LayoutControls(); Pump();
            if (scrolled) ScrollMainToBottom();
            ApplyGestureForTest(GestureAt(gi), 0, "");   // back to none
            LayoutControls(); Pump();
        }

        /// <summary>
        /// Sets all three rows to SendKeys "a", selects each row in turn twice (optionally scrolled
        /// to the bottom after each pass), then clears all three rows.
        /// </summary>
        private void ReproAll(bool scrolled)
        {
            for (int k = 0; k < 3; k++)
                ApplyGestureForTest(GestureAt(k), 4, "a");   // all three SendKeys
            for (int k = 0; k < 3; k++)
            {
                SelectGesture(GestureAt(k));
                LayoutControls(); Pump();
            }
            if (scrolled) ScrollMainToBottom();
            for (int k = 0; k < 3; k++)
            {
                SelectGesture(GestureAt(k));
                LayoutControls(); Pump();
            }
            if (scrolled) ScrollMainToBottom();
            for (int k = 0; k < 3; k++)
                ApplyGestureForTest(GestureAt(k), 0, "");
            // Ends with Tap selected, so the next run starts from the same selection.
            SelectGesture(Gesture.Tap);
            LayoutControls(); Pump();
        }

        /// <summary>
        /// Checks the gesture card twice. The first pass checks content coordinates at whatever
        /// scroll the body left, and the second checks raw Top after scrolling back to the top.
        /// Both use the 116 top and the 24 px bottom margin.
        /// </summary>
        private void GapRun(string tag, int w, int h, Action body)
        {
            ResetGapLayout(w, h);
            body();
            LayoutControls(); Pump();
            C(tag + ".content-card-at-default", delegate
            {
                return ContentTop(_gestCard) == 116;
            });
            C(tag + ".content-covers-bottom", delegate
            {
                return _main.AutoScrollMinSize.Height >= _gestCard.Bottom + 24;
            });
            // After scrolling to the top, client Top equals content top, so the second pair of
            // checks can use _gestCard.Top directly.
            _main.AutoScrollPosition = new Point(0, 0);
            LayoutControls(); Pump();
            C(tag + ".top-card-at-default", delegate
            {
                return _gestCard.Top == 116;
            });
            C(tag + ".top-covers-bottom", delegate
            {
                return _main.AutoScrollMinSize.Height >= _gestCard.Bottom + 24;
            });
        }

        // Hold ring on the SendKeys preview deck: appears while a key is held, passes the half-way
        // point, is cleared after the animation completes; a tap shows no ring.
        private void SectionHoldRing()
        {
            // Sets the hold gesture to SendKeys "a" and opens its builder, so _holdBuilder.Deck is
            // laid out at the reference size before it is animated.
            ApplyGestureForTest(Gesture.Hold, 4, "a");
            _holdBuilder.SetOpen(true);
            ClientSize = new Size(898, 656);
            LayoutControls(); Pump();
            KeyboardDeck deck = _holdBuilder.Deck;
            // The animations below run between HandStart and HandStop on the same deck.
            deck.HandStart();
            Pump();
            // done counts calls to the completion delegate, and the later check expects exactly
            // one.
            int done = 0;
            deck.AnimateGestureKey("a", "hold", delegate { done++; });
            // Waits for the ring to appear, up to the given timeout. The check that follows
            // repeats the condition, so a timeout shows up as a failed check.
            PumpUntil(delegate { return deck.TestHoldRingActive; }, 4000);
            C("ui.hold.ring-active-on-hold", delegate { return deck.TestHoldRingActive; });
            PumpUntil(delegate { return deck.TestHoldRingFraction >= 0.5; }, 5000);
            // The fraction is read once into fr, so the three checks that use it see the same
            // value. The upper bound is RING.HoldTriggerFraction plus 0.04, plus 1e-9 to absorb
            // floating-point rounding.
            double fr = deck.TestHoldRingFraction;
            C("ui.hold.ring-midway-half", delegate { return fr >= 0.5 && fr <= RING.HoldTriggerFraction + 0.04 + 1e-9; });
            C("ui.hold.ring-fraction-within-hold", delegate { return fr <= 1.0; });
            C("ui.hold.ring-key-pressed", delegate { return deck.TestHoldKeyPressed; });
            C("ui.hold.ring-anticlockwise", delegate { return deck.TestHoldRingCounterClockwise; });
            C("ui.hold.ring-centred-on-deck", delegate { return deck.TestHoldRingCentred; });
            // Waits for the completion delegate before checking that the ring has been cleared.
            PumpUntil(delegate { return done >= 1; }, 8000);
            C("ui.hold.ring-cleared-after", delegate { return !deck.TestHoldRingActive; });
            C("ui.hold.ring-done-once", delegate { return done == 1; });
            deck.HandStop();
            Pump();
            // A tap shows no ring
            int tapDone = 0;
            // The tap is checked after a single Pump; the wait on tapDone only lets the tap
            // animation finish before HandStop.
            deck.AnimateGestureKey("a", "tap", delegate { tapDone++; });
            Pump();
            C("ui.hold.ring-only-for-hold", delegate { return !deck.TestHoldRingActive; });
            PumpUntil(delegate { return tapDone >= 1; }, 5000);
            deck.HandStop();
            Pump();
            // Returns all three gestures to action 0 with empty text.
            for (int gi = 0; gi < 3; gi++)
                ApplyGestureForTest(GestureAt(gi), 0, "");
            LayoutControls(); Pump();
        }

        // ---- record button: click starts pulse + timer; timeout or a second click stops both ----
        private void SectionRecord()
        {
            // Select a row before recording.
            if (_keysView != null && _keysView.SelectedMapping == null)
            {
                // If there are mappings but none is selected, selects the first one. Any exception
                // is swallowed, so the section still reaches the timer check and the selection
                // test.
                try { if (_keysView.Mappings != null && _keysView.Mappings.Count > 0) _keysView.SelectedIndex = 0; }
                catch { }
            }
            // Querying the timer must not throw, even without a selection.
            C("ui.record.timer-hook-safe", delegate { TestRecordTimerOn(); return true; });   // no exception
            // With no selected mapping, the section records only a trivially passing check and
            // returns without clicking Record.
            if (_keysView == null || _keysView.SelectedMapping == null)
            {
                C("ui.record.no-mapping-safe", delegate { return true; });
                return;
            }
            // NeutralizeGestureSave runs before each recording start and again at the end of the
            // section.
            NeutralizeGestureSave();
            // _swallowUntilTick and _recordingRow are set to 0 and -1 before the first click and
            // again when the section ends.
            _swallowUntilTick = 0; _recordingRow = -1;
            TestClickRecord();
            C("ui.record.start-recording", delegate { return TestRecording; });
            C("ui.record.start-button-pulsing", delegate { return TestRecordButtonPulsing(); });
            C("ui.record.start-timer-on", delegate { return TestRecordTimerOn(); });
            // After the timeout path, recording, pulsing and the timer are all expected to be off.
            TestRecordTimeout();
            C("ui.record.timeout-stopped", delegate { return !TestRecording; });
            C("ui.record.timeout-not-pulsing", delegate { return !TestRecordButtonPulsing(); });
            C("ui.record.timeout-timer-off", delegate { return !TestRecordTimerOn(); });
            // A second click while recording cancels.
            NeutralizeGestureSave();
            TestClickRecord();
            C("ui.record.second-click-started", delegate { return TestRecording; });
            // A second click while recording is the cancel path, and it is checked for the same
            // three states as the timeout.
            TestClickRecord();
            C("ui.record.second-click-cancels", delegate { return !TestRecording; });
            C("ui.record.second-click-not-pulsing", delegate { return !TestRecordButtonPulsing(); });
            C("ui.record.second-click-timer-off", delegate { return !TestRecordTimerOn(); });
            NeutralizeGestureSave();
            _swallowUntilTick = 0; _recordingRow = -1;
        }
        // Segmented controls in the general card: labels fit, no overlap with row labels, inside the card.
        private void SectionSegFit()
        {
            LayoutControls(); Pump();
            C("ui.segfit.mapping-labels", delegate { return _mappingSeg.TestLabelsFit(); });
            C("ui.segfit.startwin-labels", delegate { return _startWinSeg.TestLabelsFit(); });
            // Each segmented control must start at or to the right of its row label's right edge.
            C("ui.segfit.mapping-no-overlap", delegate { return _mappingSeg.Left >= _mappingLabel.Right; });
            C("ui.segfit.startwin-no-overlap", delegate { return _startWinSeg.Left >= _startWinLabel.Right; });
            // The 2 px inset is measured against the card's Width, which treats the controls'
            // coordinates as relative to the general card.
            C("ui.segfit.mapping-inside", delegate { return _mappingSeg.Right <= _generalCard.Width - 2; });
            C("ui.segfit.startwin-inside", delegate { return _startWinSeg.Right <= _generalCard.Width - 2; });
        }

        // ---- button states and feedback ----
        private void SectionButtonFeel()
        {
            // Toolbar buttons flash when triggered.
            _btnSave.TestTriggerFlash();
            // Flashing is checked immediately after the trigger, with no Pump in between.
            C("ui.feel.save-flashing", delegate { return _btnSave.TestFlashing; });
            _btnRefresh.TestTriggerFlash();
            C("ui.feel.refresh-flashing", delegate { return _btnRefresh.TestFlashing; });
            C("ui.toolbar.style", delegate
            {
                // The button type is compared by its name string "ToolbarButton", and Save's
                // height must be exactly 30.
                return _btnSave.GetType().Name == "ToolbarButton" && _btnRefresh.GetType().Name == "ToolbarButton"
                    && _btnSave.Height == 30;
            });
            // Detect/Simulate draw no soft shadow
            C("ui.btn.no-shadow-blob", delegate
            {
                return !_btnDetect.TestSoftShadow && _holdInput.TestSimButton != null && !_holdInput.TestSimButton.TestSoftShadow;
            });
            bool offPillInk;
            bool onPillAccent;
            // _loadingUi is set for the duration of the selection changes and put back in finally,
            // even if a change throws.
            bool prevLoad = _loadingUi; _loadingUi = true;
            try
            {
                // The original selection is saved and restored. Index 0 is expected to draw its
                // pill in Palette.Ink and index 1 in Palette.Accent.
                int save = _mappingSeg.SelectedIndex;
                _mappingSeg.SelectedIndex = 0;
                offPillInk = _mappingSeg.TestSelectedPillColor() == Palette.Ink;
                _mappingSeg.SelectedIndex = 1;
                onPillAccent = _mappingSeg.TestSelectedPillColor() == Palette.Accent;
                _mappingSeg.SelectedIndex = save;
            }
            finally { _loadingUi = prevLoad; }
            C("ui.seg.off-pill-ink", delegate { return offPillInk && onPillAccent; });
            // Simulate button stays small: only the row's own button, not stretched to full width
            C("ui.sim.smaller", delegate
            {
                // This delegate sets the reference size itself and restores both the previous size
                // and the Tap row before it returns.
                Size prev = ClientSize;
                ClientSize = new Size(898, 656);
                LayoutControls(); Pump();
                FramedInput f = GestureInput(Gesture.Tap);
                // _updatingGestureUi is set around the index change and cleared in finally.
                // OnGestureActionChanged is then called directly, once, for the change.
                _updatingGestureUi = true;
                try { GestureDropdown(Gesture.Tap).SelectedIndex = 4; }   // SendKeys: simulate appears
                finally { _updatingGestureUi = false; }
                OnGestureActionChanged(Gesture.Tap);
                f.Text = "a"; OnGestureInputTextChanged(Gesture.Tap);
                LayoutControls(); Pump();
                // The Simulate button must be visible and between 1 and 76 px wide.
                Rectangle b = f.TestSimButtonBounds();
                // Simulate button is visible and at most 76 px wide.
                bool smaller = f.TestSimButtonVisible && b.Width > 0 && b.Width <= 76;
                _updatingGestureUi = true;
                // Puts the Tap row back on action 0 with the same flag-and-handler sequence used
                // to set it.
                try { GestureDropdown(Gesture.Tap).SelectedIndex = 0; }
                finally { _updatingGestureUi = false; }
                OnGestureActionChanged(Gesture.Tap);
                SelectGesture(Gesture.Tap);
                ClientSize = prev;
                LayoutControls(); Pump();
                return smaller;
            });
        }

        // ---- header glyph animations: size, duration, run on hover, none when animations are disabled ----
        private void SectionLogoAnim()
        {
            C("ui.logo.size", delegate
            {
                // Both header glyphs must be exactly 56×56.
                return _holdRing.Width == 56 && _holdRing.Height == 56
                    && _dblGlyph.Width == 56 && _dblGlyph.Height == 56;
            });
            C("ui.logo.duration", delegate
            {
                // Hold must run at least 3000 and the double glyph at least 4000; !(x < 4000)
                // reads the same as x >= 4000.
                return _holdRing.TestAnimDurationMs >= 3000
                && !(_dblGlyph.TestAnimDurationMs < 4000);
            });
            // The original AnimateEnabled values are saved and restored at the end of the section.
            bool prevH = _holdRing.AnimateEnabled, prevD = _dblGlyph.AnimateEnabled;
            _holdRing.AnimateEnabled = true;
            _holdRing.TestTriggerHover();
            C("ui.logo.hold-animating", delegate { return _holdRing.TestAnimating; });
            _holdRing.TestStopHover();
            // Waits for the hover animation to stop before disabling it, so the next hover starts
            // from an idle glyph.
            PumpUntil(delegate { return !_holdRing.TestAnimating; }, 8000);
            // With AnimateEnabled false, a hover must not start an animation.
            _holdRing.AnimateEnabled = false;
            _holdRing.TestTriggerHover();
            C("ui.logo.hold-reduced-no-anim", delegate { return !_holdRing.TestAnimating; });
            _dblGlyph.AnimateEnabled = true;
            _dblGlyph.TestTriggerHover();
            C("ui.logo.dbl-animating", delegate { return _dblGlyph.TestAnimating; });
            _dblGlyph.TestStopHover();
            PumpUntil(delegate { return !_dblGlyph.TestAnimating; }, 8000);
            _dblGlyph.AnimateEnabled = false;
            _dblGlyph.TestTriggerHover();
            C("ui.logo.dbl-reduced-no-anim", delegate { return !_dblGlyph.TestAnimating; });
            _holdRing.AnimateEnabled = prevH; _dblGlyph.AnimateEnabled = prevD;
        }

        // Custom flat scrollbars for the main column and the sidebar: parented correctly, visible only when
        // content overflows, value in sync with AutoScrollPosition, and programmatic scrolling reaches its target.
        private void SectionCustomScroll()
        {
            // Uses the same tallest-content setup as SectionInteractScroll, so the main column
            // overflows at 898×656.
            for (int i = 0; i < 3; i++)
            {
                ApplyGestureForTest(GestureAt(i), 4, "a");
                GestureBuilder(GestureAt(i)).SetOpen(true);
            }
            ClientSize = new Size(898, 656);
            LayoutControls(); Pump();
            C("ui.scroll.parent.main", delegate { return _mainScroll != null && _mainScroll.Parent == _main; });
            C("ui.scroll.parent.side", delegate { return _sideScroll != null && _sideScroll.Parent == _sidebar; });
            C("ui.scroll.custom.main-sync", delegate
            {
                // Scrolls to the midpoint from ScrollMid. The bar must be visible exactly when
                // content exceeds the viewport, and its Value must be within 1 px of the negated
                // scroll position.
                int m = ScrollMid(_main); _main.AutoScrollPosition = new Point(0, m); LayoutControls(); Pump();
                bool needs = _main.ClientSize.Height > 0
                    && _main.AutoScrollMinSize.Height - _main.ClientSize.Height > 0;
                if (_mainScroll == null || _mainScroll.Visible != needs) return false;
                return Math.Abs(_mainScroll.Value - (-_main.AutoScrollPosition.Y)) <= 1;
            });
            C("ui.scroll.custom.side-sync", delegate
            {
                int m = ScrollMid(_sidebar); _sidebar.AutoScrollPosition = new Point(0, m); LayoutControls(); Pump();
                bool needs = _sidebar.ClientSize.Height > 0
                    && _sidebar.AutoScrollMinSize.Height - _sidebar.ClientSize.Height > 0;
                if (_sideScroll == null || _sideScroll.Visible != needs) return false;
                return Math.Abs(_sideScroll.Value - (-_sidebar.AutoScrollPosition.Y)) <= 1;
            });
            // The keys view must end at or before the sidebar scrollbar's left edge.
            C("ui.scroll.custom.keys-no-overlap", delegate { return _keysView.Right <= _sideScroll.Left; });
            // Programmatic position setting / scroll-into-view
            ClientSize = new Size(704, 521);   // force both scrollbars to appear
            LayoutControls(); Pump();
            _main.AutoScrollPosition = new Point(0, 0);
            // mx is the largest reachable offset. target takes the smaller of the keyboard card's
            // top and mx, for example Top 700 and mx 450 give 450. Because the scroll was just
            // reset to 0, Top here is in content coordinates.
            int mx = _main.AutoScrollMinSize.Height - _main.ClientSize.Height;
            int target = Math.Min(_kbCard.Top, mx);
            // The resulting offset is read immediately after ScrollControlIntoView, with no Pump
            // in between.
            _main.ScrollControlIntoView(_kbCard);
            int got = -_main.AutoScrollPosition.Y;
            C("ui.scroll.custom.programmatic-reach", delegate { return Math.Abs(got - target) <= 2; });
            _main.AutoScrollPosition = new Point(0, 0);
            // Sets the same target directly to check that the position reads back within 2 px.
            _main.AutoScrollPosition = new Point(0, target);
            C("ui.scroll.custom.programmatic-set", delegate
            { return Math.Abs(-_main.AutoScrollPosition.Y - target) <= 2; });
            _main.AutoScrollPosition = new Point(0, 0);
            // The size is restored here and again after the gestures are cleared below, each time
            // followed by layout.
            ClientSize = new Size(898, 656); LayoutControls(); Pump();
            _sidebar.AutoScrollPosition = new Point(0, 0);
            for (int gi = 0; gi < 3; gi++)
                ApplyGestureForTest(GestureAt(gi), 0, "");
            SelectGesture(Gesture.Tap);
            ClientSize = new Size(898, 656); LayoutControls(); Pump();
        }

        // Scroll positions: vertical midpoints, overflow not positive then return 0.
        private static int ScrollMid(ScrollableControl panel)
        {
            // Returns 0 for a null panel or non-positive overflow. Otherwise it returns half the
            // overflow, for example content 1000 with viewport 600 gives 200.
            if (panel == null) return 0;
            int extent = panel.AutoScrollMinSize.Height - panel.ClientSize.Height;
            return extent <= 0 ? 0 : extent / 2;
        }

        // Remove button stays visible and overlaps none of the key detail labels,
        // in both themes and across several window sizes.
        private void SectionRemoveKey()
        {
            // The theme and client size are saved before the check and restored after it.
            bool savedDark = Palette.IsDark;
            Size start = ClientSize;
            C("ui.remove.visible-not-overlapped", delegate
            {
                // Six sizes in two themes give twelve layouts, and the delegate returns false at
                // the first one that fails.
                int[,] sizes = { { 720, 560 }, { 760, 600 }, { 898, 656 }, { 1024, 700 }, { 1200, 800 }, { 1440, 900 } };
                for (int dark = 0; dark < 2; dark++)
                {
                    SetDark(dark == 1);
                    for (int s = 0; s < sizes.GetLength(0); s++)
                    {
                        ClientSize = new Size(sizes[s, 0], sizes[s, 1]);
                        LayoutControls(); PerformLayout(); Pump();
                        // A missing or hidden Remove button fails at once, before any overlap
                        // test.
                        if (_removeBtn == null || !_removeBtn.Visible) return false;
                        if (RectsIntersect(_removeBtn.Bounds, _detailTitle.Bounds)) return false;
                        if (RectsIntersect(_removeBtn.Bounds, _detailSub.Bounds)) return false;
                        if (RectsIntersect(_removeBtn.Bounds, _testHint.Bounds)) return false;
                    }
                }
                return true;
            });
            SetDark(savedDark); ClientSize = start; LayoutControls(); Pump();
        }

        // ---- inactive buttons stay Enabled and are drawn in an inactive style instead ----
        private void SectionInactiveButtons()
        {
            // Selects the first mapping and refreshes the key detail, so both checks start with a
            // selection.
            _keysView.SelectedIndex = 0; UpdateKeyDetail(); Pump();
            // Simulate: inactive with empty SendKeys text, active once text is entered.
            C("ui.sim.inactive-still-enabled", delegate
            {
                Size prev = ClientSize;
                ClientSize = new Size(898, 656);
                LayoutControls(); Pump();
                // Deterministic setup: the When-held row starts at None.
                _updatingGestureUi = true;
                // Resetting the row to None first makes the following change to SendKeys a real
                // transition from None.
                try { _holdDropdown.SelectedIndex = 0; }
                finally { _updatingGestureUi = false; }
                OnGestureActionChanged(Gesture.Hold);
                _updatingGestureUi = true;
                try { _holdDropdown.SelectedIndex = 4; }   // SendKeys: simulator box shows up
                finally { _updatingGestureUi = false; }
                OnGestureActionChanged(Gesture.Hold);
                FramedInput f = GestureInput(Gesture.Hold);
                // With empty SendKeys text, the Simulate button must stay Enabled while being
                // marked inactive, and the input must not report simulation as active.
                f.Text = "";                                      // SendKeys with empty text
                OnGestureInputTextChanged(Gesture.Hold);
                LayoutControls(); Pump();
                bool inactive = !f.TestSimActive && f.TestSimButton != null && f.TestSimButton.Enabled
                    && f.TestSimButton.TestInactive;
                // Entering "a" must switch the same button to active without changing Enabled.
                f.Text = "a"; OnGestureInputTextChanged(Gesture.Hold); Pump();
                bool on = f.TestSimActive && f.TestSimButton.Enabled && !f.TestSimButton.TestInactive;
                _updatingGestureUi = true;
                try { _holdDropdown.SelectedIndex = 0; }          // restore the When-held row to None
                finally { _updatingGestureUi = false; }
                OnGestureActionChanged(Gesture.Hold);
                ClientSize = prev; LayoutControls(); Pump();
                // on != false is equivalent to on; both states have to hold for the check to pass.
                return inactive && on != false;
            });
            // Remove: inactive without a selection, active with one; Enabled stays true.
            C("ui.remove.inactive-still-enabled", delegate
            {
                // The previous selection is put back only if it was a real index different from
                // the one left selected.
                int prevSel = _keysView.SelectedIndex;
                // Index -1 clears the selection, so the Remove button is checked without a
                // selected mapping.
                _keysView.SelectedIndex = -1; UpdateKeyDetail(); Pump();
                bool inactive = _removeBtn.Enabled && _removeBtn.TestInactive;
                _keysView.SelectedIndex = 0; UpdateKeyDetail(); Pump();
                bool on = _removeBtn.Enabled && !_removeBtn.TestInactive;
                if (prevSel >= 0 && prevSel != _keysView.SelectedIndex)
                {
                    _keysView.SelectedIndex = prevSel; UpdateKeyDetail(); Pump();
                }
                return inactive != false && on;
            });
            // Narrow window (704×521), both themes, all three gestures: the Simulate button stays inside its box.
            C("ui.sim.narrow-no-overflow", delegate
            {
                bool savedDark = Palette.IsDark;
                Size prev = ClientSize;
                bool ok = true;
                // The outer loop stops once ok is false, and the inner break ends the row loop for
                // that theme.
                for (int dark = 0; dark < 2 && ok != false; dark++)
                {
                    SetDark(dark == 1);
                    ClientSize = new Size(704, 521);
                    LayoutControls(); Pump();
                    for (int gi = 0; gi < 3; gi++)
                    {
                        _updatingGestureUi = true;
                        try { GestureDropdown(GestureAt(gi)).SelectedIndex = 4; }
                        finally { _updatingGestureUi = false; }
                        OnGestureActionChanged(GestureAt(gi));
                        LayoutControls(); Pump();
                        FramedInput f = GestureInput(GestureAt(gi));
                        // Rows that show no Simulate button are skipped rather than failed.
                        if (!f.TestSimButtonVisible) continue;   // no Simulate button on this row, skip
                        Rectangle r = f.TestSimButtonBounds();
                        // Bounds are compared against the input's ClientSize, so the button must
                        // lie entirely inside its own box.
                        if (r.Left < 0 || r.Top < 0 || r.Right > f.ClientSize.Width || r.Bottom > f.ClientSize.Height)
                        { ok = false; break; }
                    }
                }
                // After both themes, all three rows are set back to action 0 and Tap is selected
                // before the size and theme are restored.
                for (int gi = 0; gi < 3; gi++)
                {
                    _updatingGestureUi = true;
                    try { GestureDropdown(GestureAt(gi)).SelectedIndex = 0; }
                    finally { _updatingGestureUi = false; }
                    OnGestureActionChanged(GestureAt(gi));
                }
                SelectGesture(Gesture.Tap);
                SetDark(savedDark); ClientSize = prev; LayoutControls(); Pump();
                return ok;
            });
        }

        private static bool RectsIntersect(Rectangle a, Rectangle b)
        {
            Rectangle i = Rectangle.Intersect(a, b);
            // Rectangles that only touch give a zero-width or zero-height intersection, so they do
            // not count as overlapping.
            return i.Width > 0 && i.Height > 0;
        }

        // Row label fonts: Segoe UI in pixel sizes, cached so layout does not allocate a new Font each pass.
        private static Font RowLabelFont(float px)
        {
            Font f;
            // The cache is keyed by pixel size, so each size creates one Font, and every label
            // using that size shares the same instance.
            if (RowLabelFontCache.TryGetValue(px, out f)) return f;
            // GraphicsUnit.Pixel makes px a pixel size rather than a point size.
            f = new Font("Segoe UI", px, FontStyle.Regular, GraphicsUnit.Pixel);
            RowLabelFontCache[px] = f;
            return f;
        }
        // Shrink a row label's font until its text fits between the label and the segmented control.
        // avail = switch left minus label left minus label-to-switch gap.
        private void LayoutRowLabel(Label label, SegmentedControl seg)
        {
            if (label == null || seg == null) return;
            // Leaves a 12 px gap before the segmented control, with a 24 px floor. For example, a
            // control at 300 and a label at 20 give 268.
            int avail = seg.Left - label.Left - 12;
            if (avail < 24) avail = 24;
            // AutoEllipsis lets text that still overflows at the last size end in an ellipsis
            // instead of being clipped.
            label.AutoEllipsis = true;
            label.Width = avail;
            // Sizes are tried in array order, and the first one whose measured width fits is kept.
            // If none fits, best ends as the last entry, because it is reassigned on every pass.
            Font best = RowLabelFont(RowLabelSizes[0]);
            for (int i = 0; i < RowLabelSizes.Length; i++)
            {
                // shrink until it fits, else settle at the smallest candidate and let the ellipsis show.
                Font f = RowLabelFont(RowLabelSizes[i]); best = f;
                if (TextRenderer.MeasureText(label.Text, f).Width <= avail) break;
            }
            // The Font is assigned only when a different cached instance was chosen, so repeated
            // layout passes with the same result leave the label's Font unchanged.
            if (!object.ReferenceEquals(label.Font, best)) label.Font = best;
        }

        // ---- internal test API: width available to a row label ----
        internal int TestLabelAvail(bool startWin)
        {
            // Uses the same width formula as LayoutRowLabel but without the 24 px floor, so it can
            // return less than 24. It returns 0 when either control is missing.
            Label l = startWin ? _startWinLabel : _mappingLabel;
            SegmentedControl s = startWin ? _startWinSeg : _mappingSeg;
            if (l == null || s == null) return 0;
            return s.Left - l.Left - 12;
        }
    }
}
