/*
 * Themes the tray menu. A palette in a light or dark variant supplies colours both to a
 * ProfessionalColorTable and to a renderer, and custom menu items and a header use the same
 * palette to paint themselves. TrayMenuItem delegates its background, text and arrow to its
 * owner's renderer and draws the glyph and check mark itself. TrayRenderer skips TrayHeaderItem
 * when drawing text and backgrounds, so the header paints everything it shows. Round builds the
 * rounded-rectangle path shared by the item highlight and the tray icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalnoZa
{
    /// <summary>
    /// The palette holds plain mutable fields: Bg fills the drop-down, Surface fills the header,
    /// Margin fills the image margin, and Sel and Pressed fill items that are hovered or pressed.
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

        /// <summary>
        /// Each call returns a new instance, so a caller can change fields without affecting other
        /// menus.
        /// </summary>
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

    /// <summary>
    /// Only the colours listed below are overridden, and the rest come from the base professional
    /// table.
    /// </summary>
    internal sealed class TrayColors : ProfessionalColorTable
    {
        private readonly TrayPalette p;

        public TrayColors(TrayPalette p)
        {
            this.p = p;
            // Turning off system colours keeps the base table from substituting Windows system
            // colours.
            UseSystemColors = false;
        }

        public override Color ToolStripDropDownBackground { get { return p.Bg; } }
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

        /// <summary>
        /// The base renderer is given a colour table built from the same palette, so the parts it
        /// still draws match the custom painting.
        /// </summary>
        public TrayRenderer(TrayPalette p) : base(new TrayColors(p))
        {
            this.p = p;
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The header draws its own text, so the renderer leaves it alone.
            if (e.Item is TrayHeaderItem) return;
            // Disabled items use the muted colour.
            e.TextColor = e.Item.Enabled ? p.Text : p.Muted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item is TrayHeaderItem) return;
            Graphics g = e.Graphics;
            // The highlight is inset 4 pixels at each side and 1 pixel at top and bottom, so an
            // item of 200 by 32 gives (4, 1, 192, 30).
            Rectangle rect = new Rectangle(4, 1, e.Item.Width - 8, e.Item.Height - 2);
            bool selected = e.Item.Selected && e.Item.Enabled;
            bool pressed = e.Item.Pressed && e.Item.Enabled;
            // When an item is neither selected nor pressed, nothing is drawn and the drop-down
            // background shows through.
            if (selected || pressed)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = Round(rect, 6))
                {
                    // When an item is both pressed and selected, the pressed colour is used.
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
        /// A flat fill replaces the base gradient in the margin.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using (SolidBrush brush = new SolidBrush(p.Margin))
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }

        /// <summary>
        /// Four quarter arcs of diameter 2 * rad sit in the corners, running clockwise from the top
        /// left, and CloseFigure joins them with straight edges. With rad 6 each corner arc spans
        /// 12 pixels.
        /// </summary>
        internal static GraphicsPath Round(Rectangle r, int rad)
        {
            GraphicsPath path = new GraphicsPath();
            int d = rad * 2;
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// Menu item that paints its own glyph, check mark and submenu arrow, since the menus run with
    /// no image or check margin. The Glyph bitmap belongs to the caller, who disposes it.
    /// </summary>
    internal sealed class TrayMenuItem : ToolStripMenuItem
    {
        /// <summary>
        /// OnPaint reads Pal with no null check, so it has to be set before the item is shown.
        /// </summary>
        public TrayPalette Pal;
        public bool ShowArrow;
        public Bitmap Glyph;
        public bool IsCurrent;

        public TrayMenuItem(string text) : base(text)
        {
        }

        public override Size GetPreferredSize(Size constrainingSize)
        {
            // 40 pixels on the left for the glyph, 32 on the right for the check or the arrow.
            Size s = base.GetPreferredSize(constrainingSize);
            // Items are at least 32 pixels tall.
            return new Size(s.Width + 72, Math.Max(s.Height, 32));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Painting goes through the owner's renderer, so the item must belong to a ToolStrip.
            ToolStripRenderer r = Owner.Renderer;
            r.DrawMenuItemBackground(new ToolStripItemRenderEventArgs(g, this));
            // The glyph is drawn at x 14 and centred vertically: a 16-pixel glyph in a 32-pixel
            // item is drawn at y 8.
            if (Glyph != null) g.DrawImage(Glyph, 14, (Height - Glyph.Height) / 2, Glyph.Width, Glyph.Height);
            // The text box begins at 40 and ends 32 pixels before the right edge, matching the
            // padding added in GetPreferredSize.
            r.DrawItemText(new ToolStripItemTextRenderEventArgs(g, this, Text, new Rectangle(40, 0, Width - 72, Height),
                Pal.Text, Font, TextFormatFlags.Left | TextFormatFlags.VerticalCenter));
            if (IsCurrent)
            {
                // The check mark runs from Width - 28 down to Width - 24 and up to Width - 16, so
                // an item 200 wide draws it at 172, 176 and 184.
                int x = Width - 28, y = Height / 2;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen pen = new Pen(Pal.Accent, 2f))
                {
                    g.DrawLines(pen, new Point[] { new Point(x, y), new Point(x + 4, y + 4), new Point(x + 12, y - 4) });
                }
            }
            // The arrow sits in a 12-pixel band starting 26 pixels from the right edge.
            if (ShowArrow)
                r.DrawArrow(new ToolStripArrowRenderEventArgs(g, this, new Rectangle(Width - 26, 0, 12, Height),
                    Enabled ? Pal.Text : Pal.Muted, ArrowDirection.Right));
        }
    }

    /// <summary>
    /// Menu header with the product name, the version and whether the engine runs. It draws
    /// itself and cannot be selected.
    /// </summary>
    internal sealed class TrayHeaderItem : ToolStripItem
    {
        public TrayPalette Pal;
        public string Version;
        public bool Running;

        /// <summary>
        /// Returning false keeps the header out of keyboard and mouse selection.
        /// </summary>
        public override bool CanSelect { get { return false; } }

        public override Size GetPreferredSize(Size constrainingSize)
        {
            // The header has a fixed size whatever the constraint.
            return new Size(260, 54);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush bg = new SolidBrush(Pal.Surface))
            {
                g.FillRectangle(bg, 0, 0, Width, Height);
            }
            using (Font bold = new Font(Font, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, "CalnoZa", bold, new Point(14, 8), Pal.Text);
            }
            TextRenderer.DrawText(g, "版本 " + Version, Font, new Point(14, 29), Pal.Muted);
            string state = Running ? "运行中" : "已停止";
            // The state text is right-aligned 14 pixels from the edge, with an 8-pixel dot 12
            // pixels to its left. With a width of 260 and text 40 wide, x is 206 and the dot spans
            // 194 to 202.
            int x = Width - TextRenderer.MeasureText(state, Font).Width - 14;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush dot = new SolidBrush(Running ? Pal.Accent : Pal.Muted))
            {
                g.FillEllipse(dot, x - 12, 15, 8, 8);
            }
            TextRenderer.DrawText(g, state, Font, new Point(x, 10), Running ? Pal.Text : Pal.Muted);
        }
    }

    internal static class TrayGlyphs
    {
        /// <summary>
        /// A 16x16 bitmap of one Segoe MDL2 Assets glyph in the given colour; the caller disposes it.
        /// </summary>
        public static Bitmap Make(string glyph, Color colour)
        {
            // The glyph is drawn at 12 pixels and centred both ways in the 16-by-16 cell.
            Bitmap bm = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bm))
            using (Font f = new Font("Segoe MDL2 Assets", 12f, GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(colour))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawString(glyph, f, b, new RectangleF(0, 0, 16, 16), sf);
            }
            return bm;
        }
    }

    internal static class TrayIcons
    {
        /// <summary>
        /// The tray icon: an accent tile when the engine runs, a grey one when it is stopped.
        /// </summary>
        public static Bitmap Draw(bool running, int size)
        {
            Bitmap bm = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bm))
            using (GraphicsPath path = TrayRenderer.Round(new Rectangle(1, 1, size - 2, size - 2), size / 5))
            using (SolidBrush tile = new SolidBrush(ColorTranslator.FromHtml(running ? "#EB6325" : "#8A817B")))
            using (Font f = new Font("Microsoft YaHei UI", size * 0.55f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.FillPath(tile, path);
                // A single white character at 55% of the icon size is centred on the tile.
                g.DrawString("中", f, Brushes.White, new RectangleF(0, 0, size, size), sf);
            }
            return bm;
        }
    }
}
