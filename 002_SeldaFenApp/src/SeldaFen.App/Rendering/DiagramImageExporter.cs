/*
 * Renders a PixelMap into a new Bitmap in three passes: port connection lines first, then the
 * filled pixels on top of them, then white port numbers over each port's first pixel. All passes
 * share one scale and offset, and they map world coordinates, which have Y pointing up, onto
 * bitmap rows, which have Y pointing down. The caller owns the returned Bitmap.
 */
using System.Drawing.Drawing2D;
using System.Numerics;
using SeldaFen.Core.Models;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.App.Rendering;

/// <summary>
/// Exportiert die PixelMap als Bitmap: Verbindungslinien entlang der Ports, gefüllte Pixel
/// (Rand um die ContentBounds = doppelter Pixeldurchmesser) und am ersten Pixel jedes Ports,
/// vergrößert gezeichnet, dessen Portnummer.
/// </summary>
public static class DiagramImageExporter
{
    public static Bitmap Render(PixelMap map, bool roundPixels, float ledDiameter, int maxSize = 2400)
    {
        var content = map.ContentBounds();
        // An empty map or empty content bounds yields a 1x1 bitmap, so callers always receive a
        // drawable image.
        if (map.PixelCount == 0 || content.IsEmpty)
        {
            return new Bitmap(1, 1);
        }
        ledDiameter = MathF.Max(ledDiameter, 1f);
        float margin = ledDiameter * 2f;
        float width = content.Size.X + 2f * margin;
        float height = content.Size.Y + 2f * margin;
        // The scale aims for 22 bitmap pixels per LED diameter. It is capped so the larger side
        // stays within maxSize and floored at 0.02. Example: diameter 10 and content 1000x500 give
        // a margin of 20 and a 1040x540 extent. The target scale is 2.2, below the 2400/1040≈2.31
        // cap, so the bitmap is 2288x1188.
        float scale = 22f / ledDiameter;
        scale = MathF.Min(scale, maxSize / MathF.Max(width, height));
        scale = MathF.Max(scale, 0.02f);
        int bitmapWidth = Math.Max(1, (int)MathF.Ceiling(width * scale));
        int bitmapHeight = Math.Max(1, (int)MathF.Ceiling(height * scale));
        float offsetX = content.Min.X - margin;
        // The offset uses the maximum Y because world Y points up. The top content edge plus its
        // margin lands on bitmap row 0.
        float offsetY = content.Max.Y + margin;
        var bitmap = new Bitmap(bitmapWidth, bitmapHeight);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            graphics.Clear(Color.White);
            float pixelRadius = ledDiameter * scale * 0.5f;
            var lineWidth = MathF.Max(1.4f, pixelRadius * 0.35f);
            using (var linePen = new Pen(ToColor(PixelPalette.Connection), lineWidth)
                   {
                       StartCap = LineCap.Round,
                       EndCap = LineCap.Round,
                       LineJoin = LineJoin.Round,
                   })
            {
                // Lines join consecutive pixels in each port's PixelIds order. Pairs with a pixel
                // that GetPixel cannot resolve are skipped.
                foreach (var port in map.Ports)
                {
                    for (int i = 0; i + 1 < port.PixelIds.Count; i++)
                    {
                        var a = map.GetPixel(port.PixelIds[i]);
                        var b = map.GetPixel(port.PixelIds[i + 1]);
                        if (a is null || b is null)
                        {
                            continue;
                        }
                        var p0 = ToBitmap(a.Position, offsetX, offsetY, scale);
                        var p1 = ToBitmap(b.Position, offsetX, offsetY, scale);
                        graphics.DrawLine(linePen, p0.X, p0.Y, p1.X, p1.Y);
                    }
                }
            }
            float radius = pixelRadius;
            // First pixels of ports are drawn 1.5 times larger so their number labels fit inside.
            float emphasized = radius * 1.5f;
            using (var outline = new Pen(Color.FromArgb(70, 0, 0, 0), MathF.Max(1f, radius * 0.12f)))
            {
                foreach (var pixel in map.Pixels)
                {
                    var center = ToBitmap(pixel.Position, offsetX, offsetY, scale);
                    float r = IsFirst(pixel) ? emphasized : radius;
                    // A new brush is created per pixel because each pixel's colour comes from
                    // PixelPalette.ColorFor.
                    using var brush = new SolidBrush(ToColor(PixelPalette.ColorFor(pixel, map)));
                    if (roundPixels)
                    {
                        graphics.FillEllipse(brush, center.X - r, center.Y - r, r * 2f, r * 2f);
                        graphics.DrawEllipse(outline, center.X - r, center.Y - r, r * 2f, r * 2f);
                    }
                    else
                    {
                        graphics.FillRectangle(brush, center.X - r, center.Y - r, r * 2f, r * 2f);
                        graphics.DrawRectangle(outline, center.X - r, center.Y - r, r * 2f, r * 2f);
                    }
                }
            }
            var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };
            using (format)
            using (var textBrush = new SolidBrush(Color.White))
            {
                // Labels are drawn in port number order, then by Id. Where first pixels overlap,
                // the later label covers the earlier one.
                foreach (var port in map.Ports.OrderBy(static p => p.Number).ThenBy(static p => p.Id))
                {
                    if (port.PixelCount == 0)
                    {
                        continue;
                    }
                    var first = map.GetPixel(port.PixelIds[0]);
                    if (first is null)
                    {
                        continue;
                    }
                    var center = ToBitmap(first.Position, offsetX, offsetY, scale);
                    string label = port.Number.ToString();
                    // Font size shrinks as the label gets longer, bounded by 1.2×emphasized and
                    // never below 6px. Example: emphasized 16.5 gives 19.8 for "12" (24.75/1.2 =
                    // 20.6 is larger) and 13.75 for "123" (24.75/1.8).
                    float fontSize = Math.Max(6f, Math.Min(emphasized * 1.2f, emphasized * 1.5f / Math.Max(1f, label.Length * 0.6f)));
                    using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                    var bounds = new RectangleF(center.X - emphasized, center.Y - emphasized, emphasized * 2f, emphasized * 2f);
                    graphics.DrawString(label, font, textBrush, bounds, format);
                }
            }
        }
        return bitmap;
    }

    /// <summary>
    /// This marks the pixel at index 0 of a port; pixels without a port never count.
    /// </summary>
    private static bool IsFirst(Pixel p) => p.HasPort && p.Index == 0;

    /// <summary>
    /// Vector4 components are read as X=red, Y=green, Z=blue, W=alpha in 0..1. Each is clamped and
    /// truncated to 0..255.
    /// </summary>
    private static Color ToColor(Vector4 v) => Color.FromArgb(
        (int)(Math.Clamp(v.W, 0f, 1f) * 255),
        (int)(Math.Clamp(v.X, 0f, 1f) * 255),
        (int)(Math.Clamp(v.Y, 0f, 1f) * 255),
        (int)(Math.Clamp(v.Z, 0f, 1f) * 255));

    /// <summary>
    /// The Y axis is inverted here, so larger world Y values move toward the bitmap's top.
    /// </summary>
    private static Vector2 ToBitmap(Vector2 world, float offsetX, float offsetY, float scale) => new(
        (world.X - offsetX) * scale,
        (offsetY - world.Y) * scale);
}
