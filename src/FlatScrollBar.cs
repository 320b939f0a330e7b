using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // A thin vertical scrollbar laid over a scroll host. Value runs from Minimum to Maximum, where
    // Maximum is the scroll range itself (content height minus client height), not the WinForms
    // Maximum - LargeChange + 1; LargeChange is the visible height and only sizes the thumb and
    // the page step. Every change of Value raises Scroll, whether it came from the mouse or from
    // code, so the host can follow it.
    internal class FlatScrollBar : Control
    {
        private const int MinThumb = 20;

        private int _minimum = 0;
        private int _maximum = 100;
        private int _largeChange = 10;
        private int _value = 0;

        private bool _hover;
        private bool _dragging;
        private int _dragOffsetY;

        public event ScrollEventHandler Scroll;

        public FlatScrollBar()
        {
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Width = 8;
            // Anchored right, the bar is left out of the host's scrollable width, so laying it at
            // the right edge does not make the host scroll sideways.
            Anchor = AnchorStyles.Top | AnchorStyles.Right;
        }

        public int Minimum
        {
            get { return _minimum; }
            set
            {
                _minimum = value;
                if (_maximum < _minimum) _maximum = _minimum;
                ClampValue();
                Invalidate();
            }
        }

        public int Maximum
        {
            get { return _maximum; }
            set
            {
                _maximum = value;
                if (_minimum > _maximum) _minimum = _maximum;
                ClampValue();
                Invalidate();
            }
        }

        public int LargeChange
        {
            get { return _largeChange; }
            set { _largeChange = Math.Max(1, value); Invalidate(); }
        }

        public int Value
        {
            get { return _value; }
            set { SetValue(value, ScrollEventType.ThumbPosition); }
        }

        // A range change pulls Value back inside silently: the host already holds that position.
        private void ClampValue()
        {
            if (_value < _minimum) _value = _minimum;
            if (_value > _maximum) _value = _maximum;
        }

        private void SetValue(int v, ScrollEventType type)
        {
            if (v < _minimum) v = _minimum;
            if (v > _maximum) v = _maximum;
            if (v == _value) return;
            int old = _value;
            _value = v;
            Invalidate();
            if (Scroll != null)
                Scroll(this, new ScrollEventArgs(type, old, v, ScrollOrientation.VerticalScroll));
        }

        // ---- geometry ----

        private Rectangle ThumbRect()
        {
            int track = Height;
            int range = _maximum - _minimum;
            int thumbH = track;
            if (range > 0)
            {
                // The thumb shows the visible share of the content: a 600 client over 900 of
                // content is two thirds of the track.
                thumbH = (int)((long)track * _largeChange / (_largeChange + range));
                if (thumbH < MinThumb) thumbH = MinThumb;
                if (thumbH > track) thumbH = track;
            }
            int free = track - thumbH;
            int y = range > 0 ? (int)((long)free * (_value - _minimum) / range) : 0;
            return new Rectangle(0, y, Width, thumbH);
        }

        private int ValueAtThumbTop(int thumbTop)
        {
            Rectangle t = ThumbRect();
            int free = Height - t.Height;
            int range = _maximum - _minimum;
            if (free <= 0 || range <= 0) return _minimum;
            return _minimum + (int)Math.Round((double)thumbTop * range / free);
        }

        // ---- mouse ----

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Rectangle t = ThumbRect();
            if (t.Contains(e.Location))
            {
                _dragging = true;
                _dragOffsetY = e.Y - t.Y;
                Capture = true;
                Invalidate();
            }
            else if (e.Y < t.Y)
            {
                SetValue(_value - _largeChange, ScrollEventType.LargeDecrement);
            }
            else
            {
                SetValue(_value + _largeChange, ScrollEventType.LargeIncrement);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
                SetValue(ValueAtThumbTop(e.Y - _dragOffsetY), ScrollEventType.ThumbTrack);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragging)
            {
                _dragging = false;
                Capture = false;
                Invalidate();
            }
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
            Rectangle t = ThumbRect();
            // Inset by one pixel each side so the rounded ends are not clipped.
            Rectangle r = new Rectangle(t.X + 1, t.Y + 1, t.Width - 2, t.Height - 2);
            if (r.Width <= 0 || r.Height <= 0) return;
            float alpha = _dragging ? 0.75f : (_hover ? 0.6f : 0.4f);
            using (GraphicsPath path = DrawUtil.RoundRect(r, r.Width / 2))
            using (SolidBrush b = new SolidBrush(DrawUtil.WithAlpha(Palette.Text2, alpha)))
            {
                g.FillPath(b, path);
            }
        }
    }
}
