/*
 * A flat, borderless button with white text on an accent background. Setting AccentColor recolours
 * the background and derives a lighter hover colour.
 */
namespace SeldaFen.App.Controls;

/// <summary>Nút phẳng tô màu nhấn, chữ trắng.</summary>
public sealed class MobileButton : Button
{
    private Color accent = Color.FromArgb(0, 122, 204);

    public MobileButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        ForeColor = Color.White;
        BackColor = accent;
        Cursor = Cursors.Hand;
        AutoEllipsis = true;
    }

    public Color AccentColor
    {
        get => accent;
        // The hover colour is the accent lightened by 0.2.
        set { accent = value; BackColor = value; FlatAppearance.MouseOverBackColor = ControlPaint.Light(value, 0.2f); }
    }
}
