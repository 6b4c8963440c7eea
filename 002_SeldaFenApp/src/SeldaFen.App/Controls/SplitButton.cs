namespace SeldaFen.App.Controls;

/// <summary>
/// Nút hai phần: phần chính (ảnh <see cref="Glyph"/>) bấm như Button thường; phần tam giác bên phải
/// (rộng <see cref="DropDownWidth"/>) mở <see cref="DropDownMenu"/> ngay dưới nút.
/// </summary>
public sealed class SplitButton : Button
{
    private bool hoverDrop, menuClick;

    public Image? Glyph { get; set; }
    public int GlyphLeft { get; set; }
    public int GlyphTopOffset { get; set; }
    public int DropDownWidth { get; set; } = 16;
    public int DropDownHoverWidth { get; set; } = 12;
    public int TriangleRightMargin { get; set; } = 3;
    public Color DropDownHoverColor { get; set; } = Color.FromArgb(0, 122, 204);
    public ContextMenuStrip? DropDownMenu { get; set; }

    /// <summary>
    /// The hit area is DropDownWidth wide, while the hover highlight paints only
    /// DropDownHoverWidth.
    /// </summary>
    private bool InDropDown(Point p) => DropDownMenu != null && p.X >= Width - DropDownWidth;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool h = InDropDown(e.Location);
        if (h != hoverDrop) { hoverDrop = h; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hoverDrop) { hoverDrop = false; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && InDropDown(e.Location))
        {
            menuClick = true;
            // base.OnMouseDown is skipped, so the button face does not go into its pressed state.
            // The menu opens at the bottom-left corner.
            DropDownMenu!.Show(this, new Point(0, Height));
            return;
        }
        menuClick = false; // Windows không gửi Click sau lần bấm tam giác: đừng để cờ nuốt lần bấm thật này
        base.OnMouseDown(e);
    }

    protected override void OnClick(EventArgs e)
    {
        if (menuClick) { menuClick = false; return; } // bấm phần tam giác không tính là Click
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        if (Glyph != null)
        {
            // The glyph fits the height minus 4 px, is never enlarged and keeps its aspect ratio.
            // Example: a 32×32 glyph in a 24 px button draws at 20×20.
            int s = Math.Min(Glyph.Height, Height - 4);
            int w = Glyph.Width * s / Math.Max(1, Glyph.Height);
            g.DrawImage(Glyph, new Rectangle(GlyphLeft, (Height - s) / 2 + GlyphTopOffset, w, s));
        }
        if (DropDownMenu == null) return;
        if (hoverDrop && Enabled)
            using (var hb = new SolidBrush(DropDownHoverColor))
                g.FillRectangle(hb, Width - DropDownHoverWidth, 0, DropDownHoverWidth, Height);
        // The triangle is 8 px wide and 5 px tall, centred 4 px inside the right margin.
        int cx = Width - TriangleRightMargin - 4, cy = Height / 2;
        // Gray when disabled, white over the hover fill, otherwise ForeColor.
        using var tb = new SolidBrush(!Enabled ? Color.Gray : hoverDrop ? Color.White : ForeColor);
        g.FillPolygon(tb, new[] { new Point(cx - 4, cy - 2), new Point(cx + 4, cy - 2), new Point(cx, cy + 3) });
    }
}
