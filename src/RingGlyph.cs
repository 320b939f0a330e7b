/*
 * Draws a small animated keycap icon whose ring shows Value as a fraction of Maximum, and turns
 * horizontal mouse drags into hold-time changes. A drag goes either through the Value setter or
 * out through the ScrubChanged event. A Value change or a mouse enter starts a timed pass on a
 * WinForms timer, whose ticks advance _animProgress and invalidate the control. OnPaint reads
 * _animProgress and RestFraction to place the lifting keycap, the growing hold bar and the ring
 * arc, and falls back to the static rest frame once _animating is false. The static DrawRing
 * routine paints a standalone progress ring for other callers and uses none of the control's
 * state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace KeyPress
{
    // RingGlyph paints a keycap with a down arrow and a hold ring, and is draggable
    // to adjust the Hold value (drag right = longer, drag left = shorter). On hover
    // or value change it animates: the keycap lifts, the hold bar grows and the ring
    // fills, then settles on the current Hold as a fraction of the configured maximum.
    internal class RingGlyph : Control
    {
        /// <summary>
        /// Hold time in milliseconds; the Value setter keeps it within 0 to _maximum, and
        /// RestFraction divides it by _maximum to get the ring fill.
        /// </summary>
        protected int _value = 2000;        // ms
        private int _maximum = 2000;        // ms (configured max)
        private Color _ringColor = Color.Empty; // empty = use Palette.Hold

        /// <summary>
        /// Drag state is set on left-button down and cleared on mouse up; each move works from the
        /// press X and the value at press, so the result depends only on total distance from the
        /// press point and never accumulates per move.
        /// </summary>
        private bool _isDragging = false;
        private int _dragStartX = 0;
        private int _dragStartVal = 0;

        // ---- Animation ----
        protected virtual int AnimDurationMs { get { return 3200; } }
        private readonly Timer _animTimer;
        protected bool _animating = false;
        /// <summary>
        /// _animStart is Environment.TickCount at the start of the current pass; _animTicks counts
        /// timer ticks and is read by TestAnimTicks.
        /// </summary>
        private int _animStart = 0;
        private int _animTicks = 0;
        protected float _animProgress = 0f;
        /// <summary>
        /// Makes a finished pass restart while the pointer stays over the control; mouse enter sets
        /// it, and mouse leave or a tick that finds the cursor outside clears it.
        /// </summary>
        private bool _loopHover = false;

        public bool AnimateEnabled { get; set; }

        /// <summary>
        /// Raised during a drag with the raw, unclamped candidate value; while anything is
        /// subscribed, the drag leaves Value untouched and the handler decides what to store.
        /// </summary>
        public event EventHandler<int> ScrubChanged;

        public int Value
        {
            get { return _value; }
            set
            {
                // Clamp first, then compare, so an out-of-range assignment that lands on the
                // current value does nothing: with _maximum 2000, setting 5000 stores 2000.
                int clamped = Math.Max(0, Math.Min(_maximum, value));
                if (_value != clamped)
                {
                    _value = clamped;
                    // Invariant culture keeps the decimal separator a dot, so 1500 becomes "1.5s".
                    _centerText = string.Format(CultureInfo.InvariantCulture, "{0:0.0}s", _value / 1000f);
                    // A change either restarts the animation from zero or just repaints the rest
                    // frame.
                    if (AnimateEnabled)
                        StartAnim();
                    else
                        Invalidate();
                }
            }
        }

        public int Maximum
        {
            get { return _maximum; }
            set
            {
                // Zero or negative maxima are ignored.
                if (value > 0 && _maximum != value)
                {
                    _maximum = value;
                    Invalidate();
                }
            }
        }

        public Color RingColor
        {
            get { return _ringColor.IsEmpty ? Palette.Hold : _ringColor; }
            set { _ringColor = value; Invalidate(); }
        }

        // arbitrary caption (kept for API compatibility; ignored for the ring glyph)
        private string _centerText = "2.0s";
        public string CenterText
        {
            get { return _centerText; }
            set { _centerText = value; Invalidate(); }
        }

        public RingGlyph()
        {
            // Double buffering with all painting in WM_PAINT keeps the timer-driven repaints from
            // flickering; ResizeRedraw repaints on every size change.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true
            );

            this.Size = new Size(56, 56);
            this.Cursor = Cursors.SizeWE; // Horizontal resize cursor

            AnimateEnabled = true;
            // A WinForms timer ticks on the UI thread, so OnAnimTick can read the cursor, change
            // state and call Invalidate directly.
            _animTimer = new Timer();
            _animTimer.Interval = 15; // ~67 FPS
            _animTimer.Tick += delegate { OnAnimTick(); };
        }

        /// <summary>
        /// Stops and releases the animation timer together with the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _animTimer != null)
            {
                _animTimer.Stop();
                _animTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Restarts a pass from progress 0 at the current tick count; stopping before starting
        /// resets a running timer, so repeated calls never run two timers.
        /// </summary>
        private void StartAnim()
        {
            _animating = true;
            _animProgress = 0f;
            _animStart = Environment.TickCount;
            _animTimer.Stop();
            _animTimer.Start();
            Invalidate();
        }

        private void OnAnimTick()
        {
            // Looping is re-checked every tick against the real cursor position, so hiding the
            // control or moving the pointer out ends the loop at the next tick, not only through
            // OnMouseLeave.
            if (_loopHover)
            {
                Point p = PointToClient(Cursor.Position);
                if (!Visible || !ClientRectangle.Contains(p))
                {
                    _loopHover = false;
                }
            }

            _animTicks++;
            // Progress comes from elapsed wall-clock time, not tick count, so slow ticks skip
            // frames instead of stretching the pass: with the 3200 ms default, 800 ms elapsed
            // gives t = 0.25. A negative difference is clamped to 0.
            int elapsed = Environment.TickCount - _animStart;
            float t = elapsed / (float)AnimDurationMs;
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;

            _animProgress = t;

            // At the end of a pass, a still-hovered, visible, enabled control starts the next pass
            // at once; otherwise the timer stops and _animating drops, which makes OnPaint draw
            // the exact rest frame.
            if (t >= 1f)
            {
                if (_loopHover && AnimateEnabled && Visible)
                {
                    _animStart = Environment.TickCount;
                    _animTicks = 0;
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

        /// <summary>
        /// Ring fill at rest: 1500 of 2000 gives 0.75.
        /// </summary>
        protected float RestFraction()
        {
            if (_maximum <= 0) return 0f;
            return (float)_value / (float)_maximum;
        }

        // ---- Interactions ----

        protected override void OnMouseEnter(EventArgs e)
        {
            // Entering starts a looping pass when animation is on; otherwise it only repaints.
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
            // Only clears the loop flag: the running pass still finishes, and the timer then stops
            // on its own.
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
                // Capturing the mouse keeps move and up events arriving when the drag leaves the
                // control's bounds.
                this.Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_isDragging)
            {
                int deltaX = e.X - _dragStartX;
                // Each horizontal pixel is worth 12 ms: from 1000, a drag 50 px right gives 1600
                // and 100 px left gives -200, which the Value setter clamps to 0 but a
                // ScrubChanged handler receives as is.
                int msDelta = deltaX * 12;
                int newVal = _dragStartVal + msDelta;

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

        // ====================================================================
        //  RING PAINT ROUTINE (internal static for preview cards and the glyph)
        // ====================================================================

        internal static void DrawRing(Graphics g, Rectangle bounds, float fraction, Color color, string centerText, Font centerFont, bool anticlockwise)
        {
            // Draws nothing for a null Graphics or empty bounds; the Graphics state is saved and
            // restored, so the caller's smoothing mode is left as it was.
            if (g == null) return;
            if (bounds.Width <= 0 || bounds.Height <= 0) return;

            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // thick ring (max(3, min(w,h)/14))
            float thickness = Math.Max(3, Math.Min(bounds.Width, bounds.Height) / 14);

            // Worked for a 56 by 56 box: thickness max(3, 56/14) = 4 and radius 28 - 4 = 24, so
            // the pen's outer edge sits 2 px inside the bounds. Integer division gives every box
            // smaller than 56 px the 3 px minimum.
            int radius = Math.Min(bounds.Width, bounds.Height) / 2 - (int)thickness;
            if (radius < 1) radius = 1;

            int cx = bounds.X + bounds.Width / 2;
            int cy = bounds.Y + bounds.Height / 2;

            Rectangle ringRect = new Rectangle(cx - radius, cy - radius, radius * 2, radius * 2);

            // 1. Draw track (color at 22% alpha)
            Color trackColor = Color.FromArgb(56, color.R, color.G, color.B);
            using (Pen trackPen = new Pen(trackColor, thickness))
            {
                g.DrawEllipse(trackPen, ringRect);
            }

            // 2. Draw value arc (clamped to 0..1, sweep deg = fraction*360f)
            float clampedFraction = fraction;
            if (clampedFraction < 0f) clampedFraction = 0f;
            if (clampedFraction > 1f) clampedFraction = 1f;

            float sweepDeg = clampedFraction * 360f;

            if (sweepDeg > 0f)
            {
                using (Pen arcPen = new Pen(color, thickness))
                {
                    arcPen.StartCap = LineCap.Round;
                    arcPen.EndCap = LineCap.Round;

                    float startAngle = -90f; // start at 12 o'clock
                    // GDI+ angles run clockwise, so anticlockwise negates the sweep: a fraction of
                    // 0.25 runs from 12 o'clock to 9 o'clock instead of 3.
                    float sweepAngle = anticlockwise ? -sweepDeg : sweepDeg;
                    g.DrawArc(arcPen, ringRect, startAngle, sweepAngle);
                }
            }

            // 3. Draw center text if provided
            if (!String.IsNullOrEmpty(centerText) && centerFont != null)
            {
                var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                // Text is centred on the whole bounds in Palette.Text, whatever the ring colour.
                TextRenderer.DrawText(g, centerText, centerFont, bounds, Palette.Text, flags);
            }

            g.Restore(state);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The card colour fills the whole client area, so the icon always sits on an opaque
            // background.
            using (var bgBrush = new SolidBrush(Palette.CardBg))
            {
                e.Graphics.FillRectangle(bgBrush, ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // baseState undoes ApplyScale and every later transform at the end of painting.
            GraphicsState baseState = g.Save();

            // All coordinates below are fixed numbers drawn under the transform
            // KeycapLogo.ApplyScale sets for the current Width and Height.
            KeycapLogo.ApplyScale(g, Width, Height);

            // ---- Rest state ----
            float rest = RestFraction();

            // ---- Animation progress ----
            float progress = _animating ? KeycapLogo.Clamp01(_animProgress) : 1f;

            // ---- Phase offsets / fills ----
            float capLift = 2.4f * KeycapLogo.Trapezoid(progress, 0.04f, 0.08f, 0.72f, 0.8f);
            // Phase plan over progress 0..1: the keycap lift is 2.4 times a trapezoid weight with
            // breakpoints 0.04, 0.08, 0.72 and 0.8; the bar and ring grow during the first 72%,
            // and the last 28% moves the ring from full toward rest.
            float barGrow = KeycapLogo.EaseOut(progress / 0.72f);
            float arcFill;
            // Worked at rest 0.5: before 0.72 the ring follows EaseOut(progress / 0.72); at
            // progress 0.86 it is 1 + (0.5 - 1) * EaseOut(0.5), a point between full and rest.
            if (progress < 0.72f)
                arcFill = KeycapLogo.EaseOut(progress / 0.72f);
            else
                arcFill = 1f + (rest - 1f) * KeycapLogo.EaseOut((progress - 0.72f) / 0.28f);
            // Outside an animation every phase is pinned to the rest frame, so an ordinary repaint
            // never shows a half-grown bar.
            if (!_animating)
            {
                capLift = 0f;
                barGrow = 1f;
                arcFill = rest;
            }

            // ---- Colors from the theme ----
            Color ringColor = RingColor;    // arrow + hold bar + ring
            Color inkColor = Palette.Ink;     // cap border + base stroke
            Color capFill = Palette.Key;      // cap fill

            // ---- 1. Keycap with a down arrow on it ----
            GraphicsState capState = g.Save();
            g.TranslateTransform(0f, capLift);   // keycap and arrow lift together

            using (GraphicsPath capPath = KeycapLogo.RoundRect(8f, 8f, 22f, 22f, 4f))
            using (SolidBrush fillBrush = new SolidBrush(capFill))
            using (Pen borderPen = new Pen(inkColor, 1.8f))
            {
                g.FillPath(fillBrush, capPath);
                g.DrawPath(borderPen, capPath);
            }

            // thick base edge of the cap
            using (Pen basePen = new Pen(inkColor, 2.6f))
            {
                basePen.StartCap = LineCap.Round;
                basePen.EndCap = LineCap.Round;
                g.DrawLine(basePen, 10f, 28.6f, 28f, 28.6f);
            }
            using (Pen arrowPen = new Pen(ringColor, 2f))
            {
                arrowPen.StartCap = LineCap.Round;
                arrowPen.EndCap = LineCap.Round;
                arrowPen.LineJoin = LineJoin.Round;
                // Arrow shaft, then the two head strokes meeting at (19, 21.4), in the ring
                // colour.
                g.DrawLine(arrowPen, 19f, 13f, 19f, 21f);
                g.DrawLine(arrowPen, 15.2f, 17.6f, 19f, 21.4f);
                g.DrawLine(arrowPen, 19f, 21.4f, 22.8f, 17.6f);
            }

            // Restoring here keeps the lift off the guides, bar and ring drawn next.
            g.Restore(capState);

            // ---- 2. Dashed width guides ----
            KeycapLogo.DashedGuide(g, 19f, 32f, 52f);
            KeycapLogo.DashedGuide(g, 47f, 32f, 52f);

            // ---- 3. Hold bar grows underneath ----
            using (Pen holdPen = new Pen(ringColor, 2.4f))
            {
                holdPen.StartCap = LineCap.Round;
                holdPen.EndCap = LineCap.Round;
                // barGrow, pinned to 1 at rest, sets how much of the hold bar GrowLine draws.
                KeycapLogo.GrowLine(g, holdPen, 24f, 42f, 46f, barGrow);
            }

            // ---- 4. Direction triangles -- filled
            using (SolidBrush holdBrush = new SolidBrush(ringColor))
            {
                KeycapLogo.Triangle(g, holdBrush, 19f, 46f, 26f, 42f, 50f);
                KeycapLogo.Triangle(g, holdBrush, 47f, 46f, 40f, 42f, 50f);
            }

            // ---- 5. Hold ring ----
            RectangleF ringRect = new RectangleF(40f, 12f, 14f, 14f);

            // faint track (ink-2 at 25%)
            using (Pen trackPen = new Pen(KeycapLogo.WithAlpha(Palette.Text2, 0.25f), 3f))
            {
                g.DrawEllipse(trackPen, ringRect);
            }

            // The ring fills to full while animating, then settles on the
            // value/maximum ratio.
            float arcFrac = KeycapLogo.Clamp01(arcFill);
            // Fractions at or below 0.001 skip the arc, so a zero value shows only the faint
            // track.
            if (arcFrac > 0.001f)
            {
                using (Pen markerPen = new Pen(ringColor, 3f))
                {
                    markerPen.StartCap = LineCap.Round;
                    markerPen.EndCap = LineCap.Round;
                    // The arc always runs clockwise from 12 o'clock.
                    g.DrawArc(markerPen, ringRect, -90f, arcFrac * 360f);
                }
            }

            g.Restore(baseState);
        }

        // ====================================================================
        //  TEST FIXTURE ACCESSORS
        // ====================================================================

        internal bool TestAnimating { get { return _animating; } }
        internal int TestAnimTicks { get { return _animTicks; } }
        internal int TestAnimDurationMs { get { return AnimDurationMs; } }

        /// <summary>
        /// Starts a single pass without setting _loopHover, so it ends after one duration unless a
        /// real mouse enter set the loop flag.
        /// </summary>
        internal void TestTriggerHover()
        {
            if (AnimateEnabled) StartAnim();
            else Invalidate();
        }

        internal void TestStopHover()
        {
            // Ends looping the way OnMouseLeave does: the current pass still runs to completion.
            _loopHover = false;
        }
    }
}
