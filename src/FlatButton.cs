using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // Flat rounded push button. Plain buttons use the button fill with a 1 px border and tint
    // toward the text colour on hover and press; accent buttons use the accent fill. Inactive
    // only changes the look: the button stays Enabled and Click still fires.
    internal class FlatButton : Control
    {
        private const int Radius = 6;

        private bool _isSmall;
        private bool _isAccent;
        private bool _inactive;
        private Color _backdrop = Color.Empty;   // empty = the parent's colour
        private bool _hover;
        private bool _pressed;
        private Font _font;
        private Font _smallFont;

        public bool IsSmall
        {
            get { return _isSmall; }
            set { if (_isSmall != value) { _isSmall = value; Invalidate(); } }
        }

        public bool IsAccent
        {
            get { return _isAccent; }
            set { if (_isAccent != value) { _isAccent = value; Invalidate(); } }
        }

        /// <summary>
        /// The colour painted outside the rounded corners. Color.Empty follows the parent's
        /// BackColor, falling back to the card colour without a parent.
        /// </summary>
        public Color Backdrop
        {
            get { return _backdrop; }
            set { _backdrop = value; Invalidate(); }
        }

        public bool Inactive
        {
            get { return _inactive; }
            set { if (_inactive != value) { _inactive = value; Invalidate(); } }
        }

        public FlatButton()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.Selectable
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            _font = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
            _smallFont = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_font != null) { _font.Dispose(); _font = null; }
                if (_smallFont != null) { _smallFont.Dispose(); _smallFont = null; }
            }
            base.Dispose(disposing);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            if (!Enabled) { _hover = false; _pressed = false; }
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            // Leaving also clears the press, so dragging off the button does not leave it pressed.
            _pressed = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && Enabled)
            {
                _pressed = true;
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_pressed)
            {
                _pressed = false;
                Invalidate();
            }
            base.OnMouseUp(e);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        // For subclasses that paint their own face (KeycapButton).
        protected bool IsHover { get { return _hover; } }
        protected bool IsPressed { get { return _pressed; } }
        protected Font LabelFont { get { return _isSmall ? _smallFont : _font; } }

        protected Color BackdropColor()
        {
            if (!_backdrop.IsEmpty) return _backdrop;
            return Parent != null ? Parent.BackColor : Palette.CardBg;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(BackdropColor()))
            {
                e.Graphics.FillRectangle(b, ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel short so the border's right and bottom edges stay inside the control.
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            if (rect.Width <= 0 || rect.Height <= 0) return;

            Color bg, border, fg;
            if (_isAccent)
            {
                bg = _pressed ? Palette.Darken(Palette.Accent, 0.18f)
                    : (_hover ? Palette.Darken(Palette.Accent, 0.10f) : Palette.Accent);
                border = bg;
                fg = Palette.OnAccent;
            }
            else
            {
                // Pressed blends further toward the text colour (0.18) than hover does (0.10).
                bg = _pressed ? Palette.Blend(Palette.BtnBg, Palette.Text, 0.18f)
                    : (_hover ? Palette.Blend(Palette.BtnBg, Palette.Text, 0.10f) : Palette.BtnBg);
                border = Palette.ControlBorder;
                fg = Palette.Text;
            }
            if (_inactive || !Enabled)
            {
                // Inactive and disabled buttons draw at 40% opacity over the backdrop; the text
                // is blended over the faded face instead, as TextRenderer ignores alpha.
                fg = DrawUtil.Faded(fg, DrawUtil.Faded(bg, BackdropColor()));
                bg = Color.FromArgb(102, bg.R, bg.G, bg.B);
                border = Color.FromArgb(102, border.R, border.G, border.B);
            }

            using (GraphicsPath path = DrawUtil.RoundRect(rect, Radius))
            {
                using (SolidBrush b = new SolidBrush(bg)) g.FillPath(b, path);
                using (Pen p = new Pen(border, 1f)) g.DrawPath(p, path);
            }

            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            Rectangle textRect = new Rectangle(4, 0, Math.Max(0, Width - 8), Height);
            TextRenderer.DrawText(g, Text, _isSmall ? _smallFont : _font, textRect, fg, flags);

            if (Focused && ShowFocusCues)
            {
                Rectangle ring = new Rectangle(rect.X + 2, rect.Y + 2, rect.Width - 4, rect.Height - 4);
                using (GraphicsPath rp = DrawUtil.RoundRect(ring, 2))
                using (Pen p = new Pen(_isAccent ? Palette.OnAccent : Palette.Accent, 2f))
                {
                    g.DrawPath(p, rp);
                }
            }
        }

        // ---- test fixtures -----------------------------------------------

        internal bool TestInactive { get { return _inactive; } }

        /// <summary>
        /// The button is drawn flat: a fill and a 1 px border, with no blurred drop shadow under
        /// it. A KeycapButton's depth is its solid base edge, again with no drop shadow.
        /// </summary>
        internal bool TestSoftShadow { get { return false; } }
    }
}
