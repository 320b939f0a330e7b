/*
 * A numeric stepper control that holds a wait time in milliseconds, draws itself entirely in
 * OnPaint, and switches between a stepping mode and a text-entry mode. The mouse handlers share
 * hover and pressed flags through ComputeLayout, which splits the width into a plus button on the
 * left, a value area in the middle and a minus button on the right. BeginEdit starts text entry,
 * OnKeyPress feeds it digits, and it ends through CommitEdit on Enter or focus loss, or through
 * Escape. Every change goes through the Value setter, which clamps the number and raises
 * ValueChanged only when it actually differs. Internal Test members drive the edit path without
 * real input.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace KeyPress
{
    // LCD-style stepper for a wait value in milliseconds. One control
    // owns its dark display plus a [+] button and a [-] button.
    // Buttons, Up/Down and numpad +/- step by 100 ms, with the value
    // clamped to [0, 10000]. Clicking the value or pressing
    // Enter/Space edits it like a tiny keypad.
    internal class LcdWaitStepper : Control
    {
        /// <summary>
        /// The bounds are enforced only in the Value setter; StepUp, StepDown and CommitEdit all
        /// pass through it.
        /// </summary>
        private const int Minimum = 0;
        private const int Maximum = 10000;
        private const int StepSize = 100;
        private const int ButtonWidth = 28;

        private bool _plusHover, _minusHover;
        private bool _plusPressed, _minusPressed;
        private bool _editing;

        private Font _font;

        /// <summary>
        /// Set directly rather than through Value, so no ValueChanged is raised at construction.
        /// </summary>
        private int _value = 700;
        /// <summary>
        /// Holds the typed digits only while _editing is true; CommitEdit and Escape reset it to
        /// empty.
        /// </summary>
        private string _editBuffer = "";

        public event EventHandler ValueChanged;

        public int Value
        {
            get { return _value; }
            set
            {
                // Clamps before comparing, so at 10000 a StepUp asks for 10100, gets 10000, finds
                // no change, and neither repaints nor raises the event.
                int v = value;
                if (v < Minimum) { v = Minimum; }
                if (v > Maximum) { v = Maximum; }
                if (_value != v)
                {
                    _value = v;
                    Invalidate();
                    if (ValueChanged != null) { ValueChanged(this, EventArgs.Empty); }
                }
            }
        }

        public LcdWaitStepper()
        {
            // Selectable lets the Focus calls below succeed; the paint styles route all drawing
            // through the buffered OnPaintBackground and OnPaint overrides.
            SetStyle(ControlStyles.UserPaint
                     | ControlStyles.ResizeRedraw
                     | ControlStyles.Selectable
                     | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 30;
            Width = 160;
            TabStop = true;
            Cursor = Cursors.Hand;
            // The control owns this font and releases it in Dispose.
            _font = Palette.Mono(12.5f, FontStyle.Bold);
        }

        protected override void Dispose(bool disposing)
        {
            // Nulling the field makes a second Dispose call harmless.
            if (disposing && _font != null) { _font.Dispose(); _font = null; }
            base.Dispose(disposing);
        }

        private void ComputeLayout(out Rectangle plus, out Rectangle value, out Rectangle minus)
        {
            // At the default 160 px width: plus covers 0 to 28, value covers 28 to 132 (104 wide),
            // minus covers 132 to 160. Below 56 px the value width becomes zero or negative.
            int w = Width;
            int h = Height;
            plus = new Rectangle(0, 0, ButtonWidth, h);
            minus = new Rectangle(w - ButtonWidth, 0, ButtonWidth, h);
            value = new Rectangle(ButtonWidth, 0, w - 2 * ButtonWidth, h);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Rectangle plus, value, minus;
            ComputeLayout(out plus, out value, out minus);
            bool ph = plus.Contains(e.Location);
            bool mh = minus.Contains(e.Location);
            // Repaints only when the hovered button changes, not on every mouse move.
            if (ph != _plusHover || mh != _minusHover)
            {
                _plusHover = ph;
                _minusHover = mh;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _plusHover = false;
            _minusHover = false;
            // Clearing the pressed flags here means that dragging off the control and releasing
            // never fires a step.
            _plusPressed = false;
            _minusPressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) { return; }
            Rectangle plus, value, minus;
            ComputeLayout(out plus, out value, out minus);
            if (plus.Contains(e.Location))
            {
                // Pressing takes keyboard focus and only marks the button; the step itself happens
                // in OnMouseUp.
                Focus();
                _plusPressed = true;
                Invalidate();
                return;
            }
            if (minus.Contains(e.Location))
            {
                Focus();
                _minusPressed = true;
                Invalidate();
                return;
            }
            // A click into a running edit keeps the digits typed so far.
            if (value.Contains(e.Location) && !_editing)
            {
                BeginEdit();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Rectangle plus, value, minus;
            ComputeLayout(out plus, out value, out minus);
            // Steps only when the release lands inside the same button that was pressed; releasing
            // elsewhere cancels the press.
            if (_plusPressed)
            {
                _plusPressed = false;
                if (plus.Contains(e.Location)) { StepUp(); }
                Invalidate();
            }
            if (_minusPressed)
            {
                _minusPressed = false;
                if (minus.Contains(e.Location)) { StepDown(); }
                Invalidate();
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // Leaving the control keeps the typed value instead of discarding it.
            if (_editing) { CommitEdit(); }
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Arrow keys reach OnKeyDown instead of moving focus.
            switch (keyData)
            {
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // While editing, only Return and Escape are handled here; digits and Backspace arrive
            // through OnKeyPress. Left and Right are accepted as input keys but fall through to
            // the base class.
            if (_editing)
            {
                if (e.KeyCode == Keys.Return)
                {
                    CommitEdit();
                    e.Handled = true;
                    // SuppressKeyPress stops Enter's character from also reaching OnKeyPress.
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Escape)
                {
                    _editing = false;
                    _editBuffer = "";
                    Invalidate();
                    e.Handled = true;
                    return;
                }
            }
            else
            {
                // Keys.Add and Keys.Subtract are the numpad plus and minus keys.
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Add)
                {
                    StepUp();
                    e.Handled = true;
                    return;
                }
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Subtract)
                {
                    StepDown();
                    e.Handled = true;
                    return;
                }
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
                {
                    BeginEdit();
                    e.Handled = true;
                    return;
                }
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (_editing)
            {
                // Because Handled is set below, characters that are neither a digit nor Backspace
                // are swallowed while editing.
                if (char.IsDigit(e.KeyChar))
                {
                    // The five-digit cap still allows 99999, which the Value setter later clamps
                    // to 10000.
                    if (_editBuffer.Length < 5) { _editBuffer += e.KeyChar; }
                    Invalidate();
                }
                else if (e.KeyChar == (char)8)
                {
                    if (_editBuffer.Length > 0) { _editBuffer = _editBuffer.Substring(0, _editBuffer.Length - 1); }
                    Invalidate();
                }
                e.Handled = true;
                return;
            }
            base.OnKeyPress(e);
        }

        private void BeginEdit()
        {
            _editing = true;
            // Seeding the buffer with the current value lets Backspace trim it instead of starting
            // from blank.
            _editBuffer = _value.ToString(CultureInfo.InvariantCulture);
            Focus();
            Invalidate();
        }

        private void CommitEdit()
        {
            int parsed;
            // An empty buffer leaves Value unchanged; leading zeros parse normally, so "0700"
            // gives 700.
            if (_editBuffer.Length > 0 && int.TryParse(_editBuffer, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                Value = parsed;
            }
            _editing = false;
            _editBuffer = "";
            Invalidate();
        }

        public void StepUp() { Value = _value + StepSize; }
        public void StepDown() { Value = _value - StepSize; }

        /// <summary>
        /// These internal members expose and drive edit state without mouse or keyboard input.
        /// </summary>
        internal bool TestEditing { get { return _editing; } }
        internal string TestEditBuffer { get { return _editBuffer; } }
        internal void TestBeginEdit() { BeginEdit(); }

        internal void TestEditType(string s)
        {
            BeginEdit();
            // Clears the seeded value so the given string replaces it rather than appending to it.
            _editBuffer = "";
            if (s != null)
            {
                // Routing through OnKeyPress applies the same filtering and cap as typing, so
                // "12a3" leaves the buffer "123".
                for (int i = 0; i < s.Length; i++) { OnKeyPress(new KeyPressEventArgs(s[i])); }
            }
        }

        internal void TestCommit() { CommitEdit(); }
        /// <summary>
        /// Does the same as pressing Escape while editing.
        /// </summary>
        internal void TestCancel() { _editing = false; _editBuffer = ""; Invalidate(); }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Filling with the parent's colour makes the corners outside the rounded outline blend
            // into the surroundings.
            Color bg = Parent != null ? Parent.BackColor : Palette.CardBg;
            using (SolidBrush b = new SolidBrush(bg))
            {
                e.Graphics.FillRectangle(b, ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel smaller than the control, so the rounded outline fits inside the client
            // area.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) { return; }
            Rectangle plus, valueR, minus;
            ComputeLayout(out plus, out valueR, out minus);

            using (GraphicsPath path = DrawUtil.RoundRect(r, 3))
            {
                // Key cap behind everything.
                using (SolidBrush b = new SolidBrush(Palette.Key))
                {
                    g.FillPath(b, path);
                }

                // The clip keeps every fill inside the rounded shape; the state is restored before
                // drawing the outline and dividers.
                GraphicsState state = g.Save();
                g.SetClip(path);

                using (SolidBrush lb = new SolidBrush(Palette.Lcd))
                {
                    g.FillRectangle(lb, valueR);
                }

                // Pressed takes precedence over hover; Color.Empty means no fill, so the key cap
                // shows through.
                Color plusFill = _plusPressed ? Palette.Accent
                    : (_plusHover ? Palette.KeyHover : Color.Empty);
                if (!plusFill.IsEmpty)
                {
                    using (SolidBrush b = new SolidBrush(plusFill))
                    {
                        g.FillRectangle(b, plus);
                    }
                }
                Color minusFill = _minusPressed ? Palette.Accent
                    : (_minusHover ? Palette.KeyHover : Color.Empty);
                if (!minusFill.IsEmpty)
                {
                    using (SolidBrush b = new SolidBrush(minusFill))
                    {
                        g.FillRectangle(b, minus);
                    }
                }

                // Subtle engraved shadow along the top padding.
                Rectangle shadow = new Rectangle(valueR.X, valueR.Y, valueR.Width, 4);
                // Guards against the non-positive width that narrow layouts produce.
                if (shadow.Width > 0 && shadow.Height > 0)
                {
                    using (LinearGradientBrush sb = new LinearGradientBrush(
                               shadow, Color.FromArgb(140, 0, 0, 0), Color.FromArgb(0, 0, 0, 0),
                               LinearGradientMode.Vertical))
                    {
                        g.FillRectangle(sb, shadow);
                    }
                }

                // Drawn last inside the clip, so it covers both the LCD fill and the top shadow in
                // the value area.
                if (_editing)
                {
                    // Indicate edit mode with a dark amber wash behind the value.
                    using (SolidBrush eb = new SolidBrush(Color.FromArgb(42, 22, 8)))
                    {
                        g.FillRectangle(eb, valueR);
                    }
                }

                g.Restore(state);

                using (Pen p = new Pen(Palette.Ink, 1.5f))
                {
                    g.DrawPath(p, path);
                }
                using (Pen p = new Pen(Palette.Ink, 1.5f))
                {
                    // Divider lines sit on the inner edges of the two buttons.
                    g.DrawLine(p, plus.Right, 0, plus.Right, Height);
                    g.DrawLine(p, minus.Left, 0, minus.Left, Height);
                }
            }

            // Button glyphs
            DrawButtonText(g, plus, "+", _plusPressed ? Palette.OnAccent : Palette.Text);
            DrawButtonText(g, minus, "–", _minusPressed ? Palette.OnAccent : Palette.Text);

            // LCD value (display text is ASCII, so no & escaping needed).
            string display = _editing ? _editBuffer : ("wait " + _value.ToString(CultureInfo.InvariantCulture) + " ms");
            TextRenderer.DrawText(g, display, _font, valueR, Palette.LcdInk,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // Edit-mode cursor bar at the right edge of the text.
            if (_editing && Focused)
            {
                Size ts = TextRenderer.MeasureText(g, display, _font);
                // Because the text is centred, its right edge is at X + (width + textWidth) / 2.
                // With X 28, width 104 and a 30 px text, the bar is drawn at 28 + 67 + 1 = 96.
                int cx = valueR.X + (valueR.Width + ts.Width) / 2 + 1;
                int cy = valueR.Y + valueR.Height / 2;
                using (Pen p = new Pen(Palette.LcdInk, 1f))
                {
                    g.DrawLine(p, cx, cy - 7, cx, cy + 7);
                }
            }
            else if (Focused)
            {
                // Focus ring when stepping (not editing) the value.
                Rectangle ring = new Rectangle(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4);
                using (GraphicsPath rp = DrawUtil.RoundRect(ring, 2))
                using (Pen p = new Pen(Palette.Accent, 2f))
                {
                    g.DrawPath(p, rp);
                }
            }
        }

        private void DrawButtonText(Graphics g, Rectangle rect, string text, Color color)
        {
            // A new font is created and disposed on every call, once per glyph on each paint.
            using (Font f = new Font("Segoe UI", 15f, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                TextRenderer.DrawText(g, text, f, rect, color,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
