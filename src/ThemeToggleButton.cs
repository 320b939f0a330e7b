using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // The sun/moon pill in the top bar. Two icon cells (sun, moon) with a pill that slides under
    // the current mode, followed by the mode's name. A click flips Mode, which raises ModeChanged;
    // SetModeSilent changes the look only, for when the theme was switched elsewhere (tray,
    // F10/F11). Its preferred width is measured from the wider of the two names, so the pill
    // keeps one width in both modes and fits whatever font replaces Segoe UI.
    internal class ThemeToggleButton : Control
    {
        private const int SlideMs = 150;
        private const int Pad = 3;
        private const int Cell = 22;
        private const int LabelGap = 8;
        private const int RightPad = 10;

        private ThemeMode _mode = ThemeMode.Light;
        private Font _font;
        private bool _hover;

        private float _pos;          // 0 = pill under the sun, 1 = under the moon
        private float _from;
        private float _to;
        private int _animStart;
        private Timer _timer;

        public event EventHandler ModeChanged;

        public ThemeToggleButton()
        {
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            _font = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
            Cursor = Cursors.Hand;
            Size = new Size(GetPreferredSize(Size.Empty).Width, 30);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_font != null) { _font.Dispose(); _font = null; }
                if (_timer != null) { _timer.Stop(); _timer.Dispose(); _timer = null; }
            }
            base.Dispose(disposing);
        }

        public ThemeMode Mode
        {
            get { return _mode; }
            set
            {
                if (_mode == value) return;
                SetModeSilent(value);
                if (ModeChanged != null) ModeChanged(this, EventArgs.Empty);
            }
        }

        public void SetModeSilent(ThemeMode mode)
        {
            if (_mode == mode) return;
            _mode = mode;
            float target = mode == ThemeMode.Dark ? 1f : 0f;
            // Before the control is shown there is nothing to animate.
            if (Palette.ReducedMotion || !IsHandleCreated || !Visible)
            {
                _pos = target;
                if (_timer != null) _timer.Stop();
            }
            else
            {
                StartSlide(target);
            }
            Invalidate();
        }

        internal string TestLabel { get { return Label(_mode); } }

        private static string Label(ThemeMode mode)
        {
            return mode == ThemeMode.Dark ? "Dark" : "Light";
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            int light = TextRenderer.MeasureText(Label(ThemeMode.Light), _font).Width;
            int dark = TextRenderer.MeasureText(Label(ThemeMode.Dark), _font).Width;
            int w = Pad + Cell * 2 + LabelGap + Math.Max(light, dark) + RightPad;
            return new Size(w, 30);
        }

        // ---- animation ----

        private void StartSlide(float target)
        {
            _from = _pos;
            _to = target;
            if (_timer == null)
            {
                _timer = new Timer();
                _timer.Interval = 15;
                _timer.Tick += delegate { OnSlideTick(); };
            }
            _animStart = Environment.TickCount;
            _timer.Stop();
            _timer.Start();
        }

        private void OnSlideTick()
        {
            float t = (Environment.TickCount - _animStart) / (float)SlideMs;
            if (t < 0f) t = 0f;
            if (t >= 1f)
            {
                _pos = _to;
                _timer.Stop();
            }
            else
            {
                // Ease-out quad, as the segmented toggle.
                float eased = 1f - (1f - t) * (1f - t);
                _pos = _from + (_to - _from) * eased;
            }
            Invalidate();
        }

        // ---- input ----

        private void Flip()
        {
            Mode = _mode == ThemeMode.Dark ? ThemeMode.Light : ThemeMode.Dark;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) Flip();
        }

        // ---- painting ----

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            DrawUtil.FillParentBack(this, e.Graphics);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;

            bool dark = _mode == ThemeMode.Dark;
            using (GraphicsPath outer = DrawUtil.RoundRect(r, 5))
            {
                Color face = _hover ? Palette.KeyHover : Palette.Key;
                using (SolidBrush b = new SolidBrush(face)) g.FillPath(b, outer);

                // The pill: ink under the sun, accent under the moon, like the OFF/ON toggles.
                int pillX = Pad + (int)Math.Round(_pos * Cell);
                Rectangle pill = new Rectangle(pillX, Pad, Cell, Math.Max(1, Height - 1 - Pad * 2));
                using (GraphicsPath pp = DrawUtil.RoundRect(pill, 4))
                using (SolidBrush pb = new SolidBrush(dark ? Palette.Accent : Palette.Ink))
                {
                    g.FillPath(pb, pp);
                }

                Color onPill = dark ? Palette.OnAccent : Palette.CardBg;
                RectangleF sunCell = new RectangleF(Pad, Pad, Cell, pill.Height);
                RectangleF moonCell = new RectangleF(Pad + Cell, Pad, Cell, pill.Height);
                DrawSun(g, sunCell, dark ? Palette.Text2 : onPill);
                DrawMoon(g, moonCell, dark ? onPill : Palette.Text2, dark ? Palette.Accent : face);

                Rectangle labelRect = new Rectangle(Pad + Cell * 2 + LabelGap, 0,
                    Math.Max(0, Width - (Pad + Cell * 2 + LabelGap) - RightPad / 2), Height);
                TextRenderer.DrawText(g, Label(_mode), _font, labelRect, Palette.Text,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

                using (Pen p = new Pen(Palette.Ink, 1.5f)) g.DrawPath(p, outer);
            }
        }

        private static void DrawSun(Graphics g, RectangleF cell, Color c)
        {
            float cx = cell.X + cell.Width / 2f;
            float cy = cell.Y + cell.Height / 2f;
            using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, cx - 3.2f, cy - 3.2f, 6.4f, 6.4f);
            using (Pen p = new Pen(c, 1.4f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    float dx = (float)Math.Cos(a), dy = (float)Math.Sin(a);
                    g.DrawLine(p, cx + dx * 5f, cy + dy * 5f, cx + dx * 7f, cy + dy * 7f);
                }
            }
        }

        // A crescent: a full disc with a disc of the surrounding colour cut out of its upper right.
        private static void DrawMoon(Graphics g, RectangleF cell, Color c, Color cut)
        {
            float cx = cell.X + cell.Width / 2f;
            float cy = cell.Y + cell.Height / 2f;
            using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, cx - 6f, cy - 6f, 12f, 12f);
            using (SolidBrush b = new SolidBrush(cut)) g.FillEllipse(b, cx - 2.5f, cy - 8f, 11f, 11f);
        }
    }
}
