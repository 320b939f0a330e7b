/*
 * Renders and drives the sequence builder's on-screen keyboard: a word-wrapped Added zone, a board
 * drawn from BuilderDrag.Layout that pans sideways, and an optional scroll bar. EnsureLayout turns
 * the width and mode into cached rectangles that HitTest and OnPaint both read, so it must run
 * after any change of width, mode or added keys. Mouse handlers route clicks to AddKey or
 * BeginCapture and longer drags to DoDragDrop with a token. One frame timer drives three
 * independent things: the step list of a simulation, the physical-key capture and the fade of the
 * capture notice. UpdateTimer stops it once none of them needs it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace KeyPress
{
    /// <summary>
    /// Board geometry of the on-screen keyboard. BuilderDrag.Layout gives each key in key units
    /// (u); a unit is drawn 40 px wide with a 4 px gap between neighbouring keys, so the full
    /// board (23u) is 916 px wide, the board without the numpad (18.5u) 736 px, and six and a
    /// half rows 256 px tall.
    /// </summary>
    internal static class KeyboardDeckLayout
    {
        public const int Pitch = 40;
        public const int Gap = 4;
        public const int FullBoardWidth = 916;
        public const int CompactBoardWidth = 736;
        public const int BoardHeight = 256;

        /// <summary>A key's rectangle in board coordinates.</summary>
        public static Rectangle KeyRect(KeyDef k)
        {
            // Position and size are rounded separately, and the gap comes off only the width and
            // height, so neighbours keep 4 px between them. Example: X 1.5 and W 1.5 give x 60 and
            // width 60 - 4 = 56; the next key at X 3 starts at 120, 4 px after 116.
            int x = (int)Math.Round(k.X * Pitch);
            int y = (int)Math.Round(k.Y * Pitch);
            int w = (int)Math.Round(k.W * Pitch) - Gap;
            int h = (int)Math.Round(k.H * Pitch) - Gap;
            return new Rectangle(x, y, w, h);
        }
    }

    /// <summary>The hold ring a simulated hold shows on the deck.</summary>
    internal static class RING
    {
        /// <summary>
        /// Fraction of the ring at which the hold fires: the ring keeps filling while the key
        /// stays down, and switches to the accent colour from this point on.
        /// </summary>
        public const double HoldTriggerFraction = 0.5;
    }

    /// <summary>
    /// The deck's KeyAdded event is a plain EventHandler, but AddKey raises it with this type, so
    /// handlers read the new id by casting the event args.
    /// </summary>
    internal sealed class KeyAddedEventArgs : EventArgs
    {
        public KeyAddedEventArgs(string id) { Id = id; }

        /// <summary>Deck id of the key that entered the Added zone.</summary>
        public string Id { get; private set; }
    }

    /// <summary>
    /// The builder's on-screen keyboard. The Added zone on top holds the keys picked so far, the
    /// wait key with its stepper and the hold-to-add button; the board below pans sideways when
    /// it is wider than the control. Clicking a board key adds it, dragging any key or the wait
    /// key hands a token to the chip rail, and Simulate plays its steps here as a moving hand,
    /// pressed keys and a hold ring. In keyboard-only mode only the board shows.
    /// </summary>
    internal class KeyboardDeck : Control
    {
        // ---- constants ----

        private const int Pad = 8;
        /// <summary>
        /// Zone geometry in pixels: RowH is the height of every Added-zone row, ItemGap the space
        /// between items and between wrapped rows, ZoneGap the space above the board, and BarGap
        /// and BarH place the scroll bar under the board.
        /// </summary>
        private const int RowH = 30;
        private const int ItemGap = 6;
        private const int ZoneGap = 10;
        private const int BarGap = 6;
        private const int BarH = 6;
        private const int BottomPad = 4;
        private const int WaitKeyW = 52;
        private const int StepperW = 160;

        /// <summary>
        /// Timer interval, and also the frame length RingMaxN divides by to turn the milliseconds
        /// left into frames.
        /// </summary>
        private const int FrameMs = 15;
        /// <summary>A captured key must stay down this long before it is added.</summary>
        private const int CaptureHoldMs = 4000;
        /// <summary>The result of a capture stays on screen this long.</summary>
        private const int CaptureNoticeMs = 1500;
        /// <summary>
        /// Step lengths in milliseconds: a hand move, a tap's down and up phases, the full hold
        /// ring, each combo key going down, the time the combo stays down, and each key coming back
        /// up.
        /// </summary>
        private const int MoveMs = 220;
        private const int TapDownMs = 120;
        private const int TapUpMs = 140;
        private const int HoldRingMs = 2000;
        private const int ComboStepMs = 110;
        private const int ComboHoldMs = 320;
        private const int ReleaseStepMs = 70;
        private const bool RingAnticlockwise = true;

        /// <summary>
        /// Hit-test kinds shared by ZoneItem, HitTest, hover tracking and the mouse-down record.
        /// During layout KindNone also tags the stepper's slot, which keeps that slot out of _zone.
        /// </summary>
        private const int KindNone = 0;
        private const int KindBoard = 1;
        private const int KindAdded = 2;
        private const int KindWait = 3;
        private const int KindCapture = 4;
        private const int KindThumb = 5;
        private const int KindTrack = 6;

        private const TextFormatFlags CenterFlags = TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        /// <summary>Decks whose simulated hold has not reached its trigger point yet.</summary>
        private static readonly List<KeyboardDeck> RingDecks = new List<KeyboardDeck>();

        // ---- state ----

        private readonly List<string> _added = new List<string>(BuilderDrag.DefaultAddedKeys);
        /// <summary>
        /// _highlight keeps its order and is deduplicated by SetHighlightKeys, because
        /// FirstHighlightedKey returns its first entry. _used only needs membership. _pressed holds
        /// the keys the simulation currently has down, and those are drawn in the accent colour.
        /// </summary>
        private readonly List<string> _highlight = new List<string>();
        private readonly HashSet<string> _used = new HashSet<string>();
        private readonly List<string> _pressed = new List<string>();
        /// <summary>
        /// A child control that EnsureLayout places into the Added zone's stepper slot.
        /// </summary>
        private readonly LcdWaitStepper _stepper;
        private readonly Timer _timer;
        private readonly Font _keyFont;
        private readonly Font _smallFont;

        /// <summary>
        /// When _pinnedWidth is above zero it replaces Width for layout. _scrollX is the board's
        /// pan in pixels and stays between 0 and MaxScroll.
        /// </summary>
        private bool _compact;
        private bool _kbOnly;
        private int _pinnedWidth;
        private int _scrollX;

        // ---- layout cache (client coordinates) ----

        private sealed class ZoneItem
        {
            /// <summary>
            /// Kind is one of the Kind constants. Id is the deck id for key items, "wait" for the
            /// wait key, and null for the capture button.
            /// </summary>
            public int Kind;
            public string Id;
            public Rectangle Rect;
        }

        /// <summary>
        /// Every EnsureLayout rebuilds this list in flow order. HitTest scans it before the scroll
        /// bar and the board, so zone items win over anything beneath them.
        /// </summary>
        private readonly List<ZoneItem> _zone = new List<ZoneItem>();
        private Rectangle _stepperRect;
        private Rectangle _viewRect;
        private Rectangle _barRect;
        /// <summary>
        /// The total height the last layout needed, read through DesiredHeight.
        /// </summary>
        private int _desiredHeight;

        // ---- mouse ----

        private int _hotKind;
        /// <summary>
        /// _hotKind and _hotId mark what is under the pointer, for hover drawing. The _down fields
        /// remember where the left button went down, for click matching and the drag threshold. The
        /// bar-drag fields keep the mouse X and the pan at the start of a thumb drag.
        /// </summary>
        private string _hotId;
        private int _downKind;
        private string _downId;
        private Point _downPoint;
        private bool _barDragging;
        private int _barDragStartX;
        private int _barDragStartScroll;

        // ---- simulation ----

        private sealed class AnimStep
        {
            /// <summary>
            /// Ms is how long the step lasts before the next one begins. Enter runs once as the
            /// step begins and may be null for a plain pause.
            /// </summary>
            public int Ms;
            public Action Enter;
        }

        /// <summary>
        /// _steps is non-null exactly while a simulation runs, and _stepStart is the tick at which
        /// the current step began. The hand fields describe an eased move from _handFrom to _handTo
        /// in board coordinates. _ringTriggerTick is the tick at which the hold ring reaches its
        /// trigger point.
        /// </summary>
        private List<AnimStep> _steps;
        private int _stepIndex;
        private int _stepStart;
        private Action _animDone;
        private bool _handVisible;
        private bool _handTap;
        private PointF _handFrom;
        private PointF _handTo;
        private int _handMoveStart;
        private int _handMoveMs;
        private bool _ringActive;
        private string _ringKey;
        private int _ringStart;
        private int _ringTriggerTick;
        private bool _waitActive;
        private int _waitStart;
        private int _waitMs;

        // ---- capture ----

        private bool _captureOn;
        /// <summary>
        /// _captureKey is Keys.None until an accepted key goes down. _noticeUntil is the tick at
        /// which the overlay hides after a capture ends; 0 means no notice is pending.
        /// </summary>
        private bool _overlayVisible;
        private Keys _captureKey = Keys.None;
        private string _captureId;
        private int _captureElapsed;
        private int _captureStart;
        private string _captureMessage;
        private int _noticeUntil;

        /// <summary>
        /// KeyAdded fires after a key joins the Added zone. WaitValueChanged forwards the stepper's
        /// own ValueChanged with this deck as the sender.
        /// </summary>
        public event EventHandler KeyAdded;
        public event EventHandler WaitValueChanged;

        public KeyboardDeck()
        {
            // Selectable so that BeginCapture can focus the deck and key events reach OnKeyDown
            // and OnKeyUp.
            SetStyle(ControlStyles.UserPaint
                    | ControlStyles.ResizeRedraw
                    | ControlStyles.Selectable
                    | ControlStyles.SupportsTransparentBackColor
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
            // No BackColor of its own: the deck takes its parent's, so the stepper's corners
            // (painted in the deck's BackColor) follow the builder body in either theme.
            TabStop = false;

            // Font sizes are given in pixels, so text keeps its size against the fixed pixel
            // geometry of keys and rows.
            _keyFont = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel);
            _smallFont = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);

            // The stepper is made before Size is set below, because setting Size runs OnResize and
            // EnsureLayout, and those place the stepper.
            _stepper = new LcdWaitStepper();
            _stepper.ValueChanged += delegate
            {
                EventHandler h = WaitValueChanged;
                if (h != null) h(this, EventArgs.Empty);
            };
            Controls.Add(_stepper);

            // Created here but started only by UpdateTimer.
            _timer = new Timer();
            _timer.Interval = FrameMs;
            _timer.Tick += delegate { OnTick(); };

            // The builder reads DesiredHeight before it gives the deck a width, so the deck
            // starts at a usable size.
            Size = new Size(600, 0);
            Height = DesiredHeight;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // RingDecks is static, so a disposed deck must leave it; otherwise RingMaxN would
                // keep reading it.
                RingDecks.Remove(this);
                _timer.Stop();
                _timer.Dispose();
                _keyFont.Dispose();
                _smallFont.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---- public surface ----

        /// <summary>
        /// Largest number of animation frames any deck's simulated hold still needs before it
        /// reaches its trigger point; 0 when no hold is on its way there.
        /// </summary>
        public static int RingMaxN
        {
            // Frames round up: 31 ms left at 15 ms per frame gives (31 + 14) / 15 = 3, and a
            // trigger tick already passed counts as 0. The tick subtraction stays correct when
            // TickCount wraps.
            get
            {
                int n = 0;
                for (int i = 0; i < RingDecks.Count; i++)
                {
                    int left = RingDecks[i]._ringTriggerTick - Environment.TickCount;
                    int frames = left <= 0 ? 0 : (left + FrameMs - 1) / FrameMs;
                    if (frames > n) n = frames;
                }
                return n;
            }
        }

        /// <summary>Height the deck wants at its current width and mode.</summary>
        public int DesiredHeight
        {
            get
            {
                // Lays out first, so any width or mode change since the last layout is counted.
                EnsureLayout();
                return _desiredHeight;
            }
        }

        public int WaitValue { get { return _stepper.Value; } }

        /// <summary>Sets the wait the stepper shows; a change raises WaitValueChanged.</summary>
        public void SetWaitValue(int ms)
        {
            _stepper.Value = ms;
        }

        public string FirstHighlightedKey
        {
            get { return _highlight.Count > 0 ? _highlight[0] : null; }
        }

        public void SetKeyboardOnly(bool keyboardOnly)
        {
            // Setting the same mode again returns early, with no layout or repaint.
            if (_kbOnly == keyboardOnly) return;
            _kbOnly = keyboardOnly;
            // The Added zone, the stepper and the capture belong to building a sequence.
            if (_kbOnly && _captureOn) CancelCapture();
            // The stepper must be hidden here because in keyboard-only mode EnsureLayout only
            // empties _stepperRect and leaves the child's bounds where they were.
            _stepper.Visible = !_kbOnly;
            EnsureLayout();
            Invalidate();
        }

        /// <summary>Compact drops the numpad from the board.</summary>
        public void SetCompact(bool compact)
        {
            // The board width drives MaxScroll, the scroll bar and the height, so the deck lays
            // out again. EnsureLayout also clamps a pan that no longer fits.
            if (_compact == compact) return;
            _compact = compact;
            EnsureLayout();
            Invalidate();
        }

        /// <summary>
        /// Null and empty ids are dropped and duplicates keep their first place, so
        /// FirstHighlightedKey returns the first id given. A null list clears all highlights.
        /// </summary>
        public void SetHighlightKeys(IEnumerable<string> ids)
        {
            _highlight.Clear();
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    if (!string.IsNullOrEmpty(id) && !_highlight.Contains(id)) _highlight.Add(id);
                }
            }
            Invalidate();
        }

        /// <summary>Marks the keys the sequence uses; "wait" marks the wait key.</summary>
        public void SetUsedKeys(IEnumerable<string> ids)
        {
            // A null list clears every mark, and empty ids are skipped.
            _used.Clear();
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    if (!string.IsNullOrEmpty(id)) _used.Add(id);
                }
            }
            Invalidate();
        }

        public bool IsAdded(string id)
        {
            return id != null && _added.Contains(id);
        }

        /// <summary>Human label of a deck id, e.g. "Ctrl", "A", "F5", "Semicolon".</summary>
        public string LabelOf(string id)
        {
            // The builder model's label wins, then the layout key's label, then the id itself; a
            // null id ends as an empty string.
            string l = BuilderModel.LabelForDeckId(id);
            if (l != null) return l;
            KeyDef k = FindKey(id);
            if (k != null && !string.IsNullOrEmpty(k.Label)) return k.Label;
            return id ?? "";
        }

        // ---- capture: hold a physical key to add it ----

        /// <summary>Starts waiting for a key; holding it for the full time adds it.</summary>
        public void BeginCapture()
        {
            // Keyboard-only mode has no Added zone to add to, so the call does nothing there. A
            // second call while capturing restarts the wait and forgets any key held so far.
            if (_kbOnly) return;
            _captureOn = true;
            _captureKey = Keys.None;
            _captureId = null;
            _captureElapsed = 0;
            _captureMessage = "Press and hold a key to add it";
            _overlayVisible = true;
            _noticeUntil = 0;
            // Focus is what lets OnKeyDown and OnKeyUp receive the physical key. If focus later
            // leaves, OnLostFocus cancels the capture.
            if (CanFocus) Focus();
            UpdateTimer();
            Invalidate();
        }

        /// <summary>
        /// Unlike EndCapture, this hides the overlay at once and leaves no notice pending.
        /// </summary>
        public void CancelCapture()
        {
            _captureOn = false;
            _captureKey = Keys.None;
            _captureId = null;
            _overlayVisible = false;
            _noticeUntil = 0;
            UpdateTimer();
            Invalidate();
        }

        private void CaptureDown(Keys key)
        {
            if (!_captureOn) return;
            // Masking with KeyCode drops the Shift, Control and Alt bits, so Shift+A is looked up
            // as A.
            Keys k = key & Keys.KeyCode;
            // A key already held (and its auto-repeat) keeps the hold going; a second key is
            // ignored until the first is released.
            if (_captureKey != Keys.None) return;
            // A bare modifier is usually the start of a chord, not the key meant.
            if (IsModifierKey(k)) return;
            // The id must also exist in BuilderDrag.Layout. A rejected key only changes the
            // message, and the capture keeps waiting for another key.
            string id = DeckIdForKeys(k);
            if (id == null || FindKey(id) == null)
            {
                _captureMessage = "That key is not supported on the deck; try another";
                Invalidate();
                return;
            }
            _captureKey = k;
            _captureId = id;
            _captureElapsed = 0;
            // Timing starts at this first down event. Auto-repeat downs return early above, so
            // they never restart it.
            _captureStart = Environment.TickCount;
            _captureMessage = "Holding " + LabelOf(id) + " - keep holding to add it";
            Invalidate();
        }

        private void CaptureUp(Keys key)
        {
            if (!_captureOn || _captureKey == Keys.None) return;
            // Releasing a different key, such as a modifier pressed alongside, leaves the hold
            // running.
            if ((key & Keys.KeyCode) != _captureKey) return;
            _captureMessage = "Cancelled: " + LabelOf(_captureId) + " was released before the hold finished";
            EndCapture();
        }

        private void AdvanceCapture(int elapsedMs)
        {
            if (!_captureOn || _captureKey == Keys.None) return;
            // elapsedMs is the total time since the key went down, not a delta. Reaching 4000 ends
            // the capture with either the added or the already-added message, so a duplicate key
            // also counts as a finished capture.
            _captureElapsed = elapsedMs;
            if (_captureElapsed >= CaptureHoldMs)
            {
                string id = _captureId;
                _captureMessage = AddKey(id) ? "Added " + LabelOf(id) : LabelOf(id) + " is already added";
                EndCapture();
                return;
            }
            Invalidate();
        }

        /// <summary>Ends the capture; its message stays on screen for a moment.</summary>
        private void EndCapture()
        {
            _captureOn = false;
            _captureKey = Keys.None;
            // 0 in _noticeUntil means no notice, so a deadline that lands on tick 0 is nudged to
            // 1. The overlay stays up until OnTick sees the deadline pass.
            _noticeUntil = Environment.TickCount + CaptureNoticeMs;
            if (_noticeUntil == 0) _noticeUntil = 1;
            UpdateTimer();
            Invalidate();
        }

        private float CaptureFill
        {
            get
            {
                // Example: 1000 ms held gives 0.25. The clamp keeps the overlay ring between empty
                // and full.
                float f = _captureElapsed / (float)CaptureHoldMs;
                return f < 0f ? 0f : (f > 1f ? 1f : f);
            }
        }

        private static bool IsModifierKey(Keys k)
        {
            // Lists both the generic codes and the left/right codes, since a key event can report
            // either form.
            switch (k)
            {
                case Keys.ControlKey: case Keys.LControlKey: case Keys.RControlKey:
                case Keys.ShiftKey: case Keys.LShiftKey: case Keys.RShiftKey:
                case Keys.Menu: case Keys.LMenu: case Keys.RMenu:
                case Keys.LWin: case Keys.RWin:
                    return true;
            }
            return false;
        }

        /// <summary>Deck id of a pressed key, or null when the deck has no such key.</summary>
        private static string DeckIdForKeys(Keys k)
        {
            // Letters and digits map by their offset from A or D0, so Keys.C gives "c" and Keys.D7
            // gives "7". F5 gives "f5" and NumPad7 gives "num7", so main-row and numpad digits get
            // different ids.
            if (k >= Keys.A && k <= Keys.Z) return ((char)('a' + (k - Keys.A))).ToString();
            if (k >= Keys.D0 && k <= Keys.D9) return ((char)('0' + (k - Keys.D0))).ToString();
            if (k >= Keys.F1 && k <= Keys.F12) return "f" + (k - Keys.F1 + 1).ToString(CultureInfo.InvariantCulture);
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "num" + (k - Keys.NumPad0).ToString(CultureInfo.InvariantCulture);
            switch (k)
            {
                case Keys.Escape: return "esc";
                case Keys.Return: return "enter";
                case Keys.Tab: return "tab";
                case Keys.Space: return "space";
                case Keys.Back: return "backspace";
                case Keys.Insert: return "insert";
                case Keys.Delete: return "delete";
                case Keys.Home: return "home";
                case Keys.End: return "end";
                case Keys.PageUp: return "pageup";
                case Keys.PageDown: return "pagedown";
                case Keys.Up: return "up";
                case Keys.Down: return "down";
                case Keys.Left: return "left";
                case Keys.Right: return "right";
                case Keys.CapsLock: return "caps";
                case Keys.Scroll: return "scrlk";
                case Keys.Pause: return "pause";
                case Keys.PrintScreen: return "prtsc";
                case Keys.Apps: return "menu";
                case Keys.NumLock: return "numlock";
                case Keys.Divide: return "num/";
                case Keys.Multiply: return "num*";
                case Keys.Subtract: return "num-";
                case Keys.Add: return "num+";
                case Keys.Decimal: return "num.";
                case Keys.OemSemicolon: return ";";
                case Keys.Oemplus: return "=";
                case Keys.Oemcomma: return ",";
                case Keys.OemMinus: return "-";
                case Keys.OemPeriod: return ".";
                case Keys.OemQuestion: return "/";
                case Keys.Oemtilde: return "`";
                case Keys.OemOpenBrackets: return "[";
                case Keys.OemPipe: return "\\";
                case Keys.OemCloseBrackets: return "]";
                case Keys.OemQuotes: return "'";
            }
            return null;
        }

        /// <summary>
        /// Outside a capture the base rules apply, so arrows and Tab keep moving focus as usual.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            // While capturing, arrows, Tab and the rest come here instead of moving focus.
            if (_captureOn) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!_captureOn) return;
            // SuppressKeyPress stops the key from also producing a KeyPress character while it is
            // being captured.
            CaptureDown(e.KeyCode);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (!_captureOn) return;
            CaptureUp(e.KeyCode);
            e.Handled = true;
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // Keys no longer arrive here, so a running capture could never finish.
            if (_captureOn && !TestCaptureManual) CancelCapture();
        }

        // ---- Added zone ----

        /// <summary>Adds a key to the Added zone; false when it was there already.</summary>
        private bool AddKey(string id)
        {
            // The deck lays out again at once, because the new key widens the zone and can wrap it
            // onto a new row and change DesiredHeight. KeyAdded is raised only after the layout
            // and the repaint request.
            if (id == null || _added.Contains(id)) return false;
            _added.Add(id);
            EnsureLayout();
            Invalidate();
            EventHandler h = KeyAdded;
            if (h != null) h(this, new KeyAddedEventArgs(id));
            return true;
        }

        /// <summary>
        /// Left and right variants both count, for example "shift" and "shiftr".
        /// </summary>
        private static bool IsModifierId(string id)
        {
            switch (id)
            {
                case "ctrl": case "ctrl2": case "alt": case "alt2":
                case "shift": case "shiftr": case "win": case "win2":
                    return true;
            }
            return false;
        }

        /// <summary>The drag token of a key: "wait", "mod:&lt;id&gt;" or "key:&lt;id&gt;".</summary>
        private static string TokenForId(string id)
        {
            // Example: "ctrl" gives "mod:ctrl", "f5" gives "key:f5", and "wait" stays "wait".
            // BuilderDrag.MakeToken wraps the result for DoDragDrop.
            if (id == "wait") return "wait";
            return (IsModifierId(id) ? "mod:" : "key:") + id;
        }

        // ---- simulation ----

        public void HandStart()
        {
            // The hand appears at the rest point with no move in progress, so HandPoint returns
            // that point until a step moves it.
            _handVisible = true;
            _handFrom = _handTo = RestPoint();
            _handMoveMs = 0;
            Invalidate();
        }

        /// <summary>Hides the hand and ends any running animation without calling it back.</summary>
        public void HandStop()
        {
            // With _steps dropped, AdvanceAnimation never reaches the end and so never calls the
            // dropped callback. Clearing the pressed keys and transient marks leaves no key drawn
            // down.
            _steps = null;
            _animDone = null;
            _pressed.Clear();
            ClearTransient();
            _handVisible = false;
            UpdateTimer();
            Invalidate();
        }

        /// <summary>
        /// Plays a gesture on one key: the hand moves to it and taps it once ("tap"), twice
        /// ("double"), or holds it while the hold ring fills ("hold"). done runs once at the end.
        /// </summary>
        public void AnimateGestureKey(string id, string gesture, Action done)
        {
            // Steps for "hold": move (220 ms), press with the ring running (2000 ms), release (140
            // ms). Steps for "double": move, then down 120 and up 140 twice, 740 ms in all. Any
            // other gesture string plays a single tap.
            List<AnimStep> steps = new List<AnimStep>();
            steps.Add(MoveStep(id));
            if (gesture == "hold")
            {
                // The ring starts at the press, not at the call, so it begins only after the 220
                // ms move.
                steps.Add(new AnimStep { Ms = HoldRingMs, Enter = delegate
                {
                    Press(id);
                    _ringActive = true;
                    _ringKey = id;
                    _ringStart = Environment.TickCount;
                } });
                steps.Add(new AnimStep { Ms = TapUpMs, Enter = delegate
                {
                    _ringActive = false;
                    Release(id);
                } });
            }
            else
            {
                int taps = gesture == "double" ? 2 : 1;
                for (int i = 0; i < taps; i++)
                {
                    steps.Add(new AnimStep { Ms = TapDownMs, Enter = delegate { Press(id); } });
                    steps.Add(new AnimStep { Ms = TapUpMs, Enter = delegate { Release(id); } });
                }
            }
            Run(steps, done);
            if (gesture == "hold")
            {
                // This must come after Run, because Run clears transient state and that removes
                // the deck from RingDecks. The trigger lands about 220 + 1000 = 1220 ms from now,
                // near the tick at which RingFraction reaches the trigger fraction.
                _ringTriggerTick = Environment.TickCount + MoveMs + (int)(HoldRingMs * RING.HoldTriggerFraction);
                if (!RingDecks.Contains(this)) RingDecks.Add(this);
            }
        }

        /// <summary>
        /// Plays one combo: the keys go down in order, stay down together, and come up in
        /// reverse order. Ids that are not on the board are skipped.
        /// </summary>
        public void AnimateCodes(string[] ids, Action done)
        {
            // Only ids on the current board are kept, so compact mode also drops numpad ids.
            // Example: ctrl then c plays move 220, ctrl down 110, c down 110, hold 320, c up 70,
            // ctrl up 70, 900 ms in all.
            List<string> keys = new List<string>();
            if (ids != null)
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    if (BoardKey(ids[i]) != null) keys.Add(ids[i]);
                }
            }
            List<AnimStep> steps = new List<AnimStep>();
            // With no keys left, the hand goes to the rest point and the combo is just the move
            // and the 320 ms pause.
            steps.Add(MoveStep(keys.Count > 0 ? keys[0] : null));
            for (int i = 0; i < keys.Count; i++)
            {
                // Declaring the local inside the loop gives each delegate its own key instead of a
                // shared variable.
                string id = keys[i];
                // A zero-length move jumps the hand to each key as it goes down; only the first
                // key is reached by the eased move.
                steps.Add(new AnimStep { Ms = ComboStepMs, Enter = delegate { MoveHandTo(id, 0); Press(id); } });
            }
            steps.Add(new AnimStep { Ms = ComboHoldMs, Enter = null });
            for (int i = keys.Count - 1; i >= 0; i--)
            {
                string id = keys[i];
                steps.Add(new AnimStep { Ms = ReleaseStepMs, Enter = delegate { Release(id); } });
            }
            Run(steps, done);
        }

        /// <summary>Shows the wait key pressed for ms milliseconds, then calls done.</summary>
        public void AnimateWait(int ms, Action done)
        {
            // Negative waits count as 0. A 0 ms wait still lasts at least one timer tick, because
            // steps only advance in OnTick.
            if (ms < 0) ms = 0;
            List<AnimStep> steps = new List<AnimStep>();
            steps.Add(new AnimStep { Ms = ms, Enter = delegate
            {
                _waitActive = true;
                _waitStart = Environment.TickCount;
                _waitMs = ms;
            } });
            Run(steps, done);
        }

        private AnimStep MoveStep(string id)
        {
            // Pans the key into view before the hand starts its 220 ms move toward it. An id that
            // is not on the board leaves the pan alone and sends the hand to the rest point.
            return new AnimStep { Ms = MoveMs, Enter = delegate { ScrollKeyIntoView(id); MoveHandTo(id, MoveMs); } };
        }

        private void Run(List<AnimStep> steps, Action done)
        {
            // A new animation replaces a running one, whose callback is dropped.
            _pressed.Clear();
            ClearTransient();
            _handVisible = true;
            _steps = steps;
            _animDone = done;
            _stepIndex = 0;
            _stepStart = Environment.TickCount;
            // The first step starts now, so its Enter runs here; every later Enter runs from
            // AdvanceAnimation on a tick.
            if (steps.Count > 0 && steps[0].Enter != null) steps[0].Enter();
            UpdateTimer();
            Invalidate();
        }

        private void AdvanceAnimation()
        {
            // Steps advance on timer ticks only, so done never runs inside the call that started
            // the animation and a chain of steps never recurses.
            while (_steps != null)
            {
                int now = Environment.TickCount;
                if (now - _stepStart < _steps[_stepIndex].Ms) return;
                // Adding the step length, instead of taking the current tick, keeps timing from
                // drifting. A tick 10 ms late shortens the next step by 10 ms, and a long stall
                // runs several steps' Enter actions in one pass of the loop.
                _stepStart += _steps[_stepIndex].Ms;
                _stepIndex++;
                if (_stepIndex >= _steps.Count)
                {
                    // Everything the finished animation owned is reset before the callback runs.
                    // The hand stays visible at its last spot.
                    Action done = _animDone;
                    _steps = null;
                    _animDone = null;
                    _handTap = false;
                    ClearTransient();
                    Invalidate();
                    // Last: the callback may start the next animation at once.
                    if (done != null) done();
                    return;
                }
                if (_steps[_stepIndex].Enter != null) _steps[_stepIndex].Enter();
                Invalidate();
            }
        }

        private void ClearTransient()
        {
            // Also takes the deck out of RingDecks, so a cancelled or finished hold no longer
            // counts in RingMaxN.
            _ringActive = false;
            _ringKey = null;
            _waitActive = false;
            RingDecks.Remove(this);
        }

        private void Press(string id)
        {
            // A key that is off the board is not recorded as pressed, but the hand still shows a
            // tap.
            if (BoardKey(id) != null && !_pressed.Contains(id)) _pressed.Add(id);
            _handTap = true;
        }

        private void Release(string id)
        {
            _pressed.Remove(id);
            // The hand keeps its tapping pose while any other key is still held, as during a combo
            // release.
            _handTap = _pressed.Count > 0;
        }

        private void MoveHandTo(string id, int ms)
        {
            // Starting from the current eased position lets a new move begin mid-flight without a
            // jump.
            _handFrom = HandPoint();
            _handTo = TargetPoint(id);
            _handMoveStart = Environment.TickCount;
            _handMoveMs = ms;
        }

        /// <summary>Where the fingertip rests over a key, in board coordinates.</summary>
        private PointF TargetPoint(string id)
        {
            KeyDef k = BoardKey(id);
            if (k == null) return RestPoint();
            Rectangle r = KeyboardDeckLayout.KeyRect(k);
            // Aims at 60% of the key's height, a little below centre. Example: a 36x36 key at
            // (0,0) gives (18, 21.6).
            return new PointF(r.X + r.Width / 2f, r.Y + r.Height * 0.6f);
        }

        private PointF RestPoint()
        {
            // Mid-view at the current pan and 20 px above the board's bottom, so the point depends
            // on _scrollX at the moment it is computed.
            return new PointF(_scrollX + _viewRect.Width / 2f, KeyboardDeckLayout.BoardHeight - 20f);
        }

        /// <summary>Current fingertip position, in board coordinates.</summary>
        private PointF HandPoint()
        {
            // A zero duration means no move, so the hand is already at _handTo. Example of the
            // ease: at half the time, t 0.5 becomes 0.75 of the distance.
            if (_handMoveMs <= 0) return _handTo;
            float t = (Environment.TickCount - _handMoveStart) / (float)_handMoveMs;
            if (t >= 1f) return _handTo;
            if (t < 0f) t = 0f;
            // Ease out: quick start, gentle landing.
            t = 1f - (1f - t) * (1f - t);
            return new PointF(_handFrom.X + (_handTo.X - _handFrom.X) * t, _handFrom.Y + (_handTo.Y - _handFrom.Y) * t);
        }

        private double RingFraction
        {
            get
            {
                if (!_ringActive) return 0.0;
                // Example: 1000 ms after the press gives 0.5, the trigger fraction, and the value
                // stops at 1.0 after 2000 ms.
                double f = (Environment.TickCount - _ringStart) / (double)HoldRingMs;
                return f < 0.0 ? 0.0 : (f > 1.0 ? 1.0 : f);
            }
        }

        /// <summary>The hold ring, centred on the deck.</summary>
        private Rectangle RingRect()
        {
            // Sized from the smaller of the view width and the control height, minus 16, capped at
            // 96 and floored at 24. It is centred on the whole control, Added zone included, not
            // on the board view.
            int size = Math.Min(96, Math.Min(_viewRect.Width, Height) - 16);
            if (size < 24) size = 24;
            int cx = LayoutWidth / 2;
            int cy = Height / 2;
            return new Rectangle(cx - size / 2, cy - size / 2, size, size);
        }

        // ---- timer ----

        private void UpdateTimer()
        {
            // The timer runs while any of three things needs it: an animation, a live capture, or
            // a pending notice. In manual capture mode the capture alone does not keep it running.
            bool need = _steps != null || (_captureOn && !TestCaptureManual) || _noticeUntil != 0;
            if (need && !_timer.Enabled) _timer.Start();
            else if (!need && _timer.Enabled) _timer.Stop();
        }

        private void OnTick()
        {
            // Capture time is measured from the key's own down tick, so a late tick still reports
            // the true hold time.
            if (_captureOn && !TestCaptureManual && _captureKey != Keys.None)
                AdvanceCapture(Environment.TickCount - _captureStart);
            // Comparing by subtraction keeps the test correct when TickCount wraps. A notice that
            // expires while a new capture runs leaves the overlay up.
            if (_noticeUntil != 0 && Environment.TickCount - _noticeUntil >= 0)
            {
                _noticeUntil = 0;
                if (!_captureOn) { _overlayVisible = false; Invalidate(); }
            }
            AdvanceAnimation();
            // Repaints every frame while the hand or the overlay is shown, even between
            // animations.
            if (_steps != null || _handVisible || _overlayVisible) Invalidate();
            // Called last, so the timer stops once the step list, the capture and the notice have
            // all finished.
            UpdateTimer();
        }

        // ---- layout ----

        private int LayoutWidth { get { return _pinnedWidth > 0 ? _pinnedWidth : Width; } }

        /// <summary>
        /// The compact and full widths come from KeyboardDeckLayout's constants, not from the key
        /// data, so the two must agree with BuilderDrag.Layout.
        /// </summary>
        private int BoardWidth
        {
            get { return _compact ? KeyboardDeckLayout.CompactBoardWidth : KeyboardDeckLayout.FullBoardWidth; }
        }

        private int MaxScroll
        {
            get
            {
                // Example: a 600 px control leaves a 584 px view, so the full board can pan 916 -
                // 584 = 332 px. A view wider than the board gives 0, which also removes the scroll
                // bar.
                int m = BoardWidth - _viewRect.Width;
                return m > 0 ? m : 0;
            }
        }

        /// <summary>
        /// A linear scan on every call; the first key with a matching id wins.
        /// </summary>
        private static KeyDef FindKey(string id)
        {
            if (id == null) return null;
            KeyDef[] layout = BuilderDrag.Layout;
            for (int i = 0; i < layout.Length; i++)
            {
                if (layout[i].Id == id) return layout[i];
            }
            return null;
        }

        /// <summary>The key when it is on the current board; the numpad is off it in compact.</summary>
        private KeyDef BoardKey(string id)
        {
            KeyDef k = FindKey(id);
            // In compact mode a numpad key exists in the layout but not on the board, so it
            // returns null, and callers treat that as not on the board.
            if (k == null || (_compact && k.Numpad)) return null;
            return k;
        }

        private Rectangle BoardLocalRect(string id)
        {
            KeyDef k = BoardKey(id);
            return k == null ? Rectangle.Empty : KeyboardDeckLayout.KeyRect(k);
        }

        /// <summary>
        /// Board to client: shift by the view origin and subtract the pan. Example: a key at board
        /// x 120, with the view at x 8 and _scrollX 100, lands at client x 28.
        /// </summary>
        private Rectangle ClientKeyRect(Rectangle local)
        {
            return new Rectangle(local.X + _viewRect.X - _scrollX, local.Y + _viewRect.Y, local.Width, local.Height);
        }

        private void SetScroll(int x)
        {
            // Clamps to 0..MaxScroll and repaints only on a real change. MaxScroll reads
            // _viewRect, so layout must be current before this runs.
            int max = MaxScroll;
            if (x > max) x = max;
            if (x < 0) x = 0;
            if (x == _scrollX) return;
            _scrollX = x;
            Invalidate();
        }

        private void ScrollKeyIntoView(string id)
        {
            // Pans the least distance: a key past the right edge is aligned to the right edge, and
            // one past the left edge to the left edge. A key already fully visible leaves the pan
            // unchanged.
            Rectangle r = BoardLocalRect(id);
            if (r.IsEmpty) return;
            if (r.Left < _scrollX) SetScroll(r.Left);
            else if (r.Right > _scrollX + _viewRect.Width) SetScroll(r.Right - _viewRect.Width);
        }

        private static string CapText(KeyDef k)
        {
            string l = k.Label ?? "";
            // Numpad keys without a label of their own read "num7"; the cap shows "7".
            if (k.Numpad && l.StartsWith("num", StringComparison.Ordinal) && l.Length > 3) return l.Substring(3);
            return l;
        }

        private string ZoneText(string id)
        {
            // Layout keys show their cap text. Ids not in the layout, or with an empty cap, fall
            // back to LabelOf.
            KeyDef k = FindKey(id);
            string t = k != null ? CapText(k) : null;
            return string.IsNullOrEmpty(t) ? LabelOf(id) : t;
        }

        private void EnsureLayout()
        {
            // Everything is rebuilt from scratch on each call. Only _scrollX carries over from the
            // previous layout, and it is clamped below.
            int w = LayoutWidth;
            int inner = w - 2 * Pad;
            if (inner < 0) inner = 0;
            _zone.Clear();

            int y = 0;
            if (!_kbOnly)
            {
                // The Added zone flows like words: keys, then the wait key, its stepper and the
                // hold-to-add button, wrapping onto new rows.
                int x = Pad;
                int rowTop = 0;
                List<ZoneItem> items = new List<ZoneItem>();
                for (int i = 0; i < _added.Count; i++)
                {
                    // Each added key is at least 36 px wide, or its measured label plus 14 px of
                    // padding.
                    int kw = Math.Max(36, TextRenderer.MeasureText(ZoneText(_added[i]), _keyFont).Width + 14);
                    items.Add(new ZoneItem { Kind = KindAdded, Id = _added[i], Rect = new Rectangle(0, 0, kw, RowH) });
                }
                items.Add(new ZoneItem { Kind = KindWait, Id = "wait", Rect = new Rectangle(0, 0, WaitKeyW, RowH) });
                items.Add(new ZoneItem { Kind = KindNone, Id = null, Rect = new Rectangle(0, 0, StepperW, RowH) });
                int cw = TextRenderer.MeasureText("+ Hold a key", _smallFont).Width + 16;
                items.Add(new ZoneItem { Kind = KindCapture, Id = null, Rect = new Rectangle(0, 0, cw, RowH) });

                for (int i = 0; i < items.Count; i++)
                {
                    ZoneItem it = items[i];
                    // Wraps only when the item is not first on its row and would cross the right
                    // edge, so an item wider than the zone sits alone on its row and overflows.
                    // Example: inner 584 with x at 500 and the 160 px stepper next gives 500 + 160
                    // > 592, so the stepper moves to a new row 36 px lower.
                    if (x > Pad && x + it.Rect.Width > Pad + inner)
                    {
                        x = Pad;
                        rowTop += RowH + ItemGap;
                    }
                    it.Rect = new Rectangle(x, rowTop, it.Rect.Width, RowH);
                    x += it.Rect.Width + ItemGap;
                    // The stepper slot is recorded but kept out of _zone, so HitTest never claims
                    // it and the child control gets its own mouse input.
                    if (it.Kind == KindNone) _stepperRect = it.Rect;
                    else _zone.Add(it);
                }
                // Example: a single row of zone items puts the board at y 40 (30 + 10).
                y = rowTop + RowH + ZoneGap;
                if (_stepper.Bounds != _stepperRect) _stepper.Bounds = _stepperRect;
            }
            else
            {
                _stepperRect = Rectangle.Empty;
            }

            _viewRect = new Rectangle(Pad, y, inner, KeyboardDeckLayout.BoardHeight);
            y += KeyboardDeckLayout.BoardHeight;
            // The pan is clamped here because a wider control or the compact board can shrink
            // MaxScroll below the current pan.
            if (_scrollX > MaxScroll) _scrollX = MaxScroll;
            if (MaxScroll > 0)
            {
                y += BarGap;
                _barRect = new Rectangle(Pad, y, inner, BarH);
                y += BarH;
            }
            else _barRect = Rectangle.Empty;
            // Example at 600 px wide with one zone row: the board spans 40..296, the bar sits at
            // 302, and the height is 308 + 4 = 312. Keyboard-only on a board that fits gives 256 +
            // 4 = 260.
            _desiredHeight = y + BottomPad;
        }

        private Rectangle ThumbRect()
        {
            if (_barRect.IsEmpty) return Rectangle.Empty;
            int board = BoardWidth;
            // The thumb is as wide as the visible share of the board, at least 24 px, and its left
            // edge moves in proportion to the pan. Example: a 584 px bar and view on the 916 px
            // board give a 372 px thumb that starts 212 px in at the full pan of 332.
            int tw = Math.Max(24, _barRect.Width * _viewRect.Width / board);
            int max = MaxScroll;
            int tx = _barRect.X + (max > 0 ? (_barRect.Width - tw) * _scrollX / max : 0);
            return new Rectangle(tx, _barRect.Y, tw, _barRect.Height);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The base constructor can resize before this constructor has made the stepper.
            if (_stepper == null) return;
            EnsureLayout();
            Invalidate();
        }

        // ---- hit test and mouse ----

        private void HitTest(Point p, out int kind, out string id)
        {
            // Checks zone items first, then the thumb, then the track, then board keys. A point
            // outside the view reports KindNone even where a panned-away key would lie.
            kind = KindNone;
            id = null;
            for (int i = 0; i < _zone.Count; i++)
            {
                if (_zone[i].Rect.Contains(p)) { kind = _zone[i].Kind; id = _zone[i].Id; return; }
            }
            if (ThumbRect().Contains(p)) { kind = KindThumb; return; }
            if (_barRect.Contains(p)) { kind = KindTrack; return; }
            if (!_viewRect.Contains(p)) return;
            KeyDef[] layout = BuilderDrag.Layout;
            for (int i = 0; i < layout.Length; i++)
            {
                if (_compact && layout[i].Numpad) continue;
                if (ClientKeyRect(KeyboardDeckLayout.KeyRect(layout[i])).Contains(p))
                {
                    kind = KindBoard;
                    id = layout[i].Id;
                    return;
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button starts clicks, drags and thumb drags.
            if (e.Button != MouseButtons.Left) return;
            int kind;
            string id;
            HitTest(e.Location, out kind, out id);
            // A click anywhere else ends a running capture.
            if (_captureOn && kind != KindCapture)
            {
                CancelCapture();
                return;
            }
            _downKind = kind;
            _downId = id;
            _downPoint = e.Location;
            if (kind == KindThumb)
            {
                _barDragging = true;
                _barDragStartX = e.X;
                _barDragStartScroll = _scrollX;
                // Mouse capture keeps move and up events coming if the pointer leaves the control
                // during the drag.
                Capture = true;
            }
            else if (kind == KindTrack)
            {
                // A click on the track pages toward it.
                SetScroll(_scrollX + (e.X < ThumbRect().X ? -_viewRect.Width : _viewRect.Width));
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_barDragging)
            {
                // The thumb's free travel maps onto MaxScroll. Example: with a span of 212 and
                // MaxScroll 332, a 106 px move pans 166 px.
                int span = _barRect.Width - ThumbRect().Width;
                if (span > 0) SetScroll(_barDragStartScroll + (e.X - _barDragStartX) * MaxScroll / span);
                return;
            }
            bool draggable = _downKind == KindBoard || _downKind == KindAdded || _downKind == KindWait;
            // A drag starts once the pointer moves more than 4 px in Manhattan distance with the
            // left button held. Board keys, added keys and the wait key can be dragged; the
            // capture button cannot.
            if (draggable && !TestNoDrag && (e.Button & MouseButtons.Left) != 0
                && Math.Abs(e.X - _downPoint.X) + Math.Abs(e.Y - _downPoint.Y) > 4)
            {
                string token = TokenForId(_downId);
                // The press record is cleared before DoDragDrop, which returns only when the drop
                // ends. The later mouse up then cannot match it, so it is not taken for a click.
                _downKind = KindNone;
                _downId = null;
                try
                {
                    DoDragDrop(BuilderDrag.MakeToken(token), DragDropEffects.Copy);
                }
                catch (Exception)
                {
                    // A drag that fails to start must not take the deck with it.
                }
                return;
            }
            int kind;
            string id;
            HitTest(e.Location, out kind, out id);
            // Repaints and swaps the cursor only when the item under the pointer changes.
            if (kind != _hotKind || id != _hotId)
            {
                _hotKind = kind;
                _hotId = id;
                Cursor = kind == KindNone ? Cursors.Default : Cursors.Hand;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // The press is read and cleared first, so every path out of this handler leaves no
            // stale press behind.
            int downKind = _downKind;
            string downId = _downId;
            _downKind = KindNone;
            _downId = null;
            if (_barDragging)
            {
                _barDragging = false;
                Capture = false;
                return;
            }
            int kind;
            string id;
            HitTest(e.Location, out kind, out id);
            // A click counts only when press and release land on the same key or button.
            if (kind != downKind || id != downId) return;
            HandleClick(kind, id);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hotKind != KindNone)
            {
                _hotKind = KindNone;
                _hotId = null;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        private void HandleClick(int kind, string id)
        {
            // Only board keys and the capture button act on a click; added keys and the wait key
            // only take part in drags.
            if (kind == KindBoard) AddKey(id);
            else if (kind == KindCapture) BeginCapture();
        }

        // ---- painting ----

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Painting the parent's background keeps the gaps between keys in the builder's
            // colour.
            DrawUtil.FillParentBack(this, e.Graphics);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            for (int i = 0; i < _zone.Count; i++) DrawZoneItem(g, _zone[i]);

            // The board, and the hand over it, are clipped to the view so panned keys and the hand
            // never spill onto the zone or the scroll bar. Keys that lie wholly outside the view
            // are skipped.
            GraphicsState state = g.Save();
            g.SetClip(_viewRect);
            KeyDef[] layout = BuilderDrag.Layout;
            for (int i = 0; i < layout.Length; i++)
            {
                if (_compact && layout[i].Numpad) continue;
                Rectangle r = ClientKeyRect(KeyboardDeckLayout.KeyRect(layout[i]));
                if (r.IntersectsWith(_viewRect)) DrawBoardKey(g, layout[i], r);
            }
            if (_handVisible) DrawHand(g);
            g.Restore(state);

            if (!_barRect.IsEmpty)
            {
                using (GraphicsPath track = DrawUtil.RoundRect(_barRect, BarH / 2))
                using (SolidBrush b = new SolidBrush(Palette.FieldBg))
                {
                    g.FillPath(b, track);
                }
                using (GraphicsPath thumb = DrawUtil.RoundRect(ThumbRect(), BarH / 2))
                using (SolidBrush b = new SolidBrush(_hotKind == KindThumb || _barDragging ? Palette.Text2 : Palette.FieldEdge))
                {
                    g.FillPath(b, thumb);
                }
            }

            // The ring and the capture overlay come after the clip is restored, so they lie on top
            // of everything. Example: 1000 ms into the hold, f 0.5 shows "1.0s" and switches to
            // the accent colour.
            if (_ringActive)
            {
                double f = RingFraction;
                Rectangle rr = RingRect();
                using (SolidBrush b = new SolidBrush(DrawUtil.WithAlpha(Palette.CardBg, 0.85f)))
                {
                    g.FillEllipse(b, rr);
                }
                Color c = f >= RING.HoldTriggerFraction ? Palette.Accent : Palette.Hold;
                string text = (f * HoldRingMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "s";
                RingGlyph.DrawRing(g, rr, (float)f, c, text, _smallFont, RingAnticlockwise);
            }

            if (_overlayVisible) DrawCaptureOverlay(g);
        }

        private void DrawZoneItem(Graphics g, ZoneItem it)
        {
            // An item is hot only when both its kind and its id match, so the wait key and the
            // capture button light up on their own.
            bool hot = _hotKind == it.Kind && _hotId == it.Id;
            if (it.Kind == KindCapture)
            {
                Color c = hot || _captureOn ? Palette.Accent : Palette.Text;
                TextRenderer.DrawText(g, "+ Hold a key", _smallFont, it.Rect, c, CenterFlags);
                return;
            }
            if (it.Kind == KindWait)
            {
                DrawUtil.DrawKeycap(g, it.Rect, Palette.Lcd, Palette.Ink, Palette.LcdInk, _waitActive, hot, 4);
                TextRenderer.DrawText(g, "wait", _keyFont, it.Rect, Palette.LcdInk, CenterFlags);
                if (_waitActive && _waitMs > 0)
                {
                    // A bar under the wait key runs down while the simulated wait lasts.
                    float left = 1f - (Environment.TickCount - _waitStart) / (float)_waitMs;
                    if (left < 0f) left = 0f;
                    int bw = (int)((it.Rect.Width - 8) * left);
                    using (SolidBrush b = new SolidBrush(Palette.Accent))
                    {
                        g.FillRectangle(b, it.Rect.X + 4, it.Rect.Bottom - 5, bw, 2);
                    }
                }
                if (_used.Contains("wait")) DrawUsedDot(g, it.Rect);
                return;
            }
            bool pressed = _pressed.Contains(it.Id);
            // An added key also shows as pressed when the simulation presses the same id on the
            // board.
            Color fill = pressed ? Palette.Accent : (hot ? Palette.KeyHover : Palette.Key);
            Color text = pressed ? Palette.OnAccent : Palette.Text;
            DrawUtil.DrawKeycap(g, it.Rect, fill, Palette.Ink, text, pressed, hot, 4);
            TextRenderer.DrawText(g, ZoneText(it.Id), _keyFont, it.Rect, text, CenterFlags | TextFormatFlags.EndEllipsis);
            if (_used.Contains(it.Id)) DrawUsedDot(g, it.Rect);
        }

        private void DrawBoardKey(Graphics g, KeyDef k, Rectangle r)
        {
            bool pressed = _pressed.Contains(k.Id);
            bool lit = _highlight.Contains(k.Id);
            bool hot = _hotKind == KindBoard && _hotId == k.Id;
            // Priority is pressed, then highlighted, then hovered. A highlighted key also takes
            // the accent face colour.
            Color fill = pressed ? Palette.Accent : (lit ? Palette.AccentSoft : (hot ? Palette.KeyHover : Palette.Key));
            Color face = pressed || lit ? Palette.Accent : Palette.Ink;
            Color text = pressed ? Palette.OnAccent : Palette.Text;
            DrawUtil.DrawKeycap(g, r, fill, face, text, pressed, hot, 4);
            TextRenderer.DrawText(g, CapText(k), _keyFont, r, text, CenterFlags | TextFormatFlags.EndEllipsis);
            if (_used.Contains(k.Id)) DrawUsedDot(g, r);
        }

        private static void DrawUsedDot(Graphics g, Rectangle r)
        {
            using (SolidBrush b = new SolidBrush(Palette.Accent))
            {
                // A 5 px dot tucked inside the cap's top-right corner.
                g.FillEllipse(b, r.Right - 9, r.Y + 3, 5, 5);
            }
        }

        private void DrawHand(Graphics g)
        {
            PointF p = HandPoint();
            // Board to client as in ClientKeyRect. A tap drops the fingertip 3 px and shortens the
            // finger from 16 to 12 px.
            float x = p.X + _viewRect.X - _scrollX;
            float y = p.Y + _viewRect.Y + (_handTap ? 3f : 0f);
            // A pointing finger above a round palm; the finger is shorter while pressing.
            float fingerH = _handTap ? 12f : 16f;
            Color ink = DrawUtil.WithAlpha(Palette.Ink, 0.55f);
            using (SolidBrush b = new SolidBrush(DrawUtil.WithAlpha(Palette.Key, 0.85f)))
            using (Pen pen = new Pen(ink, 1.5f))
            using (GraphicsPath finger = DrawUtil.RoundRect(new Rectangle((int)(x - 4), (int)y, 8, (int)fingerH + 4), 4))
            {
                RectangleF palm = new RectangleF(x - 11f, y + fingerH, 22f, 20f);
                g.FillEllipse(b, palm);
                g.DrawEllipse(pen, palm);
                g.FillPath(b, finger);
                g.DrawPath(pen, finger);
            }
        }

        private void DrawCaptureOverlay(Graphics g)
        {
            Rectangle r = _viewRect;
            using (SolidBrush b = new SolidBrush(DrawUtil.WithAlpha(Palette.CardBg, 0.92f)))
            {
                g.FillRectangle(b, r);
            }
            // The ring is at most 64 px and sits with its bottom on the view's centre line. The
            // message wraps in the 40 px band below it.
            int size = Math.Min(64, r.Height / 2);
            Rectangle ring = new Rectangle(r.X + r.Width / 2 - size / 2, r.Y + r.Height / 2 - size, size, size);
            // The percentage is truncated, so 0.999 shows 99%.
            string pct = ((int)(CaptureFill * 100)).ToString(CultureInfo.InvariantCulture) + "%";
            RingGlyph.DrawRing(g, ring, CaptureFill, Palette.Accent, pct, _keyFont, false);
            Rectangle msg = new Rectangle(r.X + 8, ring.Bottom + 8, r.Width - 16, 40);
            TextRenderer.DrawText(g, _captureMessage ?? "", _smallFont, msg, Palette.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        // ---- test hooks ----

        internal bool TestNoDrag { get; set; }
        /// <summary>
        /// With this set, the timer does not advance a capture and a focus loss does not cancel it;
        /// time is fed in through TestCaptureElapsed.
        /// </summary>
        internal bool TestCaptureManual { get; set; }

        internal void TestSetClientWidth(int width)
        {
            // A pinned width overrides Width in every later layout until it is set back to 0 or
            // less.
            _pinnedWidth = width;
            EnsureLayout();
        }

        internal void TestRelayout()
        {
            EnsureLayout();
            Invalidate();
        }

        internal int TestAddedCount { get { return _added.Count; } }

        /// <summary>A mouse click on the key, panned into view first as a user would.</summary>
        internal void TestClickKey(string id)
        {
            // Follows the real path: lay out, pan the key into view, then hit-test its centre. The
            // click is applied only if that point resolves back to the same board key.
            EnsureLayout();
            Rectangle local = BoardLocalRect(id);
            if (local.IsEmpty) return;
            ScrollKeyIntoView(id);
            Rectangle r = ClientKeyRect(local);
            Point p = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
            int kind;
            string hit;
            HitTest(p, out kind, out hit);
            if (kind == KindBoard && hit == id) HandleClick(kind, hit);
        }

        internal void TestCaptureDown(Keys key) { CaptureDown(key); }
        internal void TestCaptureUp(Keys key) { CaptureUp(key); }
        /// <summary>
        /// Adds ms to the time already held, so repeated calls build up toward the 4000 ms hold.
        /// </summary>
        internal void TestCaptureElapsed(int ms) { AdvanceCapture(_captureElapsed + ms); }
        internal float TestCaptureFill { get { return CaptureFill; } }
        internal bool TestCapturing { get { return _captureOn && _captureKey != Keys.None; } }
        internal string TestCaptureMessage { get { return _overlayVisible ? _captureMessage : null; } }

        /// <summary>
        /// Hides the notice at once instead of waiting out its deadline.
        /// </summary>
        internal void TestHideCapture()
        {
            _overlayVisible = false;
            _noticeUntil = 0;
            UpdateTimer();
            Invalidate();
        }

        internal int TestBoardWidth { get { return BoardWidth; } }
        /// <summary>
        /// Getters whose values depend on layout run EnsureLayout first.
        /// </summary>
        internal int TestInnerWidth { get { EnsureLayout(); return _viewRect.Width; } }
        internal int TestDeckPad { get { return Pad; } }
        internal int TestScrollX { get { return _scrollX; } }
        internal int TestMaxScroll { get { EnsureLayout(); return MaxScroll; } }

        internal void TestSetScrollX(int x)
        {
            EnsureLayout();
            SetScroll(x);
        }

        internal Rectangle TestBoardLocalKeyRect(string id) { return BoardLocalRect(id); }

        internal Rectangle TestKeyRect(string id)
        {
            EnsureLayout();
            Rectangle local = BoardLocalRect(id);
            return local.IsEmpty ? Rectangle.Empty : ClientKeyRect(local);
        }

        internal int TestSimKeyCount { get { return _pressed.Count; } }
        internal int TestHoldsCount { get { return _pressed.Count; } }
        internal bool TestGestureBusy { get { return _steps != null; } }
        internal bool TestHandTap { get { return _handTap; } }
        internal bool TestHandVisible { get { return _handVisible; } }
        internal bool TestHoldRingActive { get { return _ringActive; } }
        internal double TestHoldRingFraction { get { return RingFraction; } }
        internal bool TestHoldKeyPressed { get { return _ringActive && _pressed.Contains(_ringKey); } }
        internal bool TestHoldRingCounterClockwise { get { return _ringActive && RingAnticlockwise; } }

        /// <summary>
        /// True when the ring's centre is within a pixel of the control's centre on both axes;
        /// false while no ring is shown.
        /// </summary>
        internal bool TestHoldRingCentred
        {
            get
            {
                if (!_ringActive) return false;
                Rectangle r = RingRect();
                float cx = r.X + r.Width / 2f;
                float cy = r.Y + r.Height / 2f;
                return Math.Abs(cx - LayoutWidth / 2f) <= 1f && Math.Abs(cy - Height / 2f) <= 1f;
            }
        }

        internal int TestStepperValue { get { return _stepper.Value; } }
        internal void TestSetStepperValue(int value) { _stepper.Value = value; }
        internal string TestTokenForId(string id) { return TokenForId(id); }
    }
}
