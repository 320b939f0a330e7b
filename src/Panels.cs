using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KeyPress
{
    // ---- Top bar ------------------------------------------------------------

    // The 48 px bar across the top of the window. Its BackColor is set by MainForm.ApplyTheme;
    // it adds a 1 px rule along the bottom edge.
    internal class TopBarPanel : Panel
    {
        public TopBarPanel()
        {
            SetStyle(ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A tint of the text colour over the background keeps the rule visible in both themes.
            using (Pen p = new Pen(Palette.Blend(BackColor, Palette.Text, 0.14f), 1f))
            {
                e.Graphics.DrawLine(p, 0, Height - 1, Width, Height - 1);
            }
        }
    }

    // ---- Scroll hosts -------------------------------------------------------

    // The main column: an auto-scrolling panel whose native scrollbars are replaced by a
    // FlatScrollBar that MainForm lays over it.
    internal class FlatScrollPanel : Panel
    {
        private const int SB_BOTH = 3;

        public FlatScrollPanel()
        {
            SetStyle(ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Hides the native scrollbars while keeping auto-scroll working. This needs user32, so
        /// it does nothing where the program does not run on Windows: there the native bars
        /// stay, and the flat bar is drawn beside them.
        /// </summary>
        public void HideNativeScrollBar()
        {
            if (!Platform.IsWindows || !IsHandleCreated) return;
            Native.ShowScrollBar(Handle, SB_BOTH, false);
        }
    }

    // The sidebar column: the same scroll host as the main column.
    internal class SidebarPanel : FlatScrollPanel
    {
    }

    // ---- Card ---------------------------------------------------------------

    // A rounded card with a dark title band of TitleHeight pixels holding the upper-cased
    // TitleText. Children are laid out by MainForm below the band, inset by the 1 px frame.
    // Everything is painted in OnPaintBackground, so transparent children in the band (the
    // keyboard target label) show the band behind them.
    internal class CardPanel : Panel
    {
        private const int Radius = 5;

        private int _titleHeight = 40;
        private string _titleText = "";
        private Font _titleFont;

        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            _titleFont = Palette.Mono(11f, FontStyle.Bold);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _titleFont != null) { _titleFont.Dispose(); _titleFont = null; }
            base.Dispose(disposing);
        }

        public int TitleHeight
        {
            get { return _titleHeight; }
            set { int v = Math.Max(0, value); if (_titleHeight != v) { _titleHeight = v; Invalidate(); } }
        }

        // Kept as given; only the painted title is upper-cased.
        public string TitleText
        {
            get { return _titleText; }
            set { _titleText = value ?? ""; Invalidate(); }
        }

        // The card always shows the theme's card colour, so children that take the ambient
        // BackColor (labels, segmented controls, steppers) follow a theme switch.
        public override Color BackColor
        {
            get { return Palette.CardBg; }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            DrawUtil.FillParentBack(this, g);

            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width <= 0 || r.Height <= 0) return;
            GraphicsState st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = DrawUtil.RoundRect(r, Radius))
            {
                using (SolidBrush b = new SolidBrush(Palette.CardBg)) g.FillPath(b, path);
                int band = Math.Min(_titleHeight, Height);
                if (band > 0)
                {
                    GraphicsState clip = g.Save();
                    g.SetClip(path);
                    g.SetClip(new Rectangle(0, 0, Width, band), CombineMode.Intersect);
                    using (SolidBrush b = new SolidBrush(Palette.HeaderBarBg)) g.FillRectangle(b, 0, 0, Width, band);
                    g.Restore(clip);
                }
                using (Pen p = new Pen(Palette.Ink, 1f)) g.DrawPath(p, path);
            }
            g.Restore(st);

            if (_titleHeight > 0 && _titleText.Length > 0)
            {
                // The right 48 px stay free for the chevron that sits in the band.
                Rectangle tr = new Rectangle(12, 0, Math.Max(0, Width - 12 - 48), Math.Min(_titleHeight, Height));
                TextRenderer.DrawText(g, _titleText.ToUpperInvariant(), _titleFont, tr, Palette.HeaderBarText,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }
    }

    // ---- Divided row ----------------------------------------------------------

    // A row inside a card: card-coloured, with a 1 px divider along its bottom edge unless
    // DrawBottomDivider is turned off (the last row of a card).
    internal class DividedRowPanel : Panel
    {
        private bool _drawBottomDivider = true;

        public DividedRowPanel()
        {
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }

        public bool DrawBottomDivider
        {
            get { return _drawBottomDivider; }
            set { if (_drawBottomDivider != value) { _drawBottomDivider = value; Invalidate(); } }
        }

        // Same rule as CardPanel: children taking the ambient colour follow the theme.
        public override Color BackColor
        {
            get { return Palette.CardBg; }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(Palette.CardBg)) e.Graphics.FillRectangle(b, ClientRectangle);
            if (_drawBottomDivider)
            {
                using (Pen p = new Pen(Palette.Divider, 1f))
                    e.Graphics.DrawLine(p, 0, Height - 1, Width, Height - 1);
            }
        }
    }
}
