/*
 * Defines two owner-drawn WinForms controls: a round status dot and a stepper made of a minus
 * button, a numeric text field and a plus button. StepperField owns two StepperBtn children and a
 * panel that hosts a borderless TextBox. Button clicks, Enter and losing focus all end in the
 * Value setter, which clamps the value, refreshes the text and button states, and raises
 * ValueChanged only on a real change. Painted parts read Palette colors each time they paint, but
 * the panel and text box keep their colors as properties, so ApplyThemeColors must run after the
 * palette changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace KeyPress
{
    // ---- Drawn status dot -------------------------------------------------

    // Small status dot. Smooth-drawn so it stays round.

    internal class StatusDot : Control
    {
        /// <summary>
        /// Setting DotColor invalidates the control, so the next paint uses the new color.
        /// </summary>
        private Color _dotColor = Color.Gray;
        public Color DotColor
        {
            get { return _dotColor; }
            set { _dotColor = value; Invalidate(); }
        }

        public StatusDot()
        {
            // UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer put all drawing in a
            // buffered OnPaint. ResizeRedraw repaints the whole dot on resize.
            this.SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            this.Size = new Size(8, 8);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The diameter is the shorter side minus one, so the antialiased ellipse fits inside
            // the control. An 8x8 control gives a 7px circle at the top-left. On a non-square
            // control the circle stays top-left, and a side of 1px or less draws nothing.
            int d = Math.Min(this.Width, this.Height) - 1;
            if (d > 0)
            {
                using (SolidBrush b = new SolidBrush(_dotColor))
                    g.FillEllipse(b, 0, 0, d, d);
            }
        }
    }

    // ---- Drawn stepper field ----------------------------------------------

    // [-] field [+] as one button group, typed values quantized in `Step`
    // increments.

    internal class StepperField : Control
    {
        private StepperBtn _minusBtn;
        private StepperBtn _plusBtn;
        private Panel _fieldPanel;
        private TextBox _textBox;

        public event EventHandler ValueChanged;

        /// <summary>
        /// These three properties expose the Name of the inner minus button, field panel and plus
        /// button, so outer code can tell the parts apart.
        /// </summary>
        public string MinusName
        {
            get { return _minusBtn == null ? "" : _minusBtn.Name; }
            set { if (_minusBtn != null) _minusBtn.Name = value; }
        }
        public string FieldName
        {
            get { return _fieldPanel == null ? "" : _fieldPanel.Name; }
            set { if (_fieldPanel != null) _fieldPanel.Name = value; }
        }
        public string PlusName
        {
            get { return _plusBtn == null ? "" : _plusBtn.Name; }
            set { if (_plusBtn != null) _plusBtn.Name = value; }
        }

        /// <summary>
        /// The default value equals the default Maximum, so the plus button starts disabled.
        /// </summary>
        private int _value = 2000;
        public int Value
        {
            get { return _value; }
            set
            {
                // The setter clamps but does not snap to Step; only CommitText rounds. With the
                // defaults, 2500 becomes 2000. When the clamped value equals the current one,
                // nothing runs, not even the text refresh.
                int v = Math.Max(_minimum, Math.Min(_maximum, value));
                if (_value != v)
                {
                    _value = v;
                    UpdateText();
                    UpdateButtons();
                    if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
                }
            }
        }

        private int _minimum = 100;
        public int Minimum
        {
            get { return _minimum; }
            // Raising Minimum above the current value pulls the value up through the Value setter,
            // which also raises ValueChanged.
            set { _minimum = value; if (_value < _minimum) Value = _minimum; UpdateButtons(); }
        }

        private int _maximum = 2000;
        public int Maximum
        {
            get { return _maximum; }
            set { _maximum = value; if (_value > _maximum) Value = _maximum; UpdateButtons(); }
        }

        private int _step = 50;
        public int Step
        {
            get { return _step; }
            // Step is kept at 1 or more, so the modulo in CommitText never divides by zero.
            set { _step = Math.Max(1, value); }
        }

        public StepperField()
        {
            this.SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            // These starting sizes and the child bounds below match what OnLayout computes for
            // 149x30. OnLayout overwrites them whenever layout runs.
            this.Height = 30;
            this.Width = 149;

            _minusBtn = new StepperBtn("-", true);
            _minusBtn.Bounds = new Rectangle(22, 4, 22, 22);
            _minusBtn.Click += delegate { StepDown(); };

            _plusBtn = new StepperBtn("+", false);
            _plusBtn.Bounds = new Rectangle(104, 4, 22, 22);
            _plusBtn.Click += delegate { StepUp(); };

            _fieldPanel = new Panel();
            _fieldPanel.Bounds = new Rectangle(44, 2, 60, 26);
            _fieldPanel.BackColor = Palette.FieldBg;

            _textBox = new TextBox();
            _textBox.BorderStyle = BorderStyle.None;
            _textBox.TextAlign = HorizontalAlignment.Right;
            _textBox.Font = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
            _textBox.BackColor = Palette.FieldBg;
            _textBox.ForeColor = Palette.Text;
            // Enter commits the typed text. SuppressKeyPress keeps the Return key from reaching
            // the text box as a key press.
            _textBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    CommitText();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            // The panel draws the focus rule based on _textBox.Focused, so it has to repaint
            // whenever focus changes.
            _textBox.GotFocus += delegate { _fieldPanel.Invalidate(); };
            _textBox.LostFocus += delegate
            {
                // Leaving the field commits what was typed, so a value takes effect without
                // pressing Enter.
                CommitText();
                _fieldPanel.Invalidate();
            };

            _fieldPanel.Paint += new PaintEventHandler(OnFieldPanelPaint);
            _fieldPanel.Controls.Add(_textBox);

            this.Controls.Add(_minusBtn);
            this.Controls.Add(_fieldPanel);
            this.Controls.Add(_plusBtn);

            UpdateText();
            UpdateButtons();
            ApplyThemeColors();
        }

        /// <summary>
        /// Copies the current Palette colors into the panel and text box, which store them, then
        /// invalidates every painted part so it reads the palette again.
        /// </summary>
        public void ApplyThemeColors()
        {
            _fieldPanel.BackColor = Palette.FieldBg;
            _textBox.BackColor = Palette.FieldBg;
            _textBox.ForeColor = Palette.Text;
            _minusBtn.Invalidate();
            _plusBtn.Invalidate();
            _fieldPanel.Invalidate();
            this.Invalidate();
        }

        public void StepDown()
        {
            // Steps from the current value, which may be off the Step grid if it was set in code.
            // At Minimum the setter sees no change, so no event fires.
            Value = Math.Max(_minimum, _value - _step);
        }

        public void StepUp()
        {
            Value = Math.Min(_maximum, _value + _step);
        }

        private void CommitText()
        {
            int typed;
            // Invariant-culture integer parsing accepts a sign and surrounding whitespace but no
            // group separators. Text that fails to parse leaves the value unchanged.
            if (int.TryParse(_textBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out typed))
            {
                // Rounds to the nearest multiple of Step counted from Minimum, and a remainder of
                // exactly half a step rounds up. With Minimum 100 and Step 50: 1234 gives
                // remainder 34, and 68 >= 50, so the result is 1250. Below Minimum, C#'s remainder
                // takes the dividend's sign: 60 gives -40, so the result is 100. Any result
                // outside the range is then clamped by the setter.
                int remainder = (typed - _minimum) % _step;
                if (remainder != 0)
                    typed = typed - remainder + (remainder * 2 >= _step ? _step : 0);
                Value = typed;
            }
            // Always rewrites the text, so it shows the value as the control formats it. This
            // matters when parsing failed, or when the rounded value equals the current one and
            // the setter skipped its own refresh.
            UpdateText();
        }

        private void UpdateText()
        {
            if (_textBox != null)
                _textBox.Text = _value.ToString(CultureInfo.InvariantCulture);
        }

        private void UpdateButtons()
        {
            // Each button is disabled at its limit, and StepperBtn paints a disabled button
            // translucent.
            if (_minusBtn != null) _minusBtn.Enabled = _value > _minimum;
            if (_plusBtn != null) _plusBtn.Enabled = _value < _maximum;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Centers the button-field-button group. At 149x30: fieldH = min(28, 26) = 26, fieldY
            // = 2, btnY = 4 and groupW = 104, so x = 22. The minus button sits at 22, the field at
            // 44 and the plus button at 104.
            int btnW = 22;
            int fieldW = 60;
            int totalH = this.Height;
            int fieldH = Math.Min(totalH - 2, 26);
            int fieldY = (totalH - fieldH) / 2;
            int btnY = (totalH - btnW) / 2;
            int groupW = btnW + fieldW + btnW;
            int x = (this.Width - groupW) / 2;

            if (_minusBtn != null)
                _minusBtn.Bounds = new Rectangle(x, btnY, btnW, btnW);
            if (_fieldPanel != null)
                _fieldPanel.Bounds = new Rectangle(x + btnW, fieldY, fieldW, fieldH);
            if (_plusBtn != null)
                _plusBtn.Bounds = new Rectangle(x + btnW + fieldW, btnY, btnW, btnW);

            int textBoxInnerW = fieldW;
            if (_textBox != null && _fieldPanel != null)
            {
                int textH = _textBox.PreferredHeight;
                int textY = (_fieldPanel.Height - textH) / 2;
                // The text box starts 4px in and is 28px narrower than the field, 32px at the
                // default width. This leaves room on the right for the "ms" suffix the panel
                // paints.
                _textBox.Bounds = new Rectangle(4, textY, textBoxInnerW - 28, textH);
            }
        }

        /// <summary>
        /// Draws the border, then the bottom edge line over it, then the unit suffix, and last the
        /// 2px focus rule, so the focus rule covers the edge line.
        /// </summary>
        private void OnFieldPanelPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int w = _fieldPanel.Width;
            int h = _fieldPanel.Height;

            using (Pen borderPen = new Pen(Palette.FieldBorder, 1f))
                g.DrawRectangle(borderPen, 0, 0, w - 1, h - 1);
            using (Pen edgePen = new Pen(Palette.FieldEdge, 1f))
                g.DrawLine(edgePen, 0, h - 1, w - 1, h - 1);

            // "ms" suffix
            using (Font unitFont = new Font("Segoe UI", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                // The suffix box is 18px wide and ends 4px before the right edge, so it spans 38
                // to 56 in a 60px field, past the text box, which ends at 36.
                Rectangle unitRect = new Rectangle(w - 22, 0, 18, h);
                TextRenderer.DrawText(g, "ms", unitFont, unitRect, Palette.Text2, flags);
            }

            // Accent 2px bottom rule when focused
            if (_textBox != null && _textBox.Focused)
            {
                using (Pen focusPen = new Pen(Palette.Accent, 2f))
                    g.DrawLine(focusPen, 0, h - 1, w - 1, h - 1);
            }
        }

        /// <summary>
        /// Fills with Palette.CardBg rather than BackColor, so the area around the group matches
        /// the card behind it.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(Palette.CardBg))
                e.Graphics.FillRectangle(b, this.ClientRectangle);
        }

        /// <summary>
        /// Adds no drawing of its own; what shows comes from the background fill and the child
        /// controls.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        /// <summary>
        /// A half-rounded button. _isLeft picks which outer corners are rounded, and the edge that
        /// meets the field stays square so the three parts read as one group. The _hover and
        /// _pressed flags choose the background shade.
        /// </summary>
        private sealed class StepperBtn : Control
        {
            private bool _isLeft;
            private bool _hover;
            private bool _pressed;

            public StepperBtn(string text, bool isLeft)
            {
                this.Text = text;
                _isLeft = isLeft;
                this.SetStyle(ControlStyles.UserPaint
                    | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
                this.Cursor = Cursors.Hand;
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                _hover = true;
                Invalidate();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                _hover = false;
                // Leaving also clears the pressed state, so dragging out while the button is held
                // does not leave it shaded.
                _pressed = false;
                Invalidate();
                base.OnMouseLeave(e);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                // The pressed shade appears only for the left mouse button and only while the
                // button is enabled.
                if (e.Button == MouseButtons.Left && this.Enabled)
                {
                    _pressed = true;
                    Invalidate();
                }
                base.OnMouseDown(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (_pressed)
                {
                    _pressed = false;
                    Invalidate();
                }
                base.OnMouseUp(e);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                using (SolidBrush b = new SolidBrush(Palette.CardBg))
                    e.Graphics.FillRectangle(b, this.ClientRectangle);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Rectangle rect = new Rectangle(0, 0, this.Width - 1, this.Height - 1);
                // Pressed takes precedence over hover and uses a larger blend amount, 0.18 against
                // 0.10, than hover.
                Color bg = _pressed ? Palette.Blend(Palette.BtnBg, Palette.Text, 0.18f)
                    : (_hover ? Palette.Blend(Palette.BtnBg, Palette.Text, 0.10f) : Palette.BtnBg);
                Color borderCol = Palette.ControlBorder;
                Color fgCol = Palette.Text;
                if (!this.Enabled)
                {
                    // A disabled button draws its background, border and glyph with alpha 102 over
                    // the CardBg fill from OnPaintBackground.
                    bg = Color.FromArgb(102, bg.R, bg.G, bg.B);
                    borderCol = Color.FromArgb(102, borderCol.R, borderCol.G, borderCol.B);
                    fgCol = Color.FromArgb(102, fgCol.R, fgCol.G, fgCol.B);
                }
                // The rect is one pixel smaller than the control, so the 1px outline stays inside.
                // With r = 6 the corner arcs are 12px boxes, which fit the 22px button.
                int r = 6;
                using (GraphicsPath path = new GraphicsPath())
                {
                    if (_isLeft)
                    {
                        path.AddArc(rect.X, rect.Y, r * 2, r * 2, 180, 90);
                        path.AddLine(rect.X + r, rect.Y, rect.Right, rect.Y);
                        path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom);
                        path.AddLine(rect.Right, rect.Bottom, rect.X + r, rect.Bottom);
                        path.AddArc(rect.X, rect.Bottom - r * 2, r * 2, r * 2, 90, 90);
                        path.CloseFigure();
                    }
                    else
                    {
                        path.AddLine(rect.X, rect.Y, rect.Right - r, rect.Y);
                        path.AddArc(rect.Right - r * 2, rect.Y, r * 2, r * 2, 270, 90);
                        path.AddArc(rect.Right - r * 2, rect.Bottom - r * 2, r * 2, r * 2, 0, 90);
                        path.AddLine(rect.Right - r, rect.Bottom, rect.X, rect.Bottom);
                        path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
                        path.CloseFigure();
                    }
                    using (SolidBrush brush = new SolidBrush(bg))
                        g.FillPath(brush, path);
                    using (Pen pen = new Pen(borderCol, 1f))
                        g.DrawPath(pen, path);
                }
                using (Font font = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel))
                {
                    TextRenderer.DrawText(g, this.Text, font, new Rectangle(0, 0, this.Width, this.Height),
                        fgCol, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }
    }
}
