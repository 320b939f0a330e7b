/*
 * A custom WinForms control that shows a BuilderModel's chips as keycaps flowing left to right in
 * a dashed drop well, wrapping onto new rows, with the Simulate and Set keycap buttons on the
 * right and a footer line below. Each paint, hit test and drop first rebuilds all geometry in
 * EnsureLayout, which refills the _hits cache so that its indices line up with the _chips snapshot
 * taken in Refresh. Mouse presses are hit-tested into a part kind and chip index. A release over
 * the same part runs HandleClick, while moving a pressed chip body starts an OLE drag carrying a
 * "chip:" token. Drops from outside, and chip reorders, go through HandleDrop, which edits the
 * model, re-snapshots the chips and raises ModelEdited. The host learns of button presses and
 * edits only through the four events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace KeyPress
{
    /// <summary>
    /// The word-rail control: chips in a wrapping flow, the drag/drop editor,
    /// and the Simulate/Set pair sitting at the right end.
    /// </summary>
    internal sealed class BuilderChips : Control
    {
        // ---- constants ----

        private const int Pad = 9;
        /// <summary>
        /// Corner radius of the drop well's rounded outline.
        /// </summary>
        private const int DropRadius = 4;
        /// <summary>
        /// Horizontal space between the chip band and the Simulate button, and between Simulate and
        /// Set.
        /// </summary>
        private const int DropGap = 8;
        /// <summary>
        /// Horizontal space left between chips on the same row.
        /// </summary>
        private const int InnerGap = 7;
        /// <summary>
        /// Height of every chip; rows are ChipH + 7 pixels apart.
        /// </summary>
        private const int ChipH = 30;
        /// <summary>
        /// Left inset of a chip's label inside the chip, also reused as the gap between the drop
        /// well's bottom and the footer line.
        /// </summary>
        private const int LeftPad = 10;
        private const int RightPad = 5;
        private const int Gap = 5;
        /// <summary>
        /// Width of the "×" remove area at the right end of each chip.
        /// </summary>
        private const int XW = 16;
        /// <summary>
        /// Width of each of the "–" and "+" areas on a wait chip.
        /// </summary>
        private const int WaitBtnW = 17;
        /// <summary>
        /// Height of the "drop key" and "end" boxes on an open modifier chip. It is also the footer
        /// allowance in DesiredHeight and the minimum width of the chip band.
        /// </summary>
        private const int SlotH = 20;

        private const TextFormatFlags CenterFlags =
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
        private const TextFormatFlags LabelFlags = TextFormatFlags.VerticalCenter;

        /// <summary>
        /// Part codes returned by HitTest and kept in the hover and press fields. KindNone means
        /// the point hit nothing clickable.
        /// </summary>
        private const int KindNone = 0;
        private const int KindChip = 1;
        private const int KindX = 2;
        private const int KindMinus = 3;
        private const int KindPlus = 4;
        private const int KindEnd = 5;
        private const int KindSlot = 6;
        private const int KindStep = 7;
        private const int KindClear = 8;

        // ---- model & chips ----

        private BuilderModel _model;
        /// <summary>
        /// Snapshot of _model.Chips() taken by Refresh; index i here matches ChipHit.Index i after
        /// EnsureLayout.
        /// </summary>
        private List<BuilderChip> _chips;

        // ---- buttons ----

        private readonly KeycapButton _simulate;
        private readonly KeycapButton _set;
        private readonly ToolTip _tips;
        /// <summary>
        /// Last requested active state of each button, kept separately from the buttons' Inactive
        /// flag and exposed by SimActive and SetActive.
        /// </summary>
        private bool _simActive;
        private bool _setActive;

        // ---- fonts ----

        private readonly Font _chipFont;
        private readonly Font _smallFont;
        private readonly Font _placeholderFont;
        private readonly Font _willFont;
        private readonly Font _willBadFont;
        private readonly Font _linkFont;
        private readonly Font _xFont;
        private readonly Font _wbtnFont;

        // ---- layout cache ----

        private readonly List<ChipHit> _hits = new List<ChipHit>();
        private Rectangle _dropRect;
        private Rectangle _innerRect;
        private Rectangle _simRect;
        private Rectangle _setRect;
        private Rectangle _willRect;
        private Rectangle _stepRect;
        private Rectangle _clearRect;
        private Rectangle _insertRect;
        /// <summary>
        /// Starts at 56, the same minimum that EnsureLayout enforces, so DesiredHeight is sensible
        /// before the first layout.
        /// </summary>
        private int _dropHeight = 56;
        /// <summary>
        /// True while a palette token (not a chip reorder) is dragged over the rail. It switches
        /// the well and every open slot to their highlighted look.
        /// </summary>
        private bool _dropOver;
        /// <summary>
        /// Part and chip under the pointer, driving hover colours and the cursor; -1 means no chip.
        /// </summary>
        private int _hotKind;
        private int _hotChip = -1;
        /// <summary>
        /// Part and chip under the pointer at the left-button press; a click only fires if the
        /// release hits the same pair.
        /// </summary>
        private int _downKind;
        private int _downChip = -1;
        /// <summary>
        /// Index of the chip being dragged for reorder, drawn faded; -1 when no reorder drag is
        /// running.
        /// </summary>
        private int _draggingChip = -1;
        private Point _downPoint;
        private bool _dragging;
        /// <summary>
        /// Insertion index recorded by UpdateInsertion during a drag; -1 outside a drag or when the
        /// rail is empty.
        /// </summary>
        private int _insertIndex = -1;
        /// <summary>
        /// Chip index drawn with the accent ring, set by the host through SetActiveChip; -1 means
        /// none.
        /// </summary>
        private int _activeChip = -1;

        // ---- events ----

        public event EventHandler ModelEdited;
        public event EventHandler SimulateRequested;
        public event EventHandler SetRequested;
        public event EventHandler ClearRequested;

        /// <summary>One ui chip's cached geometry.</summary>
        private sealed class ChipHit
        {
            public BuilderChip Chip;
            public int Index;
            public Rectangle Rect;
            public Rectangle Label;
            public Rectangle X;
            public Rectangle Minus;
            public Rectangle Plus;
            public Rectangle Slot;
            public Rectangle End;
        }

        /// <summary>
        /// Both buttons are child controls; their Bounds are set later by EnsureLayout, not here.
        /// </summary>
        public BuilderChips()
        {
            SetStyle(ControlStyles.UserPaint
                    | ControlStyles.ResizeRedraw
                    | ControlStyles.SupportsTransparentBackColor
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Palette.CardBg;
            AllowDrop = true;

            _chipFont = Palette.Mono(12f, FontStyle.Bold);
            _smallFont = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel);
            _placeholderFont = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
            _willFont = Palette.Mono(12f, FontStyle.Regular);
            _willBadFont = Palette.Mono(12f, FontStyle.Bold);
            _linkFont = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
            _xFont = new Font("Segoe UI", 15f, FontStyle.Regular, GraphicsUnit.Pixel);
            _wbtnFont = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel);

            // Small keycaps sized by their text, so "Simulate" never clips.
            _simulate = new KeycapButton();
            _simulate.IsSmall = true;
            _simulate.Text = "Simulate";
            // Width comes from the measured caption plus padding, so a longer caption widens the
            // button instead of clipping.
            _simulate.Width = MeasureButton("Simulate");
            _simulate.Click += delegate { Raise(SimulateRequested); };
            Controls.Add(_simulate);

            _set = new KeycapButton();
            _set.IsSmall = true;
            _set.IsAccent = true;
            _set.Text = "Set";
            _set.Width = MeasureButton("Set");
            _set.Click += delegate { Raise(SetRequested); };
            Controls.Add(_set);

            // The small keycaps sit on the field tone of the drop well.
            _simulate.Backdrop = Palette.FieldBg;
            _set.Backdrop = Palette.FieldBg;

            _tips = new ToolTip();
            _tips.SetToolTip(_simulate, "Simulate the steps");
            _tips.SetToolTip(_set, "Write the sequence into the value box");

            _model = new BuilderModel();
            _model.Changed += new EventHandler(OnModelChanged);
            // Take the first snapshot directly, because Refresh is not run until the model changes
            // or is reassigned.
            _chips = _model.Chips();

            // Both buttons start inactive until the host sets the real state.
            SetSimulateEnabled(false, "Nothing to simulate yet");
            SetSetEnabled(false);
        }

        /// <summary>
        /// Fires the given event with this control as sender; an event with no subscribers is
        /// skipped.
        /// </summary>
        private void Raise(EventHandler h)
        {
            if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>
        /// Measures the caption in a temporary 12px Segoe UI font and adds 22 pixels of padding;
        /// for example, a caption measuring 50 pixels gives a 72-pixel button.
        /// </summary>
        private static int MeasureButton(string text)
        {
            using (var f = new Font("Segoe UI", 12f, FontStyle.Regular,
                                     GraphicsUnit.Pixel))
            {
                return TextRenderer.MeasureText(text, f).Width + 22;
            }
        }

        /// <summary>
        /// Detaches from the model so it no longer holds a handler into this control, then releases
        /// the tooltip component and the eight fonts the constructor created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_model != null) _model.Changed -= OnModelChanged;
                if (_tips != null) _tips.Dispose();
                if (_chipFont != null) _chipFont.Dispose();
                if (_smallFont != null) _smallFont.Dispose();
                if (_placeholderFont != null) _placeholderFont.Dispose();
                if (_willFont != null) _willFont.Dispose();
                if (_willBadFont != null) _willBadFont.Dispose();
                if (_linkFont != null) _linkFont.Dispose();
                if (_xFont != null) _xFont.Dispose();
                if (_wbtnFont != null) _wbtnFont.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---- public surface ----

        /// <summary>The model the rail displays; assigning a new one rewires
        /// the change notification and refreshes the rail.</summary>
        public BuilderModel Model
        {
            get { return _model; }
            // Reassigning the same instance does nothing. A null model is allowed, and Refresh
            // then shows an empty rail.
            set
            {
                if (ReferenceEquals(_model, value)) return;
                if (_model != null) _model.Changed -= OnModelChanged;
                _model = value;
                if (_model != null) _model.Changed += new EventHandler(OnModelChanged);
                Refresh();
            }
        }

        /// <summary>
        /// Any model change re-snapshots the chips and repaints.
        /// </summary>
        private void OnModelChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Re-reads the chip list, recomputes whether Set is live and schedules a repaint. It
        /// replaces whatever SetSetEnabled last set for the Set button.
        /// </summary>
        public void Refresh()
        {
            _chips = _model != null ? _model.Chips() : new List<BuilderChip>();

            // Set is live exactly when the rail validates; the rule is the
            // model's, the rail only reflects it.
            bool valid = _model != null && _model.HasValidSteps();
            _setActive = valid;
            if (_set != null)
            {
                // The button stays Enabled so it still receives clicks; only the Inactive flag
                // draws it recessed.
                _set.Enabled = true;
                _set.Inactive = !valid;
            }

            Invalidate();
        }

        // ---- test hooks ----

        internal void TestRefresh()
        {
            Refresh();
        }

        /// <summary>
        /// Drives the same path as a real drop, but without an OLE data object.
        /// </summary>
        internal void TestDrop(string token, Point clientPoint)
        {
            HandleDrop(token, clientPoint);
        }

        internal int TestChipCount
        {
            get
            {
                // Layout is normally built only during paint and input, so each test accessor
                // rebuilds it before reading the cache.
                EnsureLayout();
                return _hits.Count;
            }
        }

        internal Rectangle TestDropRect()
        {
            EnsureLayout();
            return _dropRect;
        }

        internal Rectangle TestChipRect(int index)
        {
            EnsureLayout();
            // An out-of-range index yields Rectangle.Empty instead of throwing.
            if (index < 0 || index >= _hits.Count) return Rectangle.Empty;
            return _hits[index].Rect;
        }

        internal Rectangle TestSlotRect(int index)
        {
            EnsureLayout();
            if (index < 0 || index >= _hits.Count) return Rectangle.Empty;
            return _hits[index].Slot;
        }

        internal Rectangle TestEndRect(int index)
        {
            EnsureLayout();
            if (index < 0 || index >= _hits.Count) return Rectangle.Empty;
            return _hits[index].End;
        }

        internal Rectangle TestMinusRect(int index)
        {
            EnsureLayout();
            if (index < 0 || index >= _hits.Count) return Rectangle.Empty;
            return _hits[index].Minus;
        }

        internal Rectangle TestPlusRect(int index)
        {
            EnsureLayout();
            if (index < 0 || index >= _hits.Count) return Rectangle.Empty;
            return _hits[index].Plus;
        }

        internal Rectangle TestXRect(int index)
        {
            EnsureLayout();
            if (index < 0 || index >= _hits.Count) return Rectangle.Empty;
            return _hits[index].X;
        }

        internal bool TestSimEnabled
        {
            // Counts as enabled only when the button is both Enabled and not drawn as inactive.
            get { return _simulate != null && _simulate.Enabled && !_simulate.Inactive; }
        }

        internal bool TestSetEnabled
        {
            get { return _set != null && _set.Enabled && !_set.Inactive; }
        }

        internal string TestWillProduce()
        {
            return FooterText();
        }

        /// <summary>
        /// These skip hit testing and the press/release match, and call HandleClick directly with
        /// the given part and chip.
        /// </summary>
        internal void TestClickX(int index) { HandleClick(KindX, index); }
        internal void TestClickMinus(int index) { HandleClick(KindMinus, index); }
        internal void TestClickPlus(int index) { HandleClick(KindPlus, index); }
        internal void TestClickEnd(int index) { HandleClick(KindEnd, index); }
        internal void TestClickStep() { HandleClick(KindStep, -1); }
        internal void TestClickClear() { HandleClick(KindClear, -1); }

        // ---- buttons ----

        /// <summary>Simulate stays clickable; the disabled state only shows
        /// it recessed, and the tooltip carries the given reason.</summary>
        public void SetSimulateEnabled(bool enabled, string title)
        {
            // A null title sets an empty tooltip. The button stays Enabled whatever the argument,
            // so a click still raises SimulateRequested.
            if (_simulate == null) return;
            _simulate.Enabled = true;
            _simulate.Inactive = !enabled;
            _simActive = enabled;
            if (_tips != null) _tips.SetToolTip(_simulate, title != null ? title : "");
            Invalidate();
        }

        /// <summary>
        /// Only the Set button is repainted here; the next Refresh replaces this state with the
        /// model's HasValidSteps result.
        /// </summary>
        public void SetSetEnabled(bool enabled)
        {
            if (_set == null) return;
            _set.Enabled = true;
            _set.Inactive = !enabled;
            _setActive = enabled;
            _set.Invalidate();
        }

        /// <summary>State accessors for the two buttons' active rule.</summary>
        internal bool SimActive { get { return _simActive; } }
        internal bool SetActive { get { return _setActive; } }

        /// <summary>Re-reads the theme colours the two small buttons paint with
        /// — a dark-mode flip must recolour the simulate/set keycaps too.</summary>
        public void ApplyThemeColors()
        {
            if (_simulate != null)
            {
                _simulate.Backdrop = Palette.FieldBg;
                _simulate.Invalidate();
            }
            if (_set != null)
            {
                _set.Backdrop = Palette.FieldBg;
                _set.Invalidate();
            }
            Invalidate();
        }

        /// <summary>
        /// Repaints only when the index actually changes; an index matching no chip simply draws no
        /// ring.
        /// </summary>
        public void SetActiveChip(int index)
        {
            if (_activeChip == index) return;
            _activeChip = index;
            Invalidate();
        }

        /// <summary>Height the rail wants for its current width: the drop
        /// well plus the footer line. Once the rail wraps to a second line
        /// this grows, so the page reads it and stretches the row.</summary>
        public int DesiredHeight
        {
            // Drop well height plus the 10-pixel gap and a 20-pixel footer band. With one row of
            // chips the well is 56, giving 86. A second row puts its chips at y 46, so the well
            // becomes 76 − 9 + 18 = 85 and the height 115.
            get
            {
                EnsureLayout();
                return _dropHeight + LeftPad + SlotH;
            }
        }

        /// <summary>
        /// Keeps a wait between 0 and 10000 ms; for example 9950 + 100 gives 10000, and 50 − 100
        /// gives 0.
        /// </summary>
        private static int ClampWait(int ms)
        {
            if (ms < 0) return 0;
            if (ms > 10000) return 10000;
            return ms;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }

        // ---- painting ----

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Fills with the parent's colour, not this control's BackColor, so the area outside
            // the well's rounded corners matches what is behind the rail.
            Color parent = Parent != null ? Parent.BackColor : Palette.CardBg;
            using (var brush = new SolidBrush(parent))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }
        }

        /// <summary>
        /// Paints in a fixed order: well, then chips or placeholder, then the insertion bar on top
        /// of the chips, then the footer. Layout is rebuilt first so it matches the current size
        /// and chip list.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            EnsureLayout();

            // The drop well: dashed border; gets the soft ring while a drag
            // is over it.
            Rectangle dropRect = _dropRect;
            // Skipped when the control has no area, such as before it is first sized.
            if (dropRect.Width > 0 && dropRect.Height > 0)
            {
                using (GraphicsPath path = DrawUtil.RoundRect(dropRect, DropRadius))
                {
                    using (var well = new SolidBrush(_dropOver ? Palette.CardBg : Palette.FieldBg))
                    {
                        g.FillPath(well, path);
                    }
                    using (var border = new Pen(_dropOver ? Palette.Accent : Palette.FieldEdge, 1.5f))
                    {
                        if (!_dropOver) border.DashStyle = DashStyle.Dash;
                        g.DrawPath(border, path);
                    }
                    if (_dropOver)
                    {
                        // A second ring one pixel inside the solid accent border, giving the
                        // thicker highlight while a palette token is over the well.
                        var ring = new Rectangle(dropRect.X + 1, dropRect.Y + 1,
                                                 dropRect.Width - 2, dropRect.Height - 2);
                        using (GraphicsPath ringPath = DrawUtil.RoundRect(ring, DropRadius))
                        using (var soft = new Pen(Palette.AccentSoft, 2f))
                        {
                            g.DrawPath(soft, ringPath);
                        }
                    }
                }
            }

            // With no chips, the placeholder text sits in the inner band where the first chip
            // would go.
            if (_chips.Count == 0)
            {
                TextRenderer.DrawText(g, "Drag tokens here...", _placeholderFont, _innerRect, Palette.Text2, LabelFlags);
            }
            else
            {
                for (int i = 0; i < _hits.Count; i++)
                {
                    DrawChip(g, _hits[i]);
                }
            }

            // _insertRect is non-empty only between drag updates and the next drop or leave, so
            // the bar shows only during a drag over a non-empty rail.
            if (_insertRect.Width > 0 && _insertRect.Height > 0)
            {
                using (GraphicsPath line = DrawUtil.RoundRect(_insertRect, 2))
                using (var brush = new SolidBrush(Palette.Accent))
                {
                    g.FillPath(brush, line);
                }
            }

            DrawFooter(g);
        }

        /// <summary>Any invalid chip puts the error from its own validity
        /// message in the footer; the chip colour already says invalid.</summary>
        private bool FooterInvalid()
        {
            // True as soon as one chip reports itself invalid; an empty list gives false.
            for (int i = 0; i < _chips.Count; i++)
            {
                if (!_chips[i].Valid) return true;
            }
            return false;
        }

        /// <summary>
        /// An empty rail gives "Will produce: —". Otherwise it shows the model's builder string,
        /// with a suffix pointing at the highlighted chip when any chip is invalid. A null model
        /// gives just "Will produce: ".
        /// </summary>
        internal string FooterText()
        {
            if (_chips.Count == 0)
            {
                return "Will produce: —";
            }
            string text = "Will produce: " + (_model != null ? _model.BuilderString() : "");
            if (FooterInvalid())
            {
                text += "  — fix the highlighted chip";
            }
            return text;
        }

        private void DrawFooter(Graphics g)
        {
            bool empty = _chips.Count == 0;
            // Invalid text switches to the bold font and the error colour; the empty and valid
            // states share the regular look.
            bool invalid = !empty && FooterInvalid();
            string willText = FooterText();
            Font willFont;
            Color willColour;
            if (empty) { willFont = _willFont; willColour = Palette.Text2; }
            else if (invalid) { willFont = _willBadFont; willColour = Palette.Err; }
            else { willFont = _willFont; willColour = Palette.Text2; }
            TextRenderer.DrawText(g, willText, willFont, _willRect, willColour, LabelFlags);

            // The "+ step" link gets a soft accent background while hovered.
            if (_hotKind == KindStep)
            {
                using (var soft = new SolidBrush(Palette.AccentSoft))
                {
                    g.FillRectangle(soft, _stepRect);
                }
            }
            TextRenderer.DrawText(g, "+ step", _linkFont, _stepRect, _hotKind == KindStep ? Palette.Accent : Palette.Text, LabelFlags);
            using (var underline = new Pen(Palette.Accent, 1.5f))
            {
                // The accent underline under "+ step" is drawn whether or not it is hovered.
                if (_stepRect.Width > 0 && _stepRect.Height > 0)
                {
                    g.DrawLine(underline, _stepRect.Left, _stepRect.Bottom - 1, _stepRect.Right - 1, _stepRect.Bottom - 1);
                }
            }

            TextRenderer.DrawText(g, "Clear", _linkFont, _clearRect, _hotKind == KindClear ? Palette.Err : Palette.Text2, LabelFlags);
        }

        /// <summary>
        /// Colours depend on the chip kind. A wait chip uses the LCD look and ignores validity,
        /// while modifier and key chips switch face and text to the error colour when invalid. The
        /// chip being reordered is drawn at half opacity with a shadow strip under it.
        /// </summary>
        private void DrawChip(Graphics g, ChipHit h)
        {
            BuilderChip chip = h.Chip;
            Rectangle rect = h.Rect;
            if (rect.Width <= 0 || rect.Height <= 0) return;

            bool dragging = h.Index == _draggingChip;
            bool invalid = !chip.Valid;
            bool isWait = chip.Type == "wait";
            bool isMods = chip.ModsOnly;

            Color backFill;
            Color keyFace;
            Color keyText;
            if (isWait)
            {
                backFill = Palette.Lcd;
                keyFace = Palette.Ink;
                keyText = Palette.LcdInk;
            }
            else if (isMods)
            {
                backFill = Palette.FieldBg;
                keyFace = invalid ? Palette.Err : Palette.Ink;
                keyText = invalid ? Palette.Err : Palette.Text;
            }
            else
            {
                backFill = Palette.Key;
                keyFace = invalid ? Palette.Err : Palette.Ink;
                keyText = invalid ? Palette.Err : Palette.Text;
            }

            if (dragging)
            {
                backFill = DrawUtil.WithAlpha(backFill, 0.5f);
                keyFace = DrawUtil.WithAlpha(keyFace, 0.5f);
                keyText = DrawUtil.WithAlpha(keyText, 0.5f);
                // A 4-pixel strip directly under the chip stands in as a lift shadow while it is
                // dragged.
                Rectangle shadow = new Rectangle(rect.X, rect.Bottom, rect.Width, 4);
                using (GraphicsPath sh = DrawUtil.RoundRect(shadow, 4))
                using (var shadowBrush = new SolidBrush(Palette.Shadow))
                {
                    g.FillPath(shadowBrush, sh);
                }
            }

            DrawUtil.DrawKeycap(g, rect, backFill, keyFace, keyText, false, false, 4);

            // The active chip gets an accent ring.
            if (h.Index == _activeChip)
            {
                // The ring sits 2 pixels outside the chip on every side, so it does not cover the
                // keycap edge.
                var ring = new Rectangle(rect.X - 2, rect.Y - 2, rect.Width + 4, rect.Height + 4);
                using (GraphicsPath rp = DrawUtil.RoundRect(ring, 5))
                using (var active = new Pen(Palette.Accent, 2f))
                {
                    g.DrawPath(active, rp);
                }
            }

            TextRenderer.DrawText(g, ChipLabel(chip), _chipFont, h.Label, keyText, LabelFlags);

            // Wait chips carry "–" and "+" adjusters at 70% opacity, raised to full opacity for
            // the hovered one and halved again while the chip is dragged.
            if (isWait)
            {
                Color minusColour = DrawUtil.WithAlpha(Palette.LcdInk, 0.7f);
                Color plusColour = DrawUtil.WithAlpha(Palette.LcdInk, 0.7f);
                if (_hotKind == KindMinus && _hotChip == h.Index) minusColour = DrawUtil.WithAlpha(Palette.LcdInk, 1f);
                if (_hotKind == KindPlus && _hotChip == h.Index) plusColour = DrawUtil.WithAlpha(Palette.LcdInk, 1f);
                if (dragging) { minusColour = DrawUtil.WithAlpha(minusColour, 0.5f); plusColour = DrawUtil.WithAlpha(plusColour, 0.5f); }
                TextRenderer.DrawText(g, "–", _wbtnFont, h.Minus, minusColour, CenterFlags);
                TextRenderer.DrawText(g, "+", _wbtnFont, h.Plus, plusColour, CenterFlags);
            }
            else if (isMods && !chip.Sealed)
            {
                // The slot also lights while any palette token is over the rail, so every open
                // slot shows as a target during the drag, not just the hovered one.
                bool slotHot = (_hotKind == KindSlot && _hotChip == h.Index) || _dropOver;
                using (GraphicsPath slotPath = DrawUtil.RoundRect(h.Slot, 3))
                {
                    using (var fill = new SolidBrush(slotHot ? Palette.AccentSoft : Palette.FieldBg))
                    {
                        g.FillPath(fill, slotPath);
                    }
                    using (var edge = new Pen(slotHot ? Palette.Accent : Palette.FieldEdge, 1.5f))
                    {
                        if (!slotHot) edge.DashStyle = DashStyle.Dash;
                        g.DrawPath(edge, slotPath);
                    }
                }
                TextRenderer.DrawText(g, "drop key", _smallFont, h.Slot, slotHot ? Palette.Text : Palette.Text2, CenterFlags);

                bool endHot = _hotKind == KindEnd && _hotChip == h.Index;
                using (GraphicsPath ep = DrawUtil.RoundRect(h.End, 3))
                {
                    using (var fill = new SolidBrush(endHot ? Palette.Accent : Palette.Key))
                    {
                        g.FillPath(fill, ep);
                    }
                    using (var edge = new Pen(Palette.Ink, 1.5f))
                    {
                        g.DrawPath(edge, ep);
                    }
                }
                TextRenderer.DrawText(g, "end", _smallFont, h.End, endHot ? Palette.OnAccent : Palette.Text, CenterFlags);
            }

            {
                Color xColour;
                if (isWait) xColour = DrawUtil.WithAlpha(Palette.LcdInk, 0.7f);
                else xColour = Palette.Text2;
                if (_hotKind == KindX && _hotChip == h.Index) xColour = Palette.Err;
                if (dragging) xColour = DrawUtil.WithAlpha(xColour, 0.5f);
                TextRenderer.DrawText(g, "×", _xFont, h.X, xColour, CenterFlags);
            }
        }

        /// <summary>
        /// A wait chip reads "wait &lt;ms&gt; ms" with invariant digits. Other chips join their
        /// token labels with " + ", so labels "Ctrl" and "C" give "Ctrl + C". A null label adds
        /// nothing.
        /// </summary>
        private static string ChipLabel(BuilderChip c)
        {
            if (c.Type == "wait")
            {
                return "wait " + c.Ms.ToString(CultureInfo.InvariantCulture) + " ms";
            }
            var b = new StringBuilder();
            for (int i = 0; i < c.Tokens.Count; i++)
            {
                if (i > 0) b.Append(" + ");
                string label = c.Tokens[i].Label;
                b.Append(label != null ? label : "");
            }
            return b.ToString();
        }

        // ---- layout ----

        private void EnsureLayout()
        {
            _hits.Clear();

            int simW = _simulate != null ? _simulate.Width : 0;
            int setW = _set != null ? _set.Width : 0;
            // For a 600-pixel rail with a 50-pixel Set and an 80-pixel Simulate, Set starts at 541
            // and Simulate at 453. Either one is pushed to the left inset if the rail is too
            // narrow.
            int setX = Width - Pad - setW;
            if (setX < Pad) setX = Pad;
            int simX = setX - DropGap - simW;
            if (simX < Pad) simX = Pad;

            // Inner band: from the left inset to just before the buttons.
            int leftEdge = Pad;
            int rightEdge = simX - DropGap;
            // The band is never narrower than SlotH pixels, even when the buttons leave no room.
            if (rightEdge < leftEdge + SlotH) rightEdge = leftEdge + SlotH;
            int innerW = rightEdge - leftEdge;
            int innerX = leftEdge;

            // Chips flow left to right, wrapping onto a second row when the
            // next one won't fit — like words on a page.
            const int lineStep = ChipH + 7;
            int cx = innerX, cy = Pad, maxBottom = Pad;
            for (int i = 0; i < _chips.Count; i++)
            {
                ChipHit h = MeasureChip(_chips[i], i);
                int w = h.Rect.Width;
                // A chip only wraps when it is not first on its row. A chip wider than the band
                // therefore sits alone on its row and overflows, instead of wrapping again
                // forever.
                if (cx > innerX && cx + w > rightEdge)
                {
                    cx = innerX;
                    cy += lineStep;
                }
                PlaceChip(h, cx, cy);
                _hits.Add(h);
                cx += w + InnerGap;
                if (cy + ChipH > maxBottom) maxBottom = cy + ChipH;
            }

            // Layout geometry first; the page reads it afterwards to size
            // the row.
            int innerH = maxBottom - Pad;
            // The inner band is at least 36 tall and the well at least 56; one row of chips (30 +
            // 18 = 48) therefore still gets a 56-pixel well.
            if (innerH < 36) innerH = 36;
            int dropH = innerH + 2 * Pad;
            if (dropH < 56) dropH = 56;
            _dropHeight = dropH;

            _dropRect = new Rectangle(0, 0, Width, dropH);
            _innerRect = new Rectangle(innerX, Pad, innerW, innerH);

            // Buttons are 26 pixels tall and centred vertically in the well, at y 15 for the
            // minimum well, but never above the top inset.
            int simY = (dropH - 26) / 2;
            if (simY < Pad) simY = Pad;
            _simRect = new Rectangle(simX, simY, simW, 26);
            _setRect = new Rectangle(setX, simY, setW, 26);
            // Bounds are assigned only when they differ, because EnsureLayout also runs during
            // every paint and mouse move.
            if (_simulate != null && _simulate.Bounds != _simRect) _simulate.Bounds = _simRect;
            if (_set != null && _set.Bounds != _setRect) _set.Bounds = _setRect;

            int footerY = dropH + LeftPad;
            int clearW = TextRenderer.MeasureText("Clear", _linkFont).Width;
            int stepW = TextRenderer.MeasureText("+ step", _linkFont).Width;
            // Footer, left to right: the "Will produce" text up to 8 pixels before "+ step", then
            // "+ step", 12 pixels of space, and "Clear" flush with the right edge.
            _clearRect = new Rectangle(Width - clearW, footerY, clearW, 18);
            _stepRect = new Rectangle(_clearRect.X - 12 - stepW, footerY, stepW, 18);

            _willRect = new Rectangle(0, footerY, _stepRect.X - 8, 18);
        }

        /// <summary>
        /// Builds a chip's parts in chip-local coordinates with the origin at its top-left corner;
        /// PlaceChip later shifts them into place. A plain key chip with a 40-pixel label gets the
        /// label at x 10, the "×" at 55 and a total width of 76.
        /// </summary>
        private ChipHit MeasureChip(BuilderChip c, int index)
        {
            var h = new ChipHit();
            h.Chip = c;
            h.Index = index;

            int labelW = TextRenderer.MeasureText(ChipLabel(c), _chipFont).Width;
            bool isWait = c.Type == "wait";
            bool isModsOpen = c.ModsOnly && !c.Sealed;

            int contentRight;
            if (isWait)
            {
                // A wait chip with an 80-pixel label places "–" at 95, "+" at 117 and "×" at 139,
                // for a total width of 160.
                int x = LeftPad;
                h.Label = new Rectangle(x, 0, labelW, ChipH);
                x += labelW + Gap;
                h.Minus = new Rectangle(x, 0, WaitBtnW, ChipH);
                x += WaitBtnW + 5;
                h.Plus = new Rectangle(x, 0, WaitBtnW, ChipH);
                x += WaitBtnW + 5;
                h.X = new Rectangle(x, 0, XW, ChipH);
                x += XW + RightPad;
                contentRight = x;
            }
            else if (isModsOpen)
            {
                int x = LeftPad;
                h.Label = new Rectangle(x, 0, labelW, ChipH);
                x += labelW + Gap;
                int slotW = 14 + TextRenderer.MeasureText("drop key", _smallFont).Width;
                // Slot and end boxes start 5 pixels down, centring their 20-pixel height in the
                // 30-pixel chip.
                h.Slot = new Rectangle(x, 5, slotW, SlotH);
                x += slotW + Gap;
                int endW = 14 + TextRenderer.MeasureText("end", _smallFont).Width;
                h.End = new Rectangle(x, 5, endW, SlotH);
                x += endW + Gap;
                h.X = new Rectangle(x, 0, XW, ChipH);
                x += XW + RightPad;
                contentRight = x;
            }
            else
            {
                int x = LeftPad;
                h.Label = new Rectangle(x, 0, labelW, ChipH);
                x += labelW + Gap;
                h.X = new Rectangle(x, 0, XW, ChipH);
                x += XW + RightPad;
                contentRight = x;
            }

            h.Rect = new Rectangle(0, 0, contentRight, ChipH);
            return h;
        }

        /// <summary>
        /// Returns a copy of r moved by (dx, dy), with the same size.
        /// </summary>
        private static Rectangle Offset(Rectangle r, int dx, int dy)
        {
            return new Rectangle(r.X + dx, r.Y + dy, r.Width, r.Height);
        }

        /// <summary>
        /// Moves a measured chip to (cx, cy). Unused part rectangles move too but stay zero-sized,
        /// so HitTest still never matches them.
        /// </summary>
        private static void PlaceChip(ChipHit h, int cx, int cy)
        {
            h.Rect = new Rectangle(cx, cy, h.Rect.Width, ChipH);
            h.Label = Offset(h.Label, cx, cy);
            h.X = Offset(h.X, cx, cy);
            h.Minus = Offset(h.Minus, cx, cy);
            h.Plus = Offset(h.Plus, cx, cy);
            h.Slot = Offset(h.Slot, cx, cy);
            h.End = Offset(h.End, cx, cy);
        }

        /// <summary>
        /// The footer links are checked first, then chips in layout order. Inside a chip the "×"
        /// wins, then the type's own parts, otherwise the chip body. The chip index is filled in
        /// for every chip part. Missing everything leaves KindNone and -1 and returns false.
        /// </summary>
        private bool HitTest(Point p, out int kind, out int index)
        {
            kind = KindNone;
            index = -1;

            if (_stepRect.Contains(p)) { kind = KindStep; return true; }
            if (_clearRect.Contains(p)) { kind = KindClear; return true; }

            for (int i = 0; i < _hits.Count; i++)
            {
                ChipHit h = _hits[i];
                if (!h.Rect.Contains(p)) continue;
                index = i;
                if (h.X.Contains(p)) { kind = KindX; return true; }
                if (h.Chip.Type == "wait")
                {
                    if (h.Minus.Contains(p)) { kind = KindMinus; return true; }
                    if (h.Plus.Contains(p)) { kind = KindPlus; return true; }
                }
                else if (h.Chip.ModsOnly && !h.Chip.Sealed)
                {
                    if (h.Slot.Contains(p)) { kind = KindSlot; return true; }
                    if (h.End.Contains(p)) { kind = KindEnd; return true; }
                }
                kind = KindChip;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first open modifier chip whose whole rectangle, not just its slot, contains
        /// the point, or -1.
        /// </summary>
        private int OpenModsChipAt(Point p)
        {
            for (int i = 0; i < _hits.Count; i++)
            {
                if (_hits[i].Chip.ModsOnly && !_hits[i].Chip.Sealed &&
                    _hits[i].Rect.Contains(p)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Walks chips in row-major order. It returns the first chip that either lies on a lower
        /// row than the point, or sits on the point's row with the point left of its horizontal
        /// centre. A point past every chip gives the count. For example, a point at y 20 left of
        /// the middle of the third chip on the first row gives 2.
        /// </summary>
        private int ComputeInsertionIndex(Point p)
        {
            int count = _hits.Count;
            if (count == 0) return 0;
            for (int i = 0; i < count; i++)
            {
                Rectangle r = _hits[i].Rect;
                if (p.Y < r.Top) return i;
                // r.Bottom is included, so a point on the row's bottom edge still counts as inside
                // the row.
                if (p.Y <= r.Bottom && p.X < r.Left + r.Width / 2) return i;
            }
            return count;
        }

        /// <summary>
        /// Positions a 3-pixel bar 4 pixels left of the chip at the insertion index, or 4 pixels
        /// right of the last chip when inserting at the end. An empty rail shows no bar.
        /// </summary>
        private void UpdateInsertion(Point p)
        {
            if (_chips.Count == 0)
            {
                _insertIndex = -1;
                _insertRect = Rectangle.Empty;
                return;
            }
            int idx = ComputeInsertionIndex(p);
            _insertIndex = idx;
            int count = _hits.Count;
            if (idx < count)
            {
                Rectangle r = _hits[idx].Rect;
                _insertRect = new Rectangle(r.Left - 4, r.Top, 3, r.Height);
            }
            else
            {
                Rectangle r = _hits[count - 1].Rect;
                _insertRect = new Rectangle(r.Right + 4, r.Top, 3, r.Height);
            }
        }

        // ---- OLE drag feedback ----

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            string token;
            if (!BuilderDrag.TryReadToken(e.Data, out token))
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            bool chipDrag = token != null && token.StartsWith("chip:", StringComparison.Ordinal);
            e.Effect = chipDrag ? DragDropEffects.Move : DragDropEffects.Copy;
            EnsureLayout();
            _dropOver = !chipDrag;
            UpdateInsertion(PointToClient(new Point(e.X, e.Y)));
            Invalidate();
        }

        /// <summary>
        /// Repeats the enter logic on every move, so the effect, highlight and insertion bar follow
        /// the pointer.
        /// </summary>
        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            string token;
            if (!BuilderDrag.TryReadToken(e.Data, out token))
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            bool chipDrag = token != null && token.StartsWith("chip:", StringComparison.Ordinal);
            e.Effect = chipDrag ? DragDropEffects.Move : DragDropEffects.Copy;
            EnsureLayout();
            _dropOver = !chipDrag;
            UpdateInsertion(PointToClient(new Point(e.X, e.Y)));
            Invalidate();
        }

        /// <summary>
        /// Clears all drag feedback when the pointer leaves without dropping.
        /// </summary>
        protected override void OnDragLeave(EventArgs e)
        {
            base.OnDragLeave(e);
            _dropOver = false;
            _insertIndex = -1;
            _insertRect = Rectangle.Empty;
            Invalidate();
        }

        /// <summary>
        /// Unreadable data only clears the feedback; a readable token goes through HandleDrop, the
        /// same path tests use.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            string token;
            if (!BuilderDrag.TryReadToken(e.Data, out token))
            {
                _dropOver = false;
                _insertRect = Rectangle.Empty;
                Invalidate();
                return;
            }
            HandleDrop(token, PointToClient(new Point(e.X, e.Y)));
        }

        /// <summary>
        /// Applies a dropped token at point p, given in client coordinates. A wait token appends a
        /// wait of the model's current length. A modifier or key token goes into an open modifier
        /// chip under the point if there is one; otherwise it is added as a new chip. A "chip:"
        /// token moves that chip to the insertion index. After any edit the chips are
        /// re-snapshotted and ModelEdited is raised.
        /// </summary>
        internal void HandleDrop(string token, Point p)
        {
            _dropOver = false;
            _insertRect = Rectangle.Empty;

            // Feedback is cleared before this return, so even an ignored drop leaves no highlight
            // behind.
            if (_model == null || token == null)
            {
                Invalidate();
                return;
            }
            // Layout is rebuilt from the current chip list before the edit, so the point maps to
            // the chips as they were drawn.
            EnsureLayout();

            if (token == "wait")
            {
                _model.AddWait(_model.WaitMs);
            }
            else if (BuilderDrag.IsMod(token) || BuilderDrag.IsKey(token))
            {
                string deckId = BuilderDrag.Value(token);
                string code = BuilderModel.CodeForDeckId(deckId);
                string label = BuilderModel.LabelForDeckId(deckId);
                int openIndex = OpenModsChipAt(p);
                if (openIndex >= 0)
                {
                    // Inside an open modifier chip, a missing code or label falls back to the raw
                    // id.
                    string key = code != null ? code : deckId;
                    string display = label != null ? label : deckId;
                    _model.InsertKeyIntoMods(_chips[openIndex], key, display);
                }
                else if (code == null)
                {
                    _model.AddKey(deckId, deckId);
                }
                else if (BuilderDrag.IsMod(token))
                {
                    _model.AddMod(code, label);
                }
                else
                {
                    _model.AddKey(code, label);
                }
            }
            else
            {
                int srcIndex;
                // NumberStyles.None accepts only plain digits, so a sign, space or empty value
                // after "chip:" makes the drop do nothing but refresh.
                if (token.StartsWith("chip:", StringComparison.Ordinal) &&
                    int.TryParse(BuilderDrag.Value(token), NumberStyles.None,
                                 CultureInfo.InvariantCulture, out srcIndex))
                {
                    int insertAt = ComputeInsertionIndex(p);
                    _model.Reorder(srcIndex, insertAt);
                }
            }

            Refresh();
            Raise(ModelEdited);
            Invalidate();
        }

        // ---- mouse editing ----

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            EnsureLayout();
            _downPoint = e.Location;
            _dragging = false;

            int kind;
            int index;
            HitTest(e.Location, out kind, out index);
            _downKind = kind;
            _downChip = index;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // A drag only starts from a chip body, once the pointer leaves
            // a small dead zone.
            if (_downKind == KindChip && !_dragging && (e.Button & MouseButtons.Left) != 0)
            {
                int ddx = Math.Abs(e.X - _downPoint.X);
                int ddy = Math.Abs(e.Y - _downPoint.Y);
                if (ddx + ddy > 4)
                {
                    // StartChipDrag runs the drag to completion before returning, so hover
                    // tracking for this move is skipped.
                    StartChipDrag(_downChip);
                    return;
                }
            }

            EnsureLayout();
            int kind;
            int index;
            HitTest(e.Location, out kind, out index);
            // Hover state, cursor and repaint change only when the part or chip under the pointer
            // changes.
            if (kind != _hotKind || index != _hotChip)
            {
                _hotKind = kind;
                _hotChip = index;
                UpdateCursor();
                Invalidate();
            }
        }

        /// <summary>
        /// A click fires only when the release hits the same part and chip as the press. Pressing
        /// one chip's "×" and releasing on another chip does nothing. The press fields are cleared
        /// first, so they never carry over to the next press.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;

            int downKind = _downKind;
            int downChip = _downChip;
            _downKind = KindNone;
            _downChip = -1;

            if (_dragging)
            {
                _dragging = false;
                return;
            }
            if (downKind == KindNone) return;

            EnsureLayout();
            int kind;
            int index;
            HitTest(e.Location, out kind, out index);
            if (kind != downKind || index != downChip) return;
            HandleClick(downKind, downChip);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hotKind != KindNone)
            {
                _hotKind = KindNone;
                _hotChip = -1;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        /// <summary>
        /// The chip body shows the move cursor because it starts a drag; every other clickable part
        /// shows the hand.
        /// </summary>
        private void UpdateCursor()
        {
            if (_hotKind == KindChip) Cursor = Cursors.SizeAll;
            else if (_hotKind == KindNone) Cursor = Cursors.Default;
            else Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Returns the first open modifier chip in rail order, or null when every modifier chip is
        /// sealed or there are none.
        /// </summary>
        internal BuilderChip FirstOpenMods()
        {
            for (int i = 0; i < _chips.Count; i++)
            {
                if (_chips[i].ModsOnly && !_chips[i].Sealed) return _chips[i];
            }
            return null;
        }

        /// <summary>Applies a click on a chip part or a footer link.</summary>
        private void HandleClick(int kind, int index)
        {
            if (_model == null) return;

            if (kind == KindX)
            {
                if (index >= 0 && index < _chips.Count)
                {
                    _model.RemoveChip(_chips[index]);
                    AfterEdit();
                }
            }
            else if (kind == KindMinus || kind == KindPlus)
            {
                if (index >= 0 && index < _chips.Count)
                {
                    BuilderChip c = _chips[index];
                    // A wait chip's length lives in its first consumed atom. It is changed in
                    // place by 100 ms steps and clamped to 0–10000, and AfterEdit then re-reads
                    // the chips so the new label shows.
                    if (c.Consumed != null && c.Consumed.Count > 0)
                    {
                        BuilderAtom atom = c.Consumed[0];
                        atom.Ms = ClampWait(atom.Ms + (kind == KindPlus ? 100 : -100));
                        AfterEdit();
                    }
                }
            }
            else if (kind == KindEnd)
            {
                if (index >= 0 && index < _chips.Count)
                {
                    _model.EndMods(_chips[index]);
                    AfterEdit();
                }
            }
            else if (kind == KindStep)
            {
                // "+ step" ends the first open modifier chip and does nothing when none is open.
                BuilderChip open = FirstOpenMods();
                if (open != null)
                {
                    _model.EndMods(open);
                    AfterEdit();
                }
            }
            else if (kind == KindClear)
            {
                // Clear is the one edit that raises ClearRequested as well as ModelEdited.
                _model.Clear();
                Refresh();
                Raise(ModelEdited);
                Raise(ClearRequested);
            }
        }

        /// <summary>One rail edit done with: refresh and report the edit.</summary>
        private void AfterEdit()
        {
            Refresh();
            Raise(ModelEdited);
        }

        // ---- chip reorder ----

        private void StartChipDrag(int index)
        {
            if (index < 0 || index >= _chips.Count) return;
            _dragging = true;
            _draggingChip = index;
            Invalidate();
            try
            {
                DoDragDrop(BuilderDrag.MakeToken("chip:" + index.ToString(CultureInfo.InvariantCulture)), DragDropEffects.Move);
            }
            catch (Exception)
            {
                // A drag that fails to start must not take the editor with it.
            }
            // Drag and press state are reset on every exit, so the next press starts clean whether
            // the drag dropped, was cancelled or threw.
            _draggingChip = -1;
            _dragging = false;
            _downKind = KindNone;
            _downChip = -1;
            Invalidate();
        }
    }
}
