using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // A top-bar button (Save, Refresh): a rounded button with an optional icon before its text.
    // A click flashes it in the accent colour, fading out over FlashMs, as feedback that the
    // action ran. The flash plays also under reduced motion: it is feedback, not decoration. The
    // size is whatever the owner sets. It is a FlatButton (font, hover, press, background) with
    // its own face, and takes no focus.
    internal class ToolbarButton : FlatButton
    {
        private const int FlashMs = 600;
        private const int IconSize = 14;
        private const int IconGap = 6;

        private ToolbarIcon _icon = ToolbarIcon.None;

        private bool _flashing;
        private int _flashStart;
        private float _flashLevel;      // 1 at the start of a flash, 0 when it has faded
        private readonly Timer _flashTimer;

        public ToolbarButton()
        {
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            _flashTimer = new Timer();
            _flashTimer.Interval = 15;
            _flashTimer.Tick += delegate { OnFlashTick(); };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _flashTimer.Stop();
                _flashTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        public ToolbarIcon Icon
        {
            get { return _icon; }
            set { if (_icon != value) { _icon = value; Invalidate(); } }
        }

        // ---- flash ----

        private void StartFlash()
        {
            _flashing = true;
            _flashLevel = 1f;
            _flashStart = Environment.TickCount;
            _flashTimer.Stop();
            _flashTimer.Start();
            Invalidate();
        }

        private void OnFlashTick()
        {
            float t = (Environment.TickCount - _flashStart) / (float)FlashMs;
            if (t < 0f) t = 0f;
            if (t >= 1f)
            {
                _flashing = false;
                _flashLevel = 0f;
                _flashTimer.Stop();
            }
            else
            {
                _flashLevel = 1f - t;
            }
            Invalidate();
        }

        internal bool TestFlashing { get { return _flashing; } }

        internal void TestTriggerFlash()
        {
            StartFlash();
        }

        // ---- input ----

        protected override void OnClick(EventArgs e)
        {
            StartFlash();
            base.OnClick(e);
        }

        // ---- painting ----

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;

            Color bg = IsPressed ? Palette.Blend(Palette.BtnBg, Palette.Text, 0.18f)
                : (IsHover ? Palette.Blend(Palette.BtnBg, Palette.Text, 0.10f) : Palette.BtnBg);
            if (_flashLevel > 0f) bg = Palette.Blend(bg, Palette.Accent, 0.55f * _flashLevel);
            Color border = _flashLevel > 0f ? Palette.Blend(Palette.ControlBorder, Palette.Accent, _flashLevel) : Palette.ControlBorder;
            Color fg = Palette.Text;
            if (!Enabled)
            {
                // The text is blended over the faded face, as TextRenderer ignores alpha.
                fg = DrawUtil.Faded(fg, DrawUtil.Faded(bg, BackdropColor()));
                bg = DrawUtil.WithAlpha(bg, 0.4f);
                border = DrawUtil.WithAlpha(border, 0.4f);
            }

            using (GraphicsPath path = DrawUtil.RoundRect(r, 6))
            {
                using (SolidBrush b = new SolidBrush(bg)) g.FillPath(b, path);
                using (Pen p = new Pen(border, 1f)) g.DrawPath(p, path);
            }

            // Icon and text are centred together, from the measured text width.
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            int textW = TextRenderer.MeasureText(g, Text ?? "", LabelFont, new Size(int.MaxValue, Height), flags).Width;
            int iconW = _icon == ToolbarIcon.None ? 0 : IconSize + IconGap;
            int x = (Width - iconW - textW) / 2;
            if (x < 4) x = 4;
            if (_icon != ToolbarIcon.None)
            {
                RectangleF ir = new RectangleF(x, (Height - IconSize) / 2f, IconSize, IconSize);
                if (_icon == ToolbarIcon.Refresh) DrawRefresh(g, ir, fg);
                else DrawSave(g, ir, fg);
            }
            Rectangle tr = new Rectangle(x + iconW, 0, Math.Max(0, Width - x - iconW - 4), Height);
            TextRenderer.DrawText(g, Text ?? "", LabelFont, tr, fg, flags | TextFormatFlags.EndEllipsis);
        }

        // A circular arrow: a circle open at the top, with an arrowhead at the end of the sweep
        // pointing into the gap.
        private static void DrawRefresh(Graphics g, RectangleF r, Color c)
        {
            RectangleF arc = new RectangleF(r.X + 2f, r.Y + 2f, r.Width - 4f, r.Height - 4f);
            const float startDeg = -60f, sweepDeg = 290f;
            using (Pen p = new Pen(c, 1.6f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                g.DrawArc(p, arc, startDeg, sweepDeg);
            }
            double a = (startDeg + sweepDeg) * Math.PI / 180.0;
            float rad = arc.Width / 2f;
            float cx = arc.X + rad, cy = arc.Y + arc.Height / 2f;
            float ux = (float)Math.Cos(a), uy = (float)Math.Sin(a);
            float ex = cx + ux * rad, ey = cy + uy * rad;
            // Clockwise on screen, the direction of travel at angle a is (-sin a, cos a).
            float tx = -uy, ty = ux;
            using (SolidBrush b = new SolidBrush(c))
            {
                g.FillPolygon(b, new PointF[]
                {
                    new PointF(ex + tx * 3.5f, ey + ty * 3.5f),
                    new PointF(ex + ux * 3f - tx * 1f, ey + uy * 3f - ty * 1f),
                    new PointF(ex - ux * 3f - tx * 1f, ey - uy * 3f - ty * 1f)
                });
            }
        }

        // A tray with a down arrow into it.
        private static void DrawSave(Graphics g, RectangleF r, Color c)
        {
            using (Pen p = new Pen(c, 1.6f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                p.LineJoin = LineJoin.Round;
                float cx = r.X + r.Width / 2f;
                g.DrawLine(p, cx, r.Y + 1f, cx, r.Y + r.Height * 0.62f);
                g.DrawLines(p, new PointF[]
                {
                    new PointF(cx - 3.5f, r.Y + r.Height * 0.62f - 3.5f),
                    new PointF(cx, r.Y + r.Height * 0.62f),
                    new PointF(cx + 3.5f, r.Y + r.Height * 0.62f - 3.5f)
                });
                g.DrawLines(p, new PointF[]
                {
                    new PointF(r.X + 1f, r.Y + r.Height * 0.7f),
                    new PointF(r.X + 1f, r.Bottom - 1f),
                    new PointF(r.Right - 1f, r.Bottom - 1f),
                    new PointF(r.Right - 1f, r.Y + r.Height * 0.7f)
                });
            }
        }
    }
}
