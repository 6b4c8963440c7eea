using Microsoft.Win32;

namespace SeldaFen.App.Services;

/// <summary>Đặt FEATURE_BROWSER_EMULATION = 11001 (IE11 edge mode) cho tiến trình hiện tại để điều khiển
/// WebBrowser render theo chuẩn hiện đại.</summary>
public static class WebBrowserCompat
{
    private const int Ie11EdgeMode = 11001;

    /// <summary>Ghi giá trị giả lập trình duyệt vào HKCU nếu chưa đúng; lỗi thì bỏ qua.</summary>
    public static void EnableModernRendering()
    {
        // Any registry failure is ignored, and rendering keeps its default.
        try
        {
            // If the process path is unavailable, the value is written under the fixed name
            // instead.
            var exeName = Path.GetFileName(Environment.ProcessPath ?? "SeldaFen.exe");
            if (string.IsNullOrEmpty(exeName)) return;
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION");
            if (key is null) return;
            // Skips the write when the DWORD is already set.
            if (key.GetValue(exeName) is int current && current == Ie11EdgeMode) return;
            key.SetValue(exeName, Ie11EdgeMode, RegistryValueKind.DWord);
        }
        catch { }
    }
}
