using System;
using System.Drawing;
using System.Windows.Forms;

namespace KeyPress
{
    // Framed single-line text field: a borderless TextBox inside a field frame (field fill, 1 px
    // border, bottom edge, accent rule while focused), a placeholder drawn while the box is empty
    // and unfocused, and an optional Simulate keycap attached inside the frame's right end. The
    // keycap is laid out here and hidden when the field is too narrow to hold it beside the text.
    internal class FramedInput : Control
    {
        private const int PadX = 8;
        private const int SimGap = 6;
        private const int SimInset = 3;
        /// <summary>
        /// The text box keeps at least this width; a narrower field hides the Simulate keycap.
        /// </summary>
        private const int MinTextWidth = 60;

        private readonly TextBox _textBox;
        private readonly CueLabel _cue;
        private readonly ToolTip _tips;
        private KeycapButton _sim;
        private Font _font;
        private bool _mono;
        private string _placeholder = "";
        private bool _simVisible;
        private bool _simEnabled;
        private bool _simShown;

        public event EventHandler TextChangedCustom;

        public TextBox InnerTextBox { get { return _textBox; } }

        public override string Text
        {
            get { return _textBox != null ? _textBox.Text : base.Text; }
            set
            {
                // Setting the box raises its TextChanged, and with it TextChangedCustom.
                if (_textBox != null) _textBox.Text = value ?? "";
                else base.Text = value;
            }
        }

        /// <summary>
        /// The cue text shown while the box is empty and unfocused.
        /// </summary>
        public string Placeholder
        {
            get { return _placeholder; }
            set
            {
                _placeholder = value ?? "";
                UpdateCue();
                _cue.Invalidate();
            }
        }

        public bool SimVisible { get { return _simVisible; } }
        public bool SimEnabled { get { return _simEnabled; } }

        public FramedInput()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.IBeam;

            _font = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
            _textBox = new TextBox();
            _textBox.BorderStyle = BorderStyle.None;
            _textBox.Font = _font;
            _textBox.TextChanged += delegate
            {
                UpdateCue();
                if (TextChangedCustom != null) TextChangedCustom(this, EventArgs.Empty);
            };
            // The frame draws its focus rule from _textBox.Focused, so both changes repaint it.
            _textBox.GotFocus += delegate { UpdateCue(); Invalidate(); };
            _textBox.LostFocus += delegate { UpdateCue(); Invalidate(); };

            _cue = new CueLabel(this);
            _tips = new ToolTip();

            Controls.Add(_cue);
            Controls.Add(_textBox);
            _cue.BringToFront();

            Size = new Size(200, 32);
            ApplyThemeColors();
            LayoutParts();
            UpdateCue();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_tips != null) _tips.Dispose();
                if (_font != null) { _font.Dispose(); _font = null; }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Hosts button inside the frame, at its own width, as the field's Simulate keycap. It
        /// stays hidden until SetSimVisible(true).
        /// </summary>
        public void AttachSimButton(KeycapButton button)
        {
            if (_sim != null) Controls.Remove(_sim);
            _sim = button;
            if (_sim != null)
            {
                _sim.Visible = false;
                Controls.Add(_sim);
                _sim.BringToFront();
            }
            LayoutParts();
        }

        public void SetSimVisible(bool visible)
        {
            _simVisible = visible;
            LayoutParts();
        }

        /// <summary>
        /// The keycap stays Enabled and clickable either way; a false value only draws it
        /// inactive, and the click handler reads SimEnabled to decide what to do.
        /// </summary>
        public void SetSimEnabled(bool enabled, string tooltip)
        {
            _simEnabled = enabled;
            if (_sim == null) return;
            _sim.Enabled = true;
            _sim.Inactive = !enabled;
            _tips.SetToolTip(_sim, tooltip ?? "");
        }

        /// <summary>
        /// Switches the box (and the placeholder) to the monospace font, used for send-keys
        /// sequences.
        /// </summary>
        public void SetMono(bool mono)
        {
            if (_mono == mono) return;
            _mono = mono;
            Font old = _font;
            _font = mono ? Palette.Mono(13f, FontStyle.Regular)
                : new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
            _textBox.Font = _font;
            _cue.Invalidate();
            if (old != null) old.Dispose();
            LayoutParts();
        }

