using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace KeyPress
{
    // Drawing and easing helpers for the keycap glyphs (RingGlyph, DoubleDotGlyph), which are
    // drawn on a 56 by 56 design grid.
    internal static class KeycapLogo
    {
        private const float GridSize = 56f;

        /// <summary>
        /// Stretches the 56 by 56 design grid to a control of width by height pixels.
        /// </summary>
        public static void ApplyScale(Graphics g, int width, int height)
        {
            if (width <= 0 || height <= 0) return;
            g.ScaleTransform(width / GridSize, height / GridSize);
        }

        public static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        /// <summary>
        /// Ease-out cubic on t clamped to 0..1: 0 gives 0 and 1 gives exactly 1.
        /// </summary>
        public static float EaseOut(float t)
        {
            t = Clamp01(t);
            float u = 1f - t;
            return 1f - u * u * u;
        }

        /// <summary>
        /// 0 before a, rises linearly to 1 from a to b, holds 1 until c, falls back to 0 by d.
        /// </summary>
        public static float Trapezoid(float t, float a, float b, float c, float d)
        {
            if (t <= a || t >= d) return 0f;
            if (t < b) return (t - a) / (b - a);
            if (t <= c) return 1f;
            return (d - t) / (d - c);
        }

        public static GraphicsPath RoundRect(float x, float y, float w, float h, float r)
        {
            GraphicsPath path = new GraphicsPath();
            float rad = Math.Min(r, Math.Min(w, h) / 2f);
            if (w <= 0f || h <= 0f || rad <= 0f)
            {
                path.AddRectangle(new RectangleF(x, y, Math.Max(0f, w), Math.Max(0f, h)));
                return path;
            }
            float d = rad * 2f;
            path.AddArc(x, y, d, d, 180, 90);
            path.AddArc(x + w - d, y, d, d, 270, 90);
            path.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            path.AddArc(x, y + h - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// A faint vertical dashed line at x from y1 to y2, in the secondary text colour.
        /// </summary>
        public static void DashedGuide(Graphics g, float x, float y1, float y2)
        {
            using (Pen p = new Pen(WithAlpha(Palette.Text2, 0.45f), 1f))
            {
                p.DashPattern = new float[] { 2f, 2f };
                g.DrawLine(p, x, y1, x, y2);
            }
        }

        /// <summary>
        /// A horizontal line at y that grows from x1 toward x2; fraction 0 draws nothing and 1
        /// the whole line.
        /// </summary>
        public static void GrowLine(Graphics g, Pen pen, float x1, float x2, float y, float fraction)
        {
            float f = Clamp01(fraction);
            if (f <= 0.001f) return;
            g.DrawLine(pen, x1, y, x1 + (x2 - x1) * f, y);
        }

        /// <summary>
        /// A filled triangle with its tip at (tipX, tipY) and its base on the vertical line
        /// baseX from baseY1 to baseY2.
        /// </summary>
        public static void Triangle(Graphics g, Brush brush, float tipX, float tipY, float baseX, float baseY1, float baseY2)
        {
            PointF[] pts = new PointF[]
            {
                new PointF(tipX, tipY),
                new PointF(baseX, baseY1),
                new PointF(baseX, baseY2)
            };
            g.FillPolygon(brush, pts);
        }

        /// <summary>
        /// The colour with its alpha multiplied by alpha (0..1).
        /// </summary>
        public static Color WithAlpha(Color c, float alpha)
        {
            return DrawUtil.WithAlpha(c, alpha);
        }
    }
}
