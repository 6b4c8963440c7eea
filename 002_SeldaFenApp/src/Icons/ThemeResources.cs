using SeldaFen.App.Forms;

namespace Icons;

/// <summary>Ảnh nút của thanh công cụ chính và form xuất, vẽ bằng <see cref="MenuIcons"/> (thay cho ảnh .resx).</summary>
internal static class ThemeResources
{
    private const int Size = 24;

    public static Image New1 { get; } = MenuIcons.For(MenuIcon.New, Size);
    public static Image Open { get; } = MenuIcons.For(MenuIcon.Open, Size);
    public static Image Save { get; } = MenuIcons.For(MenuIcon.Save, Size);
    public static Image Save_as { get; } = MenuIcons.For(MenuIcon.SaveAs, Size);
    public static Image Map { get; } = MenuIcons.For(MenuIcon.MapEditor, Size);
    public static Image TfImage { get; } = MenuIcons.For(MenuIcon.ExportData, Size);
    public static Image downloads { get; } = MenuIcons.For(MenuIcon.ExportData, Size);
    public static Image Mcu { get; } = MenuIcons.For(MenuIcon.HardwareInfo, Size);
}
