using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // DoubleDotGlyph is the RingGlyph of the "Double-tap window" tile: a keycap that is pressed
    // twice, the two taps shown as a filled and an outlined dot, and the double-tap window as a bar
    // between two guides. Dragging, the hover loop and the value clamp are RingGlyph's; this
    // class sets the range and cycle length and paints its own picture, the bar settling on the
    // current window as a fraction of the maximum.
    internal class DoubleDotGlyph : RingGlyph
    {
        // The double-tap stepper's range ends at 1000 ms, so the bar is full at 1000.
        private const int MaxValue = 1000;

        protected override int AnimDurationMs { get { return 4200; } }

        public DoubleDotGlyph()
        {
            Maximum = MaxValue;
            // Set directly: the Value setter would start the animation.
            _value = 350;           // ms
        }

        // ---- Paint ----

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            GraphicsState baseState = g.Save();

            KeycapLogo.ApplyScale(g, Width, Height);

            float rest = RestFraction();
            float progress = _animating ? KeycapLogo.Clamp01(_animProgress) : 1f;

            // Two presses of the keycap, the first around 10% and the second around 40% of the
            // cycle; each tap lights its dot and the dots stay lit until the bar settles.
            float press = 2.4f * Math.Max(
                KeycapLogo.Trapezoid(progress, 0.06f, 0.1f, 0.16f, 0.2f),
                KeycapLogo.Trapezoid(progress, 0.36f, 0.4f, 0.46f, 0.5f));
            float firstDot = KeycapLogo.Clamp01((progress - 0.08f) / 0.06f);
            float secondDot = KeycapLogo.Clamp01((progress - 0.38f) / 0.06f);
            // The window bar opens with the first tap, fills to full by the second and then eases
            // back to the rest fraction, landing on it at the end of the cycle.
            float barFill;
            if (progress < 0.1f)
                barFill = 0f;
            else if (progress < 0.72f)
                barFill = KeycapLogo.EaseOut((progress - 0.1f) / 0.32f);
            else
                barFill = 1f + (rest - 1f) * KeycapLogo.EaseOut((progress - 0.72f) / 0.28f);
            if (!_animating)
            {
                press = 0f;
                firstDot = 1f;
                secondDot = 1f;
                barFill = rest;
            }

            Color dotColor = Palette.Double;
            Color inkColor = Palette.Ink;

            // ---- 1. Keycap with the double-tap symbol on it ----
            GraphicsState capState = g.Save();
            g.TranslateTransform(0f, press);

            using (GraphicsPath capPath = KeycapLogo.RoundRect(8f, 8f, 22f, 22f, 4f))
            using (SolidBrush fillBrush = new SolidBrush(Palette.Key))
            using (Pen borderPen = new Pen(inkColor, 1.8f))
            {
                g.FillPath(fillBrush, capPath);
                g.DrawPath(borderPen, capPath);
            }
            using (Pen basePen = new Pen(inkColor, 2.6f))
            {
                basePen.StartCap = LineCap.Round;
                basePen.EndCap = LineCap.Round;
                g.DrawLine(basePen, 10f, 28.6f, 28f, 28.6f);
            }
            using (SolidBrush b = new SolidBrush(dotColor))
            {
                g.FillEllipse(b, 12.4f, 15.4f, 6f, 6f);
            }
            using (Pen p = new Pen(dotColor, 1.4f))
            {
                g.DrawEllipse(p, 19.6f, 15.4f, 6f, 6f);
            }

            g.Restore(capState);

            // ---- 2. The two taps, lit one after the other ----
            Color track = KeycapLogo.WithAlpha(Palette.Text2, 0.25f);
            using (Pen trackPen = new Pen(track, 1.6f))
            {
                g.DrawEllipse(trackPen, 36f, 14f, 8f, 8f);
                g.DrawEllipse(trackPen, 46f, 14f, 8f, 8f);
            }
            if (firstDot > 0f)
            {
                using (SolidBrush b = new SolidBrush(KeycapLogo.WithAlpha(dotColor, firstDot)))
                {
                    g.FillEllipse(b, 36f, 14f, 8f, 8f);
                }
            }
            if (secondDot > 0f)
            {
                using (Pen p = new Pen(KeycapLogo.WithAlpha(dotColor, secondDot), 1.6f))
                {
                    g.DrawEllipse(p, 46f, 14f, 8f, 8f);
                }
            }

            // ---- 3. Dashed guides bounding the window ----
            KeycapLogo.DashedGuide(g, 19f, 32f, 52f);
            KeycapLogo.DashedGuide(g, 47f, 32f, 52f);

            // ---- 4. The window bar: a faint full-span track and the value part over it ----
            using (Pen trackPen = new Pen(track, 2.4f))
            {
                trackPen.StartCap = LineCap.Round;
                trackPen.EndCap = LineCap.Round;
                g.DrawLine(trackPen, 19f, 46f, 47f, 46f);
            }
            float frac = KeycapLogo.Clamp01(barFill);
            // A near-zero fraction draws nothing, so no round-capped dot sits on the left guide.
            if (frac > 0.001f)
            {
                using (Pen barPen = new Pen(dotColor, 2.4f))
                {
                    barPen.StartCap = LineCap.Round;
                    barPen.EndCap = LineCap.Round;
                    KeycapLogo.GrowLine(g, barPen, 19f, 47f, 46f, frac);
                }
            }

            g.Restore(baseState);
        }
    }
}
