/*
 * Drags the selected pixels by the pointer offset. A left press first selects the pixel under the
 * cursor if it isn't already selected, then records the selected ids and their start positions.
 * Each move writes start plus offset straight into the pixels, with optional grid snapping. On
 * release the pixels go back to their start positions and a MovePixelsCommand applies the final
 * offset, so the map is changed only through the command.
 */
using System.Linq;
using System.Numerics;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Tools;

/// <summary>Kéo tịnh tiến các điểm đang chọn. Có bắt điểm lưới khi bật Snap/giữ Shift.</summary>
public sealed class MoveTool : ToolBase
{
    public override ToolType Type => ToolType.Move;

    int[] _ids = Array.Empty<int>();
    Vector2[] _starts = Array.Empty<Vector2>();
    bool _dragging;
    Vector2 _startWorld;
    /// <summary>
    /// This is the point that snapping puts on the grid: the clicked pixel if one was hit,
    /// otherwise the first selected pixel.
    /// </summary>
    Vector2 _anchorStart;
    Vector2 _applied;

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        if (p.Button != PointerButton.Left) return;
        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);
        if (hit is not null && !hit.IsSelected) ctx.Map.Select(new[] { hit.Id }, false);

        _ids = ctx.Map.SelectedIds.ToArray();
        if (_ids.Length == 0) return;

        _starts = new Vector2[_ids.Length];
        for (int i = 0; i < _ids.Length; i++)
        {
            var px = ctx.Map.GetPixel(_ids[i]);
            // A missing pixel is stored as zero here, but the move and revert loops skip it.
            _starts[i] = px is null ? Vector2.Zero : new Vector2(px.X, px.Y);
        }
        _anchorStart = hit is null ? _starts[0] : new Vector2(hit.X, hit.Y);
        _dragging = true;
        _startWorld = p.World;
        _applied = Vector2.Zero;
    }

    public override void PointerMove(IToolContext ctx, ToolPointer p)
    {
        if (!_dragging) return;
        var delta = p.World - _startWorld;

        // Snapping rounds the anchor, not the raw offset. With spacing 10, anchor (3,4) and raw
        // offset (8,0), the target (11,4) rounds to (10,0), so the offset becomes (7,-4) and every
        // pixel moves by that.
        if ((p.Shift || ctx.SnapToGrid) && ctx.Settings.GridSpacing > 0f)
        {
            float spacing = ctx.Settings.GridSpacing;
            var target = _anchorStart + delta;
            delta = new Vector2(
                    MathF.Round(target.X / spacing) * spacing,
                    MathF.Round(target.Y / spacing) * spacing) - _anchorStart;
        }

        // Each move sets positions from the stored starts rather than adding to the current ones,
        // so offsets never build up across moves.
        for (int i = 0; i < _ids.Length; i++)
        {
            var px = ctx.Map.GetPixel(_ids[i]);
            if (px is null) continue;
            px.X = _starts[i].X + delta.X;
            px.Y = _starts[i].Y + delta.Y;
        }
        _applied = delta;
        ctx.Map.TouchGeometry();
        ctx.RequestRedraw();
    }

    public override void PointerUp(IToolContext ctx, ToolPointer p)
    {
        if (!_dragging) return;
        _dragging = false;
        // An offset whose squared length is below 1e-6 counts as a plain click: the positions are
        // restored and no command runs.
        if (_applied.LengthSquared() < 1e-6f) { RevertToStart(ctx); return; }
        // Trả điểm về vị trí ban đầu rồi mới Execute để lệnh áp dụng độ dời.
        RevertToStart(ctx);
        ctx.Execute(new MovePixelsCommand(_ids, _applied));
    }

    public override void Cancel(IToolContext ctx)
    {
        if (_dragging) { RevertToStart(ctx); _dragging = false; ctx.RequestRedraw(); }
        base.Cancel(ctx);
    }

    void RevertToStart(IToolContext ctx)
    {
        for (int i = 0; i < _ids.Length; i++)
        {
            var px = ctx.Map.GetPixel(_ids[i]);
            if (px is null) continue;
            px.X = _starts[i].X;
            px.Y = _starts[i].Y;
        }
    }
}
