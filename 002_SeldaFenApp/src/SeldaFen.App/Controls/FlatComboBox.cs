/*
 * FlatComboBox is a drop-down list that draws its own item rows in dark colours, with selected
 * rows in blue. After each native paint, it covers the native arrow button with the background
 * colour, draws a rounded chevron and a one-pixel border on top.
 */
namespace SeldaFen.App.Controls;

/// <summary>ComboBox s plochým tmavým vzhledem, vlastní šipkou a nastavitelnou barvou
/// rámečku a šipky.</summary>
public class FlatComboBox : ComboBox
{
    private const int ArrowButtonWidth = 18;
    private static readonly Color DefaultBack = Color.FromArgb(37, 37, 38);

    public Color BorderColor { get; set; } = Color.FromArgb(63, 63, 70);
    public Color ArrowColor { get; set; } = Color.FromArgb(170, 170, 175);

    public FlatComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        // With OwnerDrawFixed, every list row is painted by OnDrawItem at the fixed ItemHeight.
        DrawMode = DrawMode.OwnerDrawFixed;
        BackColor = DefaultBack;
        ForeColor = DefaultFore;
        ItemHeight = 18;
    }

    /// <summary>Vlastní kreslení položek seznamu: vybraná položka modře s bílým textem,
    /// ostatní na tmavém pozadí.</summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // An index of -1 comes with no item to draw, so nothing is painted.
        if (e.Index < 0) return;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        var bg = sel ? SelectedBack : ItemBack;
        var fg = sel ? Color.White : ForeColor;
        using var fill = new SolidBrush(bg);
        e.Graphics.FillRectangle(fill, e.Bounds);
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font, e.Bounds, fg,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    protected override void WndProc(ref Message m)
    {
        // The overlay must come after the base call, or the native paint would draw over it.
        base.WndProc(ref m);   // nativní kreslení textu + rámečku (WM_PAINT)
        if (m.Msg != 0xF)      // WM_PAINT
            return;
        using var g = System.Drawing.Graphics.FromHwnd(Handle);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // překrýt nativní tlačítko šipky barvou pozadí
        var btn = new System.Drawing.Rectangle(Width - ArrowButtonWidth, 1, 17, Height - 2);
        using (var bgb = new SolidBrush(BackColor)) g.FillRectangle(bgb, btn);
        // The chevron is centred 10 px from the right edge and spans 4 px on each side and 2 px
        // above and below the vertical middle.
        int ax = Width - 9 - 1, ay = Height / 2;
        using var arrow = new Pen(ArrowColor, 1.6f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        g.DrawLines(arrow, new[] { new System.Drawing.PointF(ax - 4, ay - 2), new System.Drawing.PointF(ax, ay + 2), new System.Drawing.PointF(ax + 4, ay - 2) });
        using var border = new Pen(BorderColor);
        g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }

    // barvy položek seznamu
    private static readonly Color ItemBack = Color.FromArgb(37, 37, 38);
    private static readonly Color SelectedBack = Color.FromArgb(0, 122, 204);
    private static readonly Color DefaultFore = Color.Gainsboro;
}
