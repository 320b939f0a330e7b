using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // DoubleDotGlyph is RingGlyph's sibling in the "Double-tap window" tile: a keycap that is
    // pressed twice, the two taps shown as a filled and an outlined dot, and the double-tap window
    // as a bar between two guides. It is draggable to adjust the window (drag right = longer,
    // drag left = shorter). On hover or value change it animates the two taps, then the bar
    // settles on the current window as a fraction of the maximum.
    internal class DoubleDotGlyph : Control
    {
        // The double-tap stepper's range ends at 1000 ms, so the bar is full at 1000.
        private const int MaxValue = 1000;

        private int _value = 350;           // ms

        private bool _isDragging = false;
        private int _dragStartX = 0;
        private int _dragStartVal = 0;

        // ---- Animation ----
        private const int AnimDurationMs = 4200;
        private readonly Timer _animTimer;
        private bool _animating = false;
        private int _animStart = 0;
        private float _animProgress = 0f;
        private bool _loopHover = false;

        public bool AnimateEnabled { get; set; }

        public event EventHandler<int> ScrubChanged;

        public int Value
        {
            get { return _value; }
            set
            {
                int clamped = Math.Max(0, Math.Min(MaxValue, value));
                if (_value != clamped)
                {
                    _value = clamped;
                    // As with RingGlyph, every real change replays the full cycle.
                    if (AnimateEnabled)
                        StartAnim();
                    else
                        Invalidate();
                }
            }
        }

        public DoubleDotGlyph()
        {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true
            );

            this.Size = new Size(56, 56);
            this.Cursor = Cursors.SizeWE;

            AnimateEnabled = true;
            _animTimer = new Timer();
            _animTimer.Interval = 15;
            _animTimer.Tick += delegate { OnAnimTick(); };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _animTimer != null)
            {
                _animTimer.Stop();
                _animTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void StartAnim()
        {
            _animating = true;
            _animProgress = 0f;
            // Progress comes from elapsed TickCount, so a slow timer does not stretch the cycle.
            _animStart = Environment.TickCount;
            _animTimer.Stop();
            _animTimer.Start();
            Invalidate();
        }

        private void OnAnimTick()
        {
            if (_loopHover)
            {
                // The pointer is polled every tick, so the loop also ends when the control is
                // hidden or the pointer has already left.
                Point p = PointToClient(Cursor.Position);
                if (!Visible || !ClientRectangle.Contains(p))
                {
                    _loopHover = false;
                }
            }

            int elapsed = Environment.TickCount - _animStart;
            float t = elapsed / (float)AnimDurationMs;
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;

            _animProgress = t;

            if (t >= 1f)
            {
                // While still hovered the cycle restarts from zero.
                if (_loopHover && AnimateEnabled && Visible)
                {
                    _animStart = Environment.TickCount;
                    _animProgress = 0f;
                    _animating = true;
                    Invalidate();
                    return;
                }
                _animating = false;
                _animTimer.Stop();
            }
            Invalidate();
        }

        private float RestFraction()
        {
            // For example 350 / 1000 = 0.35 of the span between the guides.
            return (float)_value / (float)MaxValue;
        }

        // ---- Interactions ----

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            if (AnimateEnabled)
            {
                _loopHover = true;
                StartAnim();
            }
            else
            {
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Only ends the loop; the running cycle plays out.
            _loopHover = false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _isDragging = true;
                _dragStartX = e.X;
                _dragStartVal = _value;
                this.Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_isDragging)
            {
                // 12 ms per pixel from the press point, as on the hold ring.
                int newVal = _dragStartVal + (e.X - _dragStartX) * 12;

                // The subscriber receives the raw, unclamped value and applies it itself.
                if (ScrubChanged != null)
                    ScrubChanged(this, newVal);
                else
                    Value = newVal;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_isDragging)
            {
                _isDragging = false;
                this.Capture = false;
            }
        }

        // ---- Paint ----

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (var bgBrush = new SolidBrush(Palette.CardBg))
            {
                e.Graphics.FillRectangle(bgBrush, ClientRectangle);
            }
        }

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

        // ====================================================================
        //  TEST FIXTURE ACCESSORS
        // ====================================================================

        internal bool TestAnimating { get { return _animating; } }
        internal int TestAnimDurationMs { get { return AnimDurationMs; } }

        internal void TestTriggerHover()
        {
            // Plays a single cycle: the hover loop is left off.
            if (AnimateEnabled) StartAnim();
            else Invalidate();
        }

        internal void TestStopHover()
        {
            _loopHover = false;
        }
    }
}
