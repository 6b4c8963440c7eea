using SeldaFen.Core.Commands;

namespace SeldaFen.Core.Tools;

/// <summary>Nhấp một điểm, đảo hướng đường nối mà nó thuộc về.</summary>
public sealed class ReversePortTool : ToolBase
{
    public override ToolType Type => ToolType.ReversePort;

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        if (p.Button != PointerButton.Left) return;
        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);
        // A pixel without a port has no connection to reverse, so the click is ignored.
        if (hit is null || !hit.HasPort) return;
        ctx.Execute(new ReversePortCommand(hit.PortId));
    }
}
