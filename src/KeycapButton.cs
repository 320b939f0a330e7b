using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // Push button drawn as a keycap (DrawUtil.DrawKeycap): key-coloured face, ink outline and a
    // thick base edge that goes away while pressed. ShowDot adds a record dot before the label, and
    // IsRecording makes that dot pulse. Inactive only changes the look: the button stays Enabled
    // and Click still fires.
    internal class KeycapButton : Control
    {
        private const int PulseMs = 1000;

        private bool _isSmall;
        private bool _isAccent;
        private bool _showDot;
        private bool _isRecording;
        private bool _inactive;
        private Color _backdrop = Color.Empty;   // empty = the parent's colour
        private bool _hover;
        private bool _pressed;
        private Font _font;
        private Font _smallFont;
        private Timer _pulseTimer;
        private int _pulseStart;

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

        public bool ShowDot
        {
            get { return _showDot; }
            set { if (_showDot != value) { _showDot = value; Invalidate(); } }
        }

        /// <summary>
        /// While true the record dot pulses (steady under reduced motion). Only the caller
        /// changes it; Text, theme changes and clicks leave it alone.
        /// </summary>
        public bool IsRecording
        {
            get { return _isRecording; }
            set
            {
                if (_isRecording == value) return;
                _isRecording = value;
                if (_isRecording && !Palette.ReducedMotion)
                {
                    if (_pulseTimer == null)
                    {
                        _pulseTimer = new Timer();
                        _pulseTimer.Interval = 40;
                        _pulseTimer.Tick += delegate { Invalidate(); };
                    }
                    _pulseStart = Environment.TickCount;
                    _pulseTimer.Start();
                }
                else if (_pulseTimer != null)
                {
                    _pulseTimer.Stop();
                }
                Invalidate();
            }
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

        public KeycapButton()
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
            Size = new Size(76, 32);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_pulseTimer != null) { _pulseTimer.Stop(); _pulseTimer.Dispose(); _pulseTimer = null; }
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

        private Color BackdropColor()
        {
            if (!_backdrop.IsEmpty) return _backdrop;
            return Parent != null ? Parent.BackColor : Palette.CardBg;
        }

        private static Color Fade(Color c)
        {
            // 40% opacity, the look of a disabled or inactive button.
            return Color.FromArgb(102 * c.A / 255, c.R, c.G, c.B);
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
            int radius = _isSmall ? 4 : 5;
            if (Width <= 2 || Height <= 2) return;
            Rectangle cap = new Rectangle(0, 0, Width, Height);

            Color faceFill = _isAccent ? Palette.Accent : Palette.Key;
            Color ink = Palette.Ink;
            Color fg = _isAccent ? Palette.OnAccent : Palette.Text;
            Color dot = Palette.Err;
            if (_inactive || !Enabled)
            {
                faceFill = Fade(faceFill);
                ink = Fade(ink);
                fg = Fade(fg);
                dot = Fade(dot);
            }
            bool live = Enabled && !_inactive;
            DrawUtil.DrawKeycap(g, cap, faceFill, ink, Palette.Text, live && _pressed, live && _hover, radius);
            // The label area stops above the thick base edge, and sinks with a pressed cap.
            Rectangle face = new Rectangle(0, _pressed ? 1 : 0, Width - 1, Height - 3);

            Font font = _isSmall ? _smallFont : _font;
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            string text = Text ?? "";
            Size ts = TextRenderer.MeasureText(g, text, font, Size.Empty, flags);
            int dotD = _showDot ? Math.Max(6, font.Height / 2) : 0;
            int gap = _showDot && text.Length > 0 ? 5 : 0;
            int contentW = dotD + gap + ts.Width;
            // Dot and label are centred as one group; a label too long for the face is cut with
            // an ellipsis.
            int x = face.X + Math.Max(4, (face.Width - contentW) / 2);
            if (_showDot)
            {
                Color dc = dot;
                if (_isRecording && !Palette.ReducedMotion)
                {
                    // The dot fades between full and 35% opacity once per PulseMs.
                    double phase = ((Environment.TickCount - _pulseStart) % PulseMs) / (double)PulseMs;
                    double a = 0.35 + 0.65 * (0.5 + 0.5 * Math.Cos(phase * 2 * Math.PI));
                    dc = Color.FromArgb((int)(dc.A * a), dc.R, dc.G, dc.B);
                }
                int dy = face.Y + (face.Height - dotD) / 2;
                using (SolidBrush b = new SolidBrush(dc)) g.FillEllipse(b, x, dy, dotD, dotD);
                if (_isRecording)
                {
                    // A ring around the dot marks the recording state even without motion.
                    using (Pen p = new Pen(dc, 1.2f)) g.DrawEllipse(p, x - 2, dy - 2, dotD + 4, dotD + 4);
                }
                x += dotD + gap;
            }
            Rectangle textRect = new Rectangle(x, face.Y, Math.Max(0, face.Right - 4 - x), face.Height);
            TextRenderer.DrawText(g, text, font, textRect, fg, flags | TextFormatFlags.EndEllipsis);

            if (Focused && ShowFocusCues)
            {
                Rectangle ring = new Rectangle(face.X + 2, face.Y + 2, face.Width - 4, face.Height - 4);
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
        /// The keycap's depth is its solid base edge; no blurred drop shadow is drawn under it.
        /// </summary>
        internal bool TestSoftShadow { get { return false; } }
    }
}
