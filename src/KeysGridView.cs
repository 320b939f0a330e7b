using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace KeyPress
{
    // The sidebar's list of mapped keys. Each row shows its position, the key name and three
    // dots for the tap, hold and double-tap gestures (filled when assigned). A click selects a
    // row; holding a row for HoldToDragMs lifts it, and dragging it to another slot reorders the
    // list and raises OrderChanged. The list scrolls by itself (wheel, thumb drag, or following
    // the selection) with a thin drawn scrollbar.
    internal class KeysGridView : Control
    {
        private const int HoldToDragMs = 350;
        /// <summary>
        /// Moving further than this before the hold completes cancels the drag, so a quick swipe
        /// never reorders.
        /// </summary>
        private const int DragSlop = 4;
        private const int BarWidth = 6;
        private const int BarGap = 4;
        private const int MinThumb = 20;
        private const int PadX = 10;

        private readonly List<KeyMapping> _mappings = new List<KeyMapping>();
        private int _selectedIndex = -1;
        private int _hoverIndex = -1;
        private int _scrollY;
        private readonly int _rowH;
        private Font _nameFont;
        private Font _posFont;
        private int _posW;      // width of "00" in _posFont, measured at the first paint

        // ---- press, hold and drag state ----
        private readonly Timer _holdTimer;
        private int _downIndex = -1;
        private Point _downPoint;
        private int _downTick;
        private bool _dragArmed;
        private bool _dragging;
        private int _dragY;
        private int _dragGrabOffset;
        private int _insertSlot = -1;
        /// <summary>
        /// The row under the last press; DoubleClick is passed on only when it is a row.
        /// </summary>
        private int _clickRow = -1;

        // ---- scrollbar thumb drag ----
        private bool _thumbDrag;
        private int _thumbGrabY;
        private int _thumbStartScroll;

        public event EventHandler SelectedKeyChanged;
        public event EventHandler OrderChanged;

        /// <summary>
        /// The rows in display order: a read-only view of this control's own copy.
        /// </summary>
        public IList<KeyMapping> Mappings
        {
            get { return _mappings.AsReadOnly(); }
        }

        public KeyMapping SelectedMapping
        {
            get { return _selectedIndex >= 0 && _selectedIndex < _mappings.Count ? _mappings[_selectedIndex] : null; }
        }

        /// <summary>
        /// Zero-based; -1 means none, and so does any index outside the rows. A real change
        /// scrolls the row into view and raises SelectedKeyChanged.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { SelectRow(value); }
        }

        public KeysGridView()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.Selectable
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            _nameFont = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
            _posFont = Palette.Mono(11f, FontStyle.Regular);
            // The row height follows the fonts, so a substituted font never clips the names.
            _rowH = Math.Max(_nameFont.Height, _posFont.Height) + 14;

            _holdTimer = new Timer();
            _holdTimer.Interval = HoldToDragMs;
            _holdTimer.Tick += delegate
            {
                _holdTimer.Stop();
                if (_downIndex >= 0 && !_dragArmed) ArmDrag();
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _holdTimer.Stop();
                _holdTimer.Dispose();
                if (_nameFont != null) { _nameFont.Dispose(); _nameFont = null; }
                if (_posFont != null) { _posFont.Dispose(); _posFont = null; }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shows a copy of mappings (the caller's list is never reordered by a drag) and selects
        /// the row whose KeyId is selectedKeyId, or none. Raises no SelectedKeyChanged; the caller
        /// refreshes its own view.
        /// </summary>
        public void SetMappings(List<KeyMapping> mappings, int selectedKeyId)
        {
            CancelDrag();
            _mappings.Clear();
            if (mappings != null) _mappings.AddRange(mappings);
            _selectedIndex = IndexOfKey(selectedKeyId);
            _hoverIndex = -1;
            ClampScroll();
            EnsureVisible(_selectedIndex);
            Invalidate();
        }

        /// <summary>
        /// Selects the row of keyId and scrolls it into view; an unknown key changes nothing.
        /// </summary>
        public void ScrollToKey(int keyId)
        {
            int index = IndexOfKey(keyId);
            if (index < 0) return;
            SelectRow(index);
            EnsureVisible(index);
        }

        private int IndexOfKey(int keyId)
        {
            if (keyId < 0) return -1;
            for (int i = 0; i < _mappings.Count; i++)
            {
                if (_mappings[i] != null && _mappings[i].KeyId == keyId) return i;
            }
            return -1;
        }

        private void SelectRow(int index)
        {
            if (index < 0 || index >= _mappings.Count) index = -1;
            if (_selectedIndex == index) return;
            _selectedIndex = index;
            EnsureVisible(index);
            Invalidate();
            if (SelectedKeyChanged != null) SelectedKeyChanged(this, EventArgs.Empty);
        }

        // ---- geometry ------------------------------------------------------

        private int ContentHeight { get { return _mappings.Count * _rowH; } }

        private bool HasScrollBar { get { return ContentHeight > ClientSize.Height; } }

        private int MaxScroll { get { return Math.Max(0, ContentHeight - ClientSize.Height); } }

        private int RowsWidth
        {
            get { return Math.Max(0, ClientSize.Width - (HasScrollBar ? BarWidth + BarGap : 0)); }
        }

        private Rectangle RowRect(int index)
        {
            return new Rectangle(0, index * _rowH - _scrollY, RowsWidth, _rowH);
        }

        private int RowAt(Point p)
        {
            if (p.X < 0 || p.X >= RowsWidth || p.Y < 0 || p.Y >= ClientSize.Height) return -1;
            int index = (p.Y + _scrollY) / _rowH;
            return index < _mappings.Count ? index : -1;
        }

        private void ClampScroll()
        {
            int max = MaxScroll;
            if (_scrollY > max) _scrollY = max;
            if (_scrollY < 0) _scrollY = 0;
        }

        private void ScrollTo(int y)
        {
            int old = _scrollY;
            _scrollY = y;
            ClampScroll();
            if (_scrollY != old) Invalidate();
        }

        private void EnsureVisible(int index)
        {
            if (index < 0 || index >= _mappings.Count) return;
            int top = index * _rowH;
            if (top < _scrollY) ScrollTo(top);
            else if (top + _rowH > _scrollY + ClientSize.Height) ScrollTo(top + _rowH - ClientSize.Height);
        }

        private Rectangle ThumbRect()
        {
            int h = ClientSize.Height;
            int content = ContentHeight;
            if (content <= h || h <= 0) return Rectangle.Empty;
            int thumbH = Math.Max(MinThumb, h * h / content);
            int travel = h - thumbH;
            int y = MaxScroll > 0 ? (int)((long)travel * _scrollY / MaxScroll) : 0;
            return new Rectangle(ClientSize.Width - BarWidth, y, BarWidth, thumbH);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ClampScroll();
        }

        // ---- mouse ---------------------------------------------------------

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();

            Rectangle thumb = ThumbRect();
            if (!thumb.IsEmpty && e.X >= ClientSize.Width - BarWidth - BarGap)
            {
                if (thumb.Contains(thumb.X, e.Y))
                {
                    _thumbDrag = true;
                    _thumbGrabY = e.Y;
                    _thumbStartScroll = _scrollY;
                    Capture = true;
                }
                else
                {
                    // A press on the track pages toward it.
                    ScrollTo(_scrollY + (e.Y < thumb.Y ? -ClientSize.Height : ClientSize.Height));
                }
                _clickRow = -1;
                return;
            }

            int index = RowAt(e.Location);
            _clickRow = index;
            if (index < 0) return;
            SelectRow(index);
            // SelectRow may have scrolled the row into view, so the row is found again.
            _downIndex = RowAt(e.Location);
            if (_downIndex < 0) return;
            _downPoint = e.Location;
            _downTick = Environment.TickCount;
            _dragArmed = false;
            _holdTimer.Stop();
            _holdTimer.Start();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_thumbDrag)
            {
                Rectangle thumb = ThumbRect();
                int travel = ClientSize.Height - thumb.Height;
                if (travel > 0) ScrollTo(_thumbStartScroll + (e.Y - _thumbGrabY) * MaxScroll / travel);
                return;
            }

            if (_downIndex >= 0 && (e.Button & MouseButtons.Left) != 0)
            {
                if (!_dragArmed)
                {
                    int moved = Math.Abs(e.X - _downPoint.X) + Math.Abs(e.Y - _downPoint.Y);
                    // The elapsed time is checked here too, so a hold completes even when the
                    // timer tick has not run yet.
                    if (Environment.TickCount - _downTick >= HoldToDragMs) ArmDrag();
                    else if (moved > DragSlop) { CancelDrag(); return; }
                }
                if (_dragArmed)
                {
                    _dragging = true;
                    _dragY = e.Y;
                    // Near the top or bottom edge the list scrolls along with the drag.
                    if (e.Y < _rowH / 2) ScrollTo(_scrollY - _rowH / 3);
                    else if (e.Y > ClientSize.Height - _rowH / 2) ScrollTo(_scrollY + _rowH / 3);
                    _insertSlot = SlotAt(e.Y);
                    Invalidate();
                }
                return;
            }

            int hover = RowAt(e.Location);
            if (hover != _hoverIndex) { _hoverIndex = hover; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            if (_thumbDrag)
            {
                _thumbDrag = false;
                Capture = false;
                return;
            }
            bool drop = _dragging && _downIndex >= 0;
            int from = _downIndex;
            int slot = drop ? SlotAt(e.Y) : -1;
            CancelDrag();
            if (drop)
            {
                // A drag never doubles as the first half of a double-click.
                _clickRow = -1;
                MoveRow(from, slot);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hoverIndex != -1) { _hoverIndex = -1; Invalidate(); }
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Losing the capture to another window drops the drag without reordering.
            if (!Capture)
            {
                _thumbDrag = false;
                if (_dragArmed) CancelDrag();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Three rows per wheel notch.
            ScrollTo(_scrollY - e.Delta * 3 * _rowH / 120);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            // Passed on only for a double-click on a row, with that row selected.
            if (_clickRow < 0 || _clickRow != _selectedIndex) return;
            base.OnDoubleClick(e);
        }

        private void ArmDrag()
        {
            _dragArmed = true;
            Capture = true;
            Cursor = Cursors.SizeNS;
            Rectangle r = RowRect(_downIndex);
            _dragGrabOffset = _downPoint.Y - r.Y;
            _dragY = _downPoint.Y;
            _insertSlot = -1;
            Invalidate();
        }

        private void CancelDrag()
        {
            _holdTimer.Stop();
            bool wasArmed = _dragArmed;
            _downIndex = -1;
            _dragArmed = false;
            _dragging = false;
            _insertSlot = -1;
            if (wasArmed)
            {
                Cursor = Cursors.Default;
                if (Capture) Capture = false;
                Invalidate();
            }
        }

        /// <summary>
        /// The gap between rows nearest to y: 0 is above the first row, Count below the last.
        /// </summary>
        private int SlotAt(int y)
        {
            int slot = (y + _scrollY + _rowH / 2) / _rowH;
            if (y + _scrollY < 0) slot = 0;
            return Math.Max(0, Math.Min(_mappings.Count, slot));
        }

        /// <summary>
        /// Moves the row at from into the gap slot. Dropping a row into either gap next to it
        /// changes nothing; otherwise the moved row stays selected and OrderChanged is raised with
        /// Mappings already in the new order.
        /// </summary>
        private void MoveRow(int from, int slot)
        {
            if (from < 0 || from >= _mappings.Count || slot < 0) return;
            int to = slot > from ? slot - 1 : slot;
            if (to == from) { Invalidate(); return; }
            KeyMapping m = _mappings[from];
            _mappings.RemoveAt(from);
            _mappings.Insert(to, m);
            _selectedIndex = to;
            EnsureVisible(to);
            Invalidate();
            if (OrderChanged != null) OrderChanged(this, EventArgs.Empty);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); CancelDrag(); Invalidate(); }

        // ---- painting ------------------------------------------------------

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(Palette.CardBg))
            {
                e.Graphics.FillRectangle(b, ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = RowsWidth;

            int first = Math.Max(0, _scrollY / _rowH);
            using (Pen divider = new Pen(Palette.Divider, 1f))
            {
                for (int i = first; i < _mappings.Count; i++)
                {
                    Rectangle r = RowRect(i);
                    if (r.Y >= ClientSize.Height) break;
                    bool lifted = _dragArmed && i == _downIndex;
                    PaintRow(g, i, r, lifted);
                    // 1 px divider between rows.
                    if (i < _mappings.Count - 1) g.DrawLine(divider, 0, r.Bottom - 1, w, r.Bottom - 1);
                }
            }

            if (_dragArmed && _downIndex >= 0 && _downIndex < _mappings.Count)
            {
                if (_dragging && _insertSlot >= 0)
                {
                    // Insertion line at the target gap.
                    int y = _insertSlot * _rowH - _scrollY;
                    y = Math.Max(1, Math.Min(ClientSize.Height - 1, y));
                    using (Pen p = new Pen(Palette.Accent, 2f)) g.DrawLine(p, 2, y, w - 2, y);
                }
                // The lifted copy follows the pointer, with a shadow strip under it.
                int ty = (_dragging ? _dragY : _downPoint.Y) - _dragGrabOffset;
                Rectangle lift = new Rectangle(2, ty - 2, Math.Max(0, w - 4), _rowH);
                Rectangle shadow = new Rectangle(lift.X + 2, lift.Bottom, Math.Max(0, lift.Width - 4), 4);
                using (GraphicsPath sp = DrawUtil.RoundRect(shadow, 2))
                using (SolidBrush b = new SolidBrush(Palette.Shadow))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.FillPath(b, sp);
                    g.SmoothingMode = SmoothingMode.None;
                }
                PaintRow(g, _downIndex, lift, false);
                using (Pen p = new Pen(Palette.Accent, 1.5f)) g.DrawRectangle(p, lift.X, lift.Y, lift.Width - 1, lift.Height - 1);
            }

            Rectangle thumb = ThumbRect();
            if (!thumb.IsEmpty)
            {
                Color c = _thumbDrag ? Palette.Text2 : DrawUtil.WithAlpha(Palette.Text2, 0.55f);
                using (GraphicsPath tp = DrawUtil.RoundRect(thumb, BarWidth / 2))
                using (SolidBrush b = new SolidBrush(c))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.FillPath(b, tp);
                    g.SmoothingMode = SmoothingMode.None;
                }
            }
        }

        private void PaintRow(Graphics g, int index, Rectangle r, bool lifted)
        {
            KeyMapping m = _mappings[index];
            bool selected = index == _selectedIndex;
            Color bg = selected ? Palette.AccentSoft : (index == _hoverIndex ? Palette.Blend(Palette.CardBg, Palette.Text, 0.05f) : Palette.CardBg);
            using (SolidBrush b = new SolidBrush(bg)) g.FillRectangle(b, r);
            if (selected)
            {
                using (SolidBrush b = new SolidBrush(Palette.Accent)) g.FillRectangle(b, r.X, r.Y, 3, r.Height - 1);
                if (Focused)
                {
                    using (Pen p = new Pen(Palette.Accent, 1f)) g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 2);
                }
            }
            // The row left behind by a lifted key is drawn faded toward its background. Text is
            // blended rather than given alpha, because TextRenderer ignores alpha.
            float alpha = lifted ? 0.35f : 1f;

            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            string pos = (index + 1).ToString(CultureInfo.InvariantCulture);
            if (_posW == 0) _posW = TextRenderer.MeasureText(g, "00", _posFont, Size.Empty, flags).Width;
            Rectangle posRect = new Rectangle(r.X + PadX, r.Y, _posW, r.Height);
            TextRenderer.DrawText(g, pos, _posFont, posRect, Palette.Blend(bg, Palette.Text2, alpha), flags | TextFormatFlags.Right);

            // Three gesture dots on the right: tap, hold, double tap.
            const int dot = 7, dotGap = 5;
            int dotsW = 3 * dot + 2 * dotGap;
            int dx = r.Right - PadX - dotsW;
            int dy = r.Y + (r.Height - dot) / 2;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            DrawGestureDot(g, dx, dy, dot, Palette.Tap, Assigned(m != null ? m.Tap : null), alpha);
            DrawGestureDot(g, dx + dot + dotGap, dy, dot, Palette.Hold, Assigned(m != null ? m.Hold : null), alpha);
            DrawGestureDot(g, dx + 2 * (dot + dotGap), dy, dot, Palette.Double, Assigned(m != null ? m.DoubleTap : null), alpha);
            g.SmoothingMode = SmoothingMode.None;

            int nameX = posRect.Right + 10;
            Rectangle nameRect = new Rectangle(nameX, r.Y, Math.Max(0, dx - 8 - nameX), r.Height);
            string name = m != null && !string.IsNullOrEmpty(m.KeyName) ? m.KeyName : "?";
            TextRenderer.DrawText(g, name, _nameFont, nameRect, Palette.Blend(bg, Palette.Text, alpha), flags | TextFormatFlags.EndEllipsis);
        }

        private static bool Assigned(ActionDef a)
        {
            return a != null && a.Type != null && a.Type != "none";
        }

        private static void DrawGestureDot(Graphics g, int x, int y, int d, Color c, bool filled, float alpha)
        {
            Color col = DrawUtil.WithAlpha(c, alpha);
            if (filled)
            {
                using (SolidBrush b = new SolidBrush(col)) g.FillEllipse(b, x, y, d, d);
            }
            else
            {
                using (Pen p = new Pen(DrawUtil.WithAlpha(col, 0.6f), 1.2f)) g.DrawEllipse(p, x + 0.5f, y + 0.5f, d - 1, d - 1);
            }
        }

        // ---- test fixtures -------------------------------------------------

        internal bool TestHasScrollBar { get { return HasScrollBar; } }
    }
}
