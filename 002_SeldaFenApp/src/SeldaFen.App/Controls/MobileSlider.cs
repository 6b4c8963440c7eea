namespace SeldaFen.App.Controls;

/// <summary><see cref="DarkSlider"/> có dòng nhãn phía trên (biểu tượng + chú thích) và giá trị mặc định
/// (chuột phải đưa về mặc định).</summary>
public sealed class MobileSlider : DarkSlider
{
    public string Caption { get; set; } = "";
    /// <summary>Ký tự của phông Segoe MDL2 Assets; bỏ qua khi máy không có phông đó.</summary>
    public string Glyph { get; set; } = "";
    public int DefaultValue { get; set; }

    private static readonly bool HasGlyphFont = FontFamily.Families.Any(f => f.Name == "Segoe MDL2 Assets");

    protected override int TopInset => Height / 2 - 2;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right) { Value = DefaultValue; return; }
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var r = new Rectangle(0, 0, Width, TopInset);
        if (Glyph.Length > 0 && HasGlyphFont)
        {
            using var gf = new Font("Segoe MDL2 Assets", Font.Size);
            TextRenderer.DrawText(e.Graphics, Glyph, gf, new Rectangle(0, 0, r.Height + 4, r.Height), ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            r.X += r.Height + 4;
            r.Width -= r.Height + 4;
        }
        TextRenderer.DrawText(e.Graphics, Caption, Font, r, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
    }
}
