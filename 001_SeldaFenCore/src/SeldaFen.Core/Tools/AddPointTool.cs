using System.Numerics;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Services;

namespace SeldaFen.Core.Tools;

/// <summary>
/// Builds a wire port by repeated clicks. Clicking empty space appends a new
/// pixel; clicking a pixel without a port gives it a port of its own, which is
/// adopted or connected; clicking a port adopts it or connects it.
/// </summary>
public sealed class AddPointTool : ToolBase
{
    /// <summary>
    /// Tool for building a wire port click by click; _activePortId carries the chain between
    /// clicks.
    /// </summary>
    public override ToolType Type => ToolType.AddPoint;

    private int _activePortId = -1;   // port being extended (-1 = none)
    private int _hoverPort = -1;      // port under the cursor while choosing one

    public override void Activate(IToolContext ctx)
    {
        _activePortId = -1;
        _hoverPort = -1;
        ctx.SetWirePreview(null);
        ctx.RequestRedraw();
    }

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        if (p.Button != PointerButton.Left) return;

        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);
        if (hit != null)
        {
            if (hit.HasPort)
            {
                // A click on the active port itself does nothing.
                if (_activePortId == -1)
                    _activePortId = hit.PortId;                                  // adopt
                else if (hit.PortId != _activePortId)
                    ctx.Execute(new ConnectPortsCommand(_activePortId, new[] { hit.PortId }));
            }
            else
            {
                // A portless pixel gets a one-pixel port of its own. PortId is read only after
                // Execute has run the command, and the new port is then adopted or connected, as
                // in the port branch above.
                var add = new CreatePortCommand(ctx.NextPortName(), new[] { hit.Id });  // branch
                ctx.Execute(add);
                if (_activePortId == -1) _activePortId = add.PortId;
                else ctx.Execute(new ConnectPortsCommand(_activePortId, new[] { add.PortId }));
            }
        }
        else
        {
            // With no active port the command receives -1. Its ResultPortId becomes the active
            // port, so later empty-space clicks keep extending that same port.
            var cmd = new AddWirePointCommand(p.World, _activePortId, ctx.NextPortName());
            ctx.Execute(cmd);
            _activePortId = cmd.ResultPortId;   // the port it got added to / started
        }

        SelectPort(ctx, _activePortId);
        UpdateWire(ctx, p.World);
        ctx.RequestRedraw();
    }

    public override void PointerMove(IToolContext ctx, ToolPointer p)
    {
        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);

        if (_activePortId == -1)
        {
            // Hover highlighting applies only while no port is active. Once a port is adopted, the
            // selection stays on it.
            int hp = hit is { HasPort: true } ? hit.PortId : -1;
            // Selection changes only when the hovered port changes, not on every move. Leaving a
            // port keeps its selection.
            if (hp != _hoverPort)
            {
                _hoverPort = hp;
                if (hp != -1) SelectPort(ctx, hp);
            }
        }

        ctx.SetCursor(hit != null ? ToolCursor.Crosshair : ToolCursor.Default);
        // The ghost pixel appears only over empty space, where a click would append a pixel.
        ctx.SetPreviewPixels(hit == null ? new[] { p.World } : null, false);
        UpdateWire(ctx, p.World);
        ctx.RequestRedraw();
    }

    /// <summary>Selects the given port's pixels and hides the pixel gizmo.</summary>
    private static void SelectPort(IToolContext ctx, int portId)
    {
        var cur = ctx.Map.GetPort(portId);
        if (cur != null)
        {
            ctx.Map.Select(cur.PixelIds);
            ctx.SetGizmoHidden(true);
        }
    }

    private void UpdateWire(IToolContext ctx, Vector2 cursor)
    {
        var port = ctx.Map.GetPort(_activePortId);
        // An unknown or pixelless port has no end to draw from, so the wire preview is cleared.
        if (port == null || port.PixelCount == 0)
        {
            ctx.SetWirePreview(null);
            return;
        }

        var end = ctx.Map.GetPixel(port.PixelIds[port.EndIndex]);   // extending a port's end
        ctx.SetWirePreview(end != null ? (end.Position, cursor) : null);
    }

    public override void Cancel(IToolContext ctx)
    {
        _activePortId = -1;
        base.Cancel(ctx);
    }
}
