/*
 * Shared drag-to-draw behaviour, plus four concrete tools (fill, line, rectangle perimeter,
 * circle) that differ only in the positions they generate and their measurement text. A left
 * pointer-down records the anchor and, if it lands on a port, makes that port the draw target.
 * Moves during the drag preview Generate's output and Measure's label, while idle moves highlight
 * the hovered port. Pointer-up turns the generated positions into a single AddPixelsCommand that
 * either extends the starting port or creates a new named port, then selects the result. ToolBase
 * supplies the no-op handlers and the overlay-clearing Cancel.
 */
using System.Numerics;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Models;
using SeldaFen.Core.Services;

namespace SeldaFen.Core.Tools;

/// <summary>
/// Base for the drag-to-draw generators (line/rect/circle/fill): live preview
/// while dragging, then one batched command.
/// </summary>
public abstract class DragDrawTool : ToolBase
{
    /// <summary>
    /// True only between a left pointer-down and the matching pointer-up or Cancel. It switches
    /// PointerMove between drag preview and hover highlighting.
    /// </summary>
    private bool _active;
    private Vector2 _anchor;
    private int _startPortId = -1;   // port the drag began on, or -1
    private int _hoverPort = -1;     // port highlighted under the cursor

    protected abstract string Label { get; }

    protected abstract IReadOnlyList<Vector2> Generate(Vector2 anchor, Vector2 current, ProjectSettings settings);

    protected virtual string? Measure(Vector2 anchor, Vector2 current, ProjectSettings settings) => null;

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        if (p.Button != PointerButton.Left) return;
        _active = true;
        _anchor = p.World;
        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);
        // When the press lands on a port, the drag extends that port and its pixels are selected
        // immediately.
        _startPortId = hit is { HasPort: true } ? hit.PortId : -1;
        ctx.SetDrawTarget(_startPortId);
        if (_startPortId != -1) SelectPort(ctx, _startPortId);
    }

    public override void PointerMove(IToolContext ctx, ToolPointer p)
    {
        if (_active)
        {
            // Generate runs on every move during a drag. The line, rectangle and circle Measure
            // overrides call Generate again to count positions.
            ctx.SetPreviewPixels(Generate(_anchor, p.World, ctx.Settings), pixelsOnly: true);
            ctx.SetMeasure(Measure(_anchor, p.World, ctx.Settings), p.World);
            ctx.RequestRedraw();
            return;
        }

        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);
        int hp = hit is { HasPort: true } ? hit.PortId : -1;
        if (hp != _hoverPort)
        {
            _hoverPort = hp;
            if (hp != -1) SelectPort(ctx, hp);
        }

        ctx.SetCursor(hit != null ? ToolCursor.Crosshair : ToolCursor.Default);
        ctx.SetPreviewPixels(hit == null ? new[] { p.World } : null, pixelsOnly: false);
        ctx.RequestRedraw();
    }

    /// <summary>Selects the given port's pixels and hides the pixel gizmo.</summary>
    private static void SelectPort(IToolContext ctx, int portId)
    {
        var port = ctx.Map.GetPort(portId);
        if (port != null)
        {
            ctx.Map.Select(port.PixelIds);
            ctx.SetGizmoHidden(true);
        }
    }

    public override void PointerUp(IToolContext ctx, ToolPointer p)
    {
        if (!_active || p.Button != PointerButton.Left) return;
        _active = false;
        ctx.SetPreviewPixels(null, pixelsOnly: true);
        ctx.SetMeasure(null, default);

        // A drag shorter than three screen pixels, converted to world units through WorldPerPixel,
        // counts as a click and adds nothing. Example: at 0.5 world units per pixel, any drag
        // under 1.5 units is dropped.
        if (Vector2.Distance(_anchor, p.World) < ctx.WorldPerPixel * 3f) { Reset(ctx); return; }

        var ws = Generate(_anchor, p.World, ctx.Settings);
        // When extending a port, the first generated position is dropped, except when it is the
        // only one.
        if (_startPortId != -1 && ws.Count > 1) ws = ws.Skip(1).ToList();
        if (ws.Count > 0)
        {
            // Extending passes no name and the start port id. Otherwise a fresh port name is drawn
            // so the command creates a new port.
            var cmd = _startPortId != -1
                ? new AddPixelsCommand(ws, null, Label, _startPortId)
                : new AddPixelsCommand(ws, ctx.NextPortName(), Label);
            ctx.Execute(cmd);

            // If CreatedPortId resolves to no port, the command's CreatedPixelIds are selected
            // instead, when set.
            var created = ctx.Map.GetPort(cmd.CreatedPortId);
            if (created != null)
            {
                ctx.Map.Select(created.PixelIds);
                ctx.SetGizmoHidden(true);
            }
            else if (cmd.CreatedPixelIds is { } ids)
            {
                ctx.Map.Select(ids);
                ctx.SetGizmoHidden(true);
            }
        }
        Reset(ctx);
    }

    /// <summary>
    /// This leaves _active alone, because both callers in PointerUp have already cleared it.
    /// </summary>
    private void Reset(IToolContext ctx)
    {
        _startPortId = -1;
        _hoverPort = -1;
        ctx.SetDrawTarget(-1);
        ctx.RequestRedraw();
    }

    public override void Cancel(IToolContext ctx)
    {
        _active = false;
        _startPortId = -1;
        _hoverPort = -1;
        ctx.SetDrawTarget(-1);
        base.Cancel(ctx);
    }
}

