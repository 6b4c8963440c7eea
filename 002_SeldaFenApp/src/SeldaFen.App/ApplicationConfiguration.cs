namespace SeldaFen.App;

/// <summary>Cấu hình khởi động WinForms cho net48 (như bản .NET tự sinh): kiểu hiển thị và cách vẽ chữ.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before the first window is created, or WinForms throws. False selects GDI
        // TextRenderer drawing for controls.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
