using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // A short message shown centred near the bottom of the window, then hidden again after the
    // given time. It starts hidden; Text keeps the last message shown, also after it hides.
    internal class Toast : Control
    {
        private const int ToastHeight = 36;
        private const int BottomGap = 26;
        private const int PadX = 16;

        private Font _font;
        private readonly Timer _hideTimer;

        public Toast()
        {
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            _font = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
            Height = ToastHeight;
            Visible = false;
            _hideTimer = new Timer();
            _hideTimer.Tick += delegate { _hideTimer.Stop(); Visible = false; };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _hideTimer.Stop();
                _hideTimer.Dispose();
                if (_font != null) { _font.Dispose(); _font = null; }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shows message for durationMs milliseconds. A message shown while another is up
        /// replaces it and restarts the time.
        /// </summary>
        public void Show(string message, int durationMs)
        {
            Text = message ?? "";
            int w = TextRenderer.MeasureText(Text, _font).Width + PadX * 2;
            if (Parent != null)
            {
                int cw = Parent.ClientSize.Width;
                int ch = Parent.ClientSize.Height;
                // A message wider than the window is cut with an ellipsis when painted.
                if (w > cw - 16) w = Math.Max(40, cw - 16);
                Size = new Size(w, ToastHeight);
                // The same placement as MainForm's layout uses while the toast is visible.
                int tx = (cw - w) / 2;
                Left = tx < 0 ? 0 : tx;
                int ty = ch - BottomGap - ToastHeight;
                Top = ty < 0 ? 0 : ty;
            }
            else
            {
                Size = new Size(w, ToastHeight);
            }
            Visible = true;
            BringToFront();
            Invalidate();
            _hideTimer.Stop();
            _hideTimer.Interval = Math.Max(1, durationMs);
            _hideTimer.Start();
        }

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
            using (GraphicsPath path = DrawUtil.RoundRect(r, 8))
            using (SolidBrush b = new SolidBrush(Palette.HeaderBarBg))
            {
                g.FillPath(b, path);
            }
            Rectangle tr = new Rectangle(PadX / 2, 0, Math.Max(0, Width - PadX), Height);
            TextRenderer.DrawText(g, Text, _font, tr, Palette.HeaderBarText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