        /// <summary>
        /// The box and frame keep the colours assigned earlier, so this must run again after
        /// Palette changes.
        /// </summary>
        public void ApplyThemeColors()
        {
            BackColor = Palette.FieldBg;
            _textBox.BackColor = Palette.FieldBg;
            _textBox.ForeColor = Palette.Text;
            _cue.Invalidate();
            if (_sim != null) _sim.Invalidate();
            Invalidate();
        }

        // ---- layout ---------------------------------------------------------

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            LayoutParts();
        }

        private void LayoutParts()
        {
            if (_textBox == null) return;
            int w = Width, h = Height;
            int right = w - PadX;
            _simShown = false;
            if (_sim != null && _simVisible)
            {
                // The keycap keeps its own width and fills the frame's height less a 3 px inset;
                // it is shown only when the text box still gets MinTextWidth beside it.
                int simW = _sim.Width;
                int simLeft = w - SimInset - simW;
                if (simLeft - SimGap - PadX >= MinTextWidth && h - 2 * SimInset > 0)
                {
                    _sim.Bounds = new Rectangle(simLeft, SimInset, simW, h - 2 * SimInset);
                    right = simLeft - SimGap;
                    _simShown = true;
                }
            }
            if (_sim != null && _sim.Visible != _simShown) _sim.Visible = _simShown;

            int textH = _textBox.PreferredHeight;
            Rectangle tr = new Rectangle(PadX, (h - textH) / 2, Math.Max(1, right - PadX), textH);
            _textBox.Bounds = tr;
            _cue.Bounds = tr;
        }

        private void UpdateCue()
        {
            if (_cue == null || _textBox == null) return;
            bool show = _placeholder.Length > 0 && _textBox.TextLength == 0 && !_textBox.Focused;
            if (_cue.Visible != show) _cue.Visible = show;
        }

        // ---- painting -------------------------------------------------------

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A click on the frame's padding puts the caret in the box.
            if (e.Button == MouseButtons.Left && Enabled) _textBox.Focus();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(Palette.FieldBg))
            {
                e.Graphics.FillRectangle(b, ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = Width, h = Height;
            if (w <= 1 || h <= 1) return;
            Color border = Enabled ? Palette.FieldBorder : DrawUtil.WithAlpha(Palette.FieldBorder, 0.4f);
            using (Pen p = new Pen(border, 1f)) g.DrawRectangle(p, 0, 0, w - 1, h - 1);
            // The edge colour overdraws the bottom of the border, and the focus rule overdraws
            // both.
            using (Pen p = new Pen(Palette.FieldEdge, 1f)) g.DrawLine(p, 0, h - 1, w - 1, h - 1);
            if (_textBox.Focused)
            {
                using (Pen p = new Pen(Palette.Accent, 2f)) g.DrawLine(p, 0, h - 1, w - 1, h - 1);
            }
        }

        // ---- test fixtures ---------------------------------------------------

        internal bool TestSimActive { get { return _simEnabled; } }
        internal KeycapButton TestSimButton { get { return _sim; } }
        internal bool TestSimButtonVisible { get { return _sim != null && _simShown; } }

        internal Rectangle TestSimButtonBounds()
        {
            // Laid out here rather than at paint time, so the bounds are current even before the
            // first paint.
            LayoutParts();
            return _sim != null ? _sim.Bounds : Rectangle.Empty;
        }

        // The placeholder, drawn over the empty box. A press on it moves focus into the box, which
        // hides it.
        private sealed class CueLabel : Control
        {
            private readonly FramedInput _owner;

            public CueLabel(FramedInput owner)
            {
                _owner = owner;
                SetStyle(ControlStyles.UserPaint
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
                SetStyle(ControlStyles.Selectable, false);
                Cursor = Cursors.IBeam;
                TabStop = false;
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (_owner.Enabled) _owner._textBox.Focus();
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                using (SolidBrush b = new SolidBrush(Palette.FieldBg))
                {
                    e.Graphics.FillRectangle(b, ClientRectangle);
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                TextRenderer.DrawText(e.Graphics, _owner._placeholder, _owner._font, ClientRectangle, Palette.Text2,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }
    }
}
