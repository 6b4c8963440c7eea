using System.Numerics;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Models;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.Core.Tools;

/// <summary>Select / move / scale / rotate.</summary>
/// <remarks>
/// Crossing is decided by <b>drag direction, not where you start</b>. Dragging right→left takes every
/// pixel the rectangle touches. Dragging left→right takes only the pixels whose whole island lies
/// inside the rectangle. Clicking a pixel that is not selected picks up its whole island for moving.
/// </remarks>
public sealed class SelectTool : ToolBase
{
    private Mode _mode;
    private Vector2 _start;
    private Vector2 _last;
    private Vector2 _moveAnchorBase;      // start position of the grabbed pixel, used for snapping
    private GizmoHandle _handle;
    private Bounds _bounds0;
    private Vector2 _anchor;
    private Vector2 _center;
    private float _startAngle;

    private int _candidateId = -1;                 // pixel under cursor awaiting move-vs-replace decision
    private int[] _moveIds = [];
    private Vector2[] _moveBefore = [];   // to undo
    private Vector2[] _moveBase = [];     // reference for the cumulative delta during the drag
    private int[] _ids = [];              // transform target
    private Vector2[] _before = [];

    private const float HandlePickPx = 7f;
    private const float RotateOffsetPx = 26f;

    public bool IsMoving => _mode == Mode.MovingPixels;

    private enum Mode { None, MaybePixel, MovingPixels, RubberBand, Scaling, Rotating }

    public override ToolType Type => ToolType.Select;

    /// <summary>True when the drag runs right to left, which takes everything the rectangle touches.</summary>
    private static bool IsCrossing(Vector2 start, Vector2 current) => current.X < start.X;

    /// <summary>Show the gizmo once the selection has anything to cage — even a single dot.</summary>
    public static bool ShowGizmo(Bounds b) => !b.IsEmpty;

    /// <summary>There is something to move, rotate, and scale (more than a point).</summary>
    public static bool HasExtent(Bounds b) => !b.IsEmpty && (b.Size.X > 0.001f || b.Size.Y > 0.001f);

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        // Only the left button acts; other buttons leave the mode untouched.
        if (p.Button != PointerButton.Left) return;
        _start = p.World; _last = p.World;
        // Rotation hides the gizmo, so every new press shows it again.
        ctx.SetGizmoHidden(false);

