/*
 * Links other ports onto one chosen target port through ConnectPortsCommand. The first left click
 * on a port picks the target. After that, a plain click on another port connects it, and
 * Shift+click connects every port lying near the segment from the target's end pixel to the click.
 * Moving with Ctrl held connects each port the cursor passes over. After each step the wire
 * preview is redrawn from the target's end pixel to the cursor, and the tool drops its target once
 * that end pixel can't be found.
 */
using System.Numerics;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Tools;

/// <summary>
/// Chains ports: click a port to start, click others to append.
/// Ctrl+move auto-connects; Shift+click bulk-connects ports along the segment
/// from the chain's end to the click.
/// </summary>
public sealed class ConnectPortsTool : ToolBase
{
    public override ToolType Type => ToolType.ConnectPorts;

    /// <summary>
    /// -1 means no target has been chosen yet. PointerDown uses it to choose between picking a
    /// target and connecting to one, and PointerMove returns early while it is -1.
    /// </summary>
    private int _targetPortId = -1;

    public override void Activate(IToolContext ctx)
    {
        Reset(ctx);
        ctx.RequestRedraw();
    }

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        if (p.Button != PointerButton.Left) return;

        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);

        if (_targetPortId == -1)
        {
            if (hit == null || !hit.HasPort) return;
            _targetPortId = hit.PortId;
            UpdateWire(ctx, p.World);
            ctx.RequestRedraw();
            return;
        }

        // Shift+click ignores what is under the cursor and uses only the segment from the anchor
        // to the click point. It still redraws when no port lies near the segment.
        if (p.Shift)
        {
            // Bulk-connect ports near the segment, ordered by where the
            // segment first reaches each port.
            if (TryGetAnchor(ctx, out var anchor))
            {
                var ids = PortsAlongSegment(ctx, anchor, p.World);
                if (ids.Count > 0)
                    ctx.Execute(new ConnectPortsCommand(_targetPortId, ids.ToArray()));
            }
            UpdateWire(ctx, p.World);
            ctx.RequestRedraw();
            return;
        }

        // Empty space, port-less pixels and the target's own pixels are ignored, so the target is
        // never connected to itself.
        if (hit == null || !hit.HasPort || hit.PortId == _targetPortId) return;
        ctx.Execute(new ConnectPortsCommand(_targetPortId, new[] { hit.PortId }));
        UpdateWire(ctx, p.World);
        ctx.RequestRedraw();
    }

    public override void PointerMove(IToolContext ctx, ToolPointer p)
    {
        if (_targetPortId == -1) return;

        // Ctrl: connect continuously as the cursor passes over ports.
        if (p.Ctrl)
        {
            var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);
            // The same self-exclusion as the click path applies here. A command is executed on
            // every Ctrl move event that lands on another port.
            if (hit != null && hit.HasPort && hit.PortId != _targetPortId)
                ctx.Execute(new ConnectPortsCommand(_targetPortId, new[] { hit.PortId }));
        }

        UpdateWire(ctx, p.World);
        ctx.RequestRedraw();
    }

    private bool TryGetAnchor(IToolContext ctx, out Vector2 anchor)
    {
        anchor = default;
        var port = ctx.Map.GetPort(_targetPortId);
        if (port == null || port.PixelCount == 0) return false;
        var endPx = ctx.Map.GetPixel(port.PixelIds[port.EndIndex]);
        if (endPx == null) return false;
        anchor = endPx.Position;
        return true;
    }

    private void UpdateWire(IToolContext ctx, Vector2 cursor)
    {
        // A missing target port, or one with no pixels, makes TryGetAnchor fail. In that case the
        // whole tool is reset rather than just the preview being hidden.
        if (TryGetAnchor(ctx, out var anchor))
            ctx.SetWirePreview((anchor, cursor));
        else
            Reset(ctx);
    }

    /// <summary>Ports with a pixel within the hit radius of the segment, ordered
    /// by how far along the segment their nearest such pixel lies.</summary>
    private List<int> PortsAlongSegment(IToolContext ctx, Vector2 a, Vector2 b)
    {
        float tol = ctx.HitRadiusWorld;
        var firstT = new Dictionary<int, float>();
        foreach (var px in ctx.Map.Pixels)
        {
            if (!px.HasPort || px.PortId == _targetPortId) continue;

            var (dist, t) = ClosestOnSegment(a, b, px.Position);
            if (dist > tol) continue;

            // Only the smallest t per port is kept. A port with several pixels near the segment is
            // therefore ordered by the pixel nearest the anchor end.
            if (!firstT.TryGetValue(px.PortId, out var prev) || t < prev)
                firstT[px.PortId] = t;
        }
        return firstT.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// Projects p onto segment ab with t clamped to [0,1], so points past either end measure to
    /// that endpoint. Example: a=(0,0), b=(10,0), p=(4,3) gives t=0.4, projection (4,0), distance
    /// 3. Segments with squared length at or below 1e-6 use t=0 and measure to a.
    /// </summary>
    private static (float Distance, float T) ClosestOnSegment(Vector2 a, Vector2 b, Vector2 p)
    {
        var ab = b - a;
        float lenSq = ab.LengthSquared();
        float t = lenSq > 1e-6f
            ? Math.Min(Math.Max(Vector2.Dot(p - a, ab) / lenSq, 0f), 1f)
            : 0f;
        var proj = a + ab * t;
        return (Vector2.Distance(p, proj), t);
    }

    private void Reset(IToolContext ctx)
    {
        _targetPortId = -1;
        ctx.SetWirePreview(null);
    }

    public override void Cancel(IToolContext ctx)
    {
        _targetPortId = -1;
        base.Cancel(ctx);
    }
}
