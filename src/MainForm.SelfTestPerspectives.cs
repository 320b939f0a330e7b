/*
 * Runs layout and behaviour self-checks on the main form. SectionRowLabelFit resizes the window
 * through a fixed list of sizes in light and then dark theme, and checks that the Mapping and
 * Start with Windows row labels stay unclipped and left of their segmented controls.
 * SectionUserPerspective snapshots window size, theme, card expansion, mappings, selection,
 * devices and gesture, then runs twenty-three scenarios in a fixed order and restores everything
 * in a finally block. The scenarios share the form's live state, so some rely on what an earlier
 * one left, and most rebuild their mappings first through PerspMappings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace KeyPress
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Holds the live mapping list; the perspective round clears and refills it and puts the
        /// saved rows back afterwards.
        /// </summary>
        private Config _config;

        private static readonly string[] UiGestureNames = new string[] { "tap", "hold", "double" };
        /// <summary>
        /// Position 3 is "typetext", the same name Persp07 expects the tap builder to report after
        /// it applies action index 3.
        /// </summary>
        private static readonly string[] UiActionNames =
            new string[] { "none", "openapp", "openurl", "typetext", "sendkeys" };
        // Per-gesture labels shown in the target caption.
        private static readonly string[] UiGestureLabels = new string[] { "tap", "hold", "double tap" };
        private static readonly object _fileLogLock = new object();
        private static readonly float[] RowLabelSizes = new float[] { 10.5f, 10f, 9.5f };
        private static readonly Dictionary<float, Font> RowLabelFontCache =
            new Dictionary<float, Font>();
        /// <summary>
        /// Sweeps every size in both themes, so there are 13 sizes times 2 themes, giving 26
        /// layouts with six checks each, 156 checks in all.
        /// </summary>
        private void SectionRowLabelFit()
        {
            // Each row is a width and height pair for ClientSize. The list mixes small sizes such
            // as 500x420 with large ones such as 1600x900, so the label gap is tested under both
            // tight and roomy layouts.
            int[,] sizesArr = new int[,] {
                {898, 656}, {1280, 800}, {1600, 900}, {640, 480}, {900, 660},
                {500, 420}, {860, 640}, {800, 620}, {760, 600}, {720, 560},
                {1440, 900}, {1024, 700}, {1200, 800}
            };
            // Saved so the theme is put back after the loop, which ends in dark mode.
            bool themeStart = Palette.IsDark;
            for (int mode = 0; mode < 2; mode++)
            {
                SetDark(mode == 1);
                for (int i = 0; i < sizesArr.GetLength(0); i++)
                {
                    // ClientSize is set first, then LayoutControls, PerformLayout and Pump run so
                    // that the checks read bounds computed for the new size and not for the
                    // previous one.
                    ClientSize = new Size(sizesArr[i, 0], sizesArr[i, 1]);
                    LayoutControls();
                    PerformLayout();
                    Pump();
                    // Builds the check-name prefix. For example, mode 1 at 1280x800 gives
                    // "ui.genrow.dark.1280x800.". Using the invariant culture keeps the numbers as
                    // plain digits in any locale.
                    string s = "ui.genrow." + (mode == 1 ? "dark." : "light.")
                        + sizesArr[i, 0].ToString(CultureInfo.InvariantCulture) + "x"
                        + sizesArr[i, 1].ToString(CultureInfo.InvariantCulture) + ".";
                    // The label's right edge must stay at least 2 pixels left of the segmented
                    // control. This is the same gap that TestRowLabelFits enforces.
                    C(s + "mapping-right", () => _mappingLabel.Right <= _mappingSeg.Left - 2);
                    // The control must end at least 2 pixels inside the general card's width, so
                    // it is not cut off at the card edge.
                    C(s + "mapping-inside", () => _mappingSeg.Right <= _generalCard.Width - 2);
                    C(s + "mapping-fits", () => TestRowLabelFits(false));
                    C(s + "startwin-right", () => _startWinLabel.Right <= _startWinSeg.Left - 2);
                    C(s + "startwin-inside", () => _startWinSeg.Right <= _generalCard.Width - 2);
                    C(s + "startwin-fits", () => TestRowLabelFits(true));
                }
            }
            // Only the theme is restored. The size is reset to the fixed 898x656, not to the size
            // the window had before the sweep.
            SetDark(themeStart);
            ClientSize = new Size(898, 656);
            LayoutControls();
            Pump();
        }
        // User-perspective round. Saves and restores the window, theme, mappings, selection,
        // and controls around its mutations.
        private void SectionUserPerspective()
        {
            // ToArray copies the list into a separate array, so the Clear calls in the scenarios
            // do not empty this snapshot.
            KeyMapping[] perspSaved = _config.Mappings.ToArray();
            int perspSelected = _keysView.SelectedIndex;
            Gesture perspGesture = _selectedGesture;
            bool perspTheme = Palette.IsDark;
            bool perspGenExp = _generalExpanded;
            bool perspActExp = _activityExpanded;
            Size perspClient = ClientSize;
            // The device names are copied into a new list, because Persp02 replaces the items with
            // an empty list.
            List<string> devSaved = new List<string>(_devices.Items);
            int devSel = _devices.SelectedIndex;
            // Clears any pending gesture save, the swallow tick and the recording row before the
            // first scenario, so no earlier state leaks into the record tests.
            NeutralizeGestureSave();
            _swallowUntilTick = 0;
            _recordingRow = -1;
            // Every scenario starts from the 898x656 baseline layout.
            ClientSize = new Size(898, 656);
            LayoutControls();
            Pump();
            // The order matters. Persp17 sets no mappings and uses the one row left by Persp16.
            // Persp18 and Persp19 re-expand their cards at the end, so Persp20 sees both cards
            // open.
            try
            {
                Persp01FreshNoMapping();
                Persp02DeviceMissing();
                Persp03LongKeyName();
                Persp04ManyKeys();
                Persp05TapOpenApp();
                Persp06TapOpenUrl();
                Persp07TapTypeText();
                Persp08TapSendKeys();
                Persp09HoldSendKeys();
                Persp10DoubleSendKeys();
                Persp11RowTextPreserved();
                Persp12RecordStartCancel();
                Persp13RecordTimeout();
                Persp14ThemeLight();
                Persp15ThemeDark();
                Persp16MinWindow();
                Persp17Maximized();
                Persp18GeneralCollapsed();
                Persp19ActivityToggle();
                Persp20SidebarScroll();
                Persp21ThemeMidRecording();
                Persp22MappingToggleAlign();
                Persp23StartWinToggleAlign();
            }
            finally
            {
                // The finally block runs even when a scenario throws, so the form is never left in
                // a test state.
                NeutralizeGestureSave();
                _swallowUntilTick = 0;
                // A recording left running is cancelled through the normal path before the row
                // index is reset. After that, the record timer is stopped if one exists.
                if (_recordingRow >= 0)
                {
                    CancelRecordForTest();
                }
                _recordingRow = -1;
                if (_recordTimer != null)
                {
                    _recordTimer.Stop();
                }
                // ToggleGeneral and ToggleActivity flip the expansion state, so each is called
                // only when the current state differs from the snapshot.
                if (_generalExpanded != perspGenExp)
                {
                    ToggleGeneral();
                }
                if (_activityExpanded != perspActExp)
                {
                    ToggleActivity();
                }
                SetDark(perspTheme);
                // The saved rows are re-added in their original order, and RebuildKeysView then
                // repopulates the list view from them.
                _config.Mappings.Clear();
                for (int i = 0; i < perspSaved.Length; i++)
                {
                    _config.Mappings.Add(perspSaved[i]);
                }
                RebuildKeysView();
                // The old selection is reapplied only if it is still a valid index. When nothing
                // was selected (-1), the list keeps whatever RebuildKeysView set.
                if (perspSelected >= 0 && perspSelected < _keysView.Mappings.Count)
                {
                    _keysView.SelectedIndex = perspSelected;
                }
                UpdateKeyDetail();
                _devices.SetItems(devSaved, devSel);
                SelectGesture(perspGesture);
                // The saved size is applied last, and a final layout and pump then settles the
                // restored controls.
                ClientSize = perspClient;
                LayoutControls();
                Pump();
            }
        }
        // Shared fixture for the perspective round: replaces the mapping set (synthetic rows,
        // benign action values), resyncs, and refreshes the layout.
        private void PerspMappings(int count, string firstName)
        {
            _config.Mappings.Clear();
            for (int i = 0; i < count; i++)
            {
                KeyMapping m = new KeyMapping();
                // Scan codes rise by one per row from 0x4F. With count 20, the rows get 0x4F
                // through 0x62, so no two rows share a scan code.
                m.ScanCode = 0x4F + i;
                m.Vk = 0x23;
                m.Extended = true;
                // Only row 0 takes the caller's name. The others are named "Key 1", "Key 2" and so
                // on, using their index.
                m.KeyName = i == 0 ? firstName : "Key " + i.ToString(CultureInfo.InvariantCulture);
                m.Tap = new ActionDef("none", "");
                m.Hold = new ActionDef("none", "");
                m.DoubleTap = new ActionDef("none", "");
                _config.Mappings.Add(m);
            }
            RebuildKeysView();
            // When count is 0 the list is empty, so no selection is set and UpdateKeyDetail shows
            // the no-key state.
            if (_keysView.Mappings.Count > 0)
            {
                _keysView.SelectedIndex = 0;
            }
            UpdateKeyDetail();
            // Applies action index 0 with empty text to the gestures at indexes 0 to 2, which
            // wipes text left in the inputs by the previous scenario.
            for (int g = 0; g < 3; g++)
            {
                ApplyGestureForTest(GestureAt(g), 0, "");
            }
            LayoutControls();
            Pump();
        }
        /// <summary>
        /// Checks that an empty mapping list still lays out. The tap deck should show without
        /// chips, the target caption should mention "no key", and the Add key button and hint
        /// should be visible.
        /// </summary>
        private void Persp01FreshNoMapping()
        {
            _config.Mappings.Clear();
            RebuildKeysView();
            UpdateKeyDetail();
            bool safe = true;
            // A layout exception here is caught and turned into a false result instead of ending
            // the round.
            try { LayoutControls(); Pump(); } catch { safe = false; }
            SelectGesture(Gesture.Tap);
            Pump();
            C("ui.persp.01-no-mapping",
                delegate { return safe && _keysView.SelectedMapping == null; });
            C("ui.persp.01-deck-only", delegate { return _tapBuilder.Visible && !_tapBuilder.Chips.Visible; });
            C("ui.persp.01-target-no-key", delegate
            {
                return _kbTarget.Text != null && _kbTarget.Text.IndexOf("no key", StringComparison.Ordinal) >= 0;
            });
            C("ui.persp.01-addkey-hint", delegate
            {
                return _addKeyBtn.Visible && _addKeyBtn.Text == "+ Add key"
                    && _hint.Text != null && _hint.Text.Length > 0;
            });
        }
        /// <summary>
        /// Empties the device list with selection -1. Detect must stay enabled, and the LED must
        /// still show one of its two palette colours.
        /// </summary>
        private void Persp02DeviceMissing()
        {
            _devices.SetItems(new List<string>(), -1);
            bool safe = true;
            try { LayoutControls(); Pump(); } catch { safe = false; }
            C("ui.persp.02-devices-empty",
                delegate { return safe && _devices.Items.Count == 0 && _devices.SelectedIndex == -1; });
            C("ui.persp.02-detect-enabled", delegate { return _btnDetect.Enabled; });
            C("ui.persp.02-led-valid", delegate
            {
                return _led != null
                    && (_led.DotColor == Palette.LedOff || _led.DotColor == Palette.LedOn);
            });
        }
        /// <summary>
        /// Uses a long key name to check that the detail title keeps the full text, uses
        /// AutoEllipsis, and stays inside the main panel. The target caption must also show the
        /// name.
        /// </summary>
        private void Persp03LongKeyName()
        {
            PerspMappings(1, "Media Play Pause Extra Long");
            C("ui.persp.03-title-text",
                delegate { return _detailTitle.Text == "Media Play Pause Extra Long"; });
            C("ui.persp.03-title-ellipsis", delegate { return _detailTitle.AutoEllipsis; });
            C("ui.persp.03-title-inside",
                delegate { return _detailTitle.Left >= 0 && _detailTitle.Right <= _main.Width; });
            C("ui.persp.03-target-updates", delegate
            {
                return _kbTarget.Text != null && _kbTarget.Text.IndexOf("Extra Long", StringComparison.Ordinal) >= 0;
            });
            C("ui.persp.03-keys-inside",
                delegate { return _keysView.Right <= _sidebar.Width && _keysView.Bottom <= _sidebar.AutoScrollMinSize.Height; });
        }
        /// <summary>
        /// Twenty rows are enough that the keys list shows its own scroll bar, yet still ends above
        /// the hint and within the sidebar scroll extent.
        /// </summary>
        private void Persp04ManyKeys()
        {
            PerspMappings(20, "End");
            C("ui.persp.04-count", delegate { return _keysView.Mappings.Count == 20; });
            C("ui.persp.04-scrolls", delegate { return _keysView.TestHasScrollBar; });
            C("ui.persp.04-inside-extent",
                delegate { return _keysView.Bottom <= _sidebar.AutoScrollMinSize.Height; });
            C("ui.persp.04-no-hint-overlap", delegate { return _keysView.Bottom <= _hint.Top; });
        }
        /// <summary>
        /// Action index 1 with an executable path must show the browse button left of the input,
        /// with the input shifted right past it, and no chips.
        /// </summary>
        private void Persp05TapOpenApp()
        {
            PerspMappings(1, "End");
            SelectGesture(Gesture.Tap);
            ApplyGestureForTest(Gesture.Tap, 1, @"C:\Windows\notepad.exe");
            C("ui.persp.05-browse-visible", delegate { return _tapBrowse.Visible; });
            C("ui.persp.05-input-shifted", delegate
            {
                return _tapInput.Left > _tapBrowse.Left && _tapBrowse.Right <= _tapInput.Left;
            });
            C("ui.persp.05-no-chips", delegate { return !_tapBuilder.Chips.Visible; });
        }
        /// <summary>
        /// Action index 2 must keep the sim control visible and enable it only while the text is
        /// non-empty. Re-applying with "" checks that it becomes disabled.
        /// </summary>
        private void Persp06TapOpenUrl()
        {
            PerspMappings(1, "End");
            SelectGesture(Gesture.Tap);
            ApplyGestureForTest(Gesture.Tap, 2, "https://example.test");
            C("ui.persp.06-no-chips", delegate { return !_tapBuilder.Chips.Visible; });
            C("ui.persp.06-sim-on-nonempty",
                delegate { return _tapInput.SimVisible && _tapInput.SimEnabled; });
            ApplyGestureForTest(Gesture.Tap, 2, "");
            C("ui.persp.06-sim-off-empty",
                delegate { return _tapInput.SimVisible && !_tapInput.SimEnabled; });
        }
        /// <summary>
        /// Action index 3 must report "typetext" and show no chips.
        /// </summary>
        private void Persp07TapTypeText()
        {
            PerspMappings(1, "End");
            SelectGesture(Gesture.Tap);
            ApplyGestureForTest(Gesture.Tap, 3, "hello world");
            C("ui.persp.07-no-chips", delegate { return !_tapBuilder.Chips.Visible; });
            C("ui.persp.07-action",
                delegate { return _tapBuilder.CurrentAction == "typetext"; });
        }
        /// <summary>
        /// Action index 4 is the only one these scenarios expect to show the chip row.
        /// </summary>
        private void Persp08TapSendKeys()
        {
            PerspMappings(1, "End");
            SelectGesture(Gesture.Tap);
            ApplyGestureForTest(Gesture.Tap, 4, "ctrl+a");
            C("ui.persp.08-chips-visible",
                delegate { return _tapBuilder.Visible && _tapBuilder.Chips.Visible; });
        }
        /// <summary>
        /// Selecting Hold must show only the hold builder, with chips for action 4. The tap and
        /// double builders must be hidden.
        /// </summary>
        private void Persp09HoldSendKeys()
        {
            PerspMappings(1, "End");
            SelectGesture(Gesture.Hold);
            ApplyGestureForTest(Gesture.Hold, 4, "alt+f4");
            C("ui.persp.09-selected-hold", delegate { return _selectedGesture == Gesture.Hold; });
            C("ui.persp.09-hold-chips",
                delegate { return _holdBuilder.Visible && _holdBuilder.Chips.Visible; });
            C("ui.persp.09-others-hidden",
                delegate { return !_tapBuilder.Visible && !_dblBuilder.Visible; });
        }
        /// <summary>
        /// The same as the hold case, but for DoubleTap and the double builder.
        /// </summary>
        private void Persp10DoubleSendKeys()
        {
            PerspMappings(1, "End");
            SelectGesture(Gesture.DoubleTap);
            ApplyGestureForTest(Gesture.DoubleTap, 4, "shift+home");
            C("ui.persp.10-selected-double",
                delegate { return _selectedGesture == Gesture.DoubleTap; });
            C("ui.persp.10-double-chips",
                delegate { return _dblBuilder.Visible && _dblBuilder.Chips.Visible; });
            C("ui.persp.10-others-hidden",
                delegate { return !_tapBuilder.Visible && !_holdBuilder.Visible; });
        }
        /// <summary>
        /// Fills all three gestures first and then switches the selection. Each check also re-reads
        /// the earlier inputs, so switching gestures must not overwrite another gesture's text.
        /// </summary>
        private void Persp11RowTextPreserved()
        {
            PerspMappings(1, "End");
            ApplyGestureForTest(Gesture.Tap, 4, "ctrl+a");
            ApplyGestureForTest(Gesture.Hold, 4, "alt+f4");
            ApplyGestureForTest(Gesture.DoubleTap, 4, "shift+home");
            SelectGesture(Gesture.Tap);
            Pump();
            C("ui.persp.11-tap-kept", delegate { return _tapInput.Text == "ctrl+a"; });
            SelectGesture(Gesture.Hold);
            Pump();
            C("ui.persp.11-hold-kept",
                delegate { return _holdInput.Text == "alt+f4" && _tapInput.Text == "ctrl+a"; });
            SelectGesture(Gesture.DoubleTap);
            Pump();
            C("ui.persp.11-double-kept",
                delegate
                {
                    return _dblInput.Text == "shift+home" && _tapInput.Text == "ctrl+a"
                        && _holdInput.Text == "alt+f4";
                });
        }
        /// <summary>
        /// The first record click must start recording, pulse the button and show "Press...". A
        /// second click must cancel it and put back "Record" with no pulse.
        /// </summary>
        private void Persp12RecordStartCancel()
        {
            PerspMappings(1, "End");
            SelectGesture(Gesture.Tap);
            ApplyGestureForTest(Gesture.Tap, 4, "ctrl+a");
            // The recording state is cleared before and after, so a stale recording row or swallow
            // tick does not affect the click or the next scenario.
            NeutralizeGestureSave();
            _swallowUntilTick = 0;
            _recordingRow = -1;
            TestClickRecord();
            C("ui.persp.12-start", delegate { return TestRecording; });
            C("ui.persp.12-pulsing", delegate { return TestRecordButtonPulsing(); });
            C("ui.persp.12-button-text", delegate { return _tapRecord.Text == "Press..."; });
            TestClickRecord();
            C("ui.persp.12-cancel", delegate { return !TestRecording; });
            C("ui.persp.12-button-restored",
                delegate { return _tapRecord.Text == "Record" && !TestRecordButtonPulsing(); });
            NeutralizeGestureSave();
            _swallowUntilTick = 0;
            _recordingRow = -1;
        }
        /// <summary>
        /// Starts recording and then forces the timeout path. Recording and pulsing must stop, and
        /// the tap input must show its example placeholder again.
        /// </summary>
        private void Persp13RecordTimeout()
        {
            PerspMappings(1, "End");
            SelectGesture(Gesture.Tap);
            ApplyGestureForTest(Gesture.Tap, 4, "ctrl+a");
            NeutralizeGestureSave();
            _swallowUntilTick = 0;
            _recordingRow = -1;
            TestClickRecord();
            TestRecordTimeout();
            C("ui.persp.13-not-recording", delegate { return !TestRecording; });
            C("ui.persp.13-not-pulsing", delegate { return !TestRecordButtonPulsing(); });
            C("ui.persp.13-placeholder",
                delegate { return _tapInput.Placeholder == "e.g. win+a; wait 700; enter"; });
            NeutralizeGestureSave();
            _swallowUntilTick = 0;
            _recordingRow = -1;
        }
        /// <summary>
        /// Switching to light theme must clear IsDark, set the window and header palette colours to
        /// fixed values, and make the theme toggle label read "Light".
        /// </summary>
        private void Persp14ThemeLight()
        {
            SetDark(false);
            C("ui.persp.14-not-dark", delegate { return !Palette.IsDark; });
            C("ui.persp.14-window-light",
                delegate { return Palette.WindowBg == ColorTranslator.FromHtml("#DADBD5"); });
            C("ui.persp.14-header-light",
                delegate { return Palette.HeaderBarBg == ColorTranslator.FromHtml("#2A2A26"); });
            C("ui.persp.14-toggle-label", delegate { return _themeToggle.TestLabel == "Light"; });
        }
        /// <summary>
        /// Switching to dark theme must set IsDark, change the window and accent colours to fixed
        /// values, and make the toggle label read "Dark".
        /// </summary>
        private void Persp15ThemeDark()
        {
            SetDark(true);
            C("ui.persp.15-is-dark", delegate { return Palette.IsDark; });
            C("ui.persp.15-window-graphite",
                delegate { return Palette.WindowBg == ColorTranslator.FromHtml("#1E2023"); });
            C("ui.persp.15-accent",
                delegate { return Palette.Accent == ColorTranslator.FromHtml("#FFA45C"); });
            C("ui.persp.15-toggle-label", delegate { return _themeToggle.TestLabel == "Dark"; });
        }
        /// <summary>
        /// At 720x560 in light theme, the sidebar parts must stack top to bottom without overlap,
        /// the keyboard card must sit below the gesture card, and the target caption and title must
        /// stay inside their parents.
        /// </summary>
        private void Persp16MinWindow()
        {
            SetDark(false);
            PerspMappings(1, "End");
            SelectGesture(Gesture.Tap);
            ClientSize = new Size(720, 560);
            LayoutControls();
            PerformLayout();
            Pump();
            C("ui.persp.16-sidebar-stack", delegate
            {
                return _generalCard.Bottom <= _activityCard.Top
                    && _activityCard.Bottom <= _hKeys.Top
                    && _hKeys.Bottom <= _keysView.Top
                    && _keysView.Bottom <= _hint.Top;
            });
            C("ui.persp.16-kb-below-gest", delegate { return _kbCard.Top >= _gestCard.Bottom; });
            C("ui.persp.16-target-visible",
                delegate { return _kbTarget.Visible && _kbTarget.Right <= _kbCard.Width && _kbTarget.Bottom <= _kbCard.Height; });
            C("ui.persp.16-title-inside", delegate { return _detailTitle.Right <= _main.Width; });
        }
        /// <summary>
        /// Uses the one mapping left by Persp16. At 1440 wide, the sidebar is expected to be 264
        /// and the main panel to fill the remaining 1440 - 264 = 1176.
        /// </summary>
        private void Persp17Maximized()
        {
            ClientSize = new Size(1440, 900);
            LayoutControls();
            PerformLayout();
            Pump();
            C("ui.persp.17-sidebar-width", delegate { return _sidebar.Width == 264; });
            C("ui.persp.17-main-stretch",
                delegate { return _main.Left == 264 && _main.Width == 1176; });
            C("ui.persp.17-kbcard-fits",
                delegate { return _kbCard.Right <= _main.Width && _kbCard.Height >= 150; });
            C("ui.persp.17-kbcard-covered",
                delegate { return _kbCard.Bottom <= _main.AutoScrollMinSize.Height; });
        }
        /// <summary>
        /// Forces the general card open, records the keys header position, collapses the card and
        /// checks it shrinks to its title band. It then reopens the card so later scenarios see it
        /// expanded.
        /// </summary>
        private void Persp18GeneralCollapsed()
        {
            ClientSize = new Size(898, 656);
            if (!_generalExpanded)
            {
                ToggleGeneral();
            }
            LayoutControls();
            Pump();
            int keysTopExpanded = _hKeys.Top;
            ToggleGeneral();
            Pump();
            C("ui.persp.18-height-title-band", delegate { return _generalCard.Height == CardTitleHeight; });
            C("ui.persp.18-detect-hidden", delegate { return !_detectRow.Visible; });
            // Collapsing must move the keys header up, which shows that the sidebar stack reflows
            // and does not keep the old gap.
            C("ui.persp.18-keys-up", delegate { return _hKeys.Top < keysTopExpanded; });
            C("ui.persp.18-no-overlap",
                delegate { return _generalCard.Bottom <= _activityCard.Top; });
            ToggleGeneral();
            Pump();
        }
        /// <summary>
        /// Opens the activity card and checks its view and Clear button are inside it. It then
        /// collapses the card to the title height, checks the scroll extent still covers it, and
        /// reopens it.
        /// </summary>
        private void Persp19ActivityToggle()
        {
            if (!_activityExpanded)
            {
                ToggleActivity();
            }
            LayoutControls();
            Pump();
            C("ui.persp.19-expanded-view", delegate
            {
                return _activityView.Visible && _btnClear.Visible
                    && ReferenceEquals(_activityView.Parent, _activityCard);
            });
            C("ui.persp.19-expanded-inside", delegate { return _activityView.Bottom <= _activityCard.Height; });
            ToggleActivity();
            Pump();
            C("ui.persp.19-collapsed-title", delegate { return _activityCard.Height == CardTitleHeight; });
            C("ui.persp.19-scroll-covers", delegate { return _sidebar.AutoScrollMinSize.Height >= _activityCard.Bottom; });
            ToggleActivity();
            Pump();
        }
        /// <summary>
        /// Scrolls far past the end, by the extent plus 4000. WinForms reports AutoScrollPosition
        /// as negative offsets, so the check expects Y of zero or below, with a magnitude no larger
        /// than the scroll extent.
        /// </summary>
        private void Persp20SidebarScroll()
        {
            PerspMappings(20, "End");
            ClientSize = new Size(898, 656);
            LayoutControls();
            Pump();
            C("ui.persp.20-hint-covered", delegate { return _sidebar.AutoScrollMinSize.Height >= _hint.Bottom; });
            _sidebar.AutoScrollPosition = new Point(0, _sidebar.AutoScrollMinSize.Height + 4000);
            Pump();
            C("ui.persp.20-bottom-clamped", delegate
            {
                return _sidebar.AutoScrollPosition.Y <= 0
                    && -_sidebar.AutoScrollPosition.Y <= _sidebar.AutoScrollMinSize.Height;
            });
            // Scrolling back to the top is needed before the overlap check, so the card bounds are
            // compared at scroll origin.
            _sidebar.AutoScrollPosition = new Point(0, 0);
            Pump();
            C("ui.persp.20-top-nonoverlap", delegate
            {
                return _generalCard.Bottom <= _activityCard.Top
                    && _activityCard.Bottom <= _hKeys.Top
                    && _keysView.Bottom <= _hint.Top;
            });
        }
        /// <summary>
        /// Flips the theme while recording. Recording, pulsing and the "Press..." text must survive
        /// both the switch and the switch back. A forced timeout must then end recording and stop
        /// the timer.
        /// </summary>
        private void Persp21ThemeMidRecording()
        {
            PerspMappings(1, "End");
            SelectGesture(Gesture.Tap);
            ApplyGestureForTest(Gesture.Tap, 4, "ctrl+a");
            NeutralizeGestureSave();
            _swallowUntilTick = 0;
            _recordingRow = -1;
            // The starting theme is read here so the scenario can flip it and restore it whatever
            // earlier scenarios left.
            bool darkWas = Palette.IsDark;
            TestClickRecord();
            bool started = TestRecording;
            SetDark(!darkWas);
            C("ui.persp.21-still-recording", delegate { return started && TestRecording; });
            C("ui.persp.21-still-pulsing",
                delegate { return TestRecordButtonPulsing() && _tapRecord.Text == "Press..."; });
            C("ui.persp.21-theme-applied", delegate { return Palette.IsDark == !darkWas; });
            SetDark(darkWas);
            C("ui.persp.21-consistent-after",
                delegate { return TestRecording && _tapRecord.Text == "Press..."; });
            TestRecordTimeout();
            C("ui.persp.21-cancelled", delegate { return !TestRecording; });
            C("ui.persp.21-timer-off", delegate { return !TestRecordTimerOn(); });
            NeutralizeGestureSave();
            _swallowUntilTick = 0;
            _recordingRow = -1;
        }
        // The Mapping Yes/No toggle must not clip its row label in either state.
        private void Persp22MappingToggleAlign()
        {
            // The original segment is noted so it can be restored in a separate guarded block
            // after both states are checked.
            bool wasOn = _mappingSeg.SelectedIndex == 1;
            // _loadingUi stays true while SelectedIndex changes, and each finally clears it even
            // if layout or a check throws.
            _loadingUi = true;
            try
            {
                _mappingSeg.SelectedIndex = 0;
                LayoutControls();
                Pump();
                C("ui.persp.22-off-fits", delegate { return TestRowLabelFits(false); });
                _mappingSeg.SelectedIndex = 1;
                LayoutControls();
                Pump();
                // In the Yes state, the label must also keep its 2-pixel gap before the control.
                C("ui.persp.22-on-fits",
                    delegate { return TestRowLabelFits(false) && _mappingLabel.Right <= _mappingSeg.Left - 2; });
            }
            finally
            {
                _loadingUi = false;
            }
            _loadingUi = true;
            try
            {
                _mappingSeg.SelectedIndex = wasOn ? 1 : 0;
                LayoutControls();
                Pump();
            }
            finally
            {
                _loadingUi = false;
            }
        }
        // The Start with Windows Yes/No toggle must not clip its row label in either state.
        private void Persp23StartWinToggleAlign()
        {
            bool wasOn = _startWinSeg.SelectedIndex == 1;
            _loadingUi = true;
            try
            {
                _startWinSeg.SelectedIndex = 0;
                LayoutControls();
                Pump();
                // The Off state also confirms the label text, so the fit is measured on the full
                // "Start with Windows" wording.
                C("ui.persp.23-off-fits",
                    delegate { return TestRowLabelFits(true) && _startWinLabel.Text == "Start with Windows"; });
                _startWinSeg.SelectedIndex = 1;
                LayoutControls();
                Pump();
                C("ui.persp.23-on-fits", delegate { return TestRowLabelFits(true); });
            }
            finally
            {
                _loadingUi = false;
            }
            _loadingUi = true;
            try
            {
                _startWinSeg.SelectedIndex = wasOn ? 1 : 0;
                LayoutControls();
                Pump();
            }
            finally
            {
                _loadingUi = false;
            }
        }
        // Row-label fit check: mapping (false) / start-with-Windows (true).
        internal bool TestRowLabelFits(bool startWin)
        {
            Label lbl = startWin ? _startWinLabel : _mappingLabel;
            SegmentedControl seg = startWin ? _startWinSeg : _mappingSeg;
            if (lbl == null || seg == null)
            {
                return false;
            }
            if (lbl.Right > seg.Left - 2)
            {
                return false;
            }
            Size need = TextRenderer.MeasureText(lbl.Text, lbl.Font);
            // One pixel of rounding slack is allowed. For example, with a label 117 wide, a
            // measured width of 118 passes and 119 fails.
            return need.Width <= lbl.Width + 1;
        }
    }
}
