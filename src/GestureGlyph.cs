/*
 * Draws one of three small vector icons chosen by Kind, laying every shape out in a fixed 20 by 20
 * unit space that is stretched to the control's current size. Setting Kind repaints only when the
 * value actually changes. The paint styles give double-buffered drawing that allows a transparent
 * background and redraws on every resize.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress {
internal class GestureGlyph : Control {
    private GestureKind _kind;
    public GestureKind Kind {
        get { return _kind; }
        set { if (_kind != value) { _kind = value; Invalidate(); } }
    }

    public GestureGlyph() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(20, 20);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Separate x and y factors let a non-square control distort the icon: a 40 by 30 control
        // gives sx 2 and sy 1.5, so circles become ellipses.
        float sx = Width / 20f, sy = Height / 20f;
        // The state is saved so the scale is undone at the end and does not carry over to later
        // drawing on the same Graphics.
        GraphicsState st = g.Save();
        g.ScaleTransform(sx, sy);

        if (_kind == GestureKind.Tap) {
            Color d = Palette.Tap;
            using (SolidBrush dot = new SolidBrush(d)) g.FillEllipse(dot, 5.6f, 3.6f, 8.8f, 8.8f);
            using (Pen stem = new Pen(d, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(stem, 10f, 14.6f, 10f, 17.2f);
            using (Pen fork = new Pen(d, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(fork, new[] { new PointF(6.6f, 16.4f), new PointF(10f, 18f), new PointF(13.4f, 16.4f) });
        } else if (_kind == GestureKind.Hold) {
            Color h = Palette.Hold;
            using (Pen p = new Pen(h, 1.6f)) g.DrawEllipse(p, 2.8000002f, 2.8000002f, 14.4f, 14.4f);
            using (SolidBrush b = new SolidBrush(h)) g.FillEllipse(b, 7f, 7f, 6f, 6f);
        } else {
            // Any kind other than Tap and Hold falls through to this pair of circles, the left one
            // filled and the right one outlined.
            Color d0 = Palette.Double;
            using (SolidBrush b = new SolidBrush(d0)) g.FillEllipse(b, 2.4f, 6f, 8f, 8f);
            using (Pen p = new Pen(d0, 1.6f)) g.DrawEllipse(p, 10.4f, 6f, 8f, 8f);
        }
        g.Restore(st);
    }
}
}