public sealed class FillRectangleTool : DragDrawTool
{
    private readonly FillWiring _wiring;

    /// <summary>
    /// Type and Label come from the constructor, so this one class can back several fill tools that
    /// differ only in wiring and label.
    /// </summary>
    public override ToolType Type { get; }
    protected override string Label { get; }

    public FillRectangleTool(ToolType type, FillWiring wiring, string label)
    {
        Type = type;
        _wiring = wiring;
        Label = label;
    }

    protected override IReadOnlyList<Vector2> Generate(Vector2 a, Vector2 b, ProjectSettings s) =>
        PixelGenerator.Fill(a, b, s.DefaultPixelSpacing, _wiring);

    protected override string? Measure(Vector2 a, Vector2 b, ProjectSettings s)
    {
        // Example: a drag from (0,0) to (100,-50) shows "100 × 50" followed by the grid size and
        // its product as the LED count.
        var (cols, rows) = PixelGenerator.FillGridSize(a, b, s.DefaultPixelSpacing);
        float w = MathF.Abs(b.X - a.X), h = MathF.Abs(b.Y - a.Y);
        return $"{w:0} × {h:0}   {cols}×{rows} = {cols * rows} LED";
    }
}

public sealed class DrawLineTool : DragDrawTool
{
    public override ToolType Type => ToolType.DrawLine;
    protected override string Label => "Draw Line";

    protected override IReadOnlyList<Vector2> Generate(Vector2 a, Vector2 b, ProjectSettings s) =>
        PixelGenerator.Line(a, b, s.DefaultPixelSpacing);

    protected override string? Measure(Vector2 a, Vector2 b, ProjectSettings s) =>
        $"L = {Vector2.Distance(a, b):0}   {Generate(a, b, s).Count} LED";
}

public sealed class DrawRectangleTool : DragDrawTool
{
    public override ToolType Type => ToolType.DrawRectangle;
    protected override string Label => "Draw Rectangle";

    protected override IReadOnlyList<Vector2> Generate(Vector2 a, Vector2 b, ProjectSettings s) =>
        PixelGenerator.RectanglePerimeter(a, b, s.DefaultPixelSpacing);

    protected override string? Measure(Vector2 a, Vector2 b, ProjectSettings s) =>
        $"{MathF.Abs(b.X - a.X):0} × {MathF.Abs(b.Y - a.Y):0}   {Generate(a, b, s).Count} LED";
}

public sealed class DrawCircleTool : DragDrawTool
{
    public override ToolType Type => ToolType.DrawCircle;
    protected override string Label => "Draw Circle";

    /// <summary>
    /// The anchor is the centre, and the drag distance becomes the radius.
    /// </summary>
    protected override IReadOnlyList<Vector2> Generate(Vector2 center, Vector2 edge, ProjectSettings s) =>
        PixelGenerator.Circle(center, Vector2.Distance(center, edge), s.DefaultPixelSpacing);

    protected override string? Measure(Vector2 center, Vector2 edge, ProjectSettings s) =>
        $"R = {Vector2.Distance(center, edge):0}   {Generate(center, edge, s).Count} LED";
}

/// <summary>Base class with default no-op handlers.</summary>
public abstract class ToolBase : ITool
{
    public abstract ToolType Type { get; }
    public virtual void Activate(IToolContext ctx) { }
    /// <summary>
    /// Switching tools therefore clears all overlays by default, plus whatever state a subclass's
    /// Cancel resets.
    /// </summary>
    public virtual void Deactivate(IToolContext ctx) => Cancel(ctx);
    public virtual void PointerDown(IToolContext ctx, ToolPointer p) { }
    public virtual void PointerMove(IToolContext ctx, ToolPointer p) { }
    public virtual void PointerUp(IToolContext ctx, ToolPointer p) { }
    public virtual bool Wheel(IToolContext ctx, ToolPointer p, int delta) => false;
    public virtual void KeyPress(IToolContext ctx, ToolKey key) { }

    /// <summary>
    /// Subclasses clear their own fields first and then call this to remove every preview overlay
    /// and redraw.
    /// </summary>
    public virtual void Cancel(IToolContext ctx)
    {
        ctx.SetPreviewPixels(null, pixelsOnly: true);
        ctx.SetPreviewSegments(null);
        ctx.SetWirePreview(null);
        ctx.SetSplitHint(null);
        ctx.SetMirrorAxis(null);
        ctx.SetSelectionRect(null);
        ctx.SetMeasure(null, default);
        ctx.RequestRedraw();
    }
}
