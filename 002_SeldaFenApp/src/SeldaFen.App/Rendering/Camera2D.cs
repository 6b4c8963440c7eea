using System.Numerics;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.App.Rendering;

/// <summary>
/// 2D-Orthokamera: Weltkoordinaten in Pixeleinheiten, Zoom multipliziert mit Pixel pro
/// Einheit. Welt ist Y-oben. Liefert die orthographische Projektionsmatrix mit OpenTKs
/// spaltenweiser Speicherung. Vollständig von OpenTK entkoppelt.
/// </summary>
public sealed class Camera2D
{
    public const float MinZoom = 0.02f;
    public const float MaxZoom = 10f;

    public Vector2 Target { get; set; } = Vector2.Zero;
    public float Zoom { get; private set; } = 1.0f;
    public int ViewportWidth { get; private set; } = 1;
    public int ViewportHeight { get; private set; } = 1;

    public void SetViewport(int width, int height)
    {
        // Width and height are clamped to at least 1 because ScreenToWorld and WorldToScreen
        // divide by them, and a size of 0 would give infinite or NaN coordinates.
        ViewportWidth = Math.Max(1, width);
        ViewportHeight = Math.Max(1, height);
    }

    /// <summary>Sichtbare Weltausdehnung in X/Y.</summary>
    public float Left => Target.X - HalfWorldWidth;
    public float Right => Target.X + HalfWorldWidth;
    public float Bottom => Target.Y - HalfWorldHeight;
    public float Top => Target.Y + HalfWorldHeight;
    /// <summary>
    /// Example: a viewport 800 pixels wide at zoom 2 shows 400 world units, so the visible X range
    /// is Target.X ± 200.
    /// </summary>
    private float HalfWorldWidth => ViewportWidth * 0.5f / Zoom;
    private float HalfWorldHeight => ViewportHeight * 0.5f / Zoom;

    public void SetZoom(float zoom)
    {
        // The clamp keeps Zoom positive, so the divisions in HalfWorldWidth, PanByScreen and
        // WorldPerPixel always stay finite.
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
    }

    public void PanByScreen(float dxScreen, float dyScreen)
    {
        // Screen +X nach rechts = Welt +X; Screen +Y nach unten = Welt -Y.
        Target = new Vector2(Target.X - dxScreen / Zoom, Target.Y + dyScreen / Zoom);
    }

    public void ZoomAtScreen(float screenX, float screenY, float factor)
    {
        var before = ScreenToWorld(screenX, screenY);
        // SetZoom may clamp, so the zoom actually applied can differ from Zoom * factor. The
        // anchor therefore uses the point measured after the change, not one computed from factor.
        SetZoom(Zoom * factor);
        var after = ScreenToWorld(screenX, screenY);
        // Den Cursor mit dem Punkt verankern, den er gerade anzeigt.
        Target += before - after;
    }

    public Vector2 ScreenToWorld(float sx, float sy)
    {
        float wx = Left + (sx / ViewportWidth) * (Right - Left);
        float wy = Top - (sy / ViewportHeight) * (Top - Bottom);
        return new Vector2(wx, wy);
    }

    public Vector2 WorldToScreen(Vector2 world)
    {
        float sx = ((world.X - Left) / (Right - Left)) * ViewportWidth;
        float sy = ((Top - world.Y) / (Top - Bottom)) * ViewportHeight;
        return new Vector2(sx, sy);
    }

    public float WorldPerPixel => 1.0f / Zoom;

    /// <summary>
    /// Passt Kamera (Zoom und Position) so an, dass die Bounds vollständig mit einem
    /// anteiligen Rand sichtbar sind. Leere Bounds setzen die Kamera auf Ursprung und Zoom 1 zurück.
    /// </summary>
    public void FitTo(Bounds bounds, float marginFraction = 0.1f)
    {
        if (bounds.IsEmpty)
        {
            Target = Vector2.Zero;
            SetZoom(1f);
            return;
        }
        var size = bounds.Size;
        Target = bounds.Center;
        // The 1e-3 floor stops bounds of zero width, such as a single point or a vertical line,
        // from dividing by zero. The huge result is then capped at MaxZoom. Example: a viewport
        // 1000 wide and content 450 wide with a 0.1 margin give 1000 / 495 ≈ 2.02.
        float zx = ViewportWidth / Math.Max(size.X * (1f + marginFraction), 1e-3f);
        float zy = ViewportHeight / Math.Max(size.Y * (1f + marginFraction), 1e-3f);
        // The smaller factor is used so that both axes fit.
        SetZoom(Math.Min(zx, zy));
    }

    /// <summary>
    /// Erstellt eine orthografische Projektionsmatrix als float[]-Array in
    /// spaltenweiser Sortierung.
    /// </summary>
    public float[] BuildProjection()
    {
        float left = Left, right = Right, bottom = Bottom, top = Top;
        // The entries are column-major, so the last four form the translation column. The -1 maps
        // depth into the range -1 to 1 without flipping it.
        return new float[]
        {
            2f / (right - left), 0, 0, 0,
            0, 2f / (top - bottom), 0, 0,
            0, 0, -1, 0,
            -(right + left) / (right - left), -(top + bottom) / (top - bottom), 0, 1,
        };
    }
}
