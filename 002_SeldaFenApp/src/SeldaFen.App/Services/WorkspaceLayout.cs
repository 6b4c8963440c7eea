using System.Globalization;
using System.IO;
using WeifenLuo.WinFormsUI.Docking;

namespace SeldaFen.App.Services;

/// <summary>Ghi/nạp bố cục dock (xml) cùng DPI lúc ghi (.dpi). Bố cục ghi ở DPI khác DPI hiện tại
/// thì bỏ qua; tệp không có .dpi thì nạp như cũ.</summary>
public static class WorkspaceLayout
{
    public static string DefaultPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SeldaFen");
            // Reading this property creates the folder as a side effect.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "workspace.layout.xml");
        }
    }

    /// <summary>Ghi bố cục xml kèm DPI hiện tại.</summary>
    public static void Save(DockPanel dockPanel, string path, int dpi)
    {
        try
        {
            dockPanel.SaveAsXml(path);
            // The DPI file is written after the layout. If this write fails, the layout has no DPI
            // and loads at any DPI.
            File.WriteAllText(DpiPath(path), dpi.ToString(CultureInfo.InvariantCulture));
        }
        catch { /* không ghi được thì thôi — lần chạy sau tự dựng mặc định */ }
    }

    private static string DpiPath(string layoutPath) => layoutPath + ".dpi";

    private static int ReadDpi(string layoutPath)
    {
        try
        {
            // A missing, unreadable or non-numeric DPI file returns 0, which means unknown.
            return int.TryParse(File.ReadAllText(DpiPath(layoutPath)).Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }
        catch { return 0; }
    }

    /// <summary>Bố cục đã ghi ở DPI khác → không nạp.</summary>
    public static bool Load(DockPanel dockPanel, string path, DeserializeDockContent deserialize, int dpi)
    {
        if (!File.Exists(path)) return false;
        var saved = ReadDpi(path);
        // A layout saved at 144 is skipped when running at 96. A saved DPI of 0 never blocks
        // loading.
        if (saved != 0 && saved != dpi) return false;
        try { dockPanel.LoadFromXml(path, deserialize); return true; }
        catch { return false; } // file hỏng/khác phiên bản layout — phương án là dựng mặc định
    }
}
