using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // Drawn replacement for a drop-down list: a framed field showing the selected item and a
    // chevron. A click opens the item list below it. SelectedIndexChanged is raised only when the
    // user or the SelectedIndex setter changes the index; SetItems and SelectIndexSilent never
    // raise it.
    internal class DropdownBox : Control
    {
        private readonly List<string> _items = new List<string>();
        private int _selectedIndex = -1;
        private bool _hover;
        private bool _open;
        private Font _font;
        private ContextMenuStrip _menu;

        public event EventHandler SelectedIndexChanged;

        /// <summary>
        /// A read-only view of the items; SetItems replaces them.
        /// </summary>
        public IList<string> Items
        {
            get { return _items.AsReadOnly(); }
        }

        /// <summary>
        /// -1 means no selection. An index outside the items also becomes -1. A real change
        /// raises SelectedIndexChanged, after the repaint is queued.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (SetIndex(value) && SelectedIndexChanged != null)
                    SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        public DropdownBox()
        {
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.Selectable
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            _font = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
            Cursor = Cursors.Hand;
            TabStop = true;
            Height = 30;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_menu != null) { _menu.Dispose(); _menu = null; }
                if (_font != null) { _font.Dispose(); _font = null; }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Replaces the items and selects selectedIndex (-1 for none) without raising
        /// SelectedIndexChanged, so refilling the list never looks like a user's pick.
        /// </summary>
        public void SetItems(IList<string> items, int selectedIndex)
        {
            _items.Clear();
            if (items != null)
            {
                foreach (string s in items) _items.Add(s ?? "");
            }
            _selectedIndex = -1;
            SetIndex(selectedIndex);
            Invalidate();
        }

        /// <summary>
        /// Selects index without raising SelectedIndexChanged.
        /// </summary>
        public void SelectIndexSilent(int index)
        {
            SetIndex(index);
        }

        private bool SetIndex(int index)
        {
            if (index < 0 || index >= _items.Count) index = -1;
            if (_selectedIndex == index) return false;
            _selectedIndex = index;
            Invalidate();
            return true;
        }

        // ---- the item list -------------------------------------------------

        private void OpenList()
        {
            if (_items.Count == 0 || _open) return;
            if (_menu != null) _menu.Dispose();
            _menu = new ContextMenuStrip();
            _menu.ShowImageMargin = false;
            _menu.ShowCheckMargin = true;
            _menu.BackColor = Palette.FieldBg;
            _menu.ForeColor = Palette.Text;
            _menu.Font = _font;
            // The list is at least as wide as the field.
            _menu.MinimumSize = new Size(Width, 0);
            for (int i = 0; i < _items.Count; i++)
            {
                int index = i;
                ToolStripMenuItem item = new ToolStripMenuItem(_items[i]);
                item.Checked = i == _selectedIndex;
                item.BackColor = Palette.FieldBg;
                item.ForeColor = Palette.Text;
                item.Click += delegate { SelectedIndex = index; };
                _menu.Items.Add(item);
            }
            _menu.Closed += delegate { _open = false; Invalidate(); };
            _open = true;
            Invalidate();
            _menu.Show(this, new Point(0, Height));
        }

        // ---- input ---------------------------------------------------------

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                Focus();
                OpenList();
            }
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        // ---- painting ------------------------------------------------------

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
            if (w <= 2 || h <= 2) return;
            bool on = Enabled;

            Color border = _hover && on ? Palette.Blend(Palette.FieldBorder, Palette.Text, 0.35f) : Palette.FieldBorder;
            Color text = on ? Palette.Text : Palette.Text2;
            using (Pen p = new Pen(border, 1f)) g.DrawRectangle(p, 0, 0, w - 1, h - 1);
            using (Pen p = new Pen(Palette.FieldEdge, 1f)) g.DrawLine(p, 0, h - 1, w - 1, h - 1);

            // Chevron: a 10 x 5 "v" centred in the right 24 px.
            int cx = w - 14;
            int cy = h / 2;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(on ? Palette.Text2 : DrawUtil.WithAlpha(Palette.Text2, 0.4f), 1.6f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                p.LineJoin = LineJoin.Round;
                g.DrawLines(p, new[] { new PointF(cx - 5, cy - 2.5f), new PointF(cx, cy + 2.5f), new PointF(cx + 5, cy - 2.5f) });
            }
            g.SmoothingMode = SmoothingMode.None;

            if (_selectedIndex >= 0)
            {
                Rectangle tr = new Rectangle(8, 0, Math.Max(0, w - 8 - 26), h);
                TextRenderer.DrawText(g, _items[_selectedIndex], _font, tr, text,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }

            // Accent 2 px bottom rule while focused or open, as on the other fields.
            if (Focused || _open)
            {
                using (Pen p = new Pen(Palette.Accent, 2f)) g.DrawLine(p, 0, h - 1, w - 1, h - 1);
            }
        }
    }
}
