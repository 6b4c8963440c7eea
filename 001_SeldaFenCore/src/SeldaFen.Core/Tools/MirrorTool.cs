using System.Numerics;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Tools;

/// <summary>
/// Lật các điểm đang chọn qua một trục đặt bằng một cú nhấp. Không có Shift, giữ ảnh gốc
/// và thêm một bản sao lật; có Shift, lật chính các điểm gốc vào vị trí mới.
/// </summary>
public sealed class MirrorTool : ToolBase
{
    private readonly bool _vertical;
    public override ToolType Type { get; }

    public MirrorTool(ToolType type, bool vertical)
    {
        Type = type;
        _vertical = vertical;
    }

    /// <summary>
    /// The axis runs through the cursor. A vertical mirror takes the cursor's X and a horizontal
    /// one takes its Y.
    /// </summary>
    private float Axis(Vector2 world) => _vertical ? world.X : world.Y;

    /// <summary>
    /// Reflection across the axis is 2·axis − coordinate. With axis 10, a point at 3 lands on 17,
    /// and a point on the axis stays where it is.
    /// </summary>
    private Vector2 Reflect(Vector2 p, float axis) =>
        _vertical ? new Vector2(2 * axis - p.X, p.Y) : new Vector2(p.X, 2 * axis - p.Y);

    public override void PointerMove(IToolContext ctx, ToolPointer p)
    {
        var axis = Axis(p.World);
        ctx.SetMirrorAxis((axis, _vertical));
        var ghost = new List<Vector2>();
        foreach (int id in ctx.Map.SelectedIds)
        {
            var px = ctx.Map.GetPixel(id);
            if (px is not null) ghost.Add(Reflect(px.Position, axis));
        }
        // Passing null clears the ghost when no selected id resolves to a pixel.
        ctx.SetPreviewPixels(ghost.Count > 0 ? ghost : null, false);
        ctx.RequestRedraw();
    }

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        if (p.Button != PointerButton.Left) return;
        var ids = ctx.Map.SelectedIds.ToArray();
        if (ids.Length == 0) return;
        float axis = Axis(p.World);
        if (p.Shift)
        {
            // Có Shift: lật chính các điểm gốc, không thêm bản sao.
            var before = new Vector2[ids.Length];
            // The before and after arrays stay index-aligned with ids, so entry i of each belongs
            // to the same pixel.
            var after = new Vector2[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                var pos = ctx.Map.GetPixel(ids[i]).Position;
                before[i] = pos;
                after[i] = Reflect(pos, axis);
            }
            ctx.Execute(new TransformPixelsCommand(ids, before, after, "Mirror"));
        }
        else
        {
            ctx.Execute(new MirrorCopyCommand(ids, _vertical, axis));
        }
        // Both branches return to the select tool, so one click finishes a mirror.
        ctx.ReturnToSelectTool();
    }
}
