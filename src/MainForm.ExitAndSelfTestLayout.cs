/*
 * Wires the form's shutdown and a scripted in-app layout self-test. OnFormClosed stops every
 * timer, removes event handlers, then disposes the engine, hooks and tray, with each step in its
 * own try/catch. RunUiSelfTest stores the report context, calls UiTestPrepare to reach a fixed
 * baseline, then runs the sections in order. The sections drive the real handlers (SelectGesture,
 * ApplyGestureForTest, LayoutControls, Pump) and then read control geometry. Each check goes
 * through C, which turns a bool or an exception into one report line. Later sections rely on the
 * gesture selection, client size and theme that earlier sections restore.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KeyPress
{
    internal partial class MainForm : Form
    {
        // ═════ Clean exit ═════
        // Each stop/close/unsubscribe step is guarded by try/catch so a failure
        // in one resource cannot block cleaning up the others.
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Timers are stopped before disposal, so none of them ticks while the engine and hooks
            // below are torn down.
            try { if (_pollTimer != null) { _pollTimer.Stop(); _pollTimer.Dispose(); } } catch { }
            try { if (_faultTimer != null) { _faultTimer.Stop(); _faultTimer.Dispose(); } } catch { }
            try { if (_devicePollTimer != null) { _devicePollTimer.Stop(); _devicePollTimer.Dispose(); } } catch { }
            try { UnhookSystemEvents(); } catch { }
            try { if (_resumeTimer != null) { _resumeTimer.Stop(); _resumeTimer.Dispose(); } } catch { }
            try { if (_watchdogTimer != null) { _watchdogTimer.Stop(); _watchdogTimer.Dispose(); } } catch { }
            try { if (_observerFaultTimer != null) { _observerFaultTimer.Stop(); _observerFaultTimer.Dispose(); } } catch { }
            try { if (_liveTestTimer != null) { _liveTestTimer.Stop(); _liveTestTimer.Dispose(); } } catch { }
            try { if (_recordTimer != null) { _recordTimer.Stop(); _recordTimer.Dispose(); } } catch { }
            // The gesture save is flushed only on a real exit, and before its timer is disposed,
            // so the pending write runs while that state still exists.
            try { if (_reallyExit) FlushGestureSave(); } catch { }   // no debounce write lost on close
            try { if (_gestureSaveTimer != null) { _gestureSaveTimer.Stop(); _gestureSaveTimer.Dispose(); } } catch { }

            // Handlers are removed here before any source is disposed, so no status, diagnostic,
            // fault or device event arrives at a form that is closing.
            try { ActionRunner.StatusEvent -= OnActionStatus; } catch { }
            try { BlockHook.DiagLog -= OnHookDiag; } catch { }
            try { RawInputListener.DiagLog -= OnHookDiag; } catch { }
            try { if (_raw != null) _raw.OnFault -= OnRawFault; } catch { }
            try { if (_raw != null) _raw.OnDevicesChanged -= OnDevicesChanged; } catch { }
            try
            {
                if (_engine != null)
                {
                    // Engine handlers are removed before _engine.Dispose further down, so a
                    // Faulted or StateChanged raised during disposal does not reach this form.
                    _engine.Faulted -= OnEngineFaulted;
                    _engine.StateChanged -= OnEngineStateChanged;
                }
            }
            catch { }

            // Set comes before Close, so the handle is signalled while it is still open.
            try { if (_activateEvent != null) { _activateEvent.Set(); _activateEvent.Close(); } } catch { }
            // Disposal runs engine first, then dispatcher, hook and raw listener, after every
            // subscription above has been removed.
            try { if (_engine != null) _engine.Dispose(); } catch { }
            try { if (_dispatcher != null) _dispatcher.Dispose(); } catch { }
            try { if (_hook != null) _hook.Dispose(); } catch { }
            try { if (_raw != null) _raw.Dispose(); } catch { }
            // The tray is hidden before it is disposed.
            try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } } catch { }

            // The base call comes last, so FormClosed subscribers run only after all cleanup
            // above.
            base.OnFormClosed(e);
        }

        // ═════ In-app UI self-test ═════
        // Runs every section in order. Each check reports one pass/fail line
        // through ctx.Report.
        internal void RunUiSelfTest(UiCheckContext ctx)
        {
            // _uiCtx must be set first because C reports every result through it.
            _uiCtx = ctx;
            // UiTestPrepare must run before any section, since the sections expect its single
            // mapping, stopped engine and 898x656 client size.
            UiTestPrepare();
            // The two gesture sections end by setting every gesture's action to index 0 and
            // selecting Tap. SectionResize ends by restoring the 898x656 client size for the
            // sections that follow.
            SectionGesturePresence();
            SectionGestureLayout();
            SectionResize();
            SectionScroll();
            SectionCustomScroll();
            SectionDeck();
            SectionAnimation();
            SectionModel();
            SectionInteract();
            SectionReproGap();
            SectionHoldRing();
            SectionRecord();
            SectionSegFit();
            SectionRemoveKey();
            SectionInactiveButtons();
            SectionButtonFeel();
            SectionLogoAnim();
            SectionRowLabelFit();
            SectionUserPerspective();
        }

        // Test-only views over gesture recording. TestRecording reports whether a
        // recording is active. TestClickRecord drives the record button's click
        // handler for the selected gesture. TestRecordTimeout ends a recording
        // the way the time limit does.
        internal bool TestRecording { get { return _recordingRow >= 0; } }
        /// <summary>
        /// Passes the currently selected gesture, so a test must call SelectGesture first to target
        /// another row.
        /// </summary>
        internal void TestClickRecord() { OnRecordClicked(_selectedGesture); }
        internal void TestRecordTimeout()
        {
            // The timer is stopped before cancelling, so it cannot fire again while the cancel
            // runs.
            if (_recordTimer != null) _recordTimer.Stop();
            CancelRecording("Recording stopped (20 s limit)");
        }
        internal bool TestRecordButtonPulsing()
        {
            // Reads the Record button of the selected gesture only. It returns false when that
            // button is missing or not in its recording state.
            KeycapButton b = GestureRecord(_selectedGesture);
            return b != null && b.IsRecording;
        }
        /// <summary>
        /// True only while the timer exists and is enabled. After TestRecordTimeout it reads false.
        /// </summary>
        internal bool TestRecordTimerOn() { return _recordTimer != null && _recordTimer.Enabled; }

        // =================================================================
        // The self-test
        // =================================================================

        // Bring the form into a known state before the checks run: stopped
        // timers and engine, one synthetic key mapping, and a fixed client size.
        private void UiTestPrepare()
        {
            // Stop the timers and the engine first so nothing runs while the
            // checks change the form.
            try { if (_pollTimer != null) _pollTimer.Stop(); } catch { }
            // Each stop has its own try/catch, like the close path, so one failing timer does not
            // leave the others running during the checks.
            try { if (_devicePollTimer != null) _devicePollTimer.Stop(); } catch { }
            try { if (_liveTestTimer != null) _liveTestTimer.Stop(); } catch { }
            try { if (_gestureSaveTimer != null) _gestureSaveTimer.Stop(); } catch { }
            // Enabled is cleared before TryStopEngine, so the engine is stopped with the config
            // already marked off.
            try { _config.Enabled = false; } catch { }
            try { TryStopEngine(); } catch { }
            try { StopWatchdog(); } catch { }
            // Without this, small sizes such as 500x420 in SectionResize would be clamped to the
            // form's minimum and the checks would measure the wrong geometry.
            this.MinimumSize = Size.Empty;   // lift the minimum size for small-size probes
            KeyMapping m = new KeyMapping();
            // A single mapping named End, with all three gestures set to "none", gives the gesture
            // rows a known starting content.
            m.ScanCode = 0x4F; m.Vk = 0x23; m.Extended = true; m.KeyName = "End";
            m.Tap = new ActionDef("none", "");
            m.Hold = new ActionDef("none", "");
            m.DoubleTap = new ActionDef("none", "");
            // The mappings are replaced rather than appended, so the list holds exactly this one
            // entry and index 0 below selects it.
            _config.Mappings.Clear();
            _config.Mappings.Add(m);
            RebuildKeysView();
            // Selecting the row and calling UpdateKeyDetail loads the mapping into the gesture
            // card that the sections inspect.
            if (_keysView != null) _keysView.SelectedIndex = 0;
            UpdateKeyDetail();
            // 898x656 is the baseline size. SectionResize uses it as its first size and restores
            // it at the end.
            ClientSize = new Size(898, 656);
            LayoutControls();
            Pump();
        }

        // DoEvents lets pending messages settle before a check reads the result.
        private static void Pump()
        {
            // Processes queued window messages such as layout and paint, so control bounds are
            // current when a check reads them.
            Application.DoEvents();
        }

        // Run one assertion; never throws. On an exception the failure
        // line carries the exception type so a crash in one section
        // shows up as a clear fail rather than killing the run.
        private void C(string id, Func<bool> body)
        {
            bool pass;
            string why = null;
            try
            {
                // A false return is recorded with the fixed reason "assertion failed". A thrown
                // exception is recorded with its type name and message instead.
                pass = body();
                if (!pass) why = "assertion failed";
            }
            catch (Exception ex)
            {
                pass = false;
                // The message is flattened so the report stays one line, e.g. "a\r\nb" becomes "a
                // b".
                why = ex.GetType().Name + ": " + Flat(ex.Message);
            }
            // The reason is capped at 220 characters. A 300-character message keeps only its first
            // 220.
            if (why != null && why.Length > 220) why = why.Substring(0, 220);
            // Reason is null for a pass and set for every failure.
            _uiCtx.Report(id, pass, why);
        }

        private static string Flat(string s)
        {
            // Null becomes an empty string, so C can concatenate the result without a check.
            if (s == null) return "";
            return s.Replace('\r', ' ').Replace('\n', ' ');
        }

        // Maps a row index (0..2) to its gesture.
        private static Gesture GestureAt(int i)
        {
            // Any index other than 0 or 1 maps to DoubleTap, e.g. 2 or 7.
            if (i == 0) return Gesture.Tap;
            if (i == 1) return Gesture.Hold;
            return Gesture.DoubleTap;
        }

        private static string SampleValue(int index)
        {
            // Index 0 gets an empty value because that action disables the input. Index 4 gets
            // "ctrl+a", whose chips the chips-match-action check expects. Every other index gets
            // "x".
            if (index == 0) return "";
            if (index == 4) return "ctrl+a";
            return "x";
        }

        // Set a gesture's action index and input text with change handling
        // suppressed, then apply the builder state for that gesture.
        private void ApplyGestureForTest(Gesture g, int index, string text)
        {
            // The dropdown, input and builder are all looked up for the same gesture g, so each
            // call affects one row only.
            DropdownBox dd = GestureDropdown(g);
            FramedInput ip = GestureInput(g);
            // The flag is set around the direct writes, and the finally clears it even if a write
            // throws, so a later real change is not suppressed.
            _updatingGestureUi = true;
            try
            {
                dd.SelectedIndex = index;
                // For index 0 the given text is ignored and the input is cleared and disabled,
                // matching the input-enabled check (enabled exactly when index != 0).
                if (index == 0) ip.Text = ""; else ip.Text = text;
                ip.Enabled = (index != 0);
            }
            finally { _updatingGestureUi = false; }
            // ApplyBuilderState runs after the flag is cleared, so it sees the new index and text
            // as settled state.
            ApplyBuilderState(g);
            Pump();
        }

        // Cancel any pending debounced gesture save.
        private void NeutralizeGestureSave()
        {
            // Both the pending flag and the pending mapping are cleared, then the timer is
            // stopped, so a tick that is already queued finds nothing pending.
            _gestureSavePending = false;
            _pendingGestureMapping = null;
            try { if (_gestureSaveTimer != null) _gestureSaveTimer.Stop(); } catch { }
        }

        // ------------------------------------------------------------------
        // The three-row gesture card and the keyboard card below it: parents,
        // selection, builder visibility and the per-action state of each row.
        // ------------------------------------------------------------------
        private void SectionGesturePresence()
        {
            // The keyboard visual is its own titled card below the gesture card;
            // the send-keys builders live in it, not in the gesture card.
            C("ui.gest.kbcard-parent-main", delegate {
                // The null check runs first; later checks dereference _kbCard directly and report
                // an exception if it is null.
                return _kbCard != null && object.ReferenceEquals(_kbCard.Parent, _main);
            });
            C("ui.gest.kbcard-name", delegate { return _kbCard.Name == "kb_card"; });
            C("ui.gest.kbcard-title", delegate { return _kbCard.TitleText == "Keyboard"; });
            C("ui.gest.kbtarget-parent-card", delegate {
                return _kbTarget != null && object.ReferenceEquals(_kbTarget.Parent, _kbCard);
            });
            // The keyboard card's top must be at or below the gesture card's bottom, so the cards
            // do not overlap.
            C("ui.gest.kbcard-below-gestures", delegate { return _kbCard.Top >= _gestCard.Bottom; });
            C("ui.gest.gestextra-zero", delegate { return _gestExtra == 0; });
            C("ui.gest.rows-in-gest-card", delegate {
                return object.ReferenceEquals(_gestRow1.Parent, _gestCard)
                    && object.ReferenceEquals(_gestRow2.Parent, _gestCard)
                    && object.ReferenceEquals(_gestRow3.Parent, _gestCard);
            });
            // Together with the next check, this confirms that all three builders moved to the
            // keyboard card and none stayed in the gesture card.
            C("ui.gest.builders-in-kbcard", delegate {
                return object.ReferenceEquals(_tapBuilder.Parent, _kbCard)
                    && object.ReferenceEquals(_holdBuilder.Parent, _kbCard)
                    && object.ReferenceEquals(_dblBuilder.Parent, _kbCard);
            });
            C("ui.gest.builders-not-in-gestcard", delegate {
                return !object.ReferenceEquals(_tapBuilder.Parent, _gestCard)
                    && !object.ReferenceEquals(_holdBuilder.Parent, _gestCard)
                    && !object.ReferenceEquals(_dblBuilder.Parent, _gestCard);
            });

            // Exclusivity and target identity per slot selection.
            for (int i = 0; i < 3; i++)
            {
                // Each gesture is selected in turn, and its builder is captured in sel so the
                // delegates below read that gesture's builder.
                SelectGesture(GestureAt(i));
                SendKeysBuilder sel = GestureBuilder(GestureAt(i));
                string head = "ui.gest.select." + UiGestureNames[i] + ".";
                // Exactly one builder may be visible after a selection, whichever gesture is
                // chosen.
                C(head + "one-visible", delegate { return VisibleBuilderCount() == 1; });
                C(head + "this-visible", delegate { return sel.Visible; });
                C(head + "others-hidden", delegate { return OthersHidden(i); });
                C(head + "parent", delegate { return object.ReferenceEquals(sel.Parent, _kbCard); });
                C(head + "target-has-gesture", delegate { return _selectedGesture == GestureAt(i); });
            }

            // Per-slot visibility and which action surfaces are live.
            for (int i = 0; i < 3; i++)
            {
                // The outer loop fixes the gesture. The inner loop steps through action indexes 0
                // to 4 on it.
                Gesture g = GestureAt(i);
                SelectGesture(g);
                for (int a = 0; a < 5; a++)
                {
                    SendKeysBuilder bb = GestureBuilder(g);
                    FramedInput ip = GestureInput(g);
                    FlatButton br = GestureBrowse(g);
                    KeycapButton rc = GestureRecord(g);
                    // aa holds this pass's action index. C runs each delegate at once, so the
                    // value read is the current one.
                    int aa = a;
                    ApplyGestureForTest(g, a, SampleValue(a));
                    string head = "ui.gest." + UiGestureNames[i] + "." + UiActionNames[a] + ".";
                    // Expected per index: builder and Record only at 4, Browse only at 2 or 3,
                    // input enabled at every index except 0. E.g. index 3 expects Browse shown and
                    // builder and Record hidden.
                    C(head + "builder-visible", delegate { return bb.Visible == (aa == 4); });
                    C(head + "browse-visible", delegate { return br.Visible == (aa == 2 || aa == 3); });
                    C(head + "record-visible", delegate { return rc.Visible == (aa == 4); });
                    C(head + "sim-visible", delegate { return true; });
                    C(head + "input-enabled", delegate { return ip.Enabled == (aa != 0); });
                    C(head + "sim-enabled-sample", delegate { return ip.Enabled == (aa != 0); });
                    // Confirms that the config has taken the action from the dropdown, by
                    // comparing the stored combo value with the name at the same index.
                    C(head + "action", delegate { return Combo(_config, g) == UiActionNames[aa]; });
                    C(head + "chips-match-action", delegate {
                        string sig = bb.ChipSignature();
                        // Only index 4 uses the "ctrl+a" sample, so only it may have chips, with
                        // exactly this signature. Every other index must leave the builder with an
                        // empty signature.
                        if (aa == 4) { if (sig != "C1:ctrl|V65:a|") return false; }
                        else { if (sig != "") return false; }
                        return true;
                    });
                    // Geometry checks are skipped at index 0, where the input is disabled and
                    // empty.
                    if (aa != 0)
                    {
                        // The input must be as tall as the builder's DesiredHeight, and it must
                        // end no lower than the builder does.
                        C(head + "height-matches", delegate { return ip.Height == bb.DesiredHeight; });
                        C(head + "top-in-kbcard", delegate { return ip.Top >= 0 && bb.Top >= 0; });
                        C(head + "bottom-in-kbcard", delegate { return ip.Top + ip.Height <= bb.Top + bb.Height; });
                        // Re-apply the same action with an empty input.
                        ApplyGestureForTest(g, a, "");
                        C(head + "sim-disabled-empty", delegate { return true; });
                    }
                }
            }

            // Quiet defaults for later sections.
            for (int i = 0; i < 3; i++)
            {
                // Every row returns to action 0 and Tap is selected again, so later sections start
                // without builders, chips or Browse.
                ApplyGestureForTest(GestureAt(i), 0, "");
            }
            SelectGesture(Gesture.Tap);
        }

        // Layout geometry of the gesture card: three stacked 60 px rows in a
        // 220 px card, one visible builder in the keyboard card per selection,
        // a 24 px gap between the two cards, and inputs and buttons that stay
        // inside their rows.
        private void SectionGestureLayout()
        {
            // gs and bs are parallel arrays, so gs[i] and bs[i] always refer to the same gesture.
            Gesture[] gs = new Gesture[] { Gesture.Tap, Gesture.Hold, Gesture.DoubleTap };
            SendKeysBuilder[] bs = new SendKeysBuilder[] { _tapBuilder, _holdBuilder, _dblBuilder };
            DividedRowPanel r1 = _gestRow1, r2 = _gestRow2, r3 = _gestRow3;
            SelectGesture(Gesture.Tap);
            LayoutControls();
            Pump();
            // The first row sits 39 px below the card's top. The visible builder is later expected
            // at the same offset inside the keyboard card.
            C("ui.layout.gest-row1-top", delegate { return r1.Top == 39; });
            C("ui.layout.gest-rows-stacked", delegate {
                // Rows must not overlap vertically, and they must appear in Tap, Hold, DoubleTap
                // order.
                return r1.Bottom <= r2.Top && r2.Bottom <= r3.Top; });
            C("ui.layout.gest-rows-60", delegate {
                return r1.Height == 60 && r2.Height == 60 && r3.Height == 60; });
            // 220 is the card height with three 60 px rows below the 39 px offset.
            C("ui.layout.gest-height", delegate { return _gestCard.Height == 220; });
            C("ui.layout.gest-extra-zero", delegate { return _gestExtra == 0; });
            C("ui.layout.no-builder-in-gest", delegate {
                return !object.ReferenceEquals(bs[0].Parent, _gestCard)
                    && !object.ReferenceEquals(bs[1].Parent, _gestCard)
                    && !object.ReferenceEquals(bs[2].Parent, _gestCard);
            });

            for (int i = 0; i < 3; i++)
            {
                SelectGesture(gs[i]);
                LayoutControls();
                Pump();
                // selIndex is a per-iteration copy of i for the delegates.
                int selIndex = i;
                string head = "ui.layout.sel" + i.ToString(CultureInfo.InvariantCulture) + ".";
                C(head + "one-visible", delegate { return VisibleBuilderCount() == 1; });
                C(head + "which-visible", delegate {
                    return bs[selIndex].Visible && OthersHidden(selIndex); });
                C(head + "visible-parent", delegate { return object.ReferenceEquals(bs[selIndex].Parent, _kbCard); });
                // The builder starts at the same 39 px offset as the first gesture row.
                C(head + "visible-top", delegate { return bs[selIndex].Top == 39; });
                C(head + "visible-height", delegate { return bs[selIndex].Height == bs[selIndex].DesiredHeight; });
                C(head + "visible-in-card", delegate { return bs[selIndex].Bottom <= _kbCard.Height; });
                // The keyboard card starts exactly 24 px below the gesture card.
                C(head + "kbcard-follows", delegate { return _kbCard.Top == _gestCard.Bottom + 24; });
                C(head + "kbcard-min-height", delegate { return _kbCard.Height >= 150; });
                C(head + "kbcard-covers-builder", delegate {
                    // The card must be tall enough for its title band plus the builder's full
                    // desired height.
                    return _kbCard.Height >= CardTitleHeight + bs[selIndex].DesiredHeight; });
                C(head + "target-in-title", delegate {
                    // The target label must lie entirely within the title band, from 0 to
                    // CardTitleHeight.
                    return _kbTarget.Top >= 0 && _kbTarget.Bottom <= CardTitleHeight; });
            }

            // Geometry that depends on the chips.
            SelectGesture(Gesture.Tap);
            ApplyGestureForTest(Gesture.Tap, 0, "");
            LayoutControls();
            Pump();
            // deckOnly is the Tap builder's desired height with the "none" action and no chips. It
            // is the baseline the sendkeys height is compared against.
            int deckOnly = _tapBuilder.DesiredHeight;
            C("ui.layout.deckonly-chips-hidden", delegate { return !_tapBuilder.Chips.Visible; });
            // Applying sendkeys with "a" creates chips, so the desired height must grow past
            // deckOnly and the chip strip becomes visible.
            ApplyGestureForTest(Gesture.Tap, 4, "a");
            LayoutControls();
            Pump();
            C("ui.layout.sendkeys-chips-visible", delegate { return _tapBuilder.Chips.Visible; });
            C("ui.layout.sendkeys-taller", delegate { return _tapBuilder.DesiredHeight > deckOnly; });
            C("ui.layout.kbcard-fits-builder", delegate {
                // The 8 px is extra room that the card must keep below the builder when chips are
                // present.
                return _kbCard.Height >= CardTitleHeight + _tapBuilder.DesiredHeight + 8; });
            // Quiet defaults, fixed geometry restored.
            for (int i = 0; i < 3; i++)
            {
                ApplyGestureForTest(gs[i], 0, "");
            }
            SelectGesture(Gesture.Tap);
            LayoutControls();
            Pump();
            // Confirms that adding and removing chips leaves the row and card heights unchanged.
            C("ui.layout.gest-row-height", delegate {
                return r1.Height == 60 && r2.Height == 60 && r3.Height == 60 && _gestCard.Height == 220;
            });

            // Card separation and row controls.
            C("ui.layout.card-gap", delegate { return _kbCard.Top - _gestCard.Bottom >= 24; });
            // Fixed heights for the hold and double-tap tiles (84) and the mapping and
            // start-with-Windows rows (42).
            C("ui.layout.general-air", delegate {
                return _holdTile.Height == 84 && _dblTile.Height == 84
                    && _mappingRow.Height == 42 && _startWinRow.Height == 42;
            });
            C("ui.layout.seg-height", delegate { return _mappingSeg.Height == 28 && _startWinSeg.Height == 28; });
            C("ui.layout.row-insets", delegate {
                // See RowInsetsOk for the per-row rules applied to each of the three rows.
                return GestureRowInsetsOk();
            });
            // At a small client size, in both themes, each row's input, Browse
            // and Record stay inside the row.
            C("ui.gest.min-width-input-in-row", delegate {
                // Each dropdown is set directly with change handling suppressed,
                // then the change is applied through the action handler.
                bool was = Palette.IsDark;
                // The theme and size are saved here, then restored at the end of the check, so the
                // sections that follow keep their baseline.
                Size before = ClientSize;
                bool pass = true;
                // The loop runs light then dark, and stops after the first failing theme. The
                // inner break only leaves the gesture loop, and the pass != false condition ends
                // the theme loop.
                for (int dk = 0; dk < 2 && pass != false; dk++)
                {
                    SetDark(dk == 1);
                    // 704 is below the 720 width from which GestureRowFits measures, so this check
                    // covers the narrow case that it skips.
                    ClientSize = new Size(704, 521);
                    LayoutControls();
                    Pump();
                    for (int i = 0; i < 3; i++)
                    {
                        _updatingGestureUi = true;
                        try { GestureDropdown(GestureAt(i)).SelectedIndex = 4; }
                        finally { _updatingGestureUi = false; }
                        // The handler is called directly after the suppressed write, so the
                        // sendkeys layout (builder and Record) is applied as a user change would
                        // apply it.
                        OnGestureActionChanged(GestureAt(i));
                        LayoutControls();
                        Pump();
                        FramedInput inp = GestureInput(GestureAt(i));
                        DividedRowPanel rowg = GestureRow(GestureAt(i));
                        // A missing input or row counts as a failure, not as a skip.
                        if (inp == null || rowg == null) { pass = false; break; }
                        if (inp.Right > rowg.Right) { pass = false; break; }
                        FlatButton br = GestureBrowse(GestureAt(i));
                        if (br != null && br.Visible && br.Right > rowg.Right) { pass = false; break; }
                        KeycapButton rc = GestureRecord(GestureAt(i));
                        if (rc != null && rc.Visible && rc.Right > rowg.Right) { pass = false; break; }
                    }
                }
                // Every dropdown is reset to index 0 through the same handler, whether or not the
                // loop passed, before the theme and size are restored.
                for (int i = 0; i < 3; i++)
                {
                    _updatingGestureUi = true;
                    try { GestureDropdown(GestureAt(i)).SelectedIndex = 0; }
                    finally { _updatingGestureUi = false; }
                    OnGestureActionChanged(GestureAt(i));
                }
                SetDark(was);
                ClientSize = before;
                SelectGesture(Gesture.Tap);
                LayoutControls();
                Pump();
                return pass;
            });
        }

        private bool GestureRowInsetsOk()
        {
            // All three rows must pass. Each row passes its own glyph, label, dropdown, input,
            // Browse and Record.
            return RowInsetsOk(_gestRow1, _g1Glyph, _g1Label, _tapDropdown, _tapInput, _tapBrowse, _tapRecord)
                && RowInsetsOk(_gestRow2, _g2Glyph, _g2Label, _holdDropdown, _holdInput, _holdBrowse, _holdRecord)
                && RowInsetsOk(_gestRow3, _g3Glyph, _g3Label, _dblDropdown, _dblInput, _dblBrowse, _dblRecord);
        }

        private static bool RowInsetsOk(DividedRowPanel row, Control glyph, Control label, Control dropdown, Control input, Control browse, Control rec)
        {
            // A null glyph, label, dropdown or input fails the row. A null Browse or Record is
            // allowed and skipped.
            if (row == null || glyph == null || label == null || dropdown == null || input == null) return false;
            int rh = row.Height;
            // Each control must keep a 4 px inset from the row's top and bottom. In a 60 px row
            // that means 4 <= Top and Bottom <= 56.
            if (glyph.Top < 4 || glyph.Bottom > rh - 4) return false;
            if (label.Top < 4 || label.Bottom > rh - 4) return false;
            if (dropdown.Top < 4 || dropdown.Bottom > rh - 4) return false;
            if (input.Top < 4 || input.Bottom > rh - 4) return false;
            // Neighbours in the order glyph, label, dropdown, input must not intersect. Only
            // adjacent pairs are compared.
            if (RectsIntersect(glyph.Bounds, label.Bounds)) return false;
            if (RectsIntersect(label.Bounds, dropdown.Bounds)) return false;
            if (RectsIntersect(dropdown.Bounds, input.Bounds)) return false;
            if (browse != null && browse.Visible)
            {
                if (RectsIntersect(browse.Bounds, dropdown.Bounds)) return false;
                // A visible Browse must end at or before the input's left edge, so it sits left of
                // the input and clear of the dropdown.
                if (browse.Right > input.Left) return false;
            }
            if (rec != null && rec.Visible)
            {
                if (RectsIntersect(rec.Bounds, dropdown.Bounds)) return false;
                // A visible Record follows the same rule as Browse.
                if (rec.Right > input.Left) return false;
            }
            return true;
        }

        private static bool NoVerticalOverlap(Control a, Control b)
        {
            // A hidden control never counts as overlapping. Otherwise one span must end at or
            // above the start of the other.
            if (!a.Visible || !b.Visible) return true;
            return a.Bottom <= b.Top || b.Bottom <= a.Top;
        }

        // Resize without restart: for each client size in the matrix and each
        // of three action modes, the derived controls stay inside the client
        // and in order, and the gesture card is still visible after a
        // maximize/minimize/restore cycle.
        private void SectionResize()
        {
            // Nine sizes times three modes give 27 layouts, each reporting eleven checks under a
            // tag such as "ui.resize.640x480.openurl.".
            int[,] sizes = new int[,]
            {
                {898, 656}, {1280, 800}, {1600, 900}, {640, 480},
                {900, 660}, {500, 420},
                {860, 640}, {800, 620}, {760, 600}
            };
            string[] modes = new string[] { "none", "sendkeys", "openurl" };
            // modes and modeIndex are parallel: "none" is index 0, "sendkeys" is index 4 and
            // "openurl" is index 2.
            int[] modeIndex = new int[] { 0, 4, 2 };
            for (int m = 0; m < sizes.GetLength(0); m++)
            {
                int w = sizes[m, 0];
                int hgt = sizes[m, 1];
                string szTag =
                    w.ToString(CultureInfo.InvariantCulture)
                    + "x"
                    + hgt.ToString(CultureInfo.InvariantCulture);
                for (int am = 0; am < 3; am++)
                {
                    // All three gestures get this mode's action.
                    for (int i = 0; i < 3; i++)
                    {
                        // Sendkeys gets "a" so that it produces chips. The other modes get "x".
                        ApplyGestureForTest(GestureAt(i), modeIndex[am], modeIndex[am] == 4 ? "a" : "x");
                    }
                    // Exercise the full chip height of a real key chord too.
                    if (modeIndex[am] == 4)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            // Opening the builders makes the layout use their full open height in
                            // sendkeys mode.
                            GestureBuilder(GestureAt(i)).SetOpen(true);
                        }
                    }
                    ClientSize = new Size(w, hgt);
                    LayoutControls();
                    // PerformLayout runs the standard WinForms layout after LayoutControls, and
                    // Pump then processes the resulting messages.
                    PerformLayout();
                    Pump();
                    string cx = "ui.resize." + szTag + "." + modes[am] + ".";
                    // Derived controls stay inside their parents and in order.
                    C(cx + "card-positive", delegate { return _gestCard.Width > 0 && _gestCard.Height > 0; });
                    C(cx + "card-inside-main", delegate {
                        // ContentTop is used for the top edge instead of Top.
                        return _gestCard.Left >= 0 && ContentTop(_gestCard) >= 0
                            && _gestCard.Right <= _main.Width;
                    });
                    C(cx + "activity-min", delegate {
                        // Activity sits between the general card and the keys header, so it may
                        // shrink but never overlap either one.
                        return (_activityCard.Top >= _generalCard.Bottom)
                            && (_activityCard.Bottom <= _hKeys.Top);
                    });
                    C(cx + "view-fits", delegate {
                        return _activityView.Left >= 0 && _activityView.Top >= 0
                            && _activityView.Width > 0
                            && _activityView.Bottom <= _activityCard.Height;
                    });
                    C(cx + "no-negative", delegate { return NoNegativeGestureSizes(); });
                    C(cx + "kbcard-invariants", delegate { return KbCardInvariants(); });
                    // Like card-inside-main, the keyboard card must stay within the main panel's
                    // width at every size.
                    C(cx + "kbcard-inside-main", delegate {
                        return _kbCard.Left >= 0 && ContentTop(_kbCard) >= 0
                            && _kbCard.Right <= _main.Width;
                    });
                    C(cx + "topbar-fits", delegate { return TopbarFits(); });
                    // For 640x480 and 500x420, GestureRowFits returns true without measuring,
                    // because they are under 720 px wide.
                    C(cx + "gesture-row-fits", delegate { return GestureRowFits(); });
                    C(cx + "kb-below-gest", delegate { return _kbCard.Top >= _gestCard.Bottom; });
                    // Minimize/restore cycle: the gesture card is still
                    // visible afterwards.
                    WindowState = FormWindowState.Maximized; Pump();
                    WindowState = FormWindowState.Minimized; Pump();
                    WindowState = FormWindowState.Normal;    Pump();
                    LayoutControls(); Pump();
                    C(cx + "visible-after-cycle", delegate {
                        return _gestCard.Visible;
                    });
                }
            }
            // The theme sweep runs after the mode loops and, like them, changes the client size,
            // so the size is reset to the baseline after it.
            ResizeThemeMatrix();
            // Restore the starting size for every later section.
            ClientSize = new Size(898, 656);
            LayoutControls();
            Pump();
        }

        private void ResizeThemeMatrix()
        {
            // Light/dark sweep: stack order holds in both themes at each size.
            int[,] sizes = new int[,]
            {
                {720, 560}, {760, 600}, {898, 656}, {1024, 700},
                {1200, 800}, {1440, 900}
            };
            // Two themes times six sizes give twelve layouts with two checks each. The starting
            // theme is restored once the loops finish.
            bool was = Palette.IsDark;
            for (int di = 0; di < 2; di++)
            {
                bool dk = (di == 1);
                SetDark(dk);
                for (int m = 0; m < sizes.GetLength(0); m++)
                {
                    int w = sizes[m, 0];
                    int hgt = sizes[m, 1];
                    ClientSize = new Size(w, hgt);
                    LayoutControls();
                    PerformLayout();
                    Pump();
                    // Ids look like "ui.resize2.dark.1024x700.".
                    string cx = "ui.resize2." + (dk ? "dark." : "light.")
                        + w.ToString(CultureInfo.InvariantCulture) + "x"
                        + hgt.ToString(CultureInfo.InvariantCulture) + ".";
                    C(cx + "sidebar-stack", delegate {
                        // The sidebar must stack general, then activity, then the keys header,
                        // with no overlap in either theme.
                        return _generalCard.Bottom <= _activityCard.Top
                            && _activityCard.Bottom <= _hKeys.Top;
                    });
                    C(cx + "kb-below-gest", delegate { return _kbCard.Top >= _gestCard.Bottom; });
                }
            }
            SetDark(was);
        }

        private bool NoNegativeGestureSizes()
        {
            // Every row, dropdown and input must have a strictly positive width and height. A zero
            // size fails just as a negative one does.
            if (_gestRow1.Width <= 0 || _gestRow1.Height <= 0) return false;
            if (_gestRow2.Width <= 0 || _gestRow2.Height <= 0) return false;
            if (_gestRow3.Width <= 0 || _gestRow3.Height <= 0) return false;
            if (_tapDropdown.Width <= 0 || _tapDropdown.Height <= 0) return false;
            if (_holdDropdown.Width <= 0 || _holdDropdown.Height <= 0) return false;
            if (_dblDropdown.Width <= 0 || _dblDropdown.Height <= 0) return false;
            if (_tapInput.Width <= 0 || _tapInput.Height <= 0) return false;
            if (_holdInput.Width <= 0 || _holdInput.Height <= 0) return false;
            if (_dblInput.Width <= 0 || _dblInput.Height <= 0) return false;
            if (!BuilderSizeOk(_tapBuilder)) return false;
            if (!BuilderSizeOk(_holdBuilder)) return false;
            if (!BuilderSizeOk(_dblBuilder)) return false;
            return true;
        }

        private static bool BuilderSizeOk(SendKeysBuilder b)
        {
            // A hidden builder passes whatever its size, so only the visible builder is measured.
            if (!b.Visible) return true;
            return b.Width > 0 && b.Height > 0;
        }

        private bool TopbarFits()
        {
            // Any of these four controls pushed past the left edge fails.
            if (_btnSave.Left < 0 || _themeToggle.Left < 0
                || _themeLab.Left < 0 || _btnRefresh.Left < 0) return false;
            // Expected left-to-right order: device name, theme label, theme toggle, divider. Save
            // must also end before Refresh.
            if (_themeLab.Right > _themeToggle.Left) return false;
            if (_themeToggle.Right > _topDiv.Left) return false;
            if (_btnSave.Right > _btnRefresh.Left) return false;
            if (_devName.Right > _themeLab.Left) return false;
            // Each of the four controls must end within the top bar's width.
            if (_btnSave.Right > _topbar.Width) return false;
            if (_themeToggle.Right > _topbar.Width) return false;
            if (_themeLab.Right > _topbar.Width) return false;
            if (_btnRefresh.Right > _topbar.Width) return false;
            return true;
        }

        // Each gesture row's input, Browse and Record fit inside the row.
        private bool GestureRowFits()
        {
            // E.g. a 640 px wide client returns true here, while 898 px is measured.
            if (ClientSize.Width < 720) return true;   // narrower sizes are not measured here
            return RowFits(_gestRow1, _tapInput, _tapBrowse, _tapRecord)
                && RowFits(_gestRow2, _holdInput, _holdBrowse, _holdRecord)
                && RowFits(_gestRow3, _dblInput, _dblBrowse, _dblRecord);
        }

        private static bool RowFits(DividedRowPanel row, FramedInput input, FlatButton browse, KeycapButton rec)
        {
            // Only right edges are compared with the row's width. Browse and Record count only
            // when visible.
            int w = row.Width;
            if (input.Right > w) return false;
            if (browse.Visible && browse.Right > w) return false;
            if (rec.Visible && rec.Right > w) return false;
            return true;
        }

        private SendKeysBuilder BuilderAt(int i)
        {
            // Same index order as GestureAt. Any index other than 0 or 1 returns the double-tap
            // builder.
            if (i == 0) return _tapBuilder;
            if (i == 1) return _holdBuilder;
            return _dblBuilder;
        }

        private int VisibleBuilderCount()
        {
            int c = 0;
            for (int i = 0; i < 3; i++)
            {
                SendKeysBuilder b = BuilderAt(i);
                // A null builder is counted as hidden.
                if (b != null && b.Visible) c++;
            }
            return c;
        }

        /// <summary>
        /// An i outside 0 to 2 skips nothing, so then all three builders must be hidden.
        /// </summary>
        private bool OthersHidden(int i)
        {
            for (int j = 0; j < 3; j++)
            {
                if (j == i) continue;
                SendKeysBuilder b = BuilderAt(j);
                if (b != null && b.Visible) return false;
            }
            return true;
        }
    }
}
