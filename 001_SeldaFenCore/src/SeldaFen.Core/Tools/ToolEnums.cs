/*
 * Lists the cursors, key commands and tool kinds shared by tools and their host. Arrow is an alias
 * for Default, so the two compare equal.
 */
namespace SeldaFen.Core.Tools
{
    public enum ToolCursor { Default, Crosshair, Arrow = Default }

    public enum ToolKey { RotateQuarter }

    public enum ToolType
    {
        Select,
        Move,
        DrawLine,
        DrawRectangle,
        DrawCircle,
        RadialBurst,
        FillRectH,
        FillRectV,
        RasterH,
        RasterV,
        AddPoint,
        ConnectPorts,
        SplitPort,
        AutoWire,
        ReversePort,
        MirrorH,
        MirrorV,
        Delete,
        ImportDxf,
        Paste,
        Pan
    }
}