        // 1. press on one of the selection's handles while nothing is held down
        if (!p.Ctrl)
        {
            var sel = ctx.Map.SelectionBounds();
            // A single point has no handles, since scale and rotate need extent.
            if (HasExtent(sel))
            {
                // the same cover the outline uses, so the handles take the place of the
                // outline's corners instead of dangling outside it
                var box = sel.Expanded(ctx.Settings.PixelDiameter * 0.5f);
                // Screen-pixel sizes become world sizes: at 0.5 world units per pixel, the pick
                // radius is 3.5.
                var rotateOffset = ctx.WorldPerPixel * RotateOffsetPx;
                var grab = ctx.WorldPerPixel * HandlePickPx;
                var handle = SelectionGizmo.HitTest(box, p.World, grab, rotateOffset);
                if (handle != GizmoHandle.None) { BeginTransform(ctx, box, handle, p.World); return; }
            }
        }

        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);
        if (p.Ctrl && hit != null)
        {
            // toggle the whole port, whether or not the click landed on its head
            var port = hit.HasPort ? ctx.Map.GetPort(hit.PortId) : null;
            var members = port != null ? port.PixelIds.ToArray() : new[] { hit.Id };
            // The clicked pixel's state decides whether the whole port is added or removed.
            if (hit.IsSelected) ctx.Map.Deselect(members); else ctx.Map.Select(members, add: true);
            _mode = Mode.None; ctx.RequestRedraw(); return;
        }
        if (p.Shift && hit != null)
        {
            // Shift toggles just the one pixel.
            if (hit.IsSelected) ctx.Map.Deselect(hit.Id); else ctx.Map.Select(hit.Id, add: true);
            _mode = Mode.None; ctx.RequestRedraw(); return;
        }
        if (hit != null)
        {
            _candidateId = hit.Id;
            // Either grab what is already selected together, or take the island under the cursor
            // in full — clicking any LED of an island never leaves it half-moved.
            _moveIds = hit.IsSelected ? ctx.Map.SelectedIds.ToArray() : ctx.Map.IslandOf(hit.Id);
            _mode = Mode.MaybePixel;               // wait for the drag threshold
            return;
        }
        else
        {
            _mode = Mode.RubberBand;
            // With Ctrl the band adds to the current selection instead of replacing it.
            if (!p.Ctrl) ctx.Map.ClearSelection();
        }
        ctx.RequestRedraw();
    }

    public override void PointerMove(IToolContext ctx, ToolPointer p)
    {
        switch (_mode)
        {
            // ---- beyond the threshold it is a move ----
            case Mode.MaybePixel when Vector2.Distance(p.World, _start) >= DragThreshold(ctx):
                // The snapshot is taken once at the threshold. _moveBefore stays for undo and
                // cancel, and _moveBase is the drag reference.
                _mode = Mode.MovingPixels;
                _last = _start;
                _moveBefore = _moveIds.Select(id => ctx.Map.GetPixel(id).Position).ToArray();
                _moveBase = (Vector2[])_moveBefore.Clone();
                int ci = Array.IndexOf(_moveIds, _candidateId);
                // The snap reference is the grabbed pixel, else the first moved pixel, else the
                // press point.
                _moveAnchorBase = ci >= 0 ? _moveBase[ci] : (_moveBase.Length > 0 ? _moveBase[0] : _start);
                goto case Mode.MovingPixels;

            case Mode.MovingPixels:
                var d = p.World - _start;
                // Snap the *relative* grab point, not the delta. Snapping the delta is a no-op
                // (snapping a difference of grid points yields the same spacing), and every pixel
                // missed the target by its own subpixel offset — leaving the chain off-grid and
                // jogged. Snapping the reference makes them all land on the line exactly.
                if ((p.Shift || ctx.SnapToGrid) && ctx.Settings.GridSpacing > 0f)
                {
                    float s = ctx.Settings.GridSpacing;
                    // With grid 10, anchor (3,0) and drag (14,0), target 17 rounds to 20, so d
                    // becomes 17 and the anchor lands on 20.
                    var target = _moveAnchorBase + d;
                    d = new Vector2(MathF.Round(target.X / s) * s,
                                    MathF.Round(target.Y / s) * s) - _moveAnchorBase;
                }
                // Each pixel moves from its base by the same delta, so repeated drag events never
                // accumulate error.
                for (int k = 0; k < _moveIds.Length; k++)
                    if (ctx.Map.GetPixel(_moveIds[k]) is { } px) px.Position = _moveBase[k] + d;
                _last = p.World;
                ctx.Map.TouchGeometry();   // before the redraw, or the ports paint their old shape
                ctx.RequestRedraw();
                break;

            case Mode.Scaling: ApplyScale(ctx, p.World); ctx.Map.TouchGeometry(); ctx.RequestRedraw(); break;
            case Mode.Rotating: ApplyRotate(ctx, p.World); ctx.Map.TouchGeometry(); ctx.RequestRedraw(); break;

            // ---- rubber band ----
            case Mode.RubberBand:
                ctx.SetSelectionRect(Rect(_start, p.World), crossing: IsCrossing(_start, p.World));
                ctx.RequestRedraw();
                break;
        }
    }

    public override void PointerUp(IToolContext ctx, ToolPointer p)
    {
        switch (_mode)
        {
            case Mode.MaybePixel:
                // no drag → select only the pixel under the cursor
                ctx.Map.Select(_candidateId, add: false);
                ctx.RequestRedraw();
                break;
            case Mode.MovingPixels:
                CommitMove(ctx);
                break;
            case Mode.Scaling:
            case Mode.Rotating:
                CommitTransform(ctx, _mode == Mode.Scaling ? "Scale" : "Rotate");
                break;
            case Mode.RubberBand:
                var area = Rect(_start, p.World);
                var crossing = IsCrossing(_start, p.World);
                // The band grows by half a diameter, so a pixel whose disc touches it counts.
                if (crossing) area = area.Expanded(ctx.Settings.PixelDiameter * 0.5f);

                var inside = ctx.Map.InRect(area).Select(px => px.Id).ToHashSet();
                // A crossing drag (toward the left) takes whatever it touches. A normal drag takes
                // only the pixels whose whole island lies inside the rectangle.
                int[] selected = crossing
                    ? [.. inside]
                    : inside.Where(id => ctx.Map.IslandOf(id).All(inside.Contains)).ToArray();
                ctx.Map.Select(selected, add: p.Ctrl);
                ctx.SetSelectionRect(null);
                ctx.RequestRedraw();
                break;
        }
        // The mode resets after every release.
        _mode = Mode.None;
    }

    public override void KeyPress(IToolContext ctx, ToolKey key)
    {
        // Turn the dragged pixels 90° about their centre. Only while a move is in flight.
        if (key != ToolKey.RotateQuarter || _mode != Mode.MovingPixels || _moveIds.Length == 0) return;

        var box = Bounds.Empty;
        foreach (int id in _moveIds)
            if (ctx.Map.GetPixel(id) is { } px) box = box.Encapsulate(px.Position);
        if (box.IsEmpty) return;
        // A quarter turn about the box centre turns offset (2,0) into (0,2).
        var c = box.Center;
        foreach (int id in _moveIds)
            if (ctx.Map.GetPixel(id) is { } px)
            {
                var o = px.Position - c;
                px.Position = c + new Vector2(-o.Y, o.X);
            }

        // The drag rebases on the turned positions; _moveBefore is kept, so undo and cancel return
        // to the pre-drag layout.
        _moveBase = _moveIds.Select(id => ctx.Map.GetPixel(id).Position).ToArray();
        int n = Array.IndexOf(_moveIds, _candidateId);
        _moveAnchorBase = n >= 0 ? _moveBase[n] : (_moveBase.Length > 0 ? _moveBase[0] : _start);
        _start = _last;   // so the next drag's delta starts from here, not from the press
        ctx.Map.TouchGeometry();
        ctx.RequestRedraw();
    }

    public override void Cancel(IToolContext ctx)
    {
        if (_mode == Mode.MovingPixels) RestoreMoveBefore(ctx);
        // Rotation hides the gizmo, so it is shown again.
        if (_mode is Mode.Scaling or Mode.Rotating) { RestoreBefore(ctx); ctx.SetGizmoHidden(false); }
        // Bumps Version so the restored positions repaint.
        if (_mode == Mode.MovingPixels || _mode is Mode.Scaling or Mode.Rotating) ctx.Map.TouchGeometry();
        _mode = Mode.None;
        base.Cancel(ctx);
    }

    // ---- Scale / Rotate ---------------------------------------------------

    private void BeginTransform(IToolContext ctx, Bounds sel, GizmoHandle handle, Vector2 world)
    {
        _ids = ctx.Map.SelectedIds.ToArray();
        // Every step recomputes from these positions, so repeated moves do not compound.
        _before = _ids.Select(id => ctx.Map.GetPixel(id).Position).ToArray();
        _bounds0 = sel;
        if (handle == GizmoHandle.Rotate)
        {
            _mode = Mode.Rotating;
            _center = sel.Center;
            // This is the press angle around the centre; rotation applies only the change from it.
            _startAngle = MathF.Atan2(world.Y - _center.Y, world.X - _center.X);
            ctx.SetGizmoHidden(true);
        }
        else
        {
            _mode = Mode.Scaling;
            _handle = handle;
            // Scaling pivots on the handle opposite the one grabbed.
            _anchor = SelectionGizmo.Position(sel, SelectionGizmo.Opposite(handle));
        }
    }

    private void ApplyScale(IToolContext ctx, Vector2 world)
    {
        var moving = SelectionGizmo.Position(_bounds0, _handle);
        float dx = moving.X - _anchor.X, dy = moving.Y - _anchor.Y;
        // The factor is the ratio of cursor to handle distance from the anchor: anchor 0, handle
        // 10 and cursor 15 give 1.5. A cursor past the anchor gives a negative factor, which
        // mirrors. Axes the handle does not drive, and extents under 1e-4, keep 1.
        float sx = SelectionGizmo.AffectsX(_handle) && MathF.Abs(dx) > 1e-4f ? (world.X - _anchor.X) / dx : 1f;
        float sy = SelectionGizmo.AffectsY(_handle) && MathF.Abs(dy) > 1e-4f ? (world.Y - _anchor.Y) / dy : 1f;

        for (int k = 0; k < _ids.Length; k++)
            if (ctx.Map.GetPixel(_ids[k]) is { } px)
            {
                var o = _before[k] - _anchor;
                px.Position = _anchor + new Vector2(o.X * sx, o.Y * sy);
            }
    }

    private void ApplyRotate(IToolContext ctx, Vector2 world)
    {
        var angle = MathF.Atan2(world.Y - _center.Y, world.X - _center.X) - _startAngle;
        var cos = MathF.Cos(angle); var sin = MathF.Sin(angle);
        for (int k = 0; k < _ids.Length; k++)
            if (ctx.Map.GetPixel(_ids[k]) is { } px)
            {
                var o = _before[k] - _center;
                px.Position = _center + new Vector2(o.X * cos - o.Y * sin, o.X * sin + o.Y * cos);
            }
    }

    private void CommitTransform(IToolContext ctx, string label)
    {
        var after = _ids.Select(id => ctx.Map.GetPixel(id).Position).ToArray();
        RestoreBefore(ctx);                       // put the OBJECT back to its state before the action
        ctx.SetGizmoHidden(false);                // bring the gizmo back at its new state
        // A change under 1e-4 units for every pixel pushes no command; the bump repaints the
        // restored state.
        if (after.Where((t, i) => Vector2.DistanceSquared(t, _before[i]) > 1e-8f).Any())
            ctx.Execute(new TransformPixelsCommand(_ids, _before, after, label));
        else
            ctx.Map.TouchGeometry();
    }

    private void RestoreBefore(IToolContext ctx)
    {
        for (int k = 0; k < _ids.Length; k++)
            if (ctx.Map.GetPixel(_ids[k]) is { } px) px.Position = _before[k];
    }

    // ---- move ----

    private void CommitMove(IToolContext ctx)
    {
        var after = _moveIds.Select(id => ctx.Map.GetPixel(id).Position).ToArray();
        // Restored first, so the command is built while the pixels sit at their original
        // positions.
        RestoreMoveBefore(ctx);
        if (after.Where((t, i) => Vector2.DistanceSquared(t, _moveBefore[i]) > 1e-8f).Any())
            ctx.Execute(new TransformPixelsCommand(_moveIds, _moveBefore, after, "Move"));
        else
            ctx.Map.TouchGeometry();
    }

    private void RestoreMoveBefore(IToolContext ctx)
    {
        for (int k = 0; k < _moveIds.Length; k++)
            if (ctx.Map.GetPixel(_moveIds[k]) is { } px) px.Position = _moveBefore[k];
    }

    /// <summary>
    /// Four screen pixels in world units, whatever the zoom.
    /// </summary>
    private static float DragThreshold(IToolContext ctx) => ctx.WorldPerPixel * 4f;
}
