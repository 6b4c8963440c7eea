/*
 * Renders a toolbar icon for each handled ToolType as line art on a transparent square Bitmap with
 * GDI+. Every shape is placed in fractions of the size, mostly around three anchors at 20, 50 and
 * 80 percent. Two helpers supply the recurring pieces: Dot fills a centred circle, and ArrowHead
 * fills a triangle pointing along a given direction. Outlines use a light stroke and highlights
 * use a blue accent, while a few icons create their own red or yellow pens. The Bitmap passes to
 * the caller, and all drawing objects are disposed.
 */
using System.Drawing.Drawing2D;
using SeldaFen.Core.Tools;

namespace SeldaFen.App.Forms;

public static class ToolIcons
{
    private static readonly Color Stroke = Color.FromArgb(223, 223, 228);
    private static readonly Color Accent = Color.FromArgb(40, 110, 200);
    private static readonly Color Red = Color.FromArgb(200, 60, 60);
    private static readonly Color Yellow = Color.FromArgb(255, 176, 60);

    /// <summary>
    /// The image is size × size pixels, and size must be positive; ToolType values without a case
    /// come back fully transparent.
    /// </summary>
    public static Image For(ToolType type, int size = 22)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        float s = size;
        // Line width is 8 % of size with a 1.4 px floor: 1.76 at the default of 22, but 1.4 at 16,
        // where the product is 1.28.
        using var pen = new Pen(Stroke, MathF.Max(1.4f, s * 0.08f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var acc = new Pen(Accent, MathF.Max(1.4f, s * 0.08f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(Stroke);
        using var accBrush = new SolidBrush(Accent);

        // These are the shared anchors; at size 22 they are 4.4, 17.6 and 11.
        float p0 = s * 0.2f, p1 = s * 0.8f, mid = s * 0.5f;
        switch (type)
        {
            case ToolType.Select:
                // Seven points outline an arrow pointer: the tip at the top left, down the left
                // edge, out along the tail and back to the right shoulder. The shape is filled,
                // not stroked.
                var cursor = new[] { new PointF(s*0.29f,s*0.18f), new PointF(s*0.29f,s*0.72f), new PointF(s*0.44f,s*0.60f),
                                     new PointF(s*0.53f,s*0.82f), new PointF(s*0.62f,s*0.78f), new PointF(s*0.53f,s*0.57f), new PointF(s*0.71f,s*0.57f) };
                g.FillPolygon(brush, cursor);
                break;
            case ToolType.Pan: // four-way arrows
                g.DrawLine(pen, mid, p0, mid, p1);
                g.DrawLine(pen, p0, mid, p1, mid);
                // Each arm end gets an outward-pointing arrowhead, with the direction given as a
                // unit step: (0, -1) for up, (0, 1) for down, and so on.
                ArrowHead(g, brush, mid, p0, 0, -1, s);
                ArrowHead(g, brush, mid, p1, 0, 1, s);
                ArrowHead(g, brush, p0, mid, -1, 0, s);
                ArrowHead(g, brush, p1, mid, 1, 0, s);
                break;
            case ToolType.DrawLine: // line with end points
                // Draws a diagonal from bottom-left (p0, p1) to top-right (p1, p0), with an accent
                // dot on each end.
                g.DrawLine(acc, p0, p1, p1, p0);
                Dot(g, accBrush, p0, p1, s, 0.07f);
                Dot(g, accBrush, p1, p0, s, 0.07f);
                break;
            case ToolType.DrawRectangle:
                g.DrawRectangle(acc, p0, p0, p1 - p0, p1 - p0);
                break;
            case ToolType.DrawCircle:
                g.DrawEllipse(acc, p0, p0, p1 - p0, p1 - p0);
                break;
            case ToolType.RadialBurst: // radial spokes
                float cr = s * 0.14f, outer = s * 0.40f;
                for (int i = 0; i < 8; i++)
                {
                    // Eight spokes at 45° steps run from 0.14·s to 0.40·s out from the centre, and
                    // each spoke's dot sits on its inner end.
                    float ang = i * MathF.PI / 4f;
                    var dir = new PointF(MathF.Cos(ang), MathF.Sin(ang));
                    g.DrawLine(acc, mid + dir.X * cr, mid + dir.Y * cr, mid + dir.X * outer, mid + dir.Y * outer);
                    Dot(g, accBrush, mid + dir.X * cr, mid + dir.Y * cr, s, 0.07f);
                }
                break;
            case ToolType.FillRectH: // horizontal snake
                // The path runs back and forth: along the top, down to the middle, back to the
                // left, down to the bottom and right again. FillRectV does the same in columns.
                g.DrawLines(acc, new[] { new PointF(p0, p0), new PointF(p1, p0), new PointF(p1, mid), new PointF(p0, mid), new PointF(p0, p1), new PointF(p1, p1) });
                break;
            case ToolType.FillRectV:
                g.DrawLines(acc, new[] { new PointF(p0, p0), new PointF(p0, p1), new PointF(mid, p1), new PointF(mid, p0), new PointF(p1, p0), new PointF(p1, p1) });
                break;
            case ToolType.RasterH: // 3 stacked horizontal
                foreach (var y in new[] { p0, mid, p1 })
                {
                    g.DrawLine(acc, p0, y, p1, y);
                    // An arrowhead at the right end of each line shows the scan direction; RasterV
                    // puts its arrowheads at the bottom instead.
                    ArrowHead(g, accBrush, p1, y, 1, 0, s);
                }
                break;
            case ToolType.RasterV: // 3 stacked vertical
                foreach (var x in new[] { p0, mid, p1 })
                {
                    g.DrawLine(acc, x, p0, x, p1);
                    ArrowHead(g, accBrush, x, p1, 0, 1, s);
                }
                break;
            case ToolType.AddPoint: // segment with a plus sign
                // Draws a line from bottom-left to the centre, with a plain dot at its start and
                // an accent dot at its end; a plus sign sits at the top right.
                g.DrawLine(pen, p0, p1, mid, mid);
                Dot(g, brush, p0, p1, s);
                Dot(g, accBrush, mid, mid, s);
                float plus = s * 0.12f, plusX = s * 0.72f, plusY = s * 0.30f;
                g.DrawLine(acc, plusX - plus, plusY, plusX + plus, plusY);
                g.DrawLine(acc, plusX, plusY - plus, plusX, plusY + plus);
                break;
            case ToolType.ConnectPorts: // arc bridging a gap in a base line
                // Two base-line stubs, from x0 to x1 and from x2 to x3, leave a gap between 0.34·s
                // and 0.66·s that the yellow curve bridges.
                float baseY = s * 0.70f, x0 = s * 0.08f, x1 = s * 0.34f, x2 = s * 0.66f, x3 = s * 0.92f;
                using (var thin = new Pen(Stroke, MathF.Max(1.3f, s * 0.055f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(thin, x0, baseY, x1, baseY);
                    g.DrawLine(thin, x2, baseY, x3, baseY);
                }
                Dot(g, brush, x0, baseY, s, 0.075f);
                Dot(g, brush, x3, baseY, s, 0.075f);
                using (var yellow = new Pen(Yellow, MathF.Max(1.5f, s * 0.07f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                using (var yellowBrush = new SolidBrush(Yellow))
                {
                    using (var path = new GraphicsPath())
                    {
                        // This is a cubic Bezier from (x1, baseY) to (x2, baseY); both control
                        // points sit at 0.2·s, so the curve rises well above the base line.
                        path.AddBezier(x1, baseY, s * 0.36f, s * 0.2f, s * 0.64f, s * 0.2f, x2, baseY);
                        g.DrawPath(yellow, path);
                    }
                    Dot(g, yellowBrush, x1, baseY, s, 0.095f);
                    Dot(g, yellowBrush, x2, baseY, s, 0.095f);
                    // The direction (0.325, 0.945) is close to unit length, with squares summing
                    // to about 0.999, and points mostly down and a little right toward x2. The
                    // larger 0.10 scale makes this arrowhead bigger than the default.
                    ArrowHead(g, yellowBrush, s * 0.615f, s * 0.455f, 0.325f, 0.945f, s, 0.10f);
                }
                break;
            case ToolType.SplitPort: // scissors
                var pivot = new PointF(s * 0.42f, mid);
                float ring = s * 0.11f;
                var ringTop = new PointF(p0 + ring, s * 0.30f);
                var ringBottom = new PointF(p0 + ring, s * 0.70f);
                var bladeTop = new PointF(p1, s * 0.24f);
                var bladeBottom = new PointF(p1, s * 0.76f);
                // Each blade runs from one ring to the opposite side, so the two lines cross to
                // form the scissors.
                g.DrawLine(acc, ringBottom.X, ringBottom.Y, bladeTop.X, bladeTop.Y);
                g.DrawLine(acc, ringTop.X, ringTop.Y, bladeBottom.X, bladeBottom.Y);
                g.DrawEllipse(pen, ringTop.X - ring, ringTop.Y - ring, ring * 2, ring * 2);
                g.DrawEllipse(pen, ringBottom.X - ring, ringBottom.Y - ring, ring * 2, ring * 2);
                Dot(g, brush, pivot.X, pivot.Y, s);
                break;
            case ToolType.ReversePort: // two lines pointing opposite ways
                // The upper stroke line points left and the lower accent line points right,
                // showing opposite directions.
                g.DrawLine(pen, p0, s * 0.38f, p1, s * 0.38f);
                ArrowHead(g, brush, p0, s * 0.38f, -1, 0, s);
                g.DrawLine(acc, p0, s * 0.62f, p1, s * 0.62f);
                ArrowHead(g, accBrush, p1, s * 0.62f, 1, 0, s);
                break;
            case ToolType.AutoWire: // polyline through four points
                PointF start = new PointF(p0, p1);
                PointF c1 = new PointF(s * 0.42f, s * 0.34f);
                PointF c2 = new PointF(s * 0.66f, s * 0.70f);
                PointF end = new PointF(p1, p0);
                // Draws an open polyline through four points; the start dot is in accent and the
                // other three dots are in stroke.
                g.DrawLines(acc, new[] { start, c1, c2, end });
                Dot(g, accBrush, start.X, start.Y, s); Dot(g, brush, c1.X, c1.Y, s); Dot(g, brush, c2.X, c2.Y, s); Dot(g, brush, end.X, end.Y, s);
                break;
            case ToolType.MirrorH:
                g.DrawLine(acc, mid, p0, mid, p1);
                // A filled triangle sits on one side of the accent axis, with an outlined mirror
                // copy on the other side; MirrorV does the same about a horizontal axis.
                g.FillPolygon(brush, new[] { new PointF(p0, p0), new PointF(s * 0.4f, mid), new PointF(p0, p1) });
                g.DrawPolygon(pen, new[] { new PointF(p1, p0), new PointF(s * 0.6f, mid), new PointF(p1, p1) });
                break;
            case ToolType.MirrorV:
                g.DrawLine(acc, p0, mid, p1, mid);
                g.FillPolygon(brush, new[] { new PointF(p0, p0), new PointF(mid, s * 0.4f), new PointF(p1, p0) });
                g.DrawPolygon(pen, new[] { new PointF(p0, p1), new PointF(mid, s * 0.6f), new PointF(p1, p1) });
                break;
            case ToolType.Move:
                // Draws a red X across the anchor square with a thicker pen of its own, 10 % of
                // size and at least 1.6 px.
                using (var movePen = new Pen(Red, MathF.Max(1.6f, s * 0.1f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(movePen, p0, p0, p1, p1);
                    g.DrawLine(movePen, p1, p0, p0, p1);
                }
                break;
            case ToolType.Paste:
                // The rectangle is 0.62 times as wide as the anchor square, and an accent arrow
                // starts inside it at the centre and runs right to p1.
                g.DrawRectangle(pen, p0, p0, (p1 - p0) * 0.62f, p1 - p0);
                g.DrawLine(acc, mid, mid, p1, mid);
                ArrowHead(g, accBrush, p1, mid, 1, 0, s);
                break;
        }
        return bmp;
    }

    private static void Dot(Graphics g, Brush brush, float x, float y, float size, float scale = 0.07f)
    {
        // Fills a circle of radius size·scale centred on (x, y); at 22 with the default 0.07, that
        // is a 1.54 px radius, giving a 3.08 px dot.
        float r = size * scale;
        g.FillEllipse(brush, x - r, y - r, r * 2, r * 2);
    }

    private static void ArrowHead(Graphics g, Brush brush, float x, float y, float dx, float dy, float size, float scale = 0.13f)
    {
        // Builds a triangle from a direction (dx, dy) that should be about unit length. The tip
        // lies r ahead of (x, y), and the two wings lie 0.2·r behind it and 0.7·r to each side
        // along the normal (-dy, dx).
        float r = size * scale;
        var normal = new PointF(-dy, dx);
        var tip = new PointF(x + dx * r, y + dy * r);
        var wingA = new PointF(x - dx * r * 0.2f + normal.X * r * 0.7f, y - dy * r * 0.2f + normal.Y * r * 0.7f);
        // Example at size 22 with point (17.6, 11) and direction (1, 0): r = 2.86, the tip is
        // (20.46, 11), and the wings are about (17.03, 13.0) and (17.03, 9.0).
        var wingB = new PointF(x - dx * r * 0.2f - normal.X * r * 0.7f, y - dy * r * 0.2f - normal.Y * r * 0.7f);
        g.FillPolygon(brush, new[] { tip, wingA, wingB });
    }
}
