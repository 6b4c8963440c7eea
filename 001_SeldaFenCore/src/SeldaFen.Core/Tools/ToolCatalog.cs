/*
 * Holds a fixed, ordered list of tool definitions and looks one up by type. Each definition pairs
 * a ToolType with a Vietnamese title, a category for grouping, a tooltip, an optional shortcut key
 * and a momentary-action flag.
 */
namespace SeldaFen.Core.Tools;

public enum ToolCategory { Selection, Draw, Fill, Ports, Edit, Import }

public sealed record ToolDefinition(
    ToolType Type, string Title, ToolCategory Category, string Tooltip, string? Shortcut = null,
    bool IsMomentaryAction = false);

public static class ToolCatalog
{
    /// <summary>
    /// Entries stay in the order written. FillRectV, RasterH, RasterV and ImportDxf have no
    /// shortcut, and ImportDxf is the only momentary action. Most tooltips are empty strings; only
    /// ConnectPorts and ImportDxf carry text.
    /// </summary>
    public static IReadOnlyList<ToolDefinition> All { get; } = new[]
    {
        new ToolDefinition(ToolType.Select,        "Chọn",               ToolCategory.Selection, "", "S"),
        new ToolDefinition(ToolType.DrawLine,      "Đường thẳng",        ToolCategory.Draw,      "", "L"),
        new ToolDefinition(ToolType.DrawRectangle, "Hình chữ nhật",      ToolCategory.Draw,      "", "R"),
        new ToolDefinition(ToolType.RadialBurst,   "Tia tròn",           ToolCategory.Draw,      "", "O"),
        new ToolDefinition(ToolType.AddPoint,      "Thêm Led",           ToolCategory.Draw,      "", "P"),
        new ToolDefinition(ToolType.FillRectH,     "Vẽ ⇄",              ToolCategory.Fill,      "", "F"),
        new ToolDefinition(ToolType.FillRectV,     "Vẽ ⇅",              ToolCategory.Fill,      ""),
        new ToolDefinition(ToolType.RasterH,        "Vẽ →",             ToolCategory.Fill,      ""),
        new ToolDefinition(ToolType.RasterV,        "Vẽ ↓",             ToolCategory.Fill,      ""),
        new ToolDefinition(ToolType.ConnectPorts,  "Nối Led",            ToolCategory.Ports,     "Nối đuôi chuỗi led đang chọn sang một chuỗi led khác", "N"),
        new ToolDefinition(ToolType.SplitPort,     "Tách cổng",          ToolCategory.Ports,     "", "C"),
        new ToolDefinition(ToolType.AutoWire,      "Đi dây tự động",     ToolCategory.Ports,     "", "A"),
        new ToolDefinition(ToolType.ReversePort,   "Đảo chiều",          ToolCategory.Ports,     "", "V"),
        new ToolDefinition(ToolType.MirrorH,       "Đối xứng X",         ToolCategory.Edit,      "", "X"),
        new ToolDefinition(ToolType.MirrorV,       "Đối xứng Y",         ToolCategory.Edit,      "", "Y"),
        new ToolDefinition(ToolType.ImportDxf,     "Nhập DXF",           ToolCategory.Import,    "Nhập file DXF", IsMomentaryAction: true),
    };

    /// <summary>
    /// Returns the first entry whose type matches, so a repeated type would be shadowed by its
    /// earlier entry. First throws InvalidOperationException when no entry matches, so every type
    /// passed in must appear in All.
    /// </summary>
    public static ToolDefinition Get(ToolType type) => All.First(t => t.Type == type);
}
