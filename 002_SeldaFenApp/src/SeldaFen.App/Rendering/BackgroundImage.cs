using System.Numerics;

using SeldaFen.Core.Models;
using SeldaFen.Core.Tools;

namespace SeldaFen.App.Rendering;

/// <summary>
/// Chuyển đổi hai chiều giữa hình nền của map và dữ liệu bản vẽ.
/// </summary>
public sealed class BackgroundImage
{
    public string Path { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }
    /// <summary> Tâm bounding box nền. </summary>
    public Vector2 Center { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float Rotation { get; set; }
    public float Alpha
    {
        get => alpha;
        set => alpha = value;
    }
    float alpha = 1f;

    public BackgroundImage(string path, int pixelWidth, int pixelHeight)
    {
        Path = path;
        PixelWidth = Math.Max(1, pixelWidth);
        PixelHeight = Math.Max(1, pixelHeight);
    }

    public MapBackground ToModel() => new()
    {
        Path = Path,
        CenterX = Center.X,
        CenterY = Center.Y,
        Width = Width,
        Height = Height,
        Rotation = Rotation,
        Alpha = Alpha
    };

    //──────────────── Tải ảnh ────────────────

    public static BackgroundImage? FromModel(MapBackground? m, string mapPath)
    {
        if (m == null || string.IsNullOrEmpty(m.Path)) return null;

        string? file = m.Path;
        // If the stored path no longer exists, look for a file with the same name beside the map
        // file. Return null if neither exists.
        if (!System.IO.File.Exists(file))
        {
            string? dir = System.IO.Path.GetDirectoryName(mapPath);
            if (string.IsNullOrEmpty(dir)) return null;
            file = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(m.Path));
            if (!System.IO.File.Exists(file)) return null;
        }

        try
        {
            // Chỉ đọc kích thước pixel của ảnh.
            int pw, ph;
            // The stream and image are disposed as soon as the size is read, so the image file is
            // not left open and no pixels stay in memory.
            using (var fs = System.IO.File.OpenRead(file))
            using (var img = System.Drawing.Image.FromStream(fs, useEmbeddedColorManagement: false, validateImageData: false))
            {
                pw = img.Width;
                ph = img.Height;
            }

            return new BackgroundImage(file, pw, ph)
            {
                Center = new Vector2(m.CenterX, m.CenterY),
                Width = MathF.Max(m.Width, 1f),
                Height = MathF.Max(m.Height, 1f),
                Rotation = m.Rotation,
                Alpha = Math.Clamp(m.Alpha, 0f, 1f)
            };
        }
        catch
        {
            return null;
        }
    }

    //──────────────── Hình học ────────────────

    public Vector2[] Corners()
    {
        float hw = Width * 0.5f, hh = Height * 0.5f;
        float cos = MathF.Cos(Rotation), sin = MathF.Sin(Rotation);
        // Corners run top-left, top-right, bottom-right, bottom-left, with +y as top, rotated
        // about Center. Width 4, height 2, rotation 0 and center (0,0) give (-2,1), (2,1), (2,-1),
        // (-2,-1).
        return new[]
        {
            Corner(-hw,  hh),
            Corner( hw,  hh),
            Corner( hw, -hh),
            Corner(-hw, -hh)
        };
        Vector2 Corner(float x, float y) => Center + new Vector2(x * cos - y * sin, x * sin + y * cos);
    }

    /// <summary>
    /// Signs on the local axes, with +y as top. Rotate, None and any other value map to (0,0).
    /// </summary>
    public static (int sx, int sy) HandleDir(GizmoHandle h) => h switch
    {
        GizmoHandle.TopLeft     => (-1,  1),
        GizmoHandle.Top         => ( 0,  1),
        GizmoHandle.TopRight    => ( 1,  1),
        GizmoHandle.Right       => ( 1,  0),
        GizmoHandle.BottomRight => ( 1, -1),
        GizmoHandle.Bottom      => ( 0, -1),
        GizmoHandle.BottomLeft  => (-1, -1),
        GizmoHandle.Left        => (-1,  0),
        _                       => ( 0,  0)
    };

    /// <summary> Đổi điểm từ hệ tọa độ cục bộ của ảnh sang hệ thế giới của bản vẽ. </summary>
    public Vector2 LocalToWorld(Vector2 local)
    {
        float cos = MathF.Cos(Rotation), sin = MathF.Sin(Rotation);
        return Center + new Vector2(local.X * cos - local.Y * sin, local.X * sin + local.Y * cos);
    }

    /// <summary> Đổi điểm từ hệ tọa độ của bản vẽ sang hệ tọa độ cục bộ của ảnh. </summary>
    public Vector2 WorldToLocal(Vector2 world)
    {
        var d = world - Center;
        float cos = MathF.Cos(-Rotation), sin = MathF.Sin(-Rotation);
        return new Vector2(d.X * cos - d.Y * sin, d.X * sin + d.Y * cos);
    }

    /// <summary> Vị trí điểm điều khiển trên khung bao quanh ảnh. </summary>
    public Vector2 HandlePosition(GizmoHandle h, float rotateOffset)
    {
        float hw = Width * 0.5f, hh = Height * 0.5f;
        if (h == GizmoHandle.Rotate)
            return LocalToWorld(new Vector2(0, hh + rotateOffset));

        var (sx, sy) = HandleDir(h);
        return LocalToWorld(new Vector2(sx * hw, sy * hh));
    }

    /// <summary> Điểm điều khiển gần con trỏ nhất, hoặc <see cref="GizmoHandle.None"/>. </summary>
    public GizmoHandle HitHandle(Vector2 world, float pickRadius, float rotateOffset)
    {
        float r2 = pickRadius * pickRadius;
        // The rotate handle is tested first and wins even when a scale handle is closer.
        if (Vector2.DistanceSquared(world, HandlePosition(GizmoHandle.Rotate, rotateOffset)) <= r2)
            return GizmoHandle.Rotate;

        var best = GizmoHandle.None;
        foreach (var h in SelectionGizmo.ScaleHandles)
        {
            float d2 = Vector2.DistanceSquared(world, HandlePosition(h, rotateOffset));
            // The radius shrinks to the best distance so far, so the nearest handle inside it
            // wins. On a tie, the handle earlier in ScaleHandles is kept.
            if (d2 <= r2) { r2 = d2; best = h; }
        }
        return best;
    }

    /// <summary> World-space point inside (after inverse-rotation). </summary>
    public bool Contains(Vector2 world)
    {
        var d = world - Center;
        float cos = MathF.Cos(-Rotation), sin = MathF.Sin(-Rotation);
        float lx = d.X * cos - d.Y * sin, ly = d.X * sin + d.Y * cos;
        // Points exactly on an edge count as inside.
        return MathF.Abs(lx) <= Width * 0.5f && MathF.Abs(ly) <= Height * 0.5f;
    }
}
