using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // The large keycap in the key detail header. It shows the selected key's name, and pressing
    // it with the mouse runs the live timing test: TestPressStart on a left press, TestPressEnd on
    // the release (or when the press is lost to another window).
    internal class BigKeycap : Control
    {
        private const float MaxLabelPx = 22f;
        private const float MinLabelPx = 10f;

        private string _keyLabel = "";
        private bool _hover;
        private bool _pressed;
        // The fitted label font, kept until the label or the face width changes.
        private Font _fitFont;
        private string _fitLabel;
        private int _fitWidth;

        public event EventHandler TestPressStart;
        public event EventHandler TestPressEnd;

        public string KeyLabel
        {
            get { return _keyLabel; }
            set
            {
                string v = value ?? "";
                if (_keyLabel != v) { _keyLabel = v; Invalidate(); }
            }
        }

        public BigKeycap()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(92, 80);
            Cursor = Cursors.Hand;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _fitFont != null) { _fitFont.Dispose(); _fitFont = null; }
            base.Dispose(disposing);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // The press is kept: the mouse is captured, so the release still arrives here.
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && !_pressed)
            {
                _pressed = true;
                Capture = true;
                Invalidate();
                if (TestPressStart != null) TestPressStart(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left) EndPress();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Losing the capture mid-press (another window took it) counts as the release, so
            // the live test's timer never keeps running.
            if (!Capture) EndPress();
        }

        private void EndPress()
        {
            // The flag is cleared first, so the release and the capture loss it causes end the
            // press only once.
            if (!_pressed) return;
            _pressed = false;
            Capture = false;
            Invalidate();
            if (TestPressEnd != null) TestPressEnd(this, EventArgs.Empty);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            DrawUtil.FillParentBack(this, e.Graphics);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (Width <= 8 || Height <= 8) return;

            DrawUtil.DrawKeycap(g, ClientRectangle, Palette.Key, Palette.Ink, Palette.Text, _pressed, _hover, 8);

            if (_keyLabel.Length == 0) return;
            // The label sits in the face above the base edge and moves down 2 px with a press.
            Rectangle face = new Rectangle(8, _pressed ? 2 : 0, Width - 16, Height - 4);
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            if (_fitFont == null || _fitLabel != _keyLabel || _fitWidth != face.Width)
            {
                if (_fitFont != null) _fitFont.Dispose();
                _fitFont = FitFont(g, face.Width, flags);
                _fitLabel = _keyLabel;
                _fitWidth = face.Width;
            }
            TextRenderer.DrawText(g, _keyLabel, _fitFont, face, Palette.Text, flags | TextFormatFlags.EndEllipsis);
        }

        // The largest size whose measured width fits the face, so long names such as "Page Down"
        // shrink instead of being cut; below the minimum they get an ellipsis.
        private Font FitFont(Graphics g, int width, TextFormatFlags flags)
        {
            for (float px = MaxLabelPx; ; px -= 1f)
            {
                Font f = new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel);
                if (px - 1f < MinLabelPx || TextRenderer.MeasureText(g, _keyLabel, f, Size.Empty, flags).Width <= width)
                    return f;
                f.Dispose();
            }
        }
    }
}
