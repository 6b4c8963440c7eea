namespace SeldaFen.Core.Tools
{
    public enum ToolCategory { Selection, Draw, Fill, Ports, Edit, Import }

    public enum ToolCursor { Default, Cross }

    public enum ToolKey { Rotate90 }

    public enum ToolType
    {
        Select,
        Move,
        DrawLine,
        DrawRectangle,
        DrawCircle,
        DrawRadial,
        DrawFillSnakeH,
        DrawFillSnakeV,
        DrawFillRasterH,
        DrawFillRasterV,
        AddPoint,
        ConnectPorts,
        SplitPort,
        AutoWire,
        ReversePort,
        MirrorX,
        MirrorY,
        Delete,
        ImportDxf,
        PlacePixels
    }
}
