using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalnoZa
{
    /// <summary>
    /// Colour set shared by the colour table and the renderer, so both draw the menu from one
    /// palette.
    /// </summary>
    internal sealed class TrayPalette
    {
        public Color Bg;
        public Color Surface;
        public Color Text;
        public Color Muted;
        public Color Accent;
        public Color Sel;
        public Color SelBorder;
        public Color Border;
        public Color Sep;
        public Color Pressed;
        public Color Margin;
        public bool Dark;

        public static TrayPalette Light()
        {
            return new TrayPalette
            {
                Dark = false,
                Bg = ColorTranslator.FromHtml("#FFFFFF"),
                Surface = ColorTranslator.FromHtml("#FFF7F2"),
                Text = ColorTranslator.FromHtml("#2F2924"),
                Muted = ColorTranslator.FromHtml("#8A817B"),
                Accent = ColorTranslator.FromHtml("#EB6325"),
                Sel = ColorTranslator.FromHtml("#FFF2EA"),
                SelBorder = ColorTranslator.FromHtml("#F5C9AE"),
                Border = ColorTranslator.FromHtml("#EAE6E3"),
                Sep = ColorTranslator.FromHtml("#EAE6E3"),
                Pressed = ColorTranslator.FromHtml("#FFE4D1"),
                Margin = ColorTranslator.FromHtml("#FFF7F2")
            };
        }

        public static TrayPalette DarkPalette()
        {
            return new TrayPalette
            {
                Dark = true,
                Bg = ColorTranslator.FromHtml("#2A211C"),
                Surface = ColorTranslator.FromHtml("#30241F"),
                Text = ColorTranslator.FromHtml("#EFE9E6"),
                Muted = ColorTranslator.FromHtml("#A99C93"),
                Accent = ColorTranslator.FromHtml("#F6823B"),
                Sel = ColorTranslator.FromHtml("#46301F"),
                SelBorder = ColorTranslator.FromHtml("#6B4A2E"),
                Border = ColorTranslator.FromHtml("#50413A"),
                Sep = ColorTranslator.FromHtml("#463A33"),
                Pressed = ColorTranslator.FromHtml("#54392A"),
                Margin = ColorTranslator.FromHtml("#30241F")
            };
        }
    }

    internal sealed class TrayColors : ProfessionalColorTable
    {
        private readonly TrayPalette p;

        public TrayColors(TrayPalette p)
        {
            this.p = p;
            // Without this the table falls back to system colours and ignores the palette.
            UseSystemColors = false;
        }

        /// <summary>
        /// Every colour the professional renderer reads for menus maps onto the palette; an
        /// unmapped one would show the default blue gradients.
        /// </summary>
        public override Color ToolStripDropDownBackground { get { return p.Bg; } }
        /// <summary>
        /// The three margin gradient stops share one colour so the icon column is flat.
        /// </summary>
        public override Color ImageMarginGradientBegin { get { return p.Margin; } }
        public override Color ImageMarginGradientMiddle { get { return p.Margin; } }
        public override Color ImageMarginGradientEnd { get { return p.Margin; } }
        public override Color MenuBorder { get { return p.Border; } }
        public override Color MenuItemBorder { get { return p.SelBorder; } }
        public override Color MenuItemSelected { get { return p.Sel; } }
        public override Color MenuItemSelectedGradientBegin { get { return p.Sel; } }
        public override Color MenuItemSelectedGradientEnd { get { return p.Sel; } }
        public override Color MenuItemPressedGradientBegin { get { return p.Pressed; } }
        public override Color MenuItemPressedGradientEnd { get { return p.Pressed; } }
        public override Color SeparatorDark { get { return p.Sep; } }
        public override Color SeparatorLight { get { return p.Sep; } }
        public override Color ToolStripBorder { get { return p.Border; } }
        public override Color CheckBackground { get { return p.Sel; } }
        public override Color CheckSelectedBackground { get { return p.Pressed; } }
    }

    internal sealed class TrayRenderer : ToolStripProfessionalRenderer
    {
        private readonly TrayPalette p;

        public TrayRenderer(TrayPalette p) : base(new TrayColors(p))
        {
            this.p = p;
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Header items draw their own text and background, so the renderer skips them
            // entirely.
            if (e.Item is TrayHeaderItem) return;
            // Disabled items use the muted colour so they stay readable in both themes.
            e.TextColor = e.Item.Enabled ? p.Text : p.Muted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item is TrayHeaderItem) return;
            Graphics g = e.Graphics;
            // The highlight is inset 4 pixels on each side and 1 vertically so rounded corners do
            // not touch the menu edge.
            Rectangle rect = new Rectangle(4, 1, e.Item.Width - 8, e.Item.Height - 2);
            bool selected = e.Item.Selected && e.Item.Enabled;
            bool pressed = e.Item.Pressed && e.Item.Enabled;
            // Unselected items draw nothing, leaving the drop-down background visible.
            if (selected || pressed)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = Round(rect, 6))
                {
                    using (SolidBrush brush = new SolidBrush(pressed ? p.Pressed : p.Sel))
                    {
                        g.FillPath(brush, path);
                    }
                    using (Pen pen = new Pen(p.SelBorder))
                    {
                        g.DrawPath(pen, path);
                    }
                }
            }
        }

        /// <summary>
        /// Overridden so the margin is one flat fill rather than the base gradient.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using (SolidBrush brush = new SolidBrush(p.Margin))
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }

        /// <summary>
        /// Builds a rounded rectangle from four quarter arcs; rad 6 gives 12-pixel corner squares,
        /// so the rectangle must be at least 12 pixels each way to keep a clean shape.
        /// </summary>
        internal static GraphicsPath Round(Rectangle r, int rad)
        {
            GraphicsPath path = new GraphicsPath();
            int d = rad * 2;
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            // The caller owns the returned path and must dispose it.
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
