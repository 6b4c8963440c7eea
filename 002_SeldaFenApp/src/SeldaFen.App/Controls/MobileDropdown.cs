namespace SeldaFen.App.Controls;

/// <summary>Hộp chọn phẳng (trên <see cref="FlatComboBox"/>) với màu ô, màu danh sách, màu rê chuột và màu nhấn.</summary>
public class MobileDropdown : FlatComboBox
{
    public Color AccentColor { get; set; } = Color.FromArgb(0, 122, 204);
    public Color HoverColor { get; set; } = Color.FromArgb(62, 62, 66);
    public Color PopupColor { get; set; } = Color.FromArgb(37, 37, 38);
    public Color FieldColor { get => base.BackColor; set => base.BackColor = value; }

    /// <summary>Chữ hiển thị của một mục (null = ToString).</summary>
    public Func<object, string>? DisplaySelector { get; set; }

    /// <summary>Nền trong suốt không dùng được cho ComboBox: giữ màu ô.</summary>
    public override Color BackColor
    {
        get => base.BackColor;
        set { if (value.A == 255) base.BackColor = value; }
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= Items.Count) return;
        bool field = (e.State & DrawItemState.ComboBoxEdit) != 0;
        bool hot = !field && (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(field ? FieldColor : hot ? HoverColor : PopupColor)) e.Graphics.FillRectangle(b, e.Bounds);
        var fg = !Enabled ? Color.Gray : !field && e.Index == SelectedIndex ? AccentColor : ForeColor;
        var item = Items[e.Index];
        TextRenderer.DrawText(e.Graphics, DisplaySelector?.Invoke(item) ?? GetItemText(item), Font, e.Bounds, fg,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
