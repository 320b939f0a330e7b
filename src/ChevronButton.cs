/*
 * Draws a small owner-painted arrow button on a coloured title band that flips between pointing up
 * and down and tints itself while hovered or pressed. The mouse handlers only track the hover and
 * press flags and repaint. The base Control raises Click, and the owner sets Expanded afterwards,
 * which repaints only when the value actually changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // The collapse/expand chevron in a card's title band. It points up while the card is expanded
    // and down while collapsed. A click only raises Click: the owner toggles the card and then
    // sets Expanded.
    internal class ChevronButton : Control
    {
        private bool _expanded = true;
        private bool _hover;
        private bool _pressed;

        public ChevronButton()
        {
            // Double buffering with all painting in WM_PAINT keeps hover and press repaints from
            // flickering, and ResizeRedraw redraws the whole arrow after a size change.
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable and out of the tab order, so clicking the chevron never takes focus
            // from another control.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            Cursor = Cursors.Hand;
            Size = new Size(28, 26);
        }

        public bool Expanded
        {
            get { return _expanded; }
            set { if (_expanded != value) { _expanded = value; Invalidate(); } }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            // Leaving also drops the pressed look, so dragging off the button with the left button
            // down shows it unpressed.
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_pressed) { _pressed = false; Invalidate(); }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The button sits on the title band, so the band colour fills it.
            using (SolidBrush b = new SolidBrush(Palette.HeaderBarBg)) e.Graphics.FillRectangle(b, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (_hover || _pressed)
            {
                // One pixel comes off each size so the anti-aliased rounded edge stays inside the
                // client area. The pressed tint (22% toward the text colour) is stronger than the
                // hover tint (12%).
                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                Color tint = Palette.Blend(Palette.HeaderBarBg, Palette.HeaderBarText, _pressed ? 0.22f : 0.12f);
                using (GraphicsPath path = DrawUtil.RoundRect(r, 4))
                using (SolidBrush b = new SolidBrush(tint))
                {
                    g.FillPath(b, path);
                }
            }
            float cx = Width / 2f;
            float cy = Height / 2f;
            // Up: the point is at the top; down: at the bottom.
            float d = _expanded ? -3f : 3f;
            using (Pen p = new Pen(Palette.HeaderBarText, 2f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                p.LineJoin = LineJoin.Round;
                // Worked example at the default 28x26 size while expanded: cx 14, cy 13 and d -3
                // give points (9,16), (14,10), (19,16), an up-pointing chevron; collapsed mirrors
                // them about cy.
                g.DrawLines(p, new PointF[]
                {
                    new PointF(cx - 5f, cy - d),
                    new PointF(cx, cy + d),
                    new PointF(cx + 5f, cy - d)
                });
            }
        }
    }
}
