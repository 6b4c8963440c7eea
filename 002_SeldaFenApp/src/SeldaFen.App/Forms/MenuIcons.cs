/*
 * Renders small toolbar and menu icons as transparent square bitmaps, drawn with GDI+ at whatever
 * pixel size the caller asks for. For creates the bitmap, builds one shared set of base and accent
 * pens and brushes, and hands them to one private drawing helper per icon, or to two for composite
 * icons. Every helper places its strokes as fractions of the side length s, so the same shapes
 * scale with the requested size. The helpers only draw onto the Graphics they are given. For
 * disposes that Graphics and the shared pens and brushes before returning.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SeldaFen.App.Forms;

/// <summary>
/// Simple custom-painted icons for menu entries and action buttons.
/// Drawn in a base colour with blue and red accents, centered; sizes controlled by caller.
/// </summary>
public static class MenuIcons
{
    /// <summary>
    /// Base is used for the main outlines and for filled arrowheads and dots. Accent is used for
    /// secondary strokes such as plus signs, arrows and markers. Red is used only for the Delete
    /// bin and the band on the Pdf icon.
    /// </summary>
    private static readonly Color Base = Color.FromArgb(223, 223, 228);
    private static readonly Color Accent = Color.FromArgb(40, 110, 200);
    private static readonly Color Red = Color.FromArgb(200, 60, 60);

    /// <summary>
    /// The returned bitmap is not disposed here, so the caller owns it. An enum value with no
    /// matching case falls through the switch and yields a fully transparent bitmap.
    /// </summary>
    public static Image For(MenuIcon icon, int size = 18)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        float s = size;
        // Stroke width grows with size but never drops below 1.3 px. For example, at 18 px the
        // width is 18 × 0.085 = 1.53, while at 12 px it would be 1.02, so it is raised to 1.3.
        float w = MathF.Max(1.3f, s * 0.085f);
        using var pen = new Pen(Base, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var pen2 = new Pen(Accent, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var baseFill = new SolidBrush(Base);
        using var accentFill = new SolidBrush(Accent);

        switch (icon)
        {
            case MenuIcon.New: DrawNew(g, pen, s); break;
            case MenuIcon.Open: DrawOpen(g, pen, s); break;
            case MenuIcon.Save: DrawSave(g, pen, s); break;
            // SaveAs is the Save outline with an accent plus drawn over its upper-left area,
            // centred at (0.3s, 0.3s) with arms 0.1s long.
            case MenuIcon.SaveAs: DrawSave(g, pen, s); DrawPlus(g, pen2, s * 0.3f, s * 0.3f, s * 0.1f); break;
            case MenuIcon.Undo: DrawCurvedArrow(g, pen, baseFill, s, left: true); break;
            case MenuIcon.Redo: DrawCurvedArrow(g, pen, baseFill, s, left: false); break;
            case MenuIcon.Delete: DrawTrash(g, s, w); break;
            case MenuIcon.ZoomIn: DrawMagnifier(g, pen, pen2, s, plus: true); break;
            case MenuIcon.ZoomOut: DrawMagnifier(g, pen, pen2, s, plus: false); break;
            case MenuIcon.FitAll: DrawFitAll(g, pen, s); break;
            case MenuIcon.Export: DrawDoc(g, pen, pen2, s); break;
            case MenuIcon.ExportData: DrawExportUp(g, pen, s, w); break;
            case MenuIcon.LoadData: DrawLoadDown(g, pen, s, w); break;
            case MenuIcon.Firmware: DrawFirmware(g, pen, pen2, baseFill, accentFill, s); break;
            case MenuIcon.HardwareInfo: DrawChip(g, pen, accentFill, s); break;
            case MenuIcon.Help: DrawHelp(g, pen2, baseFill, s); break;
            case MenuIcon.Pdf:
                DrawNew(g, pen, s);
                // The red band sits across the lower middle of the page outline drawn by DrawNew,
                // from 0.30s to 0.70s wide and 0.55s to 0.71s high.
                using (var br = new SolidBrush(Red)) g.FillRectangle(br, s * 0.30f, s * 0.55f, s * 0.40f, s * 0.16f);
                break;
            case MenuIcon.ImportDxf: DrawImportDown(g, pen, pen2, s); break;
            case MenuIcon.MapEditor: DrawMapGrid(g, pen, pen2, accentFill, s); break;
            case MenuIcon.ResetLayout: DrawRefresh(g, pen2, s); break;
            case MenuIcon.Settings: DrawGear(g, pen, s); break;
            case MenuIcon.ImportImage:
                DrawDoc(g, pen, pen2, s);
                // The added arrow at x = 0.82s lies just right of the picture frame, which ends at
                // 0.8s. It is a vertical shaft with a chevron at its lower end.
                using (var penA = new Pen(Accent, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    g.DrawLine(penA, s * 0.82f, s * 0.16f, s * 0.82f, s * 0.40f);
                    g.DrawLines(penA, new[] { new PointF(s * 0.74f, s * 0.31f), new PointF(s * 0.82f, s * 0.42f), new PointF(s * 0.90f, s * 0.31f) });
                }
                break;
            case MenuIcon.EditImage: DrawNodeFrame(g, pen, pen2, accentFill, s); break;
        }
        return bmp;
    }

    /// <summary>
    /// Draws a rectangle with a small filled square centred on each corner, a jagged polyline
    /// inside it, and an accent stem that rises from the top edge to a small circle above. dotR is
    /// the full side of each square, not a radius, so each square is offset by half of it.
    /// </summary>
    private static void DrawNodeFrame(Graphics g, Pen p, Pen a, Brush fill, float s)
    {
        float x1 = s * 0.22f, x2 = s * 0.78f, y1 = s * 0.36f, y2 = s * 0.8f;
        g.DrawRectangle(p, x1, y1, x2 - x1, y2 - y1);
        g.DrawLines(p, new[] { new PointF(x1 + s * 0.04f, y2 - s * 0.05f), new PointF(s * 0.44f, s * 0.58f), new PointF(s * 0.56f, s * 0.68f), new PointF(x2 - s * 0.04f, y2 - s * 0.05f) });
        float dotR = s * 0.12f;
        foreach (var (px, py) in new[] { (x1, y1), (x2, y1), (x1, y2), (x2, y2) })
            g.FillRectangle(fill, px - dotR / 2, py - dotR / 2, dotR, dotR);
        float cx = (x1 + x2) / 2f;
        float bolt = s * 0.07f;
        g.DrawLine(a, cx, y1, cx, s * 0.22f);
        g.DrawEllipse(a, cx - bolt, s * 0.08f, bolt * 2, bolt * 2);
    }

    /// <summary>
    /// The margin m keeps the circle's stroke inside the bitmap. The "?" is sized in pixels at
    /// 0.46s and centred in a layout rectangle raised by 0.02s.
    /// </summary>
    private static void DrawHelp(Graphics g, Pen p, SolidBrush fill, float s)
    {
        float m = s * 0.1f;
        g.DrawEllipse(p, m, m, s - 2 * m, s - 2 * m);
        using var font = new Font("Segoe UI", s * 0.46f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("?", font, fill, new RectangleF(0, -s * 0.02f, s, s), sf);
    }

    /// <summary>
    /// Draws a page with its top-right corner cut off diagonally by fold. The polyline then draws
    /// the folded flap as an L running from the cut's top point down and across to its side point.
    /// </summary>
    private static void DrawNew(Graphics g, Pen p, float s)
    {
        float x1 = s * 0.3f, x2 = s * 0.7f, y1 = s * 0.16f, y2 = s * 0.84f;
        float fold = s * 0.18f;
        g.DrawPolygon(p, new[] { new PointF(x1, y1), new PointF(x2 - fold, y1), new PointF(x2, y1 + fold), new PointF(x2, y2), new PointF(x1, y2) });
        g.DrawLines(p, new[] { new PointF(x2 - fold, y1), new PointF(x2 - fold, y1 + fold), new PointF(x2, y1 + fold) });
    }

    private static void DrawPlus(Graphics g, Pen p, float cx, float cy, float r)
    {
        g.DrawLine(p, cx - r, cy, cx + r, cy);
        g.DrawLine(p, cx, cy - r, cx, cy + r);
    }

    /// <summary>
    /// The folder body starts 0.08s below y1. The polyline above it rises at the left edge, runs
    /// 0.22s right, then slopes down to meet the body, forming the tab.
    /// </summary>
    private static void DrawOpen(Graphics g, Pen p, float s)
    {
        float x1 = s * 0.18f, x2 = s * 0.82f, y1 = s * 0.30f, y2 = s * 0.74f;
        g.DrawRectangle(p, x1, y1 + s * 0.08f, x2 - x1, y2 - (y1 + s * 0.08f));
        g.DrawLines(p, new[] { new PointF(x1, y1 + s * 0.08f), new PointF(x1, y1), new PointF(x1 + s * 0.22f, y1), new PointF(x1 + s * 0.30f, y1 + s * 0.08f) });
    }

    /// <summary>
    /// Draws the outer shape with a clipped top-right corner, then a shutter rectangle hanging from
    /// the top edge and a label rectangle resting on the bottom edge.
    /// </summary>
    private static void DrawSave(Graphics g, Pen p, float s)
    {
        float x1 = s * 0.2f, x2 = s * 0.8f, y1 = s * 0.2f, y2 = s * 0.8f;
        float fold = s * 0.14f;
        g.DrawPolygon(p, new[] { new PointF(x1, y1), new PointF(x2 - fold, y1), new PointF(x2, y1 + fold), new PointF(x2, y2), new PointF(x1, y2) });
        g.DrawRectangle(p, x1 + s * 0.14f, y1, x2 - x1 - s * 0.34f, s * 0.16f);
        g.DrawRectangle(p, x1 + s * 0.12f, y2 - s * 0.22f, x2 - x1 - s * 0.24f, s * 0.22f);
    }

    /// <summary>
    /// Draws four corner brackets, one for each corner of the square from 0.22s to 0.78s. Each
    /// polyline goes from the end of one arm, to the corner, to the end of the other arm, with arms
    /// c = 0.13s long.
    /// </summary>
    private static void DrawFitAll(Graphics g, Pen p, float s)
    {
        float x1 = s * 0.22f, x2 = s * 0.78f, y1 = s * 0.22f, y2 = s * 0.78f;
        float c = s * 0.13f;
        g.DrawLines(p, new[] { new PointF(x1 + c, y1), new PointF(x1, y1), new PointF(x1, y1 + c) });
        g.DrawLines(p, new[] { new PointF(x2 - c, y1), new PointF(x2, y1), new PointF(x2, y1 + c) });
        g.DrawLines(p, new[] { new PointF(x1 + c, y2), new PointF(x1, y2), new PointF(x1, y2 - c) });
        g.DrawLines(p, new[] { new PointF(x2 - c, y2), new PointF(x2, y2), new PointF(x2, y2 - c) });
    }

    /// <summary>
    /// GDI+ measures arc angles in degrees clockwise from the positive x-axis, because y points
    /// down. Left goes counter-clockwise from -40° through -250° and ends at -290°, the same
    /// direction as 70°. Right goes clockwise from 220° through 250° and ends at 470°, the same
    /// direction as 110°. Both arrowheads therefore land on the lower part of the circle.
    /// </summary>
    private static void DrawCurvedArrow(Graphics g, Pen p, SolidBrush fill, float s, bool left)
    {
        float cx = s * 0.5f, cy = s * 0.52f, r = s * 0.26f;
        var rect = new RectangleF(cx - r, cy - r, r * 2, r * 2);
        float sweep = left ? -250f : 250f;
        float start = left ? -40f : 220f;
        g.DrawArc(p, rect, start, sweep);
        float end = (start + sweep) * MathF.PI / 180f;
        float ax = cx + r * MathF.Cos(end), ay = cy + r * MathF.Sin(end);
        // The tangent in the direction of travel is the end angle plus 90° for a clockwise sweep
        // and minus 90° for a counter-clockwise one. The tip p1 lies ah ahead of the arc end along
        // this tangent. Rotating the tangent by ±2.3 rad, about ±132°, places p2 and p3 behind the
        // end point, which forms a back-swept triangle.
        float tangent = end + (left ? -MathF.PI / 2 : MathF.PI / 2);
        float ah = s * 0.16f, aw = s * 0.11f;
        var p1 = new PointF(ax + ah * MathF.Cos(tangent), ay + ah * MathF.Sin(tangent));
        var p2 = new PointF(ax + aw * MathF.Cos(tangent + 2.3f), ay + aw * MathF.Sin(tangent + 2.3f));
        var p3 = new PointF(ax + aw * MathF.Cos(tangent - 2.3f), ay + aw * MathF.Sin(tangent - 2.3f));
        g.FillPolygon(fill, new[] { p1, p2, p3 });
    }

    /// <summary>
    /// Uses its own red pen at the shared width rather than the base pen. The bin body is a
    /// trapezoid narrowed by inset at the bottom. A lid line wider than the body, a handle loop
    /// above the lid and two slightly slanted ribs complete it.
    /// </summary>
    private static void DrawTrash(Graphics g, float s, float w)
    {
        using var pen = new Pen(Red, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float bx1 = s * 0.3f, bx2 = s * 0.7f, by1 = s * 0.34f, by2 = s * 0.8f;
        float inset = s * 0.05f;
        g.DrawPolygon(pen, new[] { new PointF(bx1, by1), new PointF(bx1 + inset, by2), new PointF(bx2 - inset, by2), new PointF(bx2, by1) });
        g.DrawLine(pen, s * 0.24f, by1, s * 0.76f, by1);
        g.DrawLines(pen, new[] { new PointF(s * 0.42f, by1), new PointF(s * 0.42f, s * 0.26f), new PointF(s * 0.58f, s * 0.26f), new PointF(s * 0.58f, by1) });
        g.DrawLine(pen, s * 0.43f, by1 + s * 0.08f, s * 0.44f, by2 - s * 0.06f);
        g.DrawLine(pen, s * 0.57f, by1 + s * 0.08f, s * 0.56f, by2 - s * 0.06f);
    }

    private static void DrawMagnifier(Graphics g, Pen p, Pen p2, float s, bool plus)
    {
        float cx = s * 0.44f, cy = s * 0.44f, r = s * 0.22f;
        g.DrawEllipse(p, cx - r, cy - r, r * 2, r * 2);
        // The handle starts at 0.72r along each axis from the centre, about 1.02r out along the
        // diagonal. It therefore begins just outside the lens rim and runs to (0.8s, 0.8s).
        g.DrawLine(p, cx + r * 0.72f, cy + r * 0.72f, s * 0.8f, s * 0.8f);
        float r2 = r * 0.5f;
        // The horizontal accent bar alone gives the minus sign for ZoomOut. For ZoomIn a vertical
        // bar of the same half-length r2 = r/2 is added.
        g.DrawLine(p2, cx - r2, cy, cx + r2, cy);
        if (plus) g.DrawLine(p2, cx, cy - r2, cx, cy + r2);
    }

    /// <summary>
    /// Draws an accent arrow pointing down into an open-topped tray. The shaft ends at 0.52s, just
    /// above the arrow tip at 0.55s, so the round cap does not poke past the point. The tray's top
    /// ends stop at 0.58s, below the tip.
    /// </summary>
    private static void DrawImportDown(Graphics g, Pen p, Pen p2, float s)
    {
        float cx = s * 0.5f;
        g.DrawLine(p2, cx, s * 0.18f, cx, s * 0.52f);
        g.DrawLines(p2, new[] { new PointF(cx - s * 0.11f, s * 0.40f), new PointF(cx, s * 0.55f), new PointF(cx + s * 0.11f, s * 0.40f) });
        g.DrawLines(p, new[] { new PointF(s * 0.26f, s * 0.58f), new PointF(s * 0.26f, s * 0.74f), new PointF(s * 0.74f, s * 0.74f), new PointF(s * 0.74f, s * 0.58f) });
    }

    /// <summary>
    /// Draws an open tray with an accent arrow rising out of it. The arrow pen is 1.25 times the
    /// shared width, so it stands out against the base-coloured tray.
    /// </summary>
    private static void DrawExportUp(Graphics g, Pen p, float s, float w)
    {
        g.DrawLines(p, new[] { new PointF(s * 0.24f, s * 0.56f), new PointF(s * 0.24f, s * 0.80f), new PointF(s * 0.76f, s * 0.80f), new PointF(s * 0.76f, s * 0.56f) });
        using var d2 = new Pen(Accent, w * 1.25f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float cx = s * 0.5f;
        g.DrawLine(d2, cx, s * 0.58f, cx, s * 0.18f);
        g.DrawLines(d2, new[] { new PointF(cx - s * 0.14f, s * 0.32f), new PointF(cx, s * 0.16f), new PointF(cx + s * 0.14f, s * 0.32f) });
    }

    /// <summary>
    /// Draws the same tray as DrawExportUp with the arrow reversed. The shaft runs from 0.16s down
    /// to 0.56s, and the chevron's point sits at 0.58s.
    /// </summary>
    private static void DrawLoadDown(Graphics g, Pen p, float s, float w)
    {
        g.DrawLines(p, new[] { new PointF(s * 0.24f, s * 0.56f), new PointF(s * 0.24f, s * 0.80f), new PointF(s * 0.76f, s * 0.80f), new PointF(s * 0.76f, s * 0.56f) });
        using var d2 = new Pen(Accent, w * 1.25f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float cx = s * 0.5f;
        g.DrawLine(d2, cx, s * 0.16f, cx, s * 0.56f);
        g.DrawLines(d2, new[] { new PointF(cx - s * 0.14f, s * 0.42f), new PointF(cx, s * 0.58f), new PointF(cx + s * 0.14f, s * 0.42f) });
    }

    /// <summary>
    /// Draws a picture frame with a small accent circle in its upper left and a mountain-like
    /// polyline across its lower part. The polyline's ends stop 0.02s inside the frame's sides.
    /// </summary>
    private static void DrawDoc(Graphics g, Pen p, Pen a, float s)
    {
        g.DrawRectangle(p, s * 0.2f, s * 0.26f, s * 0.6f, s * 0.46f);
        g.DrawEllipse(a, s * 0.3f, s * 0.34f, s * 0.11f, s * 0.11f);
        g.DrawLines(p, new[] { new PointF(s * 0.22f, s * 0.68f), new PointF(s * 0.42f, s * 0.48f), new PointF(s * 0.54f, s * 0.60f), new PointF(s * 0.63f, s * 0.50f), new PointF(s * 0.78f, s * 0.68f) });
    }

    private static void DrawGridChip(Graphics g, Pen p, Pen p2, Brush fill, float s)
    {
        float cx1 = s * 0.28f, cx2 = s * 0.74f, cy1 = s * 0.16f, cy2 = s * 0.84f;
        float tab = s * 0.16f;
        g.DrawPolygon(p, new[] { new PointF(cx1, cy1), new PointF(cx2 - tab, cy1), new PointF(cx2, cy1 + tab), new PointF(cx2, cy2), new PointF(cx1, cy2) });
        using (var gold = new SolidBrush(Color.FromArgb(212, 175, 55)))
        {
            float y1 = cy1 + s * 0.10f, size = s * 0.20f, span = s * 0.07f;
            for (int i = 0; i < 3; i++)
            {
                float px = cx1 + s * 0.06f + i * (span + s * 0.045f);
                if (px + span > cx2 - tab) break;
                g.FillRectangle(gold, px, y1, span, size);
            }
        }
    }

    /// <summary>
    /// Draws a chip body with three short pins on each side, a downward accent arrow whose shaft
    /// ends inside the body, an accent dot below the arrow, and a small base-coloured bar near the
    /// bottom edge. Pins sit at top + 0.10s + i·0.12s, which is 0.44s, 0.56s and 0.68s, all above
    /// the bottom at 0.78s.
    /// </summary>
    private static void DrawFirmware(Graphics g, Pen p, Pen p2, SolidBrush fill, SolidBrush fill2, float s)
    {
        float left = s * 0.24f, right = s * 0.76f, top = s * 0.34f, bottom = s * 0.78f;
        g.DrawRectangle(p, left, top, right - left, bottom - top);
        float pin = s * 0.07f;
        for (int i = 0; i < 3; i++)
        {
            float py = top + s * 0.10f + i * s * 0.12f;
            g.DrawLine(p, left - pin, py, left, py);
            g.DrawLine(p, right, py, right + pin, py);
        }
        float cx = s * 0.5f;
        g.DrawLine(p2, cx, s * 0.12f, cx, s * 0.50f);
        g.DrawLines(p2, new[] { new PointF(cx - s * 0.12f, s * 0.38f), new PointF(cx, s * 0.52f), new PointF(cx + s * 0.12f, s * 0.38f) });
        g.FillEllipse(fill2, cx - s * 0.055f, s * 0.58f, s * 0.11f, s * 0.11f);
        g.FillRectangle(fill, left + s * 0.16f, bottom - s * 0.12f, s * 0.2f, s * 0.04f);
    }

    /// <summary>
    /// Draws a square chip with 12 pins, three on each side. The pins sit at 1/4, 2/4 and 3/4 of
    /// each side. For example, at 18 px the sides run from 5.04 to 12.96, so the pins fall at 7.02,
    /// 9.0 and 10.98.
    /// </summary>
    private static void DrawChip(Graphics g, Pen p, SolidBrush bodyFill, float s)
    {
        float cx1 = s * 0.28f, cx2 = s * 0.72f, cy1 = s * 0.28f, cy2 = s * 0.72f;
        g.DrawRectangle(p, cx1, cy1, cx2 - cx1, cy2 - cy1);
        float pin = s * 0.08f;
        for (int i = 0; i < 3; i++)
        {
            float pos = cy1 + (cy2 - cy1) * (i + 1) / 4f;
            g.DrawLine(p, cx1 - pin, pos, cx1, pos);
            g.DrawLine(p, cx2, pos, cx2 + pin, pos);
            float pos2 = cx1 + (cx2 - cx1) * (i + 1) / 4f;
            g.DrawLine(p, pos2, cy1 - pin, pos2, cy1);
            g.DrawLine(p, pos2, cy2, pos2, cy2 + pin);
        }
        float cx = (cx1 + cx2) / 2;
        g.FillEllipse(bodyFill, cx - s * 0.05f, cy1 + s * 0.06f, s * 0.10f, s * 0.10f);

        // The accent stroke has its own width floor of 1.7 px. The short vertical bar below the
        // dot therefore stays visible at small sizes, where the shared width would be only 1.3.
        using var acc = new Pen(Accent, MathF.Max(1.7f, s * 0.11f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(acc, cx, cy1 + s * 0.21f, cx, cy2 - s * 0.07f);
    }

    /// <summary>
    /// Divides the rectangle into a grid of three columns and two rows. A marker is placed in the
    /// upper-right area: an accent ring with a filled dot 0.8r wide at its centre.
    /// </summary>
    private static void DrawMapGrid(Graphics g, Pen p, Pen p2, Brush fill, float s)
    {
        float x1 = s * 0.18f, x2 = s * 0.82f, y1 = s * 0.22f, y2 = s * 0.78f;
        g.DrawRectangle(p, x1, y1, x2 - x1, y2 - y1);
        g.DrawLine(p, x1 + (x2 - x1) / 3f, y1, x1 + (x2 - x1) / 3f, y2);
        g.DrawLine(p, x1 + 2f * (x2 - x1) / 3f, y1, x1 + 2f * (x2 - x1) / 3f, y2);
        g.DrawLine(p, x1, y1 + (y2 - y1) / 2f, x2, y1 + (y2 - y1) / 2f);
        float mx = s * 0.62f, my = s * 0.42f, r = s * 0.09f;
        g.DrawEllipse(p2, mx - r, my - r, r * 2, r * 2);
        g.FillEllipse(fill, mx - r * 0.4f, my - r * 0.4f, r * 0.8f, r * 0.8f);
    }

    private static void DrawRefresh(Graphics g, Pen p, float s)
    {
        float cx = s * 0.5f, cy = s * 0.52f, r = s * 0.26f;
        var rect = new RectangleF(cx - r, cy - r, r * 2, r * 2);
        // The arc runs clockwise from -50° through 290° and ends at 240°. The arrowhead is built
        // at that end the same way as in DrawCurvedArrow, using the clockwise tangent of +90°.
        float start = -50f, sweep = 290f;
        g.DrawArc(p, rect, start, sweep);
        float end = (start + sweep) * MathF.PI / 180f;
        float px = cx + r * MathF.Cos(end), py = cy + r * MathF.Sin(end);
        float tangent = end + MathF.PI / 2f;
        float ah = s * 0.16f, aw = s * 0.11f;
        var p1 = new PointF(px + ah * MathF.Cos(tangent), py + ah * MathF.Sin(tangent));
        var p2 = new PointF(px + aw * MathF.Cos(tangent + 2.3f), py + aw * MathF.Sin(tangent + 2.3f));
        var p3 = new PointF(px + aw * MathF.Cos(tangent - 2.3f), py + aw * MathF.Sin(tangent - 2.3f));
        // The arrowhead is filled with the pen's own colour, so it always matches whichever pen
        // the caller passes.
        using (var fill = new SolidBrush(p.Color)) g.FillPolygon(fill, new[] { p1, p2, p3 });
    }

    private static void DrawGear(Graphics g, Pen p, float s)
    {
        float cx = s * 0.5f, cy = s * 0.5f, inner = s * 0.18f, outer = s * 0.30f;
        // Draws eight spokes, one every 45°, each running from the inner radius (0.18s) out to the
        // outer radius (0.30s). The ring at the inner radius and the small hub then form the body
        // of the gear.
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI * 2 / 8;
            float cosA = (float)Math.Cos(a), sinA = (float)Math.Sin(a);
            g.DrawLine(p, cx + cosA * inner, cy + sinA * inner, cx + cosA * outer, cy + sinA * outer);
        }
        g.DrawEllipse(p, cx - inner, cy - inner, inner * 2, inner * 2);
        float hub = s * 0.07f;
        g.DrawEllipse(p, cx - hub, cy - hub, hub * 2, hub * 2);
    }
}
