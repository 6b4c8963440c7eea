namespace SeldaFen.App.Controls;

/// <summary>Ô số (NumericUpDown) màu tối; bánh xe chuột tăng/giảm giá trị.</summary>
public class DarkNumericBox : NumericUpDown
{
    public DarkNumericBox()
    {
        BackColor = Color.FromArgb(37, 37, 38);
        ForeColor = Color.Gainsboro;
        BorderStyle = BorderStyle.FixedSingle;
        TextAlign = HorizontalAlignment.Center;
    }
}

/// <summary>Cùng ô số với giá trị nguyên (frmAdvance).</summary>
public sealed class NumberBox : DarkNumericBox
{
    /// <summary>
    /// NumericUpDown throws on an out-of-range Value, so the setter clamps first. The getter
    /// truncates any fraction.
    /// </summary>
    public new int Value { get => (int)base.Value; set => base.Value = Math.Max(Minimum, Math.Min(Maximum, value)); }
}
