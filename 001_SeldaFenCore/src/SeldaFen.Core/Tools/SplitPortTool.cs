/*
 * Splits a port at the pixel under the pointer. Hovering hints the segment that would be cut, from
 * that pixel back to the one before it in the port, and a left press executes a split command at
 * that pixel's index.
 */
using System.Numerics;
using SeldaFen.Core.Commands;

namespace SeldaFen.Core.Tools;

/// <summary>Ngắt cổng tại pixel dưới con trỏ.</summary>
public sealed class SplitPortTool : ToolBase
{
    public override ToolType Type => ToolType.SplitPort;

    public override void PointerMove(IToolContext ctx, ToolPointer p)
    {
        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);
        if (hit != null && hit.HasPort && hit.Index > 0 && ctx.Map.GetPort(hit.PortId) is { } port
            && ctx.Map.GetPixel(port.PixelIds[hit.Index - 1]) is { } pixelBeforeCut)
        {
            // hint: segment n -> n-1 to be split
            ctx.SetSplitHint((hit.Position, pixelBeforeCut.Position));
        }
        else
        {
            // A miss, a pixel without a port, the first pixel, or a port or neighbour that does
            // not resolve all clear the hint, so no stale segment stays drawn.
            ctx.SetSplitHint(null);
        }
        ctx.RequestRedraw();
    }

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        if (p.Button != PointerButton.Left) return;
        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);
        if (hit == null || !hit.HasPort) return;
        if (hit.Index <= 0) return;          // nothing to cut before the first pixel
        ctx.Execute(new SplitPortCommand(hit.PortId, hit.Index));
        ctx.SetSplitHint(null);
    }
}
