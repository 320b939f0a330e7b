/*
 * Handles editing in the main window: it records a key combo into a gesture field, turns dropdown
 * choices and typed text into tap, hold and double-tap actions on the selected mapping, simulates
 * gestures on the on-screen key, adds and removes mapped keys, and picks the keyboard device.
 * Gestures map to rows 0, 1 and 2, and each gesture has its own dropdown, input, Browse and Record
 * controls. Typed values are saved later through ScheduleGestureSave and FlushGestureSave, while
 * type changes, key adds and key removes call SaveConfig at once. Adding and removing keys undo
 * the list change when that save fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace KeyPress
{
    // =========================================================================
    //  Main window
    // =========================================================================
    internal partial class MainForm : Form
    {
        // ---------- combo recording ----------
        private void FinishRecording(string combo)
        {
            // The row is read before _recordingRow is cleared so the recording gesture's controls
            // can still be found; -1 in _recordingRow means no row is recording.
            int row = _recordingRow;
            _recordingRow = -1;

            // The record timer may not exist; when it does, it is stopped because the recording is
            // over.
            if (_recordTimer != null)
            {
                _recordTimer.Stop();
            }

            // GestureFromRow maps 0 to Tap, 1 to Hold and any other number to DoubleTap.
            Gesture g = GestureFromRow(row);
            KeycapButton recordButton = GestureRecord(g);
            FramedInput inp = GestureInput(g);

            // The button leaves its recording state and gets its normal label back.
            if (recordButton != null)
            {
                recordButton.IsRecording = false;
                recordButton.Text = "Record";
            }

            if (inp != null)
            {
                DropdownBox dd = GestureDropdown(g);
                // The placeholder is reset to match the dropdown's current type, using index 0
                // when there is no dropdown, and then the recorded combo is written into the
                // field.
                SetGesturePlaceholder(inp, dd != null ? dd.SelectedIndex : 0);
                inp.Text = combo;
            }

            if (_toast != null)
            {
                _toast.Show("Recorded one combo - for multi-step sequences, type them with ; and wait.", 2600);
            }

            // Sets the deadline in _swallowUntilTick to 1300 ms from now, so a tick count of 50000
            // stores 51300. CancelRecording sets it to 0 instead.
            _swallowUntilTick = Environment.TickCount + 1300;
        }

        private void CancelRecording(string message)
        {
            // Returns at once when no row is recording, so a second call does nothing.
            if (_recordingRow < 0) return;

            Gesture g = GestureFromRow(_recordingRow);
            KeycapButton recordButton = GestureRecord(g);
            if (recordButton != null)
            {
                recordButton.IsRecording = false;
                recordButton.Text = "Record";
            }

            // Unlike FinishRecording, this leaves the field text as it was and only resets the
            // placeholder.
            FramedInput inp = GestureInput(g);
            if (inp != null)
            {
                DropdownBox dd = GestureDropdown(g);
                SetGesturePlaceholder(inp, dd != null ? dd.SelectedIndex : 0);
            }

            // The row is cleared only after its controls are reset, because the lookups above need
            // _recordingRow.
            _recordingRow = -1;
            // Zero clears any deadline that FinishRecording would have set.
            _swallowUntilTick = 0;

            if (_recordTimer != null)
            {
                _recordTimer.Stop();
            }

            if (_toast != null)
            {
                _toast.Show(message, 1800);
            }

            // The message goes to both the toast and the log. Any pending typed value is then
            // written without restarting the engine.
            LogLine(message);
            UpdateEnableUi();
            FlushGestureSave(false);
        }

        private static int GestureRowIndex(Gesture g)
        {
            // Reverse of GestureFromRow: Tap is row 0, Hold is row 1, and any other gesture is row
            // 2.
            if (g == Gesture.Tap) return 0;
            if (g == Gesture.Hold) return 1;
            return 2;
        }

        private static Gesture GestureFromRow(int row)
        {
            if (row == 0) return Gesture.Tap;
            if (row == 1) return Gesture.Hold;
            return Gesture.DoubleTap;
        }

        private static string GestureId(Gesture g)
        {
            // Short text id for a gesture; any value other than Hold or DoubleTap gives "tap".
            if (g == Gesture.Hold) return "hold";
            if (g == Gesture.DoubleTap) return "double";
            return "tap";
        }

        // ---------- record-key capture ----------
        private static bool IsBareModifier(Keys k)
        {
            // True for Shift, Ctrl, Alt (Keys.Menu) and Windows keys, in both their generic and
            // left/right forms. Every other key, Caps Lock included, gives false.
            switch (k)
            {
                case Keys.ShiftKey: case Keys.ControlKey: case Keys.Menu:
                case Keys.LWin: case Keys.RWin: case Keys.LShiftKey: case Keys.RShiftKey:
                case Keys.LControlKey: case Keys.RControlKey: case Keys.LMenu: case Keys.RMenu:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Lower-case token name for a captured key, or null if it has none.</summary>
        private static string CaptureKeyToken(Keys k)
        {
            // Letters rely on the Keys values A to Z being consecutive. Keys.C is two past Keys.A,
            // so it gives 'a' + 2, which is "c".
            if (k >= Keys.A && k <= Keys.Z)
            {
                return ((char)('a' + (k - Keys.A))).ToString();
            }

            // This covers top-row digits only, so Keys.D7 gives "7". Numpad digits reach the
            // switch, match nothing there, and return null.
            if (k >= Keys.D0 && k <= Keys.D9)
            {
                return ((char)('0' + (k - Keys.D0))).ToString();
            }

            if (k >= Keys.F1 && k <= Keys.F12)
            {
                // Keys.F5 is four past F1, so it gives "f" + 5, which is "f5". F13 and above are
                // outside the range and return null from the switch.
                return "f" + ((k - Keys.F1) + 1).ToString(CultureInfo.InvariantCulture);
            }

            // OEM keys are named by their symbol on a US layout; for example Keys.Oem1 gives
            // "semicolon". Any key not listed returns null.
            switch (k)
            {
                case Keys.Return: return "enter";
                case Keys.Tab: return "tab";
                case Keys.Back: return "backspace";
                case Keys.Escape: return "esc";
                case Keys.Space: return "space";
                case Keys.Delete: return "delete";
                case Keys.Insert: return "insert";
                case Keys.Home: return "home";
                case Keys.End: return "end";
                case Keys.PageUp: return "pageup";
                case Keys.PageDown: return "pagedown";
                case Keys.Up: return "up";
                case Keys.Down: return "down";
                case Keys.Left: return "left";
                case Keys.Right: return "right";
                case Keys.Oem1: return "semicolon";
                case Keys.Oemplus: return "equals";
                case Keys.Oemcomma: return "comma";
                case Keys.OemMinus: return "minus";
                case Keys.OemPeriod: return "period";
                case Keys.OemQuestion: return "slash";
                case Keys.Oemtilde: return "grave";
                case Keys.OemOpenBrackets: return "lbracket";
                case Keys.OemPipe: return "backslash";
                case Keys.OemCloseBrackets: return "rbracket";
                case Keys.OemQuotes: return "quote";
                default: return null;
            }
        }

        /// <summary>Map a key display name (as produced by KeyNames) to a deck id.</summary>
        private static string DeckIdForKeyName(string name)
        {
            // A null or empty name has no deck id.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // A one-character capital letter is lower-cased, so "Q" gives "q", and a digit is
            // returned as is. Any other single character falls through to the checks below.
            if (name.Length == 1)
            {
                char c = name[0];
                if (c >= 'A' && c <= 'Z')
                {
                    return char.ToLowerInvariant(c).ToString();
                }

                if (c >= '0' && c <= '9')
                {
                    return name;
                }
            }

            // Names like "F7" or "f12" become "f7" or "f12". NumberStyles.None rejects signs and
            // spaces, and the 1..12 check turns "F0" or "F13" away; those then match nothing in
            // the switch and give null.
            if (name.Length >= 2 && (name[0] == 'F' || name[0] == 'f'))
            {
                int f;
                if (int.TryParse(name.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out f)
                    && f >= 1 && f <= 12)
                {
                    return "f" + f.ToString(CultureInfo.InvariantCulture);
                }
            }

            // All other names must match exactly, with case. Both "Numpad 5" and "Numpad 5
            // (center)" give "num5", and any unlisted name gives null.
            switch (name)
            {
                case "Minus": return "-";
                case "Equals": return "=";
                case "Backspace": return "backspace";
                case "Tab": return "tab";
                case "Bracket Open [": return "[";
                case "Bracket Close ]": return "]";
                case "Enter": return "enter";
                case "Semicolon ;": return ";";
                case "Apostrophe '": return "'";
                case "Backtick `": return "`";
                case "Backslash \\": return "\\";
                case "Comma ,": return ",";
                case "Period .": return ".";
                case "Slash /": return "/";
                case "Space": return "space";
                case "Left Ctrl": return "ctrl";
                case "Right Ctrl": return "ctrl2";
                case "Left Shift": return "shift";
                case "Right Shift": return "shiftr";
                case "Left Alt": return "alt";
                case "Right Alt (AltGr)": return "alt2";
                case "Left Windows": return "win";
                case "Right Windows": return "win2";
                case "Application Menu": return "menu";
                case "Caps Lock": return "caps";
                case "Home": return "home";
                case "End": return "end";
                case "Insert": return "insert";
                case "Delete": return "delete";
                case "Page Up": return "pageup";
                case "Page Down": return "pagedown";
                case "Up Arrow": return "up";
                case "Down Arrow": return "down";
                case "Left Arrow": return "left";
                case "Right Arrow": return "right";
                case "Print Screen": return "prtsc";
                case "Scroll Lock": return "scrlk";
                case "Num Lock": return "numlock";
                case "Numpad /": return "num/";
                case "Numpad *": return "num*";
                case "Numpad -": return "num-";
                case "Numpad +": return "num+";
                case "Numpad Decimal": return "num.";
                case "Numpad Enter": return "numenter";
                case "Numpad 0": return "num0";
                case "Numpad 1": return "num1";
                case "Numpad 2": return "num2";
                case "Numpad 3": return "num3";
                case "Numpad 4": return "num4";
                case "Numpad 5": return "num5";
                case "Numpad 5 (center)": return "num5";
                case "Numpad 6": return "num6";
                case "Numpad 7": return "num7";
                case "Numpad 8": return "num8";
                case "Numpad 9": return "num9";
                default: return null;
            }
        }

        /// <summary>
        /// True while either Windows key is down at the moment of the call; the 0x8000 bit of
        /// GetAsyncKeyState is set for a key that is currently held.
        /// </summary>
        private static bool WinDown()
        {
            return (GetAsyncKeyState(VK_LWIN) & 0x8000) != 0 ||
                   (GetAsyncKeyState(VK_RWIN) & 0x8000) != 0;
        }

        // ---------- OS reduced-motion ----------
        private static bool OsReducedMotion()
        {
            try
            {
                // on starts at 1 so that a failed call counts as animations on.
                // SPI_GETCLIENTAREAANIMATION writes 0 when Windows client-area animations are off,
                // and that is reported as reduced motion.
                int on = 1;
                if (SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out on, 0))
                {
                    return on == 0;
                }
            }
            catch
            {
                // fail-open: animations stay on
            }

            // Also reached when SystemParametersInfo returns false without throwing.
            return false;
        }

        private void BrowseForApp(Gesture g)
        {
            FramedInput input;
            FlatButton browse;

            // Picks the input and Browse button for the gesture; DoubleTap takes the last branch.
            if (g == Gesture.Tap)
            {
                input = _tapInput;
                browse = _tapBrowse;
            }
            else if (g == Gesture.Hold)
            {
                input = _holdInput;
                browse = _holdBrowse;
            }
            else
            {
                input = _dblInput;
                browse = _dblBrowse;
            }

            // OnGestureActionChanged passes type == "openapp" to SetBrowseVisible. A request is
            // ignored when a control is missing or the Browse button is not visible.
            if (input == null || browse == null || !browse.Visible)
            {
                return;
            }

            // A null or empty path means no program was chosen, and the field is left unchanged.
            string path = _editor.ChooseProgram(this);
            if (path == null || path.Length == 0)
            {
                return;
            }

            // Setting the text here lets any handler on the field see the new path. The caret is
            // then placed after the last character.
            input.Text = path;
            if (input.InnerTextBox != null)
            {
                input.InnerTextBox.SelectionStart = input.InnerTextBox.Text.Length;
            }

            // The log line is written only when a mapping is selected, since it needs the key
            // name.
            KeyMapping s = _keysView.SelectedMapping;
            if (s != null)
            {
                LogLine(s.KeyName + " browse: " + path);
            }
        }

        // Rewrite every stored launch value that NormalizeLaunchText would change
        // (e.g. surrounding quotes or spaces) and save if anything changed.
        private void NormalizeStoredLaunchValues()
        {
            // Nothing is done when no config or mapping list is loaded.
            if (_config == null || _config.Mappings == null)
            {
                return;
            }

            bool changed = false;
            // Null mappings are skipped. Each gesture's action is normalised only when it exists
            // and IsLaunchType accepts its type.
            foreach (KeyMapping m in _config.Mappings)
            {
                if (m == null)
                {
                    continue;
                }

                // |= keeps changed true once any action was rewritten, and every remaining action
                // is still visited.
                if (m.Tap != null && IsLaunchType(m.Tap.Type)) changed |= NormalizeLaunchAction(m.Tap);
                if (m.Hold != null && IsLaunchType(m.Hold.Type)) changed |= NormalizeLaunchAction(m.Hold);
                if (m.DoubleTap != null && IsLaunchType(m.DoubleTap.Type)) changed |= NormalizeLaunchAction(m.DoubleTap);
            }

            // The whole pass saves at most once, and not at all when every value was already
            // normalised.
            if (changed)
            {
                SaveConfig("normalize-launch-quotes");
            }
        }

        private static bool NormalizeLaunchAction(ActionDef action)
        {
            // Returns true and writes the value back only when NormalizeLaunchText gives a string
            // that differs by ordinal comparison; otherwise the action is left untouched.
            string normalized = NormalizeLaunchText(action.Value);
            if (string.Equals(normalized, action.Value, StringComparison.Ordinal))
            {
                return false;
            }

            action.Value = normalized;
            return true;
        }

        private void OnGestureActionChanged(Gesture g)
        {
            // Returns while this class is setting gesture controls itself under
            // _updatingGestureUi.
            if (_updatingGestureUi) return;
            SelectGesture(g);

            KeyMapping m = _keysView.SelectedMapping;
            if (m == null)
            {
                return;
            }

            // A pending typed value is written first without a restart, because this method calls
            // RestartEngine itself at the end.
            FlushGestureSave(false);

            // Controls are chosen per gesture; anything other than Tap or Hold uses the double-tap
            // controls.
            DropdownBox dd = (g == Gesture.Tap) ? _tapDropdown : (g == Gesture.Hold ? _holdDropdown : _dblDropdown);
            FramedInput input = (g == Gesture.Tap) ? _tapInput : (g == Gesture.Hold ? _holdInput : _dblInput);

            string type = "none";
            // The dropdown index becomes the stored type: 1 openapp, 2 openurl, 3 typetext, 4
            // sendkeys. Index 0 or any other index leaves "none".
            if (dd.SelectedIndex == 1) type = "openapp";
            else if (dd.SelectedIndex == 2) type = "openurl";
            else if (dd.SelectedIndex == 3) type = "typetext";
            else if (dd.SelectedIndex == 4) type = "sendkeys";

            // A missing action is created and attached to the mapping, so the type and value below
            // always have a target.
            ActionDef a = (g == Gesture.Tap) ? m.Tap : (g == Gesture.Hold ? m.Hold : m.DoubleTap);
            if (a == null)
            {
                a = new ActionDef();
                if (g == Gesture.Tap) m.Tap = a; else if (g == Gesture.Hold) m.Hold = a; else m.DoubleTap = a;
            }

            // The old type is kept so the code below can decide whether to bring a stored value
            // back into the field.
            string previousType = a.Type;
            a.Type = type;

            ApplyGestureInputLimit(input, type);

            // Browse Exe / Record button
            FlatButton browseBtn = (g == Gesture.Tap) ? _tapBrowse : (g == Gesture.Hold ? _holdBrowse : _dblBrowse);
            KeycapButton recordBtn = (g == Gesture.Tap) ? _tapRecord : (g == Gesture.Hold) ? _holdRecord : _dblRecord;

            // Browse is shown only for openapp and Record only for sendkeys. The row is then laid
            // out again at its current width because the visible buttons may have changed.
            SetBrowseVisible(browseBtn, type == "openapp");
            SetRecordVisible(recordBtn, type == "sendkeys");
            
            // Hold uses the second row, DoubleTap the third, and Tap the first.
            int rowWidth = (g == Gesture.Hold) ? _gestRow2.Width : (g == Gesture.DoubleTap) ? _gestRow3.Width : _gestRow1.Width;
            LayoutGestureRow(input, browseBtn, recordBtn, rowWidth);

            // Choosing none clears and disables the field under the guard. a.Value is not cleared
            // here, so the old value stays stored.
            if (type == "none")
            {
                _updatingGestureUi = true;
                try
                {
                    input.Text = "";
                    input.Enabled = false;
                }
                finally
                {
                    _updatingGestureUi = false;
                }

                SetGesturePlaceholder(input, 0);
            }
            else
            {
                string currentVal = input.Text;
                // When switching away from none with an empty field, the value kept in the action
                // comes back. For example, a mapping with "notepad.exe" that was set to none and
                // then to openapp shows "notepad.exe" again.
                if (previousType == "none" && string.IsNullOrEmpty(currentVal) && !string.IsNullOrEmpty(a.Value))
                {
                    currentVal = a.Value;
                }

                if (IsLaunchType(type))
                {
                    currentVal = NormalizeLaunchText(currentVal);
                }

                // Truncation runs after normalising, so the type's length limit applies to the
                // text that is actually stored.
                currentVal = TruncateActionValue(currentVal, type);

                // The field is rewritten only when the text differs, and under the guard, so
                // handlers that check _updatingGestureUi ignore the change.
                if (!string.Equals(currentVal, input.Text, StringComparison.Ordinal))
                {
                    _updatingGestureUi = true;
                    try
                    {
                        input.Text = currentVal;
                    }
                    finally
                    {
                        _updatingGestureUi = false;
                    }
                }

                // The stored value now matches what the field shows.
                a.Value = currentVal;

                input.Enabled = true;
                SetGesturePlaceholder(input, dd.SelectedIndex);
            }

            // The builder, the key list and the gesture count are refreshed before the immediate
            // save.
            ApplyBuilderState(g);
            _keysView.Invalidate();
            UpdateGestureCount(m);
            // A failed save is logged here only when the config is writable; for a read-only
            // config, SaveConfig has already logged its one warning.
            if (!SaveConfig("gesture-type"))
            {
                if (_config.CanSave)
                {
                    LogLine("Gesture change not saved (write failed): " + m.KeyName);
                }
            }

            LogLine(m.KeyName + " gesture changed to " + type);
            // The engine is restarted whether or not the save succeeded.
            RestartEngine();
        }

        private void OnGestureValueChanged(Gesture g)
        {
            // Assignments made under _updatingGestureUi return here without acting.
            if (_updatingGestureUi) return;
            KeyMapping m = _keysView.SelectedMapping;
            if (m == null)
            {
                return;
            }

            // Picks the field and action for the gesture, with DoubleTap as the fallback.
            FramedInput input = (g == Gesture.Tap) ? _tapInput : (g == Gesture.Hold ? _holdInput : _dblInput);
            ActionDef a = (g == Gesture.Tap) ? m.Tap : (g == Gesture.Hold ? m.Hold : m.DoubleTap);
            // A missing action is created and attached so the typed text has a target.
            if (a == null)
            {
                a = new ActionDef();
                if (g == Gesture.Tap) m.Tap = a; else if (g == Gesture.Hold) m.Hold = a; else m.DoubleTap = a;
            }

            string newText = input.Text;
            // Truncation uses the type stored in the action, not the dropdown index.
            newText = TruncateActionValue(newText, a.Type);

            // Truncation may change the text; assigning it back runs under the guard so this
            // handler does not call itself.
            if (!string.Equals(newText, input.Text, StringComparison.Ordinal))
            {
                _updatingGestureUi = true;
                try
                {
                    input.Text = newText;
                }
                finally
                {
                    _updatingGestureUi = false;
                }
            }

            // The field keeps what is typed; the stored launch value is the normalised one.
            a.Value = IsLaunchType(a.Type) ? NormalizeLaunchText(newText) : newText;
            // The key list repaints now, while the disk write waits for the save timer; no engine
            // restart happens on this path.
            _keysView.Invalidate();
            ScheduleGestureSave(m, g);
        }

        private void UpdateGestureCount(KeyMapping m)
        {
            // Counts actions that exist and whose type is not "none". For example, tap openapp,
            // hold missing and double-tap none gives "1 of 3 gestures assigned".
            int count = 0;
            if (m.Tap != null && m.Tap.Type != "none") count++;
            if (m.Hold != null && m.Hold.Type != "none") count++;
            if (m.DoubleTap != null && m.DoubleTap.Type != "none") count++;
            _detailSub.Text = count > 0 ? (count + " of 3 gestures assigned") : "Nothing assigned yet";
        }

        private void ScheduleGestureSave(KeyMapping m, Gesture g)
        {
            // Only the latest mapping is remembered; an edit to another mapping before the flush
            // replaces it.
            _pendingGestureMapping = m;
            _gestureSavePending = true;
            if (_gestureSaveTimer != null)
            {
                // Stop followed by Start restarts the countdown, so steady typing keeps pushing
                // the save back until the timer elapses with no new edit.
                _gestureSaveTimer.Stop();
                _gestureSaveTimer.Start();
            }
        }

        private void FlushGestureSave()
        {
            // This form restarts the engine after writing a pending save.
            FlushGestureSave(true);
        }

        private void FlushGestureSave(bool restartEngine)
        {
            // With no pending edit there is nothing to write, and the engine is not restarted
            // either.
            if (!_gestureSavePending)
            {
                return;
            }

            // The flag is cleared and the timer stopped before saving, so the timer cannot start
            // the same save again.
            _gestureSavePending = false;
            if (_gestureSaveTimer != null)
            {
                _gestureSaveTimer.Stop();
            }

            KeyMapping pending = _pendingGestureMapping;
            _pendingGestureMapping = null;
            // A pending flag with no mapping ends here without saving or restarting.
            if (pending == null)
            {
                return;
            }

            // Success and failure are both logged by key name, but failure only when the config is
            // writable; SaveConfig covers the read-only case.
            if (SaveConfig("gesture-value"))
            {
                LogLine(pending.KeyName + " gesture updated");
            }
            else if (_config.CanSave)
            {
                LogLine("Gesture edit not saved (write failed): " + pending.KeyName);
            }

            if (restartEngine)
            {
                RestartEngine();
            }
        }

        private bool SaveConfig(string context)
        {
            // With no config there is nothing to save, and false is returned.
            if (_config == null)
            {
                return false;
            }

            // A read-only config is logged only the first time, because _configSaveWarned is never
            // reset in this code; every call still returns false.
            if (!_config.CanSave)
            {
                if (!_configSaveWarned)
                {
                    _configSaveWarned = true;
                    LogLine("Save skipped (" + context + "): configuration is read-only");
                }

                return false;
            }

            // Any exception from Save is caught and logged with its context, so callers only see
            // true or false. StartAddKey and RemoveSelected use false to undo their change.
            try
            {
                _config.Save();
                return true;
            }
            catch (Exception ex)
            {
                string msg = (ex != null) ? ex.Message : "unknown";
                LogLine("Save failed (" + context + "): " + msg);
                return false;
            }
        }

        // ---------- live test: capture a key's tap / hold / double-tap safely ----------
        private void OnBigKeyPressStart()
        {
            // With no selected mapping, a press is not timed at all.
            KeyMapping m = _keysView.SelectedMapping;
            if (m == null)
            {
                return;
            }

            // Any pending typed value is saved, with an engine restart, before the press is timed.
            FlushGestureSave();

            // This is the press start that the timer measures against. _liveHeldFired is reset so
            // each press can fire Hold only once.
            _livePressStartTick = Environment.TickCount;
            _liveHeldFired = false;

            _liveTestTimer.Start();
        }

        private void OnBigKeyPressEnd()
        {
            // The timer stops first so no Hold can fire after the key is released.
            _liveTestTimer.Stop();

            KeyMapping m = _keysView.SelectedMapping;
            if (m == null)
            {
                return;
            }

            // _holdRing is given the configured hold time again on each release.
            _holdRing.Value = _config.HoldMs;

            // A press that already fired Hold counts neither as a tap nor as the first half of a
            // double tap, and _lastReleaseTick is left unchanged.
            if (_liveHeldFired)
            {
                return;
            }

            int now = Environment.TickCount;
            // A release within DoubleTapMs of the last tap release is a double tap. With
            // DoubleTapMs 300, releases at 1000 and 1250 give a 250 ms gap and fire DoubleTap. A
            // value of 0 means there was no earlier tap.
            if (_lastReleaseTick != 0 && (now - _lastReleaseTick) <= _config.DoubleTapMs)
            {
                int gapMs = now - _lastReleaseTick;
                // Reset to 0 so a third quick release starts a new tap instead of a second double
                // tap.
                _lastReleaseTick = 0;
                FireTestGesture(m, Gesture.DoubleTap, "Gap " + gapMs + " ms");
            }
            else
            {
                // Tap fires at once on release and starts the double-tap window, so a double tap
                // logs a tap first and then a double tap.
                _lastReleaseTick = now;
                FireTestGesture(m, Gesture.Tap, "");
            }
        }

        private void OnLiveTestTimerTick(object sender, EventArgs e)
        {
            int now = Environment.TickCount;
            // Measured again on every tick from the press start time.
            int heldMs = now - _livePressStartTick;

            KeyMapping m = _keysView.SelectedMapping;

            if (m == null)
            {
                return;
            }

            int holdWait = _config.HoldMs;

            // Hold fires once per press, on the first tick at or past HoldMs. With HoldMs 500 and
            // a tick at 520 ms, it logs "Held 520 ms", so the reported time depends on the timer
            // interval.
            if (!_liveHeldFired && heldMs >= holdWait)
            {
                _liveHeldFired = true;
                FireTestGesture(m, Gesture.Hold, "Held " + heldMs + " ms");
            }
        }

        private void FireTestGesture(KeyMapping m, Gesture g, string extra)
        {
            // This only writes a log line for the gesture and its assigned action; nothing is run.
            string gestName = (g == Gesture.Hold) ? "hold" : (g == Gesture.Tap ? "tap" : "double tap");
            ActionDef a = (g == Gesture.Hold) ? m.Hold : (g == Gesture.Tap ? m.Tap : m.DoubleTap);

            // A missing action or type none reads "not assigned". Otherwise the line shows the
            // type, followed by the value when there is one.
            string aTxt = "not assigned";
            if (a != null && a.Type != "none")
            {
                aTxt = a.Type + (string.IsNullOrEmpty(a.Value) ? "" : " " + a.Value);
            }

            string logLine = m.KeyName + ", " + gestName + ", " + aTxt;
            if (!string.IsNullOrEmpty(extra))
            {
                logLine += " (" + extra + ")";
            }

            LogLine(logLine);
        }

        // ---------- key management ----------
        private void StartAddKey()
        {
            // Adding a key needs a selected device; without one, the user is told and nothing is
            // captured.
            KeyboardDevice target = CurrentSelectedDevice();
            if (target == null)
            {
                MessageBox.Show(this, "Select an external keyboard first.", "KeyPress");
                LogLine("Add key rejected: no configured keyboard is connected");
                return;
            }

            // Pending edits are saved before the modal capture. The button shows the wait, and the
            // finally block restores its text on every exit, including early returns.
            FlushGestureSave();
            _addKeyBtn.Text = "Press a key...";

            KeyEvent capturedKey;
            IntPtr capturedDevice;

            try
            {
                // The capture dialog is disposed once the key and device are read; any result
                // other than OK cancels.
                using (CaptureForm cap = new CaptureForm(_raw, CapturePurpose.AddKey))
                {
                    if (cap.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }

                    capturedKey = cap.CapturedKey;
                    capturedDevice = cap.CapturedDevice;
                }

                // Esc in the capture means cancel, so Esc itself cannot be added this way.
                if (capturedKey.Vk == VK_ESCAPE)
                {
                    LogLine("Add key cancelled (Esc)");
                    return;
                }

                // A keypress on another keyboard must never silently join the selection.
                KeyboardDevice pressed = ResolveDevice(capturedDevice);
                // A device that cannot be resolved passes without a question. For a known but
                // unselected device, Yes switches the selection to it, No keeps the selection and
                // still adds the key, and Cancel stops.
                if (pressed != null && !IsDeviceSelected(pressed))
                {
                    string currentName = CurrentSelectedDevice() != null ? CurrentSelectedDevice().Display : "(nothing selected)";
                    DialogResult choice = MessageBox.Show(this,
                        "That key was pressed on:\r\n    " + pressed.Display + "\r\n\r\n" +
                        "but mapping is currently set for:\r\n    " + currentName + "\r\n\r\n" +
                        "Yes = use THIS keyboard for mapping\r\n" +
                        "No = assign the key anyway\r\n" +
                        "Cancel = stop",
                        "Different keyboard",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);

                    if (choice == DialogResult.Cancel)
                    {
                        return;
                    }

                    if (choice == DialogResult.Yes)
                    {
                        SelectDevice(pressed);
                    }
                }

                string captured = KeyNames.Name(capturedKey.Scan, capturedKey.Ext, capturedKey.Vk);
                // The id comes from the scan code and extended flag only, so duplicates are found
                // by those two values and not by VK.
                int newId = KeyUtil.MakeId(capturedKey.Scan, capturedKey.Ext);
                KeyMapping existing = null;
                foreach (KeyMapping k in _config.Mappings)
                {
                    if (k.KeyId == newId) { existing = k; break; }
                }

                // A key that is already mapped is not added twice; the list is rebuilt and
                // ScrollToKey is called with its id.
                if (existing != null)
                {
                    RebuildKeysView();
                    _keysView.ScrollToKey(newId);
                    UpdateKeyDetail();
                    LogLine(captured + " already assigned");
                    return;
                }

                KeyMapping nm = new KeyMapping();
                nm.ScanCode = capturedKey.Scan;
                nm.Vk = capturedKey.Vk;
                nm.Extended = capturedKey.Ext;
                nm.KeyName = captured;
                // The mapping is added before saving so the saved config includes it. If the save
                // fails, it is removed again, leaving the list as it was.
                _config.Mappings.Add(nm);

                if (!SaveConfig("add-key"))
                {
                    _config.Mappings.Remove(nm);
                    RebuildKeysView();
                    LogLine(captured + " not added (save failed)");
                    return;
                }

                // Only a successful add refreshes the detail view and restarts the engine.
                RebuildKeysView();
                _keysView.ScrollToKey(newId);
                UpdateKeyDetail();
                LogLine(captured + " added");
                RestartEngine();
            }
            finally
            {
                _addKeyBtn.Text = "+ Add key";
            }
        }

        private void RemoveSelected()
        {
            KeyMapping sel = _keysView.SelectedMapping;
            // With nothing selected, a toast and a log line are shown and nothing changes.
            if (sel == null)
            {
                if (_toast != null)
                {
                    _toast.Show("No key selected — add a key first.", 1800);
                }

                LogLine("Remove skipped: no key selected");
                return;
            }

            // Pending edits for the mapping are written before it is removed.
            FlushGestureSave();

            string oldName = sel.KeyName;
            // The index is kept so that a failed save can put the mapping back in its old place.
            int removedIndex = _config.Mappings.IndexOf(sel);
            _config.Mappings.Remove(sel);

            if (!SaveConfig("remove-key"))
            {
                // If IndexOf gave -1 or the index is out of range, the mapping is appended instead
                // of inserted.
                if (removedIndex >= 0 && removedIndex <= _config.Mappings.Count)
                {
                    _config.Mappings.Insert(removedIndex, sel);
                }
                else
                {
                    _config.Mappings.Add(sel);
                }

                RebuildKeysView();
                LogLine(oldName + " not removed (save failed)");
                return;
            }

            // Only a successful removal restarts the engine.
            RebuildKeysView();
            RestartEngine();
            LogLine(oldName + " removed");
        }

        private void StartDetect()
        {
            IntPtr detectedDevice;

            // The dialog is disposed once the device handle is read; any result other than OK ends
            // detection.
            using (CaptureForm cap = new CaptureForm(_raw, CapturePurpose.DetectDevice))
            {
                if (cap.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                detectedDevice = cap.CapturedDevice;
            }

            // The raw handle must match an entry in the current device list, otherwise detection
            // fails.
            KeyboardDevice detected = ResolveDevice(detectedDevice);
            if (detected == null)
            {
                LogLine("Detect failed: device not found in list");
                return;
            }

            // Built-in keyboards are refused first, so they get their own message before the
            // general IsSelectable check.
            if (detected.IsInternal)
            {
                MessageBox.Show(this,
                    "That's your BUILT-IN laptop keyboard - it can never be used for mapping.\r\n" +
                    "Try again and press a key on the EXTERNAL keyboard.",
                    "Built-in keyboard",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                LogLine("Detect: user pressed the built-in keyboard - ignored");
                return;
            }

            if (!detected.IsSelectable)
            {
                MessageBox.Show(this,
                    "That keyboard is present but cannot be used for mapping right now.\r\n" +
                    "Reconnect it and try again.",
                    "Keyboard unavailable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                LogLine("Detect: keyboard is not selectable - " + detected.Display);
                return;
            }

            // The device is selected first and only then logged and announced in the tray balloon.
            SelectDevice(detected);

            LogLine("Detected keyboard: " + detected.Display);
            _tray.ShowBalloonTip(2500, "KeyPress", "Keyboard selected: " + detected.Display, ToolTipIcon.Info);
        }

        private void RefreshDevices(bool pickSaved)
        {
            // The list is read again on every call; a null result becomes an empty list so the
            // loops and Count checks below still work.
            _deviceList = KeyboardDevices.List();
            if (_deviceList == null)
            {
                _deviceList = new List<KeyboardDevice>();
            }

            // Names are in the same order as _deviceList, so a row index is valid in both.
            List<string> names = new List<string>();
            foreach (KeyboardDevice d in _deviceList)
            {
                names.Add(d.Display);
            }

            int select = -1;
            // Only with pickSaved may the saved binding be changed here; without it, the saved
            // device is just looked up among selectable rows.
            if (pickSaved)
            {
                bool hasSaved = !string.IsNullOrEmpty(_config.DevicePath)
                    || !string.IsNullOrEmpty(_config.DeviceVidPid);

                if (hasSaved)
                {
                    // Searches selectable rows by path first, then by VID/PID.
                    select = FindDeviceRow(_config.DevicePath, _config.DeviceVidPid, true);

                    if (select < 0)
                    {
                        // The saved device is present but not selectable, so the binding is
                        // cleared, the first selectable keyboard is adopted if there is one, and
                        // the result is saved even when it stays empty.
                        int rejectedRow = FindDeviceRow(_config.DevicePath, _config.DeviceVidPid, false);
                        if (rejectedRow >= 0)
                        {
                            LogLine("Saved keyboard is not selectable: " + _deviceList[rejectedRow].Display);
                            _config.DevicePath = "";
                            _config.DeviceVidPid = "";
                            _config.DeviceName = "";
                            select = FirstSelectableRow();

                            if (select >= 0)
                            {
                                KeyboardDevice replacement = _deviceList[select];
                                _config.DevicePath = replacement.Path;
                                _config.DeviceVidPid = replacement.VidPid;
                                _config.DeviceName = replacement.Name;
                                LogLine("Replaced invalid binding with: " + replacement.Display);
                            }

                            SaveConfig("device-replace-invalid");
                        }
                        else
                        {
                            // The saved device is absent from the list, so the binding is kept and
                            // nothing is selected; a later call can still match it.
                            select = -1;
                        }
                    }
                }
                else
                {
                    // With no saved binding, the first selectable keyboard is adopted and saved.
                    select = FirstSelectableRow();
                    if (select >= 0)
                    {
                        KeyboardDevice first = _deviceList[select];
                        _config.DevicePath = first.Path;
                        _config.DeviceVidPid = first.VidPid;
                        _config.DeviceName = first.Name;
                        SaveConfig("device-adopt");
                        LogLine("Selected first external keyboard: " + first.Display);
                    }
                }
            }
            else
            {
                select = FindDeviceRow(_config.DevicePath, _config.DeviceVidPid, true);
            }

            // The bounds check protects the list index; -1 selects nothing.
            if (select >= 0 && select < _deviceList.Count)
            {
                KeyboardDevice picked = _deviceList[select];
                // Path and VID/PID compare without case and the name exactly. Any difference, such
                // as a device found by VID/PID under a new path, rewrites and saves all three.
                bool pathChanged = !string.Equals(_config.DevicePath, picked.Path, StringComparison.OrdinalIgnoreCase);
                bool pairChanged = !string.Equals(_config.DeviceVidPid, picked.VidPid, StringComparison.OrdinalIgnoreCase);
                bool nameChanged = !string.Equals(_config.DeviceName, picked.Name, StringComparison.Ordinal);
                if (pathChanged || pairChanged || nameChanged)
                {
                    _config.DevicePath = picked.Path;
                    _config.DeviceVidPid = picked.VidPid;
                    _config.DeviceName = picked.Name;
                    SaveConfig("device-reconcile");
                    LogLine("Reconciled keyboard binding: " + picked.Display);
                }
            }

            // select may be -1, which leaves the device list with no selection.
            _devices.SetItems(names, select);
            UpdateEnableUi();
        }

        private static bool IsSelectableDeviceRow(KeyboardDevice d)
        {
            // A row is selectable only when it exists, is not built-in, and reports IsSelectable.
            return d != null && !d.IsInternal && d.IsSelectable;
        }

        private int FindDeviceRow(string path, string vidpid, bool selectableOnly)
        {
            if (_deviceList == null)
            {
                return -1;
            }

            // A path match beats VID/PID: every row is tried by path first, and VID/PID is used
            // only when no path matches. Empty keys are skipped, so with both empty the result is
            // -1.
            if (!string.IsNullOrEmpty(path))
            {
                for (int i = 0; i < _deviceList.Count; i++)
                {
                    KeyboardDevice d = _deviceList[i];
                    if (d == null)
                    {
                        continue;
                    }

                    // With selectableOnly, rows that are built-in or not selectable are skipped in
                    // both passes.
                    if (selectableOnly && !IsSelectableDeviceRow(d))
                    {
                        continue;
                    }

                    if (string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }

            if (!string.IsNullOrEmpty(vidpid))
            {
                for (int i = 0; i < _deviceList.Count; i++)
                {
                    KeyboardDevice d = _deviceList[i];
                    if (d == null)
                    {
                        continue;
                    }

                    if (selectableOnly && !IsSelectableDeviceRow(d))
                    {
                        continue;
                    }

                    if (string.Equals(d.VidPid, vidpid, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        private int FirstSelectableRow()
        {
            // Returns -1 when there is no list or no selectable row; otherwise it returns the
            // lowest selectable index.
            if (_deviceList == null)
            {
                return -1;
            }

            for (int i = 0; i < _deviceList.Count; i++)
            {
                if (IsSelectableDeviceRow(_deviceList[i]))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
