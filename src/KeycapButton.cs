using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // FlatButton drawn as a keycap (DrawUtil.DrawKeycap): key-coloured face, ink outline and a
    // thick base edge that goes away while pressed. ShowDot adds a record dot before the label, and
    // IsRecording makes that dot pulse. Inactive only changes the look: the button stays Enabled
    // and Click still fires.
    internal class KeycapButton : FlatButton
    {
        private const int PulseMs = 1000;

        private bool _showDot;
        private bool _isRecording;
        private Timer _pulseTimer;
        private int _pulseStart;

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

        public KeycapButton()
        {
            Size = new Size(76, 32);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_pulseTimer != null) { _pulseTimer.Stop(); _pulseTimer.Dispose(); _pulseTimer = null; }
            }
            base.Dispose(disposing);
        }

        private static Color Fade(Color c)
        {
            // 40% opacity, the look of a disabled or inactive button.
            return Color.FromArgb(102 * c.A / 255, c.R, c.G, c.B);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int radius = IsSmall ? 4 : 5;
            if (Width <= 2 || Height <= 2) return;
            Rectangle cap = new Rectangle(0, 0, Width, Height);

            Color faceFill = IsAccent ? Palette.Accent : Palette.Key;
            Color ink = Palette.Ink;
            Color fg = IsAccent ? Palette.OnAccent : Palette.Text;
            Color dot = Palette.Err;
            if (Inactive || !Enabled)
            {
                // The label is blended over the faded face, as TextRenderer ignores alpha.
                fg = DrawUtil.Faded(fg, DrawUtil.Faded(faceFill, BackdropColor()));
                faceFill = Fade(faceFill);
                ink = Fade(ink);
                dot = Fade(dot);
            }
            bool live = Enabled && !Inactive;
            DrawUtil.DrawKeycap(g, cap, faceFill, ink, Palette.Text, live && IsPressed, live && IsHover, radius);
            // The label area stops above the thick base edge, and sinks with a pressed cap.
            Rectangle face = new Rectangle(0, IsPressed ? 1 : 0, Width - 1, Height - 3);

            Font font = LabelFont;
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
                using (Pen p = new Pen(IsAccent ? Palette.OnAccent : Palette.Accent, 2f))
                {
                    g.DrawPath(p, rp);
                }
            }
        }
    }
}
