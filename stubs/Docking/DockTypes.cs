// Thay thế cho DockPanelSuite + DockPanelSuite.ThemeVS2015 (WeifenLuo.WinFormsUI.Docking):
// các enum, IDockContent, DeserializeDockContent và bảng màu VS2015 Dark mà mã gọi tới.
using System.Drawing;

namespace WeifenLuo.WinFormsUI.Docking;

[Flags]
public enum DockAreas
{
    Float = 1,
    DockLeft = 2,
    DockRight = 4,
    DockTop = 8,
    DockBottom = 16,
    Document = 32,
}

public enum DockState { Unknown, Document, DockTop, DockLeft, DockBottom, DockRight }

public enum DockAlignment { Left, Right, Top, Bottom }

public enum DocumentStyle { DockingMdi, DockingSdi }

/// <summary>Nội dung đặt được vào DockPanel (ở đây chỉ DockContent).</summary>
public interface IDockContent { }

/// <summary>Chuỗi persist → nội dung tương ứng (null = bỏ qua) khi nạp bố cục.</summary>
public delegate IDockContent? DeserializeDockContent(string persistString);

public class ToolWindowCaptionPalette
{
    public Color Background { get; set; }
    public Color Button { get; set; }
}

public class ToolWindowTabPalette
{
    public Color Background { get; set; }
    public Color Text { get; set; }
}

public class DockPanelColorPalette
{
    public ToolWindowCaptionPalette ToolWindowCaptionActive { get; } = new();
    public ToolWindowCaptionPalette ToolWindowCaptionInactive { get; } = new();
    public ToolWindowTabPalette ToolWindowTabSelectedActive { get; } = new();
    public ToolWindowTabPalette ToolWindowTabSelectedInactive { get; } = new();
    public ToolWindowTabPalette ToolWindowTabUnselected { get; } = new();
}

public class ThemeBase
{
    public DockPanelColorPalette ColorPalette { get; } = new();
}

/// <summary>Màu tối kiểu VS2015: xanh #007ACC cho pane đang active, xám cho pane còn lại.</summary>
public class VS2015DarkTheme : ThemeBase
{
    public VS2015DarkTheme()
    {
        var p = ColorPalette;
        Color blue = Color.FromArgb(0, 122, 204), dark = Color.FromArgb(45, 45, 48), light = Color.FromArgb(208, 208, 208);
        Set(p.ToolWindowCaptionActive, blue, Color.White);
        Set(p.ToolWindowCaptionInactive, dark, light);
        Set(p.ToolWindowTabSelectedActive, blue, Color.White);
        Set(p.ToolWindowTabSelectedInactive, Color.FromArgb(63, 63, 70), Color.White);
        Set(p.ToolWindowTabUnselected, dark, Color.FromArgb(160, 160, 160));
    }

    private static void Set(ToolWindowCaptionPalette c, Color back, Color button)
    {
        c.Background = back; c.Button = button;
    }

    private static void Set(ToolWindowTabPalette t, Color back, Color text)
    {
        t.Background = back; t.Text = text;
    }
}
