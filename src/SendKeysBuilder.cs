/*
 * Implements a collapsible panel that helps build a send-keys sequence from an on-screen keyboard
 * deck and a chip list, and that animates simulations of the chosen action. A header strip toggles
 * the body, which hosts the deck and chips. ComputeLayout works out the section rectangles,
 * UpdateLayout applies them and resizes the panel to DesiredHeight, and LayoutChanged is raised
 * only when that height changes. Chip edits go through SyncFromChips, which marks used keys on the
 * deck and refreshes button states; Set writes the chips' builder string into TypedText and raises
 * ValueProduced. Simulations share the _busy flag and the status string. Typed sequences and chip
 * lists advance one step per deck-animation callback, while other actions either animate a
 * highlighted key or wait on a one-shot timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    /// <summary>
    /// SetAction sets the panel's mode. For "sendkeys" the panel shows the note, the deck and the
    /// chips; for any other action it shows only the deck, in keyboard-only mode. Setting Hosted
    /// removes the header, the headings, the note and the rounded border.
    /// </summary>
    internal sealed class SendKeysBuilder : Panel
    {
        /// <summary>
        /// Height of the header strip. The header sits at y = 1, so its bottom edge is at 35, which
        /// is where the body is placed.
        /// </summary>
        private const int HeaderH = 34;
        /// <summary>
        /// Left inset of every body section. ComputeLayout subtracts twice this value (28) from the
        /// inner width to get the content width.
        /// </summary>
        private const int SideMargin = 14;
        private const int BodyPadTop = 10;
        /// <summary>
        /// Besides closing the body, this gap separates the note from the KEYBOARD heading and the
        /// deck from the PARSED STEPS heading.
        /// </summary>
        private const int BodyPadBottom = 12;
        /// <summary>
        /// Drawn only when the panel is neither keyboard-only nor hosted.
        /// </summary>
        private const string NoteText =
            "Pick keys on the keyboard (click to add, drag to place), then press Set. The typed box above stays the source of truth.";

        /// <summary>
        /// Either dependency may be null; ShowToast and Log check for null before calling it.
        /// </summary>
        private readonly Toast _toast;
        private readonly Action<string> _log;

        /// <summary>
        /// Clickable title bar. Its Click is handled by the owning panel, which toggles the body.
        /// It repaints when the mouse enters or leaves and when Open changes.
        /// </summary>
        private sealed class HeaderStrip : Control
        {
            private readonly Font _font;
            private bool _open;
            private bool _hover;

            public HeaderStrip()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.SupportsTransparentBackColor |
                         ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
                TabStop = false; Cursor = Cursors.Hand;
                // The strip owns this font and releases it in Dispose.
                _font = Palette.Mono(11f, FontStyle.Bold);
            }
            protected override void Dispose(bool disposing)
            { if (disposing && _font != null) _font.Dispose(); base.Dispose(disposing); }

            /// <summary>
            /// Invalidates only on an actual change, so repeated UpdateLayout calls do not force
            /// repaints.
            /// </summary>
            public bool Open { get { return _open; } set { if (_open != value) { _open = value; Invalidate(); } } }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                using (SolidBrush b = new SolidBrush(_hover ? Palette.KeyHover : Palette.CardBg))
                {
                    e.Graphics.FillRectangle(b, ClientRectangle);
                }
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen pen = new Pen(Palette.Divider))
                {
                    g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
                }
                // The text area starts 12 px in and stops 22 px short of the right edge, which
                // leaves room for the arrow centred 16 px from the right.
                Rectangle r = new Rectangle(12, 0, Width - 34, Height);
                TextRenderer.DrawText(g, "BUILDER (OPTIONAL HELPER)", _font, r, Palette.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                int cx = Width - 16;
                int cy = Height / 2;
                Point[] pts;
                // When open, the apex sits at cy - 4, so the triangle points up; when closed, it
                // points down.
                if (_open)
                    pts = new Point[] { new Point(cx - 5, cy + 4), new Point(cx + 5, cy + 4), new Point(cx, cy - 4) };
                else
                    pts = new Point[] { new Point(cx - 5, cy - 4), new Point(cx + 5, cy - 4), new Point(cx, cy + 4) };
                using (SolidBrush b = new SolidBrush(Palette.Text)) { g.FillPolygon(b, pts); }
            }
        }

        /// <summary>
        /// A double-buffered panel with no painting of its own. The note and headings are drawn by
        /// the owner's OnBodyPaint handler.
        /// </summary>
        private sealed class BodyHost : Panel
        {
            public BodyHost()
            {
                SetStyle(ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
            }
        }

        private readonly HeaderStrip _header;
        private readonly BodyHost _body;
        private readonly KeyboardDeck _deck;
        private readonly BuilderChips _chips;
        private readonly Font _noteFont;
        private readonly Font _subFont;
        /// <summary>
        /// Height of a heading row, measured once from the heading font and floored at 12 px.
        /// </summary>
        private readonly int _subHeight;
        /// <summary>
        /// One-shot timer used only when a non-send-keys simulation has no highlighted key to
        /// animate.
        /// </summary>
        private readonly Timer _delayTimer;

        /// <summary>
        /// Whether the body is shown. SetAction overwrites this from Hosted and the action,
        /// replacing any earlier SetOpen.
        /// </summary>
        private bool _open;
        /// <summary>
        /// True for every action except "sendkeys". It hides the chips and switches the deck to
        /// keyboard-only.
        /// </summary>
        private bool _kbOnly;
        /// <summary>
        /// Set while a simulation runs. SimulateInput and OnSimulateRequested return at once while
        /// it is true.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Re-entrancy guard for UpdateLayout. Changing child bounds and Height can raise OnLayout
        /// or OnResize, which call UpdateLayout again.
        /// </summary>
        private bool _laying;
        /// <summary>
        /// Label of the timer-driven run; OnDelayTick reads it for its Done toast.
        /// </summary>
        private string _pendingLabel;
        /// <summary>
        /// Stops a LayoutChanged handler that resizes this panel from raising LayoutChanged again
        /// inside itself.
        /// </summary>
        private bool _notifying;
        private string _action = "none";
        private string _typedText = "";
        /// <summary>
        /// Only "tap", "hold" or "double"; SetGesture maps any other value to "tap".
        /// </summary>
        private string _gesture = "tap";

        /// <summary>
        /// Body height from the last ComputeLayout. DesiredHeight adds it only while the panel is
        /// open.
        /// </summary>
        private int _bodyH;
        /// <summary>
        /// Rectangles in body coordinates. A hidden section gets Rectangle.Empty, so OnBodyPaint
        /// and UpdateLayout skip it.
        /// </summary>
        private Rectangle _noteRect, _subKbRect, _subParsedRect, _deckRect, _chipsRect;

        public event EventHandler ValueProduced;
        public event EventHandler RequestExpand;
        public event EventHandler LayoutChanged;

        public SendKeysBuilder(Toast toast, Action<string> logActivity)
        {
            _toast = toast;
            _log = logActivity;

            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Palette.WindowBg;

            // Sized in pixels. MeasureNote and OnBodyPaint use this same font, so the measured
            // height matches the drawn text.
            _noteFont = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
            _subFont = Palette.Mono(10f, FontStyle.Bold);
            // Measured from "KEYBOARD" once at construction; the result serves both heading rows.
            int subH = TextRenderer.MeasureText("KEYBOARD", _subFont).Height;
            _subHeight = subH < 12 ? 12 : subH;

            _header = new HeaderStrip();
            _header.Click += delegate { OnHeaderClick(); };
            Controls.Add(_header);

            _body = new BodyHost();
            _body.BackColor = Palette.WindowBg;
            _body.Paint += OnBodyPaint;
            Controls.Add(_body);

            _deck = new KeyboardDeck();
            _body.Controls.Add(_deck);

            _chips = new BuilderChips();
            _body.Controls.Add(_chips);

            _deck.KeyAdded += delegate(object s, EventArgs e)
            {
                // The toast is shown only when the event carries KeyAddedEventArgs. Any other
                // event args still trigger the layout update below.
                KeyAddedEventArgs ka = e as KeyAddedEventArgs;
                if (ka != null)
                    ShowToast("Added \"" + _deck.LabelOf(ka.Id) + "\" → " + BuilderDrag.Category(ka.Id), 1400);
                // A new key can wrap the deck's Added zone onto another row, so the deck may now
                // want more height.
                UpdateLayout();
            };
            // Keeps the chip model's wait duration in step with the deck's wait control.
            _deck.WaitValueChanged += delegate
            {
                if (_chips.Model != null) _chips.Model.SetWaitMs(_deck.WaitValue);
            };
            _chips.ModelEdited += delegate { SyncFromChips(); };
            _chips.SetRequested += delegate { OnSetRequested(); };
            _chips.SimulateRequested += delegate { OnSimulateRequested(); };
            // Syncing after the clear removes the deck's used-key marks and disables Set.
            _chips.ClearRequested += delegate
            {
                if (_chips.Model != null) _chips.Model.Clear();
                SyncFromChips();
            };

            // The interval set here is replaced in BeginDelayed before each start.
            _delayTimer = new Timer();
            _delayTimer.Interval = 10;
            _delayTimer.Tick += delegate { OnDelayTick(); };

            // Establishes the keyboard-only mode, body visibility and button states before the
            // host chooses an action.
            SetAction("none");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped before disposal so that no Tick reaches a disposed panel.
                if (_delayTimer != null) { _delayTimer.Stop(); _delayTimer.Dispose(); }
                if (_noteFont != null) _noteFont.Dispose();
                if (_subFont != null) _subFont.Dispose();
            }
            base.Dispose(disposing);
        }

        public KeyboardDeck Deck { get { return _deck; } }
        public BuilderChips Chips { get { return _chips; } }

        /// <summary>
        /// Test hooks. When TestCaptureLog is set, Log also appends each line to TestLog.
        /// </summary>
        internal readonly List<string> TestLog = TestSim.Lines;
        internal bool TestBusy { get { return _busy; } }
        internal int TestValueProducedCount { get { return _valueProducedCount; } }
        internal string TestLastToast { get { return _lastToast; } }
        internal BuilderModel TestModel { get { return _chips == null ? null : _chips.Model; } }
        internal bool TestCaptureLog;
        internal void TestClearLog() { TestLog.Clear(); }
        internal void TestSimulateRequested() { OnSimulateRequested(); }
        internal void TestSetClicked() { OnSetRequested(); }
        internal bool TestSetEnabled { get { return _chips != null && _chips.TestSetEnabled; } }
        /// <summary>The chips' Simulate button; with the keyboard alone (no chips shown) the value
        /// box's Simulate, which follows CanSimulateInput.</summary>
        internal bool TestSimulateEnabled { get { return _kbOnly ? CanSimulateInput : (_chips != null && _chips.TestSimEnabled); } }
        /// <summary>"idle" until a simulation runs, "running" during it, "done" after it.</summary>
        internal string TestStatus { get { return _status; } }
        /// <summary>The action the last SimulateInput ran, or null.</summary>
        internal ActionDef TestLastAction { get { return _lastAction; } }

        /// <summary>
        /// DesiredHeight is never int.MinValue, so the first NotifyLayoutChanged always gets past
        /// the height comparison.
        /// </summary>
        private int _lastNotifiedHeight = int.MinValue;

        /// <summary>
        /// Records the message even when there is no toast, so tests can read it.
        /// </summary>
        private void ShowToast(string msg, int ms)
        {
            _lastToast = msg;
            if (_toast != null) _toast.Show(msg, ms);
        }

        public string TypedText
        {
            get { return _typedText; }
            // A null value is stored as an empty string. Button states are recomputed on every
            // assignment.
            set { _typedText = value ?? ""; UpdateEnableStates(); }
        }

        public string CurrentAction { get { return _action; } }
        public bool IsOpen { get { return _open; } }
        public bool Hosted { get; set; }

        /// <summary>
        /// Returns early when the state is unchanged, which avoids a layout pass and a repaint.
        /// </summary>
        public void SetOpen(bool open)
        {
            if (_open == open) return;
            _open = open;
            UpdateLayout();
            Invalidate();
        }

        /// <summary>
        /// Reading this property recomputes the layout. The 36 covers the 34 px header plus a 1 px
        /// border above and below it. For example, not hosted and open with _bodyH 300 gives 336,
        /// closed gives 36, and hosted and closed gives 0.
        /// </summary>
        public int DesiredHeight
        {
            get
            {
                ComputeLayout();
                return (Hosted ? 0 : 36) + (_open ? _bodyH : 0);
            }
        }

        /// <summary>
        /// Any type other than "sendkeys", including null (stored as "none"), switches to
        /// keyboard-only. The body opens for "sendkeys" or when hosted, and closes otherwise.
        /// </summary>
        public void SetAction(string type)
        {
            _action = type ?? "none";
            _kbOnly = (_action != "sendkeys");

            if (_deck != null) _deck.SetKeyboardOnly(_kbOnly);
            if (_chips != null) _chips.Visible = !_kbOnly;

            _open = Hosted || _action == "sendkeys";
            UpdateLayout();
            UpdateEnableStates();
            Invalidate();
        }

        public void SetHighlightKeys(IEnumerable<string> ids)
        {
            if (_deck != null) _deck.SetHighlightKeys(ids);
        }

        public void ApplyThemeColors()
        {
            // UpdateLayout recolours the body for the new theme.
            UpdateLayout();
            if (_chips != null) _chips.ApplyThemeColors();
            Invalidate();
        }

        /// <summary>
        /// Unknown or null gestures fall back to "tap".
        /// </summary>
        public void SetGesture(string gesture)
        {
            _gesture = gesture == "hold" ? "hold"
                     : (gesture == "double" ? "double" : "tap");
        }

        public void OnTypedTextChanged() { UpdateEnableStates(); }

        internal void TestSetFromChips() { OnSetRequested(); }

        /// <summary>
        /// For "sendkeys" it parses the typed text on each read and needs at least one valid step.
        /// For open-app, open-URL and type-text it needs non-blank text. "none" and unknown actions
        /// give false.
        /// </summary>
        public bool CanSimulateInput
        {
            get
            {
                if (_action == "sendkeys")
                {
                    SendKeysParseResult r = SendKeysParser.Parse(_typedText);
                    return r.Valid && !r.Empty;
                }
                return (_action == "openapp" || _action == "openurl" || _action == "typetext")
                       && _typedText != null && _typedText.Trim().Length > 0;
            }
        }

        /// <summary>
        /// Signature of the steps the typed sequence makes, for comparing step lists: per combo a
        /// "C&lt;modifier count&gt;:&lt;modifiers joined by +&gt;|" item and a "V&lt;virtual key&gt;:&lt;key&gt;|"
        /// item, per wait a "W&lt;ms&gt;|" item; "ctrl+a" gives "C1:ctrl|V65:a|". Empty unless the
        /// action is send keys and the typed sequence is valid.
        /// </summary>
        public string ChipSignature()
        {
            if (_action != "sendkeys") return "";
            SendKeysParseResult r = SendKeysParser.Parse(_typedText);
            if (!r.Valid) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            for (int i = 0; i < r.Steps.Count; i++)
            {
                SendKeysStep st = r.Steps[i];
                if (st.Kind == SendKeysStepKind.Wait)
                {
                    sb.Append('W').Append(st.WaitMs.ToString(inv)).Append('|');
                    continue;
                }
                ushort vk;
                bool ext;
                // Parse has already resolved each combo key, and the canonical name stored in Key
                // resolves again here to the same virtual-key code.
                SendKeysParser.TryResolve(st.Key, out vk, out ext);
                sb.Append('C').Append(st.Modifiers.Count.ToString(inv)).Append(':')
                  .Append(string.Join("+", st.Modifiers.ToArray())).Append('|');
                sb.Append('V').Append(vk.ToString(inv)).Append(':').Append(st.Key).Append('|');
            }
            return sb.ToString();
        }

        public void SimulateInput()
        {
            if (_busy) return;
            // Send keys skips the label, toast and timer path and animates the parsed steps one by
            // one.
            if (_action == "sendkeys") { SimulateTyped(); return; }

            string label = ActionLabel();
            // Only open-app, open-URL and type-text have labels, so "none" and unknown actions do
            // nothing here.
            if (label == null) return;
            _lastAction = new ActionDef(_action, _typedText ?? "");
            // Opens the body and asks the host to expand it so the animation is visible.
            SetOpen(true);
            RaiseRequestExpand();
            ShowToast("Simulating " + label + "...", 1400);

            string v = _typedText ?? "";
            Log(label + ": " + v);

            // With no highlighted key on the deck, the run is only a timed pause followed by a
            // Done toast.
            string hk = _deck != null ? _deck.FirstHighlightedKey : null;
            if (hk == null)
            {
                int ms;
                if (_action == "typetext")
                {
                    // Type text waits 500 ms plus 60 ms per character, capped at 2500 ms. For
                    // example, 10 characters give 1100 ms, and 40 characters would give 2900 ms,
                    // so the cap applies. Open app and open URL always wait 900 ms.
                    ms = 500 + v.Length * 60;
                    if (ms > 2500) ms = 2500;
                }
                else ms = 900;
                BeginDelayed(ms, label);
                return;
            }

            // Busy and status are cleared only in the completion callback, so a second request
            // during the animation is ignored.
            _busy = true; _status = "running";
            _deck.HandStart();
            _deck.AnimateGestureKey(hk, _gesture, delegate
            {
                _deck.HandStop();
                Log("Done");
                ShowToast("Done: " + label, 1400);
                _busy = false; _status = "done";
            });
        }

        private string ActionLabel()
        {
            if (_action == "openapp") return "Open app";
            if (_action == "openurl") return "Open URL";
            if (_action == "typetext") return "Type text";
            return null;
        }

        private void OnHeaderClick()
        {
            // With no action there is nothing to show, so the header does not toggle.
            if (_action == "none") return;
            SetOpen(!_open);
        }

        private void Log(string s)
        {
            // Test capture runs before the null check on _log, so lines are captured even without
            // a logger.
            if (TestCaptureLog) TestLog.Add(s);
            if (_log == null) return;
            try { _log(s); } catch { /* never let logging break simulate */ }
        }
        private void RaiseRequestExpand() { if (RequestExpand != null) RequestExpand(this, EventArgs.Empty); }

        /// <summary>
        /// The interval is floored at 1 ms because a Windows Forms Timer rejects intervals below 1.
        /// </summary>
        private void BeginDelayed(int ms, string label)
        {
            _busy = true; _status = "running"; _pendingLabel = label;
            _delayTimer.Interval = ms < 1 ? 1 : ms; _delayTimer.Start();
        }
        private void OnDelayTick()
        {
            // Stopping first makes the timer fire once. Busy clears last, after the toast and log.
            _delayTimer.Stop(); Log("Done"); ShowToast("Done: " + _pendingLabel, 1400); _pendingLabel = null; _busy = false; _status = "done";
        }

        private void OnSetRequested()
        {
            // The toast explains why nothing happens when Set is inactive.
            if (_chips != null && !_chips.SetActive)
            {
                ShowToast("Add at least one step before Set.", 1800);
                return;
            }
            if (_chips.Model == null) return;
            if (!_chips.Model.HasValidSteps()) return;

            // TypedText is set first, which also recomputes button states, so ValueProduced
            // handlers see the new value. SyncFromChips then refreshes the deck marks.
            TypedText = _chips.Model.BuilderString();
            _valueProducedCount++;
            if (ValueProduced != null) ValueProduced(this, EventArgs.Empty);
            SyncFromChips();
            ShowToast("Sent to the box above", 1400);
        }
        private int _valueProducedCount;
        private string _lastToast;
        private string _status = "idle";
        private ActionDef _lastAction;

        private void OnSimulateRequested()
        {
            // Both the busy check and the SimActive check run before any work, so a click during a
            // run or with nothing to run does nothing beyond the toast.
            if (_busy) return;
            if (_chips != null && !_chips.SimActive)
            {
                ShowToast("Nothing to simulate yet — add a step or type a sequence.", 1800);
                return;
            }
            if (_chips.Model == null) return;

            // Chip steps take priority over the typed sequence, matching the tooltip order in
            // UpdateEnableStates. The typed text runs only when the chip model has no valid steps.
            if (_chips.Model.HasValidSteps()) { SimulateChips(); return; }

            SendKeysParseResult pr = SendKeysParser.Parse(_typedText);
            if (pr.Valid && !pr.Empty) SimulateTyped();
        }

        /// <summary>
        /// Collects a deck id for each non-empty code of each non-wait chip, and one "wait" id if
        /// any wait chip exists. It then marks those ids used on the deck and refreshes button
        /// states. Duplicate ids are passed on as collected.
        /// </summary>
        private void SyncFromChips()
        {
            if (_chips.Model == null || _deck == null) return;

            List<string> ids = new List<string>();
            bool hasWait = false;
            List<BuilderChip> chips = _chips.Model.Chips();
            for (int i = 0; i < chips.Count; i++)
            {
                BuilderChip c = chips[i];
                if (c.Type == "wait") { hasWait = true; continue; }
                if (c.Codes == null) continue;
                for (int k = 0; k < c.Codes.Count; k++)
                {
                    if (!string.IsNullOrEmpty(c.Codes[k])) ids.Add(DeckIdForCode(c.Codes[k]));
                }
            }
            if (hasWait) ids.Add("wait");

            _deck.SetUsedKeys(ids);
            UpdateEnableStates();
        }

        private void UpdateEnableStates()
        {
            if (_chips == null || _chips.Model == null) return;

            // Set depends only on the chip model, while Simulate accepts either the chips or a
            // valid, non-empty typed sequence.
            bool setOk = _chips.Model.HasValidSteps();
            SendKeysParseResult parsed = SendKeysParser.Parse(_typedText);
            // Simulate is enabled if either source can run. The tooltip names the source in the
            // same priority order OnSimulateRequested uses.
            bool simOk = (parsed.Valid && !parsed.Empty) || setOk;

            if (_chips != null) _chips.SetSetEnabled(setOk);

            string simTip;
            if (!simOk) simTip = "Nothing to simulate yet";
            else if (setOk) simTip = "Simulate the Builder steps";
            else simTip = "Simulate the typed sequence";

            _chips.SetSimulateEnabled(simOk, simTip);
        }

        private void SimulateChips()
        {
            if (_chips.Model == null) return;
            List<BuilderChip> chips = _chips.Model.Chips();
            // An empty chip list leaves _busy and the status untouched.
            if (chips.Count == 0) return;

            _busy = true; _status = "running"; _deck.HandStart();
            SimChipStep(chips, 0);
        }

        /// <summary>
        /// Steps are chained through animation callbacks. Each step highlights its chip, animates,
        /// clears the highlight and then starts step i + 1. Once i passes the end, the hand stops,
        /// "Done" is logged and busy clears.
        /// </summary>
        private void SimChipStep(List<BuilderChip> chips, int i)
        {
            if (i >= chips.Count) { _deck.HandStop(); Log("Done"); _busy = false; _status = "done"; return; }
            BuilderChip c = chips[i];
            _chips.SetActiveChip(i);
            if (c.Type == "wait")
            {
                Log("wait " + c.Ms.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms");
                _deck.AnimateWait(c.Ms, delegate { _chips.SetActiveChip(-1); SimChipStep(chips, i + 1); });
                return;
            }

            Log("Send keys: " + ComboLabel(c.Tokens));
            string[] ids = DeckIdsArray(c.Codes);
            _deck.AnimateCodes(ids, delegate { _chips.SetActiveChip(-1); SimChipStep(chips, i + 1); });
        }

        private void SimulateTyped()
        {
            // The text is parsed again here rather than trusted from an earlier check, because it
            // may have changed since then.
            SendKeysParseResult r = SendKeysParser.Parse(_typedText);
            if (!r.Valid || r.Empty || r.Steps == null || r.Steps.Count == 0) return;

            _busy = true; _status = "running"; _deck.HandStart();
            SimStep(r.Steps, 0);
        }

        /// <summary>
        /// Uses the same callback chain as SimChipStep but walks the parsed steps, with no chip
        /// highlighted.
        /// </summary>
        private void SimStep(List<SendKeysStep> steps, int i)
        {
            if (i >= steps.Count)
            {
                _deck.HandStop(); Log("Done"); _busy = false; _status = "done"; return;
            }
            SendKeysStep st = steps[i];
            if (st.Kind == SendKeysStepKind.Wait)
            {
                Log("wait " + st.WaitMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms");
                _deck.AnimateWait(st.WaitMs, delegate { SimStep(steps, i + 1); });
                return;
            }

            // Deck ids list the modifiers first in source order and then the key, and the labels
            // follow the same order. So "ctrl+f5" logs the ctrl label, a "+", and then the f5
            // label.
            List<string> codes = new List<string>();
            List<string> lbls = new List<string>();
            if (st.Modifiers != null)
                for (int m = 0; m < st.Modifiers.Count; m++)
                {
                    codes.Add(DeckIdForCode(st.Modifiers[m]));
                    lbls.Add(DisplayLabel(st.Modifiers[m]));
                }
            codes.Add(DeckIdForCode(st.Key));
            lbls.Add(DisplayLabel(st.Key));

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int k = 0; k < lbls.Count; k++)
            {
                if (k > 0) sb.Append("+");
                sb.Append(lbls[k]);
            }
            Log("Send keys: " + sb.ToString());

            _deck.AnimateCodes(codes.ToArray(), delegate { SimStep(steps, i + 1); });
        }

        /// <summary>
        /// A null token list gives an empty string, and a token with a null label adds nothing
        /// between its plus signs.
        /// </summary>
        private static string ComboLabel(List<BuilderAtom> tokens)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (tokens != null)
                for (int i = 0; i < tokens.Count; i++)
                {
                    if (i > 0) sb.Append("+");
                    string l = tokens[i].Label;
                    sb.Append(l ?? "");
                }
            return sb.ToString();
        }

        private static string[] DeckIdsArray(List<string> codes)
        {
            // A null code list becomes an empty array, so AnimateCodes receives no ids instead of
            // null.
            if (codes == null) return new string[0];
            string[] outp = new string[codes.Count];
            for (int i = 0; i < codes.Count; i++) outp[i] = DeckIdForCode(codes[i]);
            return outp;
        }

        /// <summary>
        /// Maps the parser's punctuation names to the glyph the deck uses as a key id. Letters,
        /// digits, named keys and unknown codes pass through unchanged. "plus" maps to "=" because
        /// the parser gives plus and equals the same virtual key.
        /// </summary>
        private static string DeckIdForCode(string code)
        {
            if (code == null) return null;
            switch (code)
            {
                case "semicolon": return ";";
                case "comma": return ",";
                case "equals": return "=";
                case "plus": return "=";
                case "minus": return "-";
                case "period": return ".";
                case "slash": return "/";
                case "backslash": return "\\";
                case "lbracket": return "[";
                case "rbracket": return "]";
                case "quote": return "'";
                case "grave": return "`";
                default: return code;
            }
        }

        /// <summary>
        /// Falls back to the raw code when BuilderModel has no label for the deck id.
        /// </summary>
        private static string DisplayLabel(string code)
        {
            if (code == null) return "";
            string did = DeckIdForCode(code);
            string l = BuilderModel.LabelForDeckId(did);
            return l != null ? l : code;
        }

        /// <summary>
        /// The note wraps at the given width with unbounded height; a width below 1 gives 0.
        /// </summary>
        private int MeasureNote(int width)
        {
            if (width < 1) return 0;
            return TextRenderer.MeasureText(NoteText, _noteFont,
                new Size(width, int.MaxValue),
                TextFormatFlags.WordBreak).Height;
        }

        private void ComputeLayout()
        {
            // Width is floored at 20. innerW removes a 1 px border on each side, and the content
            // width then removes the 14 px margin on each side. For example, Width 400 gives
            // innerW 398 and content width 370.
            int w = Width; if (w < 20) w = 20;
            int innerW = w - 2;
            int bodyContentW = innerW - 28;
            if (bodyContentW < 0) bodyContentW = 0;

            // Widths are applied before DesiredHeight is read below, so the heights are taken at
            // the current width.
            if (_chips != null && _chips.Width != bodyContentW) _chips.Width = bodyContentW;
            if (_deck != null && _deck.Width != bodyContentW) _deck.Width = bodyContentW;

            // Vertical order: note, 8 px gap, padding, KEYBOARD heading, 7 px gap, deck, padding,
            // PARSED STEPS heading, 7 px gap, chips, bottom padding. Hosted mode skips the note
            // and both headings. Keyboard-only mode skips the note and the KEYBOARD heading too,
            // and everything after the deck.
            int y = BodyPadTop;
            if (!_kbOnly && !Hosted)
            {
                int noteH = MeasureNote(bodyContentW);
                _noteRect = new Rectangle(SideMargin, y, bodyContentW, noteH);
                y += noteH + 8;
                y += BodyPadBottom;
                _subKbRect = new Rectangle(SideMargin, y, bodyContentW, _subHeight);
                y += _subHeight + 7;
            }
            else
            {
                _noteRect = Rectangle.Empty;
                _subKbRect = Rectangle.Empty;
            }

            // The deck is always laid out. In keyboard-only or hosted mode it starts at y =
            // BodyPadTop.
            int deckH = _deck != null ? _deck.DesiredHeight : 0;
            _deckRect = new Rectangle(SideMargin, y, bodyContentW, deckH);
            y += deckH;

            if (!_kbOnly)
            {
                if (!Hosted)
                {
                    y += BodyPadBottom;
                    _subParsedRect = new Rectangle(SideMargin, y, bodyContentW, _subHeight);
                    y += _subHeight + 7;
                }
                else _subParsedRect = Rectangle.Empty;

                int chH = _chips != null ? _chips.DesiredHeight : 0;
                _chipsRect = new Rectangle(SideMargin, y, bodyContentW, chH);
                y += chH;
            }
            else
            {
                _subParsedRect = Rectangle.Empty;
                _chipsRect = Rectangle.Empty;
            }

            // Example, not hosted with "sendkeys": note 34 and sub 14 place the deck at 10 + 42 +
            // 12 + 21 = 85. A 200 px deck, the 12 + 21 heading block and 100 px chips end at 418,
            // so _bodyH is 430.
            _bodyH = y + BodyPadBottom;
        }

        private void UpdateLayout()
        {
            // Without this guard, the Height and Bounds changes below could raise OnResize or
            // OnLayout and recurse back into here.
            if (_laying) return;
            _laying = true;
            try
            {
                ComputeLayout();
                int w = Width; if (w < 20) w = 20;
                int innerW = w - 2;
                if (innerW < 0) innerW = 0;

                if (_header != null)
                {
                    _header.Open = _open;
                    // A hosted panel has no header, so the body starts at the top.
                    _header.Visible = !Hosted;
                    if (!Hosted)
                    {
                        Rectangle r = new Rectangle(1, 1, innerW, HeaderH);
                        if (_header.Bounds != r) _header.Bounds = r;
                    }
                }
                if (_body != null)
                {
                    _body.BackColor = Hosted ? Palette.CardBg : Palette.WindowBg;
                    if (_body.Visible != _open) _body.Visible = _open;
                    if (_open)
                    {
                        // Hosted, the body fills the full width from the origin. Otherwise it is
                        // inset by the 1 px border and placed just below the header.
                        Rectangle r = Hosted
                            ? new Rectangle(0, 0, w, _bodyH)
                            : new Rectangle(1, 35, innerW, _bodyH);
                        if (_body.Bounds != r) _body.Bounds = r;
                    }
                }
                // Children are repositioned only while the body is open; the chips also require
                // send-keys mode.
                if (_deck != null && _open && _deck.Bounds != _deckRect) _deck.Bounds = _deckRect;
                if (_chips != null && _open && !_kbOnly && _chips.Bounds != _chipsRect) _chips.Bounds = _chipsRect;

                int h = DesiredHeight;
                // Setting Height here raises OnResize, whose nested UpdateLayout returns at the
                // guard.
                if (Height != h) Height = h;
            }
            finally { _laying = false; }

            // Notification runs after the guard is cleared, so a handler that triggers layout
            // still gets a full pass.
            NotifyLayoutChanged();
        }
        /// <summary>
        /// LayoutChanged is raised only when DesiredHeight differs from the last recorded value.
        /// The height is recorded even when no handler is attached.
        /// </summary>
        private void NotifyLayoutChanged()
        {
            if (_notifying) return;
            int h = DesiredHeight;
            if (h == _lastNotifiedHeight) return;
            _lastNotifiedHeight = h;
            EventHandler handler = LayoutChanged;
            if (handler == null) return;
            _notifying = true;
            try { handler(this, EventArgs.Empty); }
            finally { _notifying = false; }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Reapplies bounds for the new width, then repaints the border.
            UpdateLayout(); Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            // Children are laid out before the base layout runs.
            UpdateLayout();
            base.OnLayout(levent);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Uses the same colour choice as the body in UpdateLayout, so a hosted panel blends
            // with its card.
            using (SolidBrush b = new SolidBrush(Hosted ? Palette.CardBg : Palette.WindowBg))
            {
                e.Graphics.FillRectangle(b, ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Hosted panels draw no border; the host supplies the frame.
            if (Hosted) return;

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Rectangle outer = new Rectangle(0, 0, Width - 1, Height - 1);
            // Skipped when the panel has no area, which also avoids building a degenerate path.
            if (outer.Width <= 0 || outer.Height <= 0) return;
            using (GraphicsPath path = DrawUtil.RoundRect(outer, 4))
            using (Pen pen = new Pen(Palette.Ink, 1.5f))
            {
                g.DrawPath(pen, path);
            }
        }

        private void OnBodyPaint(object sender, PaintEventArgs e)
        {
            // Keyboard-only mode leaves every text rectangle empty, so the handler returns before
            // drawing anything.
            if (_kbOnly) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The note is drawn only when laid out with a positive size, which is never in hosted
            // or keyboard-only mode.
            if (_noteRect.Width > 0 && _noteRect.Height > 0)
            {
                TextRenderer.DrawText(g, NoteText, _noteFont, _noteRect, Palette.Text2,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
            if (_subKbRect.Width > 0)
            {
                TextRenderer.DrawText(g, "KEYBOARD", _subFont, _subKbRect, Palette.Text2,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            // This heading is laid out only in send-keys mode when not hosted.
            if (_subParsedRect.Width > 0)
            {
                TextRenderer.DrawText(g, "PARSED STEPS", _subFont, _subParsedRect, Palette.Text2,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
