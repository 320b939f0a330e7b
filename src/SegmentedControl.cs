/*
 * Two-option selector drawn as one rounded, bordered box whose SelectedIndex is always 0 or 1,
 * changed by clicks and by the arrow, Space and Return keys. SetLabels picks the mode: short
 * labels of similar length switch to toggle mode, where both halves are equal and a pill slides
 * between them on a 15 ms timer; other labels give two segments sized from their measured text.
 * Hit testing and painting share the widths from ComputeSegmentWidths, and every real selection
 * change raises SelectedIndexChanged. _hoverIndex and _pressedIndex tint the unselected side until
 * the mouse leaves or is released.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // Two connected segments inside one bordered rounded rect, with a
    // 1px divider between them. Selected segment is a solid ink pill with card-coloured text;
    // the other is card fill with secondary text and a hover tint. In toggle mode the pill
    // slides with an ease-out-quad transition and both halves get equal widths.
    internal class SegmentedControl : Control
    {
        /// <summary>
        /// Length of one pill slide; SelTick divides elapsed time by it, so a slide ends after 150
        /// ms whatever the tick rate.
        /// </summary>
        private const int SelAnimMs = 150;

        private int _selectedIndex;
        /// <summary>
        /// Set only by SetLabels; it switches sizing, font, painting and animation to toggle mode.
        /// </summary>
        private bool _compact;
        private Font _font;
        private Font _onOffFont;
        private string[] _labels;

        // ---- animation state ----
        private float _selPos;                 // current pill position (0 = under seg 0, 1 = under seg 1)
        /// <summary>
        /// Start and end of the current slide; the start is the live pill position, so a reversal
        /// mid-slide begins where the pill is.
        /// </summary>
        private float _selFrom;
        private float _selTo;
        private Timer _selTimer;
        private int _selAnimStart;
        private bool _selAnimating;

        public event EventHandler SelectedIndexChanged;

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                // Any integer is clamped into 0..1: -5 selects 0 and 7 selects 1.
                int clamped = value;
                if (clamped < 0) clamped = 0;
                if (clamped > 1) clamped = 1;

                // Only a real change repaints and raises the event, so clicking the selected side
                // again is silent.
                if (_selectedIndex != clamped)
                {
                    _selectedIndex = clamped;
                    // In toggle mode the pill slides unless Palette.ReducedMotion is on; otherwise
                    // _selPos jumps straight to the new index.
                    if (_compact && !Palette.ReducedMotion)
                        StartSelAnim(clamped);
                    else
                        _selPos = clamped;
                    Invalidate();
                    // The event fires after _selectedIndex is stored, so handlers read the new
                    // value.
                    if (SelectedIndexChanged != null)
                        SelectedIndexChanged(this, EventArgs.Empty);
                }
            }
        }

        // Legacy 2-label setters now retarget the toggle labels.
        public string LeftText
        {
            get { return _labels[0]; }
            // Each side setter goes through SetLabels with the other label unchanged, so mode and
            // width are recomputed.
            set { SetLabels(value, _labels[1]); }
        }
        public string RightText
        {
            get { return _labels[1]; }
            set { SetLabels(_labels[0], value); }
        }

        public void SetLabels(string left, string right)
        {
            // Null labels become empty strings, which also rules out toggle mode.
            if (left == null) left = string.Empty;
            if (right == null) right = string.Empty;
            // Identical labels return early and keep the current width and mode.
            if (_labels[0] == left && _labels[1] == right) return;
            // The width before the change shows whether the control was still at its automatic
            // width.
            int before = NaturalWidth();
            _labels[0] = left;
            _labels[1] = right;
            string l = left.Trim();
            string r = right.Trim();
            int diff = l.Length - r.Length; if (diff < 0) diff = -diff;
            // Toggle mode needs both trimmed labels non-empty, at most 3 characters and within 1
            // of each other in length: "ON"/"OFF" qualifies, "A"/"ABC" does not (difference 2),
            // nor does "FULL"/"COMPACT".
            _compact = l.Length > 0 && r.Length > 0 && l.Length <= 3 && r.Length <= 3 && diff <= 1;
            // Entering toggle mode puts the pill under the current selection instead of sliding
            // from an old position.
            if (_compact) _selPos = _selectedIndex;
            // Measured after _compact is set, because the mode changes the font and padding used.
            int after = NaturalWidth();
            // Width follows the new natural width only if it still equalled the old one; a width
            // set by hand is left alone.
            if (Width == before) Width = after;
            Invalidate();
        }

        /// <summary>
        /// -1 means no side is hovered or pressed.
        /// </summary>
        private int _hoverIndex = -1;
        private int _pressedIndex = -1;

        public SegmentedControl()
        {
            // Selectable plus TabStop let the control take keyboard focus for its key handling.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.Selectable |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true
            );

            // Labels and fonts must exist before NaturalWidth runs at the end of the constructor,
            // since it measures them.
            _labels = new string[] { "FULL", "COMPACT" };
            _font = Palette.Mono(10.5f, FontStyle.Bold);
            _onOffFont = Palette.Mono(12.0f, FontStyle.Bold);
            Cursor = Cursors.Hand;
            TabStop = true;
            Height = 28;

            _selectedIndex = 0;
            _selPos = 0.0f;

            // The default labels are 4 and 7 characters long, so the control starts in segment
            // mode at the sum of both natural segment widths.
            Width = NaturalWidth();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Fonts and the slide timer are released and nulled; the timer exists only after a
                // first slide.
                if (_font != null) { _font.Dispose(); _font = null; }
                if (_onOffFont != null) { _onOffFont.Dispose(); _onOffFont = null; }
                if (_selTimer != null)
                {
                    _selTimer.Stop();
                    _selTimer.Dispose();
                    _selTimer = null;
                }
            }
            base.Dispose(disposing);
        }

        // ---- geometry helpers -------------------------------------------

        private bool IsToggle()
        {
            return _compact;
        }

        /// <summary>
        /// Natural width of one segment from its measured label: toggle mode uses the larger font,
        /// 10 px padding and a 40 px floor; segment mode the smaller font plus 22 px. A 25 px wide
        /// label in toggle mode gets 40.
        /// </summary>
        private int SegmentNatural(int index)
        {
            if (_compact)
            {
                Size t = TextRenderer.MeasureText(_labels[index], _onOffFont);
                int w = t.Width + 10; if (w < 40) w = 40;
                return w;
            }
            return TextRenderer.MeasureText(_labels[index], _font).Width + 22;
        }

        /// <summary>
        /// Preferred control width: segment naturals of 40 and 54 give 108 in toggle mode (twice
        /// the wider) and 94 otherwise.
        /// </summary>
        private int NaturalWidth()
        {
            int w0 = SegmentNatural(0);
            int w1 = SegmentNatural(1);
            if (_compact)
            {
                int maxW = w0 > w1 ? w0 : w1;
                return maxW * 2;
            }
            return w0 + w1;
        }

        /// <summary>
        /// Toggle mode halves Width with the odd pixel on the right, so 81 gives 40 and 41. Segment
        /// mode adds half the spare space to the first segment and gives the rest to the second:
        /// naturals 60 and 80 in 160 px give 70 and 90. With no spare space the naturals come back
        /// unchanged.
        /// </summary>
        private void ComputeSegmentWidths(out int w0, out int w1)
        {
            if (_compact)
            {
                int half = Width / 2;
                w0 = half;
                w1 = Width - half;
                return;
            }
            int nat0 = SegmentNatural(0), nat1 = SegmentNatural(1);
            int extra = Width - (nat0 + nat1);
            if (extra > 0) { w0 = nat0 + extra / 2; w1 = Width - w0; }
            else { w0 = nat0; w1 = nat1; }
        }

        // ---- events -----------------------------------------------------

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int w0, w1;
            ComputeSegmentWidths(out w0, out w1);
            // Hover splits at w0, the same x the divider is drawn on.
            int idx = e.X < w0 ? 0 : 1;
            if (_hoverIndex != idx) { _hoverIndex = idx; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving clears both hover and press so no tint stays behind; it repaints only if
            // something changed.
            base.OnMouseLeave(e);
            bool changed = false;
            if (_hoverIndex != -1) { _hoverIndex = -1; changed = true; }
            if (_pressedIndex != -1) { _pressedIndex = -1; changed = true; }
            if (changed) Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                // Taking focus on click lets keyboard changes follow.
                Focus();
                int w0, w1;
                ComputeSegmentWidths(out w0, out w1);
                int idx = e.X < w0 ? 0 : 1;
                _pressedIndex = idx;
                // Selection changes on press, not release; _pressedIndex only drives the darker
                // tint until mouse up.
                SelectedIndex = idx;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_pressedIndex != -1)
            {
                _pressedIndex = -1;
                Invalidate();
            }
        }

        /// <summary>
        /// Focus changes repaint to show or hide the focus ring.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override bool IsInputKey(Keys keyData)
        {
            // Marking arrows, Space and Return as input keys delivers them to OnKeyDown instead of
            // letting the form use them for navigation.
            switch (keyData)
            {
                case Keys.Left:
                case Keys.Right:
                case Keys.Space:
                case Keys.Return:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Left and Right pick a side directly and Space and Return flip it; all go through
            // SelectedIndex, so the clamp, animation and event apply.
            if (e.KeyCode == Keys.Left)
            {
                SelectedIndex = 0; e.Handled = true;
                return;
            }
            else if (e.KeyCode == Keys.Right)
            {
                SelectedIndex = 1; e.Handled = true;
                return;
            }
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                int next = (_selectedIndex == 0) ? 1 : 0;
                SelectedIndex = next;
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        // ---- painting ---------------------------------------------------

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Corners outside the rounded border take the parent's back colour, or the card colour
            // when there is no parent.
            Color parentBg = (Parent != null) ? Parent.BackColor : Palette.CardBg;
            using (SolidBrush bgBrush = new SolidBrush(parentBg))
            {
                e.Graphics.FillRectangle(bgBrush, ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // One pixel short of the client size, so the border path stays inside the drawable
            // area.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;

            bool isToggle = IsToggle();
            // Toggle mode grows Width to twice the widest natural segment before painting; a size
            // change here causes another repaint through ResizeRedraw.
            if (_compact)
            {
                int n0 = SegmentNatural(0), n1 = SegmentNatural(1);
                int m = n0 > n1 ? n0 : n1;
                int need = m * 2;
                if (Width < need) Width = need;
            }
            int w0, w1;
            ComputeSegmentWidths(out w0, out w1);

            if (isToggle)
            {
                PaintToggle(g, r);
            }
            else
            {
                // Clipping to the rounded rectangle keeps the square segment fills from showing
                // past the corners.
                using (GraphicsPath clipPath = DrawUtil.RoundRect(r, 5))
                {
                    GraphicsState state = g.Save();
                    g.SetClip(clipPath);
                    DrawSegment(g, new Rectangle(0, 0, w0, Height), 0, isToggle);
                    DrawSegment(g, new Rectangle(w0, 0, Width - w0, Height), 1, isToggle);
                    g.Restore(state);
                }
            }

            // Outer border
            using (GraphicsPath outerPath = DrawUtil.RoundRect(r, 5))
            using (Pen p = new Pen(Palette.Ink, 1.5f))
            {
                // Drawn after the fills, so the segment colours never cover the border.
                g.DrawPath(p, outerPath);
            }

            // Internal divider between the two halves.
            using (Pen dp = new Pen(Palette.Divider, 1f)) { g.DrawLine(dp, w0, 1, w0, Height - 2); }

            if (Focused)
            {
                // The focus ring sits 2 px inside the border, in the accent colour.
                Rectangle focusRect = new Rectangle(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4);
                using (GraphicsPath focusPath = DrawUtil.RoundRect(focusRect, 2))
                using (Pen focusPen = new Pen(Palette.Accent, 2.0f))
                {
                    g.DrawPath(focusPen, focusPath);
                }
            }
        }

        private void PaintToggle(Graphics g, Rectangle r)
        {
            int half = Width / 2;
            // Pill x from _selPos: with Width 80 the half is 40, so 0 gives x 0, 1 gives x 40 and
            // 0.5 mid-slide gives x 20. The width is one half, cut back if it would run past the
            // right edge.
            int pillX = (int)Math.Round(_selPos * half);
            if (pillX < 0) pillX = 0;
            if (pillX > Width - 1) pillX = Width - 1;
            int pillW = half;
            if (pillW < 1) pillW = 1;
            if (pillX + pillW > Width) pillW = Width - pillX;

            using (GraphicsPath bg = DrawUtil.RoundRect(r, 5))
            {
                GraphicsState st = g.Save();
                g.SetClip(bg);

                // The key colour fills the whole box inside the rounded clip.
                using (SolidBrush kb = new SolidBrush(Palette.Key)) { g.FillRectangle(kb, ClientRectangle); }

                // A pressed side takes priority over hover, and only the unselected side is
                // tinted, darker while pressed.
                int hover = (_pressedIndex >= 0) ? _pressedIndex : _hoverIndex;
                if (hover >= 0 && hover != _selectedIndex)
                {
                    int hx = hover == 0 ? 0 : half, hw = hover == 0 ? half : Width - half;
                    Color ht = _pressedIndex == hover ? Palette.Darken(Palette.KeyHover, 0.12f) : Palette.KeyHover;
                    using (SolidBrush hb = new SolidBrush(ht))
                    {
                        g.FillRectangle(hb, new Rectangle(hx, 0, hw, Height));
                    }
                }

                Rectangle pillRect = new Rectangle(pillX, 0, pillW, Height);
                // Accent under the second option, ink under the first.
                Color pillColor = (_selectedIndex == 1) ? Palette.Accent : Palette.Ink;
                using (GraphicsPath pillPath = DrawUtil.RoundRect(pillRect, 5))
                using (SolidBrush pillBrush = new SolidBrush(pillColor))
                {
                    g.FillPath(pillBrush, pillPath);
                }

                // Labels: ink-2 everywhere.
                DrawToggleLabel(g, 0, new Rectangle(0, 0, half, Height), Palette.Text2);
                DrawToggleLabel(g, 1, new Rectangle(half, 0, Width - half, Height), Palette.Text2);

                // Pill-overlapped text on the selected side: card colour on ink, on-accent colour on accent.
                GraphicsState cl = g.Save();
                // Both labels are redrawn clipped to the pill, so during a slide each label
                // changes colour exactly where the pill covers it.
                g.SetClip(pillRect);
                Color onSelected = (_selectedIndex == 1) ? Palette.OnAccent : Palette.CardBg;
                DrawToggleLabel(g, 0, new Rectangle(0, 0, half, Height), onSelected);
                DrawToggleLabel(g, 1, new Rectangle(half, 0, Width - half, Height), onSelected);
                g.Restore(cl);

                g.Restore(st);
            }
        }

        private void DrawToggleLabel(Graphics g, int index, Rectangle rect, Color color)
        {
            // Labels get a 3 px margin on each side, and a half narrower than 7 px still gets a 1
            // px box. PreserveGraphicsClipping makes TextRenderer honour the pill clip set by
            // PaintToggle.
            int inset = rect.Width - 6; if (inset < 1) inset = 1;
            Rectangle contentRect = new Rectangle(rect.X + 3, rect.Y, inset, Height);
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping;
            TextRenderer.DrawText(g, _labels[index], _onOffFont, contentRect, color, flags);
        }

        /// <summary>
        /// The selected segment gets an ink fill with card-coloured text; an unselected one keeps
        /// the background unless pressed or hovered, with secondary text.
        /// </summary>
        private void DrawSegment(Graphics g, Rectangle rect, int index, bool toggle)
        {
            Color bg = Color.Empty;
            Color textColor;
            if (_selectedIndex == index)
            {
                if (toggle)
                {
                    bg = (index == 1) ? Palette.Accent : Palette.Ink;
                    textColor = (index == 1) ? Palette.OnAccent : Palette.CardBg;
                }
                else
                {
                    bg = Palette.Ink;
                    textColor = Palette.CardBg;
                }
            }
            else
            {
                if (_pressedIndex == index)
                    bg = Palette.Darken(Palette.KeyHover, 0.12f);
                else if (_hoverIndex == index)
                    bg = Palette.KeyHover;
                textColor = Palette.Text2;
            }

            // Segment fill
            if (!bg.IsEmpty)
            {
                // An empty colour means no fill, so the background from OnPaintBackground shows
                // through.
                using (SolidBrush b = new SolidBrush(bg))
                {
                    g.FillRectangle(b, rect);
                }
            }

            // Text content
            Font f = toggle ? _onOffFont : _font;
            Rectangle contentRect;
            TextFormatFlags flags;
            if (toggle)
            {
                int inset = rect.Width - 6; if (inset < 1) inset = 1;
                contentRect = new Rectangle(rect.X + 3, rect.Y, inset, Height);
                flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            }
            else
            {
                // Segment-mode text uses the whole segment and ends in an ellipsis when too long.
                contentRect = new Rectangle(rect.X, rect.Y, rect.Width, Height);
                flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
            }
            TextRenderer.DrawText(g, _labels[index], f, contentRect, textColor, flags);
        }

        // ---- pill animation ---------------------------------------------

        private void StartSelAnim(int target)
        {
            _selFrom = _selPos;
            _selTo = target;
            // The timer is created on the first slide only.
            if (_selTimer == null)
            {
                _selTimer = new Timer();
                _selTimer.Interval = 15;
                _selTimer.Tick += new EventHandler(SelTick);
            }
            _selAnimStart = Environment.TickCount;
            _selAnimating = true;
            // Stopping before starting resets a running timer, so a slide restarted mid-flight
            // keeps a single timer.
            _selTimer.Stop();
            _selTimer.Start();
        }

        private void SelTick(object sender, EventArgs e)
        {
            // t is elapsed time over 150 ms, eased as 1 - (1 - t)^2: at 75 ms t is 0.5 and the
            // pill is 75% of the way. The final tick stops the timer and snaps _selPos onto the
            // target.
            int elapsed = Environment.TickCount - _selAnimStart;
            float t = elapsed / (float)SelAnimMs;
            if (t < 0f) t = 0f;
            if (t >= 1f) { t = 1f; _selAnimating = false; if (_selTimer != null) _selTimer.Stop(); }

            float eased = 1f - (1f - t) * (1f - t);
            _selPos = _selFrom + (_selTo - _selFrom) * eased;
            if (!_selAnimating) _selPos = _selTo;
            Invalidate();
        }

        // ---- test fixtures -----------------------------------------------

        internal bool TestCompact { get { return _compact; } }

        internal int TestSegmentNatural(int i)
        {
            // Out-of-range indices are clamped to 0 or 1 before measuring.
            if (i < 0) i = 0; if (i > 1) i = 1;
            return SegmentNatural(i);
        }

        internal bool TestLabelsFit()
        {
            // Checks whether each label plus 4 px of slack fits its current segment; toggle mode
            // first subtracts the 6 px of label margins.
            int w0, w1;
            ComputeSegmentWidths(out w0, out w1);
            Font f = _compact ? _onOffFont : _font;
            Size m0 = TextRenderer.MeasureText(_labels[0], f);
            int need0 = m0.Width + 4;
            int need1 = TextRenderer.MeasureText(_labels[1], f).Width + 4;
            int fit0 = _compact ? w0 - 6 : w0;
            int fit1 = _compact ? w1 - 6 : w1;
            return fit0 >= need0 && fit1 >= need1;
        }

        internal Color TestSelectedPillColor()
        {
            // Same colour rule as the pill in PaintToggle.
            return _selectedIndex == 1 ? Palette.Accent : Palette.Ink;
        }
    }
}
