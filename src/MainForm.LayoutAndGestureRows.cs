/*
 * Lays out the form's fixed pixel geometry and drives the gesture editor, settings controls and
 * shortcut recording. LayoutControls is the single layout pass: it places the top bar, then the
 * sidebar cards, then the main column. Each scrolled panel is flowed at scroll 0, its scroll
 * extent is set, and it is flowed again before the saved offset is restored and the custom
 * scrollbars are synced. Each gesture row joins a dropdown, an input, a browse or record button
 * and a builder; ApplyBuilderState pushes the dropdown's type into all of them and relayouts. The
 * _loadingUi and _updatingGestureUi flags mark changes made by code rather than by the user.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

namespace KeyPress
{
    internal partial class MainForm : Form
    {
        private void OnFormResize(object sender, EventArgs e)
        {
            // Every resize reruns the full layout; the _inLayout guard absorbs nested calls.
            LayoutControls();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The first layout is run once the form is shown, so it uses the final client size.
            LayoutControls();
        }

        private void LayoutControls()
        {
            // A call made while a pass is already running returns at once. Methods reached from
            // here, and handlers reacting to the bounds and scroll changes made below, therefore
            // cannot restart the layout halfway through.
            if (_inLayout)
            {
                return;
            }
            // The finally block clears the flag on every exit, including the early return for a
            // zero-sized client area.
            _inLayout = true;
            try
            {
                int cw = ClientSize.Width;
                int ch = ClientSize.Height;
                // A minimized or not yet sized form reports a zero client size; nothing is placed
                // then.
                if (cw <= 0 || ch <= 0)
                {
                    return;
                }

                // ---------------- Top bar (48 px) ----------------
                _topbar.Width = cw;
                // Buttons are chained from the right edge inward, so the top bar width must be set
                // first.
                LayoutTopBar(cw);

                // ---------------- Sidebar ----------------
                _sidebar.Height = Math.Max(0, ch - 48);
                // LayoutSidebar keeps and restores its own scroll offset.
                LayoutSidebar();

                // ---------------- Main column ----------------
                _sidebar.HideNativeScrollBar();
                // The main column starts 264 px from the left, beside the sidebar, and 48 px down,
                // under the top bar. Its size is the rest of the client area, floored at 0.
                _main.Left = 264;
                _main.Top = 48;
                _main.Width = Math.Max(0, cw - 264);
                _main.Height = Math.Max(0, ch - 48);

                // Capture offset BEFORE laying out at scroll position 0: cards are
                // placed in unscrolled coordinates.
                int mainW = _main.Width;
                int mainH = _main.Height;
                // AutoScrollPosition reports the offset as a negative Y, so negating it gives the
                // scroll distance in pixels. Any negative result is treated as 0.
                int savedScroll = -_main.AutoScrollPosition.Y;
                if (savedScroll < 0) savedScroll = 0;

                if (_main.AutoScrollPosition.Y != 0)
                {
                    _main.AutoScrollPosition = new Point(0, 0);
                }

                // The first pass sets the scroll extent. Its height can differ from the second
                // pass if that assignment changes the client width.
                int contentHeight = LayoutMainColumn(mainW, mainH);
                _main.AutoScrollMinSize = new Size(0, Math.Max(0, contentHeight));

                // Setting AutoScrollMinSize can show/hide the native scrollbar and
                // change the client area width — re-measure and re-flow before
                // clamping/restoring the offset. Hide the native bar again afterwards
                // in case the assignment just re-showed it.
                _main.HideNativeScrollBar();
                if (_main.AutoScrollPosition.Y != 0)
                {
                    _main.AutoScrollPosition = new Point(0, 0);
                }
                contentHeight = LayoutMainColumn(mainW, mainH);
                // The restored offset is clamped to the new extent. For example, with content 900
                // px high, a 600 px viewport and a saved offset of 450, maxScroll is 300, so the
                // view lands at 300.
                int maxScroll = Math.Max(0, contentHeight - _main.ClientSize.Height);
                int offset = savedScroll;
                if (offset > maxScroll) offset = maxScroll;
                // The position is only assigned when it differs, which avoids a scroll event that
                // changes nothing.
                if (offset != -_main.AutoScrollPosition.Y)
                {
                    _main.AutoScrollPosition = new Point(0, offset);
                }

                // ---------------- Toast ----------------
                if (_toast != null && _toast.Visible)
                {
                    // The toast is centered horizontally and sits 62 px above the bottom edge,
                    // clamped to 0 on both axes. For example, with a 600 px high client area its
                    // top is 538.
                    int tx = (cw - _toast.Width) / 2;
                    _toast.Left = tx < 0 ? 0 : tx;
                    int ty = ch - 26 - 36;
                    _toast.Top = ty < 0 ? 0 : ty;
                }

                // AutoScrollMinSize changes re-show the native scrollbars — keep them hidden
                _main.HideNativeScrollBar();
                _sidebar.HideNativeScrollBar();
                // Syncing comes last, so the custom bars read the final extent and offset of both
                // panels.
                SyncCustomScrollbars();
            }
            finally
            {
                _inLayout = false;
            }
        }

        /// <summary>
        /// Drives the custom flat scrollbars from the hidden native scrollbars.
        /// Applies through <see cref="_scrollSync"/> so the reactive thumb→scroll
        /// path doesn't re-enter.
        /// </summary>
        private void SyncCustomScrollbars()
        {
            // The previous flag value is restored rather than cleared, so a caller that had
            // already set _scrollSync still sees it set afterwards.
            bool was = _scrollSync;
            _scrollSync = true;
            try
            {
                SyncOneScrollbar(_mainScroll, _main);
                SyncOneScrollbar(_sideScroll, _sidebar);
            }
            finally
            {
                _scrollSync = was;
            }
        }

        /// <summary>
        /// Shows the bar only when the panel is larger than 24 px on both axes and the content is
        /// taller than the viewport. The bar is then sized and its range and value are set from the
        /// panel's scroll extent and offset.
        /// </summary>
        private void SyncOneScrollbar(FlatScrollBar bar, System.Windows.Forms.ScrollableControl panel)
        {
            if (bar == null || panel == null) { return; }
            int cw = panel.ClientSize.Width;
            int ch = panel.ClientSize.Height;
            int contentHeight = panel.AutoScrollMinSize.Height;
            // The range is how far the content can scroll. For example, 1000 px of content in a
            // 400 px viewport gives a range of 600, a Maximum of 600, a LargeChange of 400 and a
            // bar height of 388.
            int range = contentHeight - ch;
            bool needs = cw > 24 && ch > 24 && range > 0;

            bar.Visible = needs;
            if (!needs) { return; }

            int scrollY = -panel.AutoScrollPosition.Y;
            if (scrollY < 0) scrollY = 0;

            bar.Left = Math.Max(0, cw - 10);
            // The bar follows the current scroll offset plus a 6 px inset, and sits 10 px in from
            // the right edge as an 8 px strip.
            bar.Top = scrollY + 6;
            bar.Width = 8;
            int h = ch - 12;
            // The bar height is the viewport height less 12 px of insets, but never below 20 px.
            if (h < 20) h = 20;
            bar.Height = h;

            bar.Minimum = 0;
            bar.Maximum = range;
            bar.LargeChange = Math.Max(1, ch);

            int val = scrollY;
            // The value is clamped to the range, so a stale offset cannot push Value past Maximum.
            if (val > range) val = range;
            bool was = _scrollSync;
            _scrollSync = true;
            // The Value assignment is wrapped in _scrollSync, so the bar's change path treats it
            // as sync rather than as a user drag.
            if (bar.Value != val) bar.Value = val;
            _scrollSync = was;
        }

        /// <summary>
        /// Places the top bar's controls right to left. Each control's Left is taken from the
        /// control to its right, minus the gap, and every Left is floored at 0.
        /// </summary>
        private void LayoutTopBar(int cw)
        {
            const int right = 16;   // .topbar padding: 0 16px
            const int gap = 8;      // .topbar gap: 8

            _btnRefresh.Left = Math.Max(0, cw - right - _btnRefresh.Width);
            _btnSave.Left = Math.Max(0, _btnRefresh.Left - gap - _btnSave.Width);
            _topDiv.Left = Math.Max(0, _btnSave.Left - gap - 1);

            // The theme toggle is sized to its preferred width first, because the label to its
            // left is positioned from the toggle's Left.
            int toggleW = _themeToggle.GetPreferredSize(Size.Empty).Width;
            _themeToggle.Width = toggleW;
            _themeToggle.Left = Math.Max(0, _topDiv.Left - gap - toggleW);
            _themeLab.Left = Math.Max(0, _themeToggle.Left - gap - _themeLab.Width);

            // The device name takes the space left of the theme label, less 34 px and the gap, but
            // never less than 60 px. The subtitle matches its width.
            _devName.Width = Math.Max(60, _themeLab.Left - 34 - gap);
            _devSub.Width = _devName.Width;

            _btnRefresh.Top = 6;
            _btnSave.Top = 6;
            _topDiv.Top = 9;
            _topDiv.Height = 30;
            _topDiv.Width = 1;
            _themeToggle.Top = 6;
            _themeToggle.Height = 30;
            _themeLab.Top = 16;
        }

        /// <summary>
        /// Stacks the General card's rows and tiles from y = 42 and returns the card's full inner
        /// height. The heights 46, 52, 84 and 84, an 8 px spacer, 42, 42 and 4 px of padding end at
        /// 404, so the method returns 405.
        /// </summary>
        private int LayoutGeneralCard()
        {
            // 229 px is the card's inner width: the 231 px card used in ApplySidebarBounds less a
            // 1 px border on each side.
            const int iw = 229;
            int y = 42;
            _detectRow.Bounds = new Rectangle(1, y, iw, 46);
            y += 46;
            _kbRow.Bounds = new Rectangle(1, y, iw, 52);
            y += 52;
            _holdTile.Bounds = new Rectangle(1, y, iw, 84);
            y += 84;
            _dblTile.Bounds = new Rectangle(1, y, iw, 84);
            y += 84;
            y += 8;

            _mappingRow.Bounds = new Rectangle(1, y, iw, 42);
            y += 42;
            _startWinRow.Bounds = new Rectangle(1, y, iw, 42);
            y += 42;
            y += 4;  // card's own bottom padding

            // ---- Internal placements (inside the rows / tiles) ----
            const int pad = 10;

            // The coordinates from here on are relative to each row or tile, not to the card.
            _btnDetect.Bounds = new Rectangle(pad, 8, iw - pad * 2, 30);

            // Keyboard row: select grows flush to the right edge
            _devices.Bounds = new Rectangle(pad, 11, iw - 56, 30);
            _kbPlus.Bounds = new Rectangle(iw - 40, 11, 30, 30);

            // Both timing tiles share one grid: a 56 px graphic on the left, and the label,
            // stepper and caption in a 145 px column starting at x = 72.
            _holdRing.Bounds = new Rectangle(8, 14, 56, 56);
            _holdLabel.Bounds = new Rectangle(72, 12, 145, 16);
            _holdStepper.Bounds = new Rectangle(72, 32, 145, 30);
            _holdCaption.Bounds = new Rectangle(72, 66, 145, 15);

            _dblGlyph.Bounds = new Rectangle(8, 14, 56, 56);
            _dblLabel.Bounds = new Rectangle(72, 12, 145, 16);
            _dblStepper.Bounds = new Rectangle(72, 32, 145, 30);
            _dblCaption.Bounds = new Rectangle(72, 66, 145, 15);

            // Segmented controls — flush against the right padding edge
            _mappingSeg.Height = 28;
            // Each segmented control is right-aligned 10 px from the row edge and centered
            // vertically in the 42 px row. For example, a 28 px high control gets Top = 7.
            _mappingSeg.Left = Math.Max(0, iw - _mappingSeg.Width - 10);
            _mappingSeg.Top = (42 - _mappingSeg.Height) / 2;

            _startWinSeg.Height = 28;
            _startWinSeg.Left = Math.Max(0, iw - _startWinSeg.Width - 10);
            _startWinSeg.Top = (42 - _startWinSeg.Height) / 2;

            _mappingLabel.Top = (42 - _mappingLabel.Height) / 2;
            _startWinLabel.Top = (42 - _startWinLabel.Height) / 2;
            // The labels are laid out after the segments, because LayoutRowLabel is given the
            // segment beside each label.
            LayoutRowLabel(_mappingLabel, _mappingSeg);
            LayoutRowLabel(_startWinLabel, _startWinSeg);

            return y + 1;
        }

        /// <summary>
        /// Lays out the sidebar's three stacked sections. Each card's height depends on whether it
        /// is expanded, and the sidebar's scroll offset is kept across the relayout.
        /// </summary>
        private void LayoutSidebar()
        {
            // Measure at scroll position 0 — card rows use sidebar-scrolled
            // coordinates and would otherwise stack under stale assumptions.
            int savedScroll = -_sidebar.AutoScrollPosition.Y;
            if (savedScroll < 0) savedScroll = 0;
            if (_sidebar.AutoScrollPosition.Y != 0)
            {
                _sidebar.AutoScrollPosition = new Point(0, 0);
            }

            // The General card's inner layout is always computed, even when the card is collapsed
            // to its title height.
            int genInnerH = LayoutGeneralCard();
            int genH = _generalExpanded ? genInnerH : CardTitleHeight;
            // Cards start 16 px from the top with 14 px between them. For example, an expanded
            // General card of 405 gives top1 = 435; an expanded Activity card of 150 then gives
            // top2 = 599.
            int top1 = 16 + genH + 14;

            int actH = _activityExpanded ? 150 : CardTitleHeight;
            int top2 = top1 + actH + 14;

            ApplySidebarBounds(genH, top1, actH, top2);

            // This mirrors the bottom of the hint in ApplySidebarBounds: the 34 px header offset,
            // the 150 px list, a 6 px gap, the 15 px hint and a 16 px bottom margin. With top2 =
            // 599 it gives 820.
            int keysBottom = top2 + 34 + 150 + 6 + 15 + 16;
            _sidebar.AutoScrollMinSize = new Size(0, Math.Max(0, keysBottom));

            // Setting AutoScrollMinSize can show/hide the native scrollbar and change
            // the client width, which would leave child bounds measured against a
            // stale width — re-flow at scroll 0 and restore the offset.
            if (_sidebar.AutoScrollPosition.Y != 0)
            {
                _sidebar.AutoScrollPosition = new Point(0, 0);
            }
            ApplySidebarBounds(genH, top1, actH, top2);

            // The saved offset is clamped to the new maximum before it is restored, as in
            // LayoutControls.
            int sideMax = Math.Max(0, keysBottom - _sidebar.ClientSize.Height);
            if (savedScroll > sideMax) savedScroll = sideMax;
            if (savedScroll != -_sidebar.AutoScrollPosition.Y)
            {
                _sidebar.AutoScrollPosition = new Point(0, savedScroll);
            }
        }

        /// <summary>
        /// Places the sidebar controls for the heights and tops computed in LayoutSidebar. It is
        /// safe to call twice in one pass, because it only assigns bounds.
        /// </summary>
        private void ApplySidebarBounds(int genH, int actTop, int actH, int keysTop)
        {
            _generalCard.Bounds = new Rectangle(16, 16, 231, genH);
            // Each collapse toggle sits 36 px in from its card's right edge, so it follows the
            // card's width.
            _generalToggle.Bounds = new Rectangle(_generalCard.Width - 36, 6, 28, 26);

            _activityCard.Bounds = new Rectangle(16, actTop, 231, actH);
            _activityToggle.Bounds = new Rectangle(_activityCard.Width - 36, 6, 28, 26);
            // The inner controls of a collapsed Activity card are left where they were.
            if (_activityExpanded)
            {
                const int footH = 34;
                // The list fills the card below the title, above the 34 px footer, less 2 px of
                // border, and is floored at 0. For example, with actH = 150 and a title height of
                // 39 it is 75 px high.
                int viewH = Math.Max(0, actH - 2 - CardTitleHeight - footH);
                _activityView.Bounds = new Rectangle(1, 39, _activityCard.Width - 2, viewH);
                _activityFoot.Bounds = new Rectangle(1, actH - footH, _activityCard.Width - 2, footH);
                _btnClear.Bounds = new Rectangle(_activityCard.Width - 8 - 52, 4, 52, 26);
            }

            _hKeys.Bounds = new Rectangle(16, keysTop, 231, 28);
            // The add button ends at x = 247, flush with the right edge of the 231 px header that
            // starts at 16.
            _addKeyBtn.Bounds = new Rectangle(162, keysTop + 1, 85, 26);
            _keysView.Bounds = new Rectangle(16, keysTop + 34, 231, 150);
            _hint.Bounds = new Rectangle(16, keysTop + 34 + 150 + 6, 231, 15);
        }

        /// <summary>
        /// Lays out the main column in unscrolled coordinates and returns the content height. That
        /// height is the keyboard card's bottom plus a 24 px margin, and LayoutControls uses it as
        /// the scroll extent.
        /// </summary>
        private int LayoutMainColumn(int mainW, int mainH)
        {
            const int margin = 22;

            // Detail header: Remove button pinned right, title block between.
            _removeBtn.Left = Math.Max(0, mainW - 104 - margin);
            int titleWidth = _removeBtn.Left - 16 - 130;
            if (titleWidth < 60) titleWidth = 60;
            int maxTitle = mainW - margin - 130;
            // The 60 px floor is applied first and the cap second, so on a very narrow column the
            // cap decides the width. For example, with mainW = 800, Remove sits at 674 and the
            // title is 528 px wide, under the cap of 648.
            if (titleWidth > maxTitle) titleWidth = maxTitle;
            _detailTitle.Width = titleWidth;
            _detailSub.Width = titleWidth;
            _testHint.Width = titleWidth;

            // Cards span the column with 22 px margins on each side, but are never narrower than
            // 200 px.
            int cardW = Math.Max(200, mainW - 44);
            _gestCard.Width = cardW;
            _hGestures.Width = cardW;
            _hGestures.Top = 120;
            _gestCard.Top = 116;

            int iw = cardW - 2;
            _gestRow1.Width = iw;
            _gestRow2.Width = iw;
            _gestRow3.Width = iw;
            LayoutGestureRow(_tapInput, _tapBrowse, _tapRecord, iw);
            LayoutGestureRow(_holdInput, _holdBrowse, _holdRecord, iw);
            LayoutGestureRow(_dblInput, _dblBrowse, _dblRecord, iw);
            // LayoutGestureSection sets the gesture card's height, which the keyboard card's Top
            // below depends on.
            LayoutGestureSection(cardW);

            _kbCard.Left = 22;
            _kbCard.Width = cardW;
            // The gesture card is 220 px high with three rows, so the keyboard card normally
            // starts at 116 + 220 + 24 = 360.
            _kbCard.Top = _gestCard.Bottom + 24;

            SendKeysBuilder vb = VisibleGestureBuilder();
            int builderH = 0;
            // Only the builder for the selected gesture is visible. With none visible, the card
            // keeps its 150 px minimum height.
            if (vb != null)
            {
                int bw = _kbCard.Width - 2;
                if (bw < 40) bw = 40;
                vb.Width = bw;
                builderH = vb.DesiredHeight;
            }
            // The card is tall enough for its title, the builder's desired height and 8 px of
            // padding, but at least 150 px.
            int kbH = CardTitleHeight + builderH + 8;
            if (kbH < 150) kbH = 150;
            _kbCard.Height = kbH;
            if (vb != null)
            {
                vb.Bounds = new Rectangle(1, 39, _kbCard.Width - 2, builderH);
            }

            _kbTarget.Bounds = new Rectangle(92, 8, Math.Max(60, _kbCard.Width - 92 - 14), 22);

            int contentHeight = _kbCard.Bottom + 24;
            if (contentHeight < 0) contentHeight = 0;
            return contentHeight;
        }

        /// <summary>
        /// Copies the stored configuration into the controls. _loadingUi is set meanwhile, so the
        /// change handlers below skip saving and engine changes while the values are assigned.
        /// </summary>
        private void LoadConfigIntoUi()
        {
            _loadingUi = true;
            try
            {
                // Stored timings are clamped to the ranges the handlers enforce: 100–2000 ms for
                // hold and 100–1000 ms for double tap. For example, a stored HoldMs of 50 shows as
                // 100.
                _holdStepper.Value = Math.Max(100, Math.Min(2000, _config.HoldMs));
                _dblStepper.Value = Math.Max(100, Math.Min(1000, _config.DoubleTapMs));
                _holdRing.Value = _holdStepper.Value;
                _dblGlyph.Value = _dblStepper.Value;
                UpdateTimingCaptions();

                // For both segmented controls, index 1 means on and index 0 means off.
                _startWinSeg.SelectedIndex = _config.StartWithWindows ? 1 : 0;
                _mappingSeg.SelectedIndex = _config.Enabled ? 1 : 0;
                if (_themeToggle != null)
                {
                    // The theme is applied silently, so loading the configuration does not count
                    // as a user toggle.
                    _themeToggle.SetModeSilent(_dark ? ThemeMode.Dark : ThemeMode.Light);
                }
                RebuildKeysView();
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Writes both timing captions with the invariant culture, so the decimal separator is
        /// always a dot. Hold shows one decimal, so 1500 ms reads 1.5 s. Double tap shows up to two
        /// decimals, so 250 ms reads 0.25 s and 300 ms reads 0.3 s.
        /// </summary>
        private void UpdateTimingCaptions()
        {
            float holdSeconds = _holdStepper.Value / 1000f;
            _holdCaption.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Fires at {0:0.0} s", holdSeconds);
            float dblSeconds = _dblStepper.Value / 1000f;
            _dblCaption.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Taps within {0:0.0#} s", dblSeconds);
        }

        /// <summary>
        /// Keeps the graphics and captions in step with the steppers at all times. It saves only
        /// user changes, and undoes the change if the save fails.
        /// </summary>
        private void OnTimingChanged()
        {
            _holdRing.Value = _holdStepper.Value;
            _dblGlyph.Value = _dblStepper.Value;
            UpdateTimingCaptions();
            // While the configuration is being loaded, only the visuals are refreshed.
            if (_loadingUi)
            {
                return;
            }
            int newHold = Math.Max(100, Math.Min(2000, _holdStepper.Value));
            int newDbl = Math.Max(100, Math.Min(1000, _dblStepper.Value));
            // A change that clamps back to the stored values is ignored, which avoids a save and
            // an engine restart.
            if (newHold == _config.HoldMs && newDbl == _config.DoubleTapMs)
            {
                return;
            }
            int oldHold = _config.HoldMs;
            int oldDbl = _config.DoubleTapMs;
            _config.HoldMs = newHold;
            _config.DoubleTapMs = newDbl;
            // The new values are written into _config before saving, because SaveConfig is given
            // only a reason string. They are reverted if it fails.
            if (!SaveConfig("timing"))
            {
                _config.HoldMs = oldHold;
                _config.DoubleTapMs = oldDbl;
                // The steppers are restored under _loadingUi, so a change handler that reaches
                // this method returns early instead of saving again.
                _loadingUi = true;
                try
                {
                    _holdStepper.Value = oldHold;
                    _dblStepper.Value = oldDbl;
                    _holdRing.Value = _holdStepper.Value;
                    _dblGlyph.Value = _dblStepper.Value;
                    UpdateTimingCaptions();
                }
                finally
                {
                    _loadingUi = false;
                }
                return;
            }
            // The engine is restarted only after a successful save, so it picks up the new
            // timings.
            RestartEngine();
        }

        private void OnEnabledChanged()
        {
            if (_loadingUi)
            {
                return;
            }
            // The segment's selected index 1 means mapping on.
            bool desired = _mappingSeg.SelectedIndex == 1;
            // When nothing changed, only the enable UI is refreshed.
            if (desired == _config.Enabled)
            {
                UpdateEnableUi();
                return;
            }
            if (!desired)
            {
                // Turning off stops the engine and the watchdog before the flag is cleared and
                // saved.
                TryStopEngine();
                StopWatchdog();
                _config.Enabled = false;
                SaveConfig("mapping-off");
                UpdateEnableUi();
                LogLine("Mapping off");
            }
            else
            {
                // Turning on records and saves the flag before starting the engine. If the start
                // fails, the watchdog is started.
                _config.Enabled = true;
                SaveConfig("mapping-on");
                TryStartEngine();
                if (!_engineStarted)
                {
                    StartWatchdog();
                }
                UpdateEnableUi();
                LogLine("Mapping on");
            }
        }

        private void OnRunAtStartChanged()
        {
            if (_loadingUi)
            {
                return;
            }
            // The setting is saved before the registry is touched, so a registry failure leaves
            // the saved choice in place.
            _config.StartWithWindows = _startWinSeg.SelectedIndex == 1;
            SaveConfig("start-with-windows");
            try
            {
                // The per-user Run key is opened writable. When the key is missing, nothing is
                // changed.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (key != null)
                    {
                        if (_config.StartWithWindows)
                        {
                            // The executable path is wrapped in quotes, so a path with spaces is
                            // read as one command.
                            key.SetValue("KeyPress", "\"" + Application.ExecutablePath + "\"");
                        }
                        else
                        {
                            // Passing false makes the delete quiet when the value is already
                            // absent.
                            key.DeleteValue("KeyPress", false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry errors are logged, not thrown.
                LogLine("Run-key error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads the key list from the configuration and keeps the current selection by KeyId,
        /// with -1 when nothing is selected, then refreshes the detail pane.
        /// </summary>
        private void RebuildKeysView()
        {
            int selectedKey = -1;
            if (_keysView.SelectedMapping != null)
            {
                selectedKey = _keysView.SelectedMapping.KeyId;
            }
            _keysView.SetMappings(_config.Mappings, selectedKey);
            UpdateKeyDetail();
        }

        /// <summary>
        /// Fills the detail header and the three gesture rows from the selected mapping, or resets
        /// them when no key is selected. It then refreshes the builder of the selected gesture.
        /// </summary>
        private void UpdateKeyDetail()
        {
            KeyMapping current = _keysView.SelectedMapping;
            if (current == null)
            {
                _bigKey.KeyLabel = "";
                _detailTitle.Text = "No key selected";
                _detailSub.Text = "Nothing assigned yet";
                _removeBtn.Inactive = true;
                // _updatingGestureUi is held true while the rows are filled in code.
                _updatingGestureUi = true;
                try
                {
                    // The input limits are reset to the caps for the "none" type before the text
                    // is cleared.
                    ApplyGestureInputLimit(_tapInput, "none");
                    ApplyGestureInputLimit(_holdInput, "none");
                    ApplyGestureInputLimit(_dblInput, "none");
                    _tapDropdown.SelectedIndex = 0;
                    _tapInput.Text = "";
                    _tapInput.Enabled = false;
                    _holdDropdown.SelectedIndex = 0;
                    _holdInput.Text = "";
                    _holdInput.Enabled = false;
                    _dblDropdown.SelectedIndex = 0;
                    _dblInput.Text = "";
                    _dblInput.Enabled = false;
                    ApplyBuilderState(Gesture.Tap);
                    ApplyBuilderState(Gesture.Hold);
                    ApplyBuilderState(Gesture.DoubleTap);
                }
                finally
                {
                    _updatingGestureUi = false;
                }
                UpdateKbTarget();
                // The selected gesture's builder state is applied again once the flag is cleared.
                if (GestureBuilder(_selectedGesture) != null)
                {
                    ApplyBuilderState(_selectedGesture);
                }
                return;
            }
            _removeBtn.Inactive = false;
            _bigKey.KeyLabel = current.KeyName;
            _detailTitle.Text = current.KeyName;
            int assigned = 0;
            // A gesture counts as assigned when its action exists and its type is not "none". For
            // example, Tap set to openapp with Hold and DoubleTap set to none gives "1 of 3
            // gestures assigned".
            if (current.Tap != null && current.Tap.Type != "none") assigned++;
            if (current.Hold != null && current.Hold.Type != "none") assigned++;
            if (current.DoubleTap != null && current.DoubleTap.Type != "none") assigned++;
            _detailSub.Text = assigned > 0
                ? assigned + " of 3 gestures assigned" : "Nothing assigned yet";

            _updatingGestureUi = true;
            try
            {
                SetGestureRow(Gesture.Tap, current.Tap, _tapDropdown, _tapInput, _tapBrowse);
                SetGestureRow(Gesture.Hold, current.Hold, _holdDropdown, _holdInput, _holdBrowse);
                SetGestureRow(Gesture.DoubleTap, current.DoubleTap, _dblDropdown, _dblInput, _dblBrowse);
            }
            finally
            {
                _updatingGestureUi = false;
            }
            UpdateKbTarget();
            if (GestureBuilder(_selectedGesture) != null)
            {
                ApplyBuilderState(_selectedGesture);
            }
        }

        /// <summary>
        /// Shows one gesture's stored action in its row: dropdown index, input limit and text, and
        /// enabled state. ApplyBuilderState then updates the builder and buttons for that gesture.
        /// </summary>
        private void SetGestureRow(
            Gesture g,
            ActionDef action,
            DropdownBox dd,
            FramedInput input,
            FlatButton browse)
        {
            string type = action != null ? action.Type : "none";
            string value = action != null ? action.Value : "";
            int index = 0;
            // These indices must match TypeForIndex and SetGesturePlaceholder. An unknown or null
            // type falls back to index 0, which is none.
            if (type == "openapp") { index = 1; }
            else if (type == "openurl") { index = 2; }
            else if (type == "typetext") { index = 3; }
            else if (type == "sendkeys") { index = 4; }

            dd.SelectedIndex = index;
            // The limit is set before the text. MaxLength limits only user typing, so the stored
            // value is cut to the same cap by TruncateActionValue.
            ApplyGestureInputLimit(input, type);
            if (type == "none")
            {
                input.Text = "";
                input.Enabled = false;
            }
            else
            {
                // Launch targets are shown without surrounding whitespace or quotes.
                string display = IsLaunchType(type) ? NormalizeLaunchText(value) : value;
                input.Text = TruncateActionValue(display, type);
                input.Enabled = true;
            }
            ApplyBuilderState(g);
        }

        /// <summary>
        /// Sets the hint text for a dropdown index. The indices follow TypeForIndex; any other
        /// index clears the placeholder.
        /// </summary>
        private static void SetGesturePlaceholder(FramedInput input, int index)
        {
            if (index == 1) { input.Placeholder = "C:\\Program Files\\App\\app.exe"; }
            else if (index == 2) { input.Placeholder = "https://"; }
            else if (index == 3) { input.Placeholder = "Text to type"; }
            else if (index == 4) { input.Placeholder = "e.g. win+a; wait 700; enter"; }
            else { input.Placeholder = ""; }
        }

        /// <summary>
        /// Per-action-type input caps: launch targets 2048, sendkeys/type text 16384.
        /// </summary>
        private static int MaxLengthForAction(string type)
        {
            // Every type other than the two launch types, including "none", gets the text cap.
            if (type == "openapp" || type == "openurl")
            {
                return ActionRunner.MaxLaunchLength;
            }
            return ActionRunner.MaxTextLength;
        }

        /// <summary>
        /// Cuts a value to its type's cap. Null or empty input returns an empty string. For
        /// example, a 3000-character openurl value is cut to the launch cap.
        /// </summary>
        private static string TruncateActionValue(string value, string type)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            int max = MaxLengthForAction(type);
            if (value.Length <= max)
            {
                return value;
            }
            return value.Substring(0, max);
        }

        /// <summary>
        /// The cap is applied to the inner text box, which is what the user types into. Without an
        /// inner box nothing is changed.
        /// </summary>
        private static void ApplyGestureInputLimit(FramedInput input, string type)
        {
            if (input == null || input.InnerTextBox == null)
            {
                return;
            }
            input.InnerTextBox.MaxLength = MaxLengthForAction(type);
        }

        private static bool IsLaunchType(string type)
        {
            return type == "openapp" || type == "openurl";
        }

        /// <summary>
        /// Trims whitespace and strips one surrounding quote pair.
        /// </summary>
        private static string NormalizeLaunchText(string value)
        {
            if (value == null)
            {
                return "";
            }
            string v = value.Trim();
            // Only one outer quote pair is removed. For example, `  "C:\a b\x.exe" ` becomes C:\a
            // b\x.exe, while a lone quote character is left alone.
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"')
            {
                v = v.Substring(1, v.Length - 2).Trim();
            }
            return v;
        }

        private static void SetBrowseVisible(FlatButton browse, bool visible)
        {
            // Visible is only assigned when it changes.
            if (browse != null && browse.Visible != visible)
            {
                browse.Visible = visible;
            }
        }

        /// <summary>
        /// The browse and record buttons share the slot at x = 244. The input starts after
        /// whichever is visible, with record taking priority, and stretches to 16 px from the row's
        /// right edge with a 40 px minimum. For example, in a 700 px row with record visible, the
        /// input starts at 328 and is 356 px wide.
        /// </summary>
        private static void LayoutGestureRow(FramedInput input, FlatButton browse, KeycapButton rec, int rowW)
        {
            if (browse != null)
            {
                browse.Bounds = new Rectangle(244, input.Top, 66, 32);
            }
            if (rec != null)
            {
                rec.Bounds = new Rectangle(244, input.Top, 76, 32);
            }

            int left = 244;
            int actionWidth = 0;
            if (rec != null && rec.Visible)
            {
                actionWidth = 76;
            }
            else if (browse != null && browse.Visible)
            {
                actionWidth = 66;
            }
            input.Left = left + (actionWidth > 0 ? actionWidth + 8 : 0);
            int iw = rowW - input.Left - 16;
            if (iw < 40) iw = 40;
            input.Width = iw;
        }

        /// <summary>
        /// The gesture lookup helpers below all treat any value other than Tap or Hold as
        /// DoubleTap.
        /// </summary>
        private DropdownBox GestureDropdown(Gesture g)
        {
            if (g == Gesture.Tap) { return _tapDropdown; }
            if (g == Gesture.Hold) { return _holdDropdown; }
            return _dblDropdown;
        }

        private FramedInput GestureInput(Gesture g)
        {
            if (g == Gesture.Tap) { return _tapInput; }
            if (g == Gesture.Hold) { return _holdInput; }
            return _dblInput;
        }

        private SendKeysBuilder GestureBuilder(Gesture g)
        {
            if (g == Gesture.Tap) { return _tapBuilder; }
            if (g == Gesture.Hold) { return _holdBuilder; }
            return _dblBuilder;
        }

        /// <summary>
        /// Shows only the selected gesture's builder, then relayouts so the keyboard card resizes
        /// to that builder.
        /// </summary>
        private void SelectGesture(Gesture g)
        {
            _selectedGesture = g;
            Gesture[] all = new Gesture[] { Gesture.Tap, Gesture.Hold, Gesture.DoubleTap };
            for (int i = 0; i < all.Length; i++)
            {
                SendKeysBuilder b = GestureBuilder(all[i]);
                if (b != null)
                {
                    b.Visible = all[i] == g;
                }
            }
            ApplyBuilderState(g);
            UpdateKbTarget();
            LayoutControls();
        }

        /// <summary>
        /// Returns the first visible builder in tap, hold, double-tap order, or null when none is
        /// visible.
        /// </summary>
        private SendKeysBuilder VisibleGestureBuilder()
        {
            if (_tapBuilder != null && _tapBuilder.Visible) { return _tapBuilder; }
            if (_holdBuilder != null && _holdBuilder.Visible) { return _holdBuilder; }
            if (_dblBuilder != null && _dblBuilder.Visible) { return _dblBuilder; }
            return null;
        }

        private void UpdateKbTarget()
        {
            if (_kbTarget == null)
            {
                return;
            }
            KeyMapping m = _keysView != null ? _keysView.SelectedMapping : null;
            string key = (m != null && m.KeyName != null) ? m.KeyName : "no key";
            string gesture = "tap";
            if (_selectedGesture == Gesture.Hold) { gesture = "hold"; }
            else if (_selectedGesture == Gesture.DoubleTap) { gesture = "double tap"; }
            // For example, a selected key named A with the hold gesture gives "Target: A · hold";
            // with no selection it reads "no key".
            _kbTarget.Text = "Target: " + key + " · " + gesture;
        }

        private FlatButton GestureBrowse(Gesture g)
        {
            if (g == Gesture.Tap) { return _tapBrowse; }
            if (g == Gesture.Hold) { return _holdBrowse; }
            return _dblBrowse;
        }

        private KeycapButton GestureRecord(Gesture g)
        {
            if (g == Gesture.Tap) { return _tapRecord; }
            if (g == Gesture.Hold) { return _holdRecord; }
            return _dblRecord;
        }

        private DividedRowPanel GestureRow(Gesture g)
        {
            if (g == Gesture.Tap) { return _gestRow1; }
            if (g == Gesture.Hold) { return _gestRow2; }
            return _gestRow3;
        }

        /// <summary>
        /// This is the inverse of the index mapping in SetGestureRow; unknown indices map to
        /// "none".
        /// </summary>
        private static string TypeForIndex(int index)
        {
            if (index == 1) { return "openapp"; }
            if (index == 2) { return "openurl"; }
            if (index == 3) { return "typetext"; }
            if (index == 4) { return "sendkeys"; }
            return "none";
        }

        /// <summary>
        /// Gives the wording for the simulate tooltip. Types other than the three listed, such as
        /// sendkeys, fall back to "action".
        /// </summary>
        private static string ActionDisplayName(string type)
        {
            if (type == "openapp") { return "open app"; }
            if (type == "openurl") { return "open url"; }
            if (type == "typetext") { return "type text"; }
            return "action";
        }

        /// <summary>
        /// Updates one gesture's controls from its dropdown selection rather than from the stored
        /// mapping: input font, placeholder, browse and record buttons, builder, and simulate
        /// button. It ends with a row layout and a full layout.
        /// </summary>
        private void ApplyBuilderState(Gesture g)
        {
            DropdownBox dd = GestureDropdown(g);
            FramedInput input = GestureInput(g);
            SendKeysBuilder builder = GestureBuilder(g);
            FlatButton browse = GestureBrowse(g);
            KeycapButton rec = GestureRecord(g);
            // Without a dropdown or an input there is nothing to derive a type from.
            if (dd == null || input == null)
            {
                return;
            }
            int index = dd.SelectedIndex;
            string type = TypeForIndex(index);

            input.SetMono(type == "sendkeys");
            SetGesturePlaceholder(input, index);
            // Browse appears only for openapp, and record only for sendkeys.
            SetBrowseVisible(browse, type == "openapp");
            SetRecordVisible(rec, type == "sendkeys");

            if (builder != null)
            {
                builder.SetAction(type);
                builder.SetGesture(GestureId(g));
                // Only toggle visibility directly when the builder is not hosted.
                if (!builder.Hosted)
                {
                    if (type == "none")
                    {
                        if (builder.Visible) builder.Visible = false;
                    }
                    else if (!builder.Visible)
                    {
                        builder.Visible = true;
                    }
                }
                // For the text and launch types, the builder highlights the deck key of the
                // selected key. When DeckIdForKeyName returns null, nothing is highlighted.
                if (type == "sendkeys" || type == "none")
                {
                    builder.SetHighlightKeys(null);
                }
                else
                {
                    // openapp / openurl / typetext only — light the target key for this assignment
                    KeyMapping m = _keysView != null ? _keysView.SelectedMapping : null;
                    string deckId = DeckIdForKeyName(m != null ? m.KeyName : null);
                    builder.SetHighlightKeys(deckId != null ? new string[] { deckId } : null);
                }
                // The builder is fed the current input text, so its tokens match the row.
                builder.TypedText = input.Text;
                builder.OnTypedTextChanged();
            }

            UpdateSimState(g);
            // Without a row panel, a width of 588 px is used.
            int rowW = GestureRow(g) != null ? GestureRow(g).Width : 588;
            LayoutGestureRow(input, browse, rec, rowW);
            LayoutControls();
        }

        /// <summary>
        /// Shows the simulate control for any assigned type. For sendkeys it is enabled when the
        /// builder reports it can simulate; for the other types it is enabled when the input holds
        /// non-blank text.
        /// </summary>
        private void UpdateSimState(Gesture g)
        {
            FramedInput input = GestureInput(g);
            DropdownBox dd = GestureDropdown(g);
            if (input == null || dd == null)
            {
                return;
            }
            string type = TypeForIndex(dd.SelectedIndex);
            if (type == "none")
            {
                input.SetSimVisible(false);
                return;
            }
            input.SetSimVisible(true);
            if (type == "sendkeys")
            {
                SendKeysBuilder b = GestureBuilder(g);
                bool canSim = b != null && b.CanSimulateInput;
                input.SetSimEnabled(canSim,
                    "Simulate the typed sequence");
            }
            else
            {
                string text = input.Text;
                bool canSim = text != null && text.Trim().Length > 0;
                input.SetSimEnabled(canSim,
                    "Simulate the " + ActionDisplayName(type) + " action");
            }
        }

        private static void SetRecordVisible(KeycapButton rec, bool visible)
        {
            if (rec != null && rec.Visible != visible)
            {
                rec.Visible = visible;
            }
        }

        /// <summary>
        /// Stacks the three 60 px gesture rows below a 39 px header. The card height is 39 + 180 +
        /// 1 = 220, and it is assigned only when it changes.
        /// </summary>
        private void LayoutGestureSection(int cardW)
        {
            int iw = cardW - 2;

            // Header 39 from card top; rows below
            int y = 39;
            _gestRow1.Top = y; _gestRow1.Width = iw; _gestRow1.Height = 60; y += 60;
            _gestRow2.Top = y; _gestRow2.Width = iw; _gestRow2.Height = 60; y += 60;
            _gestRow3.Top = y; _gestRow3.Width = iw; _gestRow3.Height = 60; y += 60;

            int rowsBottom = y + 1;
            if (_gestCard.Height != rowsBottom)
            {
                _gestCard.Height = rowsBottom;
            }
            _gestExtra = 0;
        }

        /// <summary>
        /// Copies a value produced by the builder into the input, but only when the text differs by
        /// ordinal comparison, then runs the shared value-changed path.
        /// </summary>
        private void OnBuilderValueProduced(Gesture g)
        {
            FramedInput input = GestureInput(g);
            SendKeysBuilder builder = GestureBuilder(g);
            if (input == null || builder == null)
            {
                return;
            }
            string value = builder.TypedText ?? "";
            if (!string.Equals(input.Text, value, StringComparison.Ordinal))
            {
                input.Text = value;
            }
            OnGestureValueChanged(g);
        }

        private void OnBuilderRequestExpand(Gesture g)
        {
            // The layout runs first, so the builder's bounds are current before it is scrolled
            // into view.
            LayoutControls();
            SendKeysBuilder builder = GestureBuilder(g);
            if (builder != null && builder.Visible)
            {
                try
                {
                    _main.ScrollControlIntoView(builder);
                }
                catch
                {
                    // scroll reposition is best-effort
                }
            }
        }

        /// <summary>
        /// The builder is updated first, so UpdateSimState can read its simulate state for the new
        /// text.
        /// </summary>
        private void OnGestureInputTextChanged(Gesture g)
        {
            FramedInput input = GestureInput(g);
            SendKeysBuilder builder = GestureBuilder(g);
            if (input != null && builder != null)
            {
                // Typing into a bare-string input drives the token list.
                builder.TypedText = input.Text;
                builder.OnTypedTextChanged();
            }
            UpdateSimState(g);
            OnGestureValueChanged(g);
        }

        /// <summary>
        /// Starts shortcut recording for one gesture row; a click while recording is active cancels
        /// it instead. Recording needs a selected key.
        /// </summary>
        private void OnRecordClicked(Gesture g)
        {
            if (_recordingRow >= 0)
            {
                CancelRecording("Recording cancelled");
                return;
            }
            if (_keysView == null || _keysView.SelectedMapping == null)
            {
                return;
            }
            KeycapButton rec = GestureRecord(g);
            FramedInput input = GestureInput(g);
            _recordingRow = GestureRowIndex(g);
            if (rec != null)
            {
                rec.IsRecording = true;
                rec.Text = "Press...";
            }
            if (input != null)
            {
                input.Placeholder = "Press your shortcut...";
                _updatingGestureUi = true;
                try
                {
                    // The input is cleared under _updatingGestureUi, so the cleared text is not
                    // treated as a user edit.
                    input.Text = "";
                }
                finally
                {
                    _updatingGestureUi = false;
                }
            }
            FlushGestureSave(false);
            // The form takes focus, so OnFormKeyDown receives the next key press.
            Focus();
            if (_recordTimer != null)
            {
                // Stopping and starting the timer restarts its interval from now.
                _recordTimer.Stop();
                _recordTimer.Start();
            }
        }

        private void OnPreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // IsInputKey makes keys such as Tab and the arrow keys reach KeyDown instead of moving
            // focus, both while recording and during the swallow window.
            if (_recordingRow >= 0 || _swallowUntilTick != 0)
            {
                e.IsInputKey = true;
            }
        }

        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            // _swallowUntilTick holds a deadline, and 0 means no window is active. Comparing by
            // subtraction stays correct when Environment.TickCount wraps. One key before the
            // deadline is swallowed, and the window is cleared either way.
            if (_swallowUntilTick != 0)
            {
                if (Environment.TickCount - _swallowUntilTick < 0)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    _swallowUntilTick = 0;
                    return;
                }
                _swallowUntilTick = 0;
            }
            if (_recordingRow < 0)
            {
                return;
            }
            // A lone modifier press is ignored, so recording waits for the key that completes the
            // chord.
            if (IsBareModifier(e.KeyCode))
            {
                return;
            }
            string token = CaptureKeyToken(e.KeyCode);
            // A key with no token is swallowed, and recording keeps waiting.
            if (token == null)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Modifiers are always written in the order ctrl, alt, shift, win. For example,
            // Ctrl+Shift with a key whose token is T gives ctrl+shift+T.
            if ((e.Modifiers & Keys.Control) != 0) { sb.Append("ctrl+"); }
            if ((e.Modifiers & Keys.Alt) != 0) { sb.Append("alt+"); }
            if ((e.Modifiers & Keys.Shift) != 0) { sb.Append("shift+"); }
            if (WinDown()) { sb.Append("win+"); }
            sb.Append(token);
            e.Handled = true;
            e.SuppressKeyPress = true;
            FinishRecording(sb.ToString());
        }

    }
}
