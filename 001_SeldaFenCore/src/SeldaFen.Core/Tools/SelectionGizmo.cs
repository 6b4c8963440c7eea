using System.Numerics;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.Core.Tools;

/// <summary>
/// Hình học thuần của gizmo: vị trí nắm, nắm đối xứng và tra chọn.
/// </summary>
public static class SelectionGizmo
{
    /// <summary>Chỉ nắm điều khiển cỡ, không kể xoay.</summary>
    public static readonly GizmoHandle[] ScaleHandles =
    {
        GizmoHandle.TopLeft, GizmoHandle.Top, GizmoHandle.TopRight, GizmoHandle.Right,
        GizmoHandle.BottomRight, GizmoHandle.Bottom, GizmoHandle.BottomLeft, GizmoHandle.Left,
    };

    /// <summary>
    /// Vị trí một nắm trên bao của vùng chọn; nắm xoay nằm trên cạnh trên, cách một đoạn
    /// <paramref name="rotateOffset"/>.
    /// </summary>
    public static Vector2 Position(Bounds b, GizmoHandle h, float rotateOffset = 0f)
    {
        var c = b.Center;
        switch (h)
        {
            // Top means Max.Y here, so Y grows upward and the top-left corner is (Min.X, Max.Y).
            case GizmoHandle.TopLeft: return new Vector2(b.Min.X, b.Max.Y);
            case GizmoHandle.Top: return new Vector2(c.X, b.Max.Y);
            case GizmoHandle.TopRight: return new Vector2(b.Max.X, b.Max.Y);
            case GizmoHandle.Right: return new Vector2(b.Max.X, c.Y);
            case GizmoHandle.BottomRight: return new Vector2(b.Max.X, b.Min.Y);
            case GizmoHandle.Bottom: return new Vector2(c.X, b.Min.Y);
            case GizmoHandle.BottomLeft: return new Vector2(b.Min.X, b.Min.Y);
            case GizmoHandle.Left: return new Vector2(b.Min.X, c.Y);
            // The rotate handle sits above the centre of the top edge. With an offset of 0 it
            // coincides with the Top handle.
            case GizmoHandle.Rotate: return new Vector2(c.X, b.Max.Y + rotateOffset);
            // None and any unlisted handle fall back to the centre of the bounds.
            default: return c;
        }
    }

    /// <summary>Nắm đối xứng qua tâm. Không có với nắm xoay.</summary>
    public static GizmoHandle Opposite(GizmoHandle h) => h switch
    {
        GizmoHandle.TopLeft => GizmoHandle.BottomRight,
        GizmoHandle.Top => GizmoHandle.Bottom,
        GizmoHandle.TopRight => GizmoHandle.BottomLeft,
        GizmoHandle.Right => GizmoHandle.Left,
        GizmoHandle.BottomRight => GizmoHandle.TopLeft,
        GizmoHandle.Bottom => GizmoHandle.Top,
        GizmoHandle.BottomLeft => GizmoHandle.TopRight,
        GizmoHandle.Left => GizmoHandle.Right,
        _ => GizmoHandle.None,
    };

    /// <summary>Nắm có đổi tỷ lệ trục X không: bốn góc và hai cạnh trái, phải.</summary>
    public static bool AffectsX(GizmoHandle h) => h is GizmoHandle.TopLeft or GizmoHandle.TopRight
        or GizmoHandle.Right or GizmoHandle.BottomRight or GizmoHandle.BottomLeft or GizmoHandle.Left;

    /// <summary>Nắm có đổi tỷ lệ trục Y không.</summary>
    public static bool AffectsY(GizmoHandle h) => h is GizmoHandle.TopLeft or GizmoHandle.Top
        or GizmoHandle.TopRight or GizmoHandle.BottomRight or GizmoHandle.Bottom or GizmoHandle.BottomLeft;

    /// <summary>
    /// Tra nắm gần nhất trong bán kính chọn trên bao thế giới của vùng được chọn; nắm xoay được ưu tiên.
    /// </summary>
    public static GizmoHandle HitTest(Bounds b, Vector2 world, float pickRadius, float rotateOffset)
    {
        // Empty bounds have no handles, so nothing can be hit.
        if (b.IsEmpty) return GizmoHandle.None;
        // Squared distances are compared to avoid square roots. For example, a pick radius of 4
        // gives a threshold of 16.
        float bestDist = pickRadius * pickRadius;
        var best = GizmoHandle.None;
        // Rotate is tested first and returned at once, even when a scale handle lies closer.
        if (Vector2.DistanceSquared(world, Position(b, GizmoHandle.Rotate, rotateOffset)) <= bestDist)
            return GizmoHandle.Rotate;
        foreach (var h in ScaleHandles)
        {
            float d = Vector2.DistanceSquared(world, Position(b, h, rotateOffset));
            // Using <= means a tie goes to the later handle in ScaleHandles order.
            if (d <= bestDist) { bestDist = d; best = h; }
        }
        return best;
    }
}
