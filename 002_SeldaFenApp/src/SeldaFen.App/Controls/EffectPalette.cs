/*
 * These classes hold colour and geometry helpers for effect layers: a 3×8 effect colour grid, a
 * cycling frame colour for each layer index, and the eight resize handles in normalised
 * coordinates. LayerGeometry turns handle positions and local offsets into points on a rectangle
 * rotated about its centre, and it hit-tests points against that rotated rectangle.
 */
using System.Numerics;

namespace SeldaFen.App.Controls;

/// <summary>Paleta 3 řad × 8 sloupců: odstín podle sloupce (po 45°), řada odstín posune
/// a mírně ztlumí jas.</summary>
public static class EffectPalette
{
    public const int CRows = 3;
    public const int CCols = 8;

    public static Color ColorAt(int row, int col)
    {
        // Rows are clamped to 0..2, while columns wrap around, so column -1 becomes 7 through the
        // double modulo.
        row = Math.Clamp(row, 0, 2);
        col = ((col % CCols) + CCols) % CCols;
        // For example, row 1 and column 2 give a first argument of (90 + 18) % 360 = 108 and a
        // third of 0.94.
        return HoneycombPicker.FromHsv((col * 45 + row * 18) % 360, 1f, 1f - row * 0.06f);
    }

    /// <summary>Barva na začátku řady (sloupec 0).</summary>
    public static Color ColorAtRowStart(int row) => ColorAt(row, 0);

    /// <summary>Šedá — jedna barva na řadu.</summary>
    public static Color GrayAt(int row) { int v = 255 - Math.Clamp(row, 0, 2) * 60; return Color.FromArgb(v, v, v); }
}

/// <summary>Barva rámečku layeru podle jeho indexu.</summary>
public static class LayerPalette
{
    private static readonly Color[] Colors =
    {
        Color.FromArgb(0, 122, 204), Color.FromArgb(220, 120, 40), Color.FromArgb(80, 180, 90),
        Color.FromArgb(200, 80, 160), Color.FromArgb(230, 200, 60), Color.FromArgb(120, 110, 220),
    };

    /// <summary>
    /// The index wraps the same way, so -1 gives the sixth colour and 6 gives the first.
    /// </summary>
    public static Color For(int i) => Colors[((i % Colors.Length) + Colors.Length) % Colors.Length];
}

/// <summary>8 úchytů rámečku layeru v normovaných souřadnicích (0..1) vůči bboxu.</summary>
public static class LayerHandles
{
    public static readonly (float nx, float ny)[] Norm =
    {
        (0, 0), (0.5f, 0), (1, 0),        // 0=NW 1=N 2=NE
        (1, 0.5f), (1, 1), (0.5f, 1),     // 3=E 4=SE 5=S
        (0, 1), (0, 0.5f)                 // 6=SW 7=W
    };

    /// <summary>Ne-otočená pozice úchytu i v daném bboxu (normovaná podle Norm).</summary>
    public static (float x, float y) Pos(float x, float y, float w, float h, int i) =>
        (x + Norm[i].nx * w, y + Norm[i].ny * h);
}

public static class LayerGeometry
{
    public static Vector2 Center(RectangleF b) => new(b.X + b.Width / 2, b.Y + b.Height / 2);

    public static Vector2 Rotate(float x, float y, float deg)
    {
        float r = deg * MathF.PI / 180f;
        float c = MathF.Cos(r), s = MathF.Sin(r);
        // This is a standard 2-D rotation of the vector (x, y) by deg degrees about the origin.
        return new(x * c - y * s, x * s + y * c);
    }

    /// <summary>
    /// Local converts an offset measured in the layer's unrotated frame from its centre into world
    /// coordinates, after rotating by deg.
    /// </summary>
    public static Vector2 Local(RectangleF b, float deg, float lx, float ly)
    {
        var c = Center(b);
        var o = Rotate(lx, ly, deg);
        return new(c.X + o.X, c.Y + o.Y);
    }

    public static Vector2 Handle(RectangleF b, float deg, int i)
    {
        float nx = LayerHandles.Norm[i].nx, ny = LayerHandles.Norm[i].ny;
        // Norm values are shifted by 0.5 to become offsets from the centre. For example, handle 2
        // at (1, 0) becomes (+w/2, -h/2) before rotation.
        return Local(b, deg, (nx - .5f) * b.Width, (ny - .5f) * b.Height);
    }

    /// <summary>
    /// Corners 0..3 map to handles 0, 2, 4 and 6 (NW, NE, SE, SW).
    /// </summary>
    public static Vector2 Corner(RectangleF b, float deg, int c) =>
        Handle(b, deg, new[] { 0, 2, 4, 6 }[c]);

    /// <summary>
    /// The local offset (0, +h/2) is the same point that Handle gives for index 5, whose Norm y is
    /// 1.
    /// </summary>
    public static Vector2 TopCenter(RectangleF b, float deg) =>
        Local(b, deg, 0, b.Height / 2f);

    /// <summary>
    /// RotateKnob uses the same edge point pushed a further gapWorld outward along the rotated
    /// axis.
    /// </summary>
    public static Vector2 RotateKnob(RectangleF b, float deg, float gapWorld) =>
        Local(b, deg, 0, b.Height / 2f + gapWorld);

    public static bool Contains(RectangleF b, float deg, Vector2 p)
    {
        var c = Center(b);
        // The point is rotated back by -deg into the rectangle's own frame and compared with its
        // half-extents, so points on the edge count as inside.
        var l = Rotate(p.X - c.X, p.Y - c.Y, -deg);
        return MathF.Abs(l.X) <= b.Width / 2 && MathF.Abs(l.Y) <= b.Height / 2;
    }
}
