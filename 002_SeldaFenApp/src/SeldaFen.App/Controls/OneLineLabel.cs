namespace SeldaFen.App.Controls;

/// <summary>Nhãn một dòng, chữ dài bị cắt bằng "…", căn giữa theo chiều dọc.</summary>
public sealed class OneLineLabel : Label
{
    public OneLineLabel()
    {
        AutoSize = false;
        AutoEllipsis = true;
        UseMnemonic = false;
        TextAlign = ContentAlignment.MiddleLeft;
    }
}
