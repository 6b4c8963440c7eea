/*
 * Draws small line-art panel icons into a new transparent Bitmap with GDI+, choosing the shape
 * from the PanelIcon value. Every coordinate is a fraction of the requested size, so one drawing
 * scales to any square size. The pens and brushes are built from a shared light stroke colour and
 * a blue accent, and each case picks the ones it needs. The Graphics and drawing objects are
 * disposed on return, while the Bitmap itself passes to the caller. A value with no matching case
 * yields a fully transparent image.
 */
using System.Drawing.Drawing2D;
using SeldaFen.Core.Tools;

namespace SeldaFen.App.Forms;

public static class PanelIcons
{
    /// <summary>
    /// Light grey is used for outlines and plain fills, while Accent below marks highlighted shapes
    /// such as the sparkle, the wand and the playhead.
    /// </summary>
    private static readonly Color Stroke = Color.FromArgb(223, 223, 228);
    private static readonly Color Accent = Color.FromArgb(80, 160, 235);

    /// <summary>
    /// size is the edge length in pixels of the square result and must be positive for the Bitmap
    /// constructor; the returned image is not disposed here, so the caller owns it.
    /// </summary>
    public static Image For(PanelIcon icon, int size = 18)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        float s = size;
        // Line width grows with size but never drops below 1.4 px: at 18 it is 18 × 0.095 ≈ 1.71,
        // while at 12 the product 1.14 is raised to 1.4.
        float w = MathF.Max(1.4f, s * 0.095f);
        using var pen = new Pen(Stroke, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var acc = new Pen(Accent, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(Stroke);
        using var accBrush = new SolidBrush(Accent);

        switch (icon)
        {
            case PanelIcon.Scene: // clapper
                // This is the body box of the clapper; at size 18 it spans 3.24 to 14.76 across
                // and 6.48 to 14.4 down.
                float left = s * 0.18f, right = s * 0.82f, top = s * 0.36f, bottom = s * 0.8f;
                g.DrawRectangle(pen, left, top, right - left, bottom - top);
                // Three zigzag teeth run along the top edge, each peaking 0.14·s above it; the
                // last tooth ends at the right edge, slightly raised at 0.04·s above top.
                g.DrawLines(pen, new[] { new PointF(left, top), new PointF(left + s * 0.10f, top - s * 0.14f), new PointF(left + s * 0.26f, top) });
                g.DrawLines(pen, new[] { new PointF(left + s * 0.26f, top), new PointF(left + s * 0.36f, top - s * 0.14f), new PointF(left + s * 0.52f, top) });
                g.DrawLines(pen, new[] { new PointF(left + s * 0.52f, top), new PointF(left + s * 0.62f, top - s * 0.14f), new PointF(right, top - s * 0.04f) });
                break;
            case PanelIcon.Library: // books
                g.DrawRectangle(pen, s * 0.22f, s * 0.24f, s * 0.16f, s * 0.52f);
                g.DrawRectangle(pen, s * 0.40f, s * 0.30f, s * 0.16f, s * 0.46f);
                // The third book is drawn at the origin after the origin is moved and tilted by 12
                // degrees, so it leans; ResetTransform then restores identity so later drawing on
                // g is not tilted.
                g.TranslateTransform(s * 0.66f, s * 0.26f);
                g.RotateTransform(12f);
                g.DrawRectangle(pen, 0, 0, s * 0.15f, s * 0.50f);
                g.ResetTransform();
                break;
            case PanelIcon.Properties: // tune sliders
                for (int i = 0; i < 3; i++)
                {
                    // Tracks sit at 0.30, 0.50 and 0.70 of the size (5.4, 9 and 12.6 at 18); the
                    // middle knob is at 0.62 and the outer two at 0.38, each a 0.12·s circle
                    // centred on its track.
                    float y = s * (0.30f + i * 0.20f);
                    g.DrawLine(pen, s * 0.22f, y, s * 0.78f, y);
                    float knob = s * (i == 1 ? 0.62f : 0.38f);
                    g.FillEllipse(brush, knob - s * 0.06f, y - s * 0.06f, s * 0.12f, s * 0.12f);
                }
                break;
            case PanelIcon.Effect: // sparkle
                float bx = s * 0.46f, by = s * 0.48f, r = s * 0.26f;
                g.DrawLine(acc, bx, by - r, bx, by + r);
                g.DrawLine(acc, bx - r, by, bx + r, by);
                // The diagonal arms use 0.62 of the cross radius, so at 18 they reach about 2.9 px
                // from the centre, against 4.68 px for the straight arms.
                float d = r * 0.62f;
                g.DrawLine(acc, bx - d, by - d, bx + d, by + d);
                g.DrawLine(acc, bx - d, by + d, bx + d, by - d);
                g.FillEllipse(accBrush, s * 0.74f, s * 0.16f, s * 0.10f, s * 0.10f);
                break;
            case PanelIcon.Mask: // mask with eye holes
                var maskRect = new RectangleF(s * 0.16f, s * 0.30f, s * 0.68f, s * 0.40f);
                // Two arcs of the same ellipse, from 20° to 160° and from 180° to 340° (GDI+
                // angles run clockwise), leave small gaps at both sides of the outline.
                g.DrawArc(pen, maskRect, 20f, 140f);
                g.DrawArc(pen, maskRect, 180f, 160f);
                using (var holeBrush = new SolidBrush(Stroke))
                {
                    g.FillEllipse(holeBrush, s * 0.32f, s * 0.42f, s * 0.12f, s * 0.10f);
                    g.FillEllipse(holeBrush, s * 0.56f, s * 0.42f, s * 0.12f, s * 0.10f);
                }
                break;
            case PanelIcon.MagicFx: // wand
                g.DrawLine(pen, s * 0.28f, s * 0.74f, s * 0.62f, s * 0.40f);
                g.FillRectangle(accBrush, s * 0.56f, s * 0.30f, s * 0.16f, s * 0.16f);
                g.FillEllipse(accBrush, s * 0.74f, s * 0.20f, s * 0.09f, s * 0.09f);
                g.FillEllipse(accBrush, s * 0.20f, s * 0.30f, s * 0.07f, s * 0.07f);
                break;
            case PanelIcon.ColorPalette: // palette with dots
                var palette = new RectangleF(s * 0.18f, s * 0.20f, s * 0.64f, s * 0.58f);
                // An arc sweeping the full 0 to 360 degrees closes the palette outline as a whole
                // ellipse.
                g.DrawArc(pen, palette, 0f, 360f);
                // Each dot position is a fraction of size giving that dot's top-left corner, and
                // it is paired by index with the matching entry in colors.
                PointF[] dots = { new(0.34f, 0.34f), new(0.58f, 0.30f), new(0.66f, 0.52f), new(0.40f, 0.58f) };
                Color[] colors = { Color.FromArgb(229, 80, 80), Color.FromArgb(240, 190, 60), Color.FromArgb(90, 190, 100), Color.FromArgb(80, 150, 235) };
                for (int i = 0; i < dots.Length; i++)
                {
                    using var dotBrush = new SolidBrush(colors[i]);
                    g.FillEllipse(dotBrush, s * dots[i].X, s * dots[i].Y, s * 0.10f, s * 0.10f);
                }
                break;
            case PanelIcon.Timeline: // film/timeline strip
                float tlY = s * 0.40f;
                g.DrawLine(pen, s * 0.16f, tlY, s * 0.84f, tlY);
                for (int i = 0; i <= 4; i++)
                {
                    // Five ticks are spread evenly 0.17·s apart from 0.16·s to 0.84·s (2.88, 5.94,
                    // 9, 12.06 and 15.12 at 18); even ticks are 0.12·s long and odd ones 0.07·s.
                    float x = s * 0.16f + i * (s * 0.68f / 4f);
                    g.DrawLine(pen, x, tlY, x, tlY + (i % 2 == 0 ? s * 0.12f : s * 0.07f));
                }
                // An accent playhead crosses the ruler and ends in a downward-pointing triangle
                // whose tip is at 0.78·s.
                g.DrawLine(acc, s * 0.46f, s * 0.24f, s * 0.46f, s * 0.78f);
                g.FillPolygon(accBrush, new[] { new PointF(s * 0.46f, s * 0.78f), new PointF(s * 0.40f, s * 0.68f), new PointF(s * 0.52f, s * 0.68f) });
                break;
        }

        return bmp;
    }
}
