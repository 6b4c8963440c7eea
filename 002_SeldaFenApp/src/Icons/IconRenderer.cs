using DColor = System.Drawing.Color;

namespace Icons;

/// <summary>Các icon vector (vẽ bằng GDI) dùng cho nút toolbar — nhẹ, không cần bộ icon ngoài.</summary>
internal static class IconRenderer {
    private static readonly DColor DefaultColor = DColor.FromArgb(223, 223, 228);

    /// <summary>Vẽ một icon thành bitmap <paramref name="size"/>×<paramref name="size"/>
    /// (nét AntiAlias, nền trong suốt). Truyền <paramref name="color"/> để đổi màu vẽ.</summary>
    public static Image CreateIcon(TimelineIcon icon, int size = 18, DColor? color = null) {
        DColor ink = color ?? DefaultColor;
        // Only the Graphics is disposed here; the returned bitmap belongs to the caller, who must
        // dispose it.
        Bitmap bmp = new Bitmap(size, size);
        using Graphics g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(DColor.Transparent);
        // Every coordinate below is a fraction of size, so one drawing scales to any size; at 18
        // px, p = r = 9.
        float s = size;             // bề rộng gốc để tính toán tỉ lệ (icon vuông)
        float p = s * 0.5f;         // tâm ngang
        float r = s * 0.5f;         // tâm dọc
        // An enum value with no case returns the transparent bitmap with nothing drawn.
        switch (icon) {
            case TimelineIcon.Play: {   // play = tam giác ▶
                using var b = new SolidBrush(ink);
                g.FillPolygon(b, new[] { new PointF(s * 0.32f, s * 0.24f), new PointF(s * 0.32f, s * 0.76f), new PointF(s * 0.76f, r) });
                break;
            }
            case TimelineIcon.Pause: {   // pause = hai thanh
                using var b = new SolidBrush(ink);
                g.FillRectangle(b, s * 0.30f, s * 0.24f, s * 0.15f, s * 0.52f);
                g.FillRectangle(b, s * 0.55f, s * 0.24f, s * 0.15f, s * 0.52f);
                break;
            }
            case TimelineIcon.Plus: {   // plus = thập tự
                // The pen width never drops below 1.7 px, so small icons keep a visible stroke: at
                // 18 px the width is 1.98, at 12 px it is 1.7 rather than 1.32.
                using var pen = new Pen(ink, MathF.Max(1.7f, s * 0.11f)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                float d = s * 0.26f;
                g.DrawLine(pen, p - d, r, p + d, r);
                g.DrawLine(pen, p, r - d, p, r + d);
                break;
            }
            case TimelineIcon.Trash: {   // trash = thùng rác
                using var pen = new Pen(ink, MathF.Max(1.6f, s * 0.09f)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
                float xl = s * 0.30f, xr = s * 0.70f, top = s * 0.36f, bot = s * 0.78f;
                g.DrawPolygon(pen, new[] { new PointF(xl, top), new PointF(xl + s * 0.05f, bot), new PointF(xr - s * 0.05f, bot), new PointF(xr, top) });
                g.DrawLine(pen, s * 0.24f, top, s * 0.76f, top);
                g.DrawLines(pen, new[] { new PointF(s * 0.42f, top), new PointF(s * 0.42f, s * 0.27f), new PointF(s * 0.58f, s * 0.27f), new PointF(s * 0.58f, top) });
                break;
            }
            case TimelineIcon.Magnet: {   // magnet = chữ U ngược, đầu hai chân có khối màu
                float ri = s * 0.20f;                       // bán kính vòng cung
                float ro = s * 0.42f;                       // tung độ tâm vòng cung / đầu trên hai chân
                float y0 = s * 0.74f;                       // đầu dưới hai chân
                float left = p - ri, right = p + ri;        // hoành độ hai chân
                using (Pen pen = new Pen(ink, MathF.Max(1.8f, s * 0.13f)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round }) {
                    // GDI angles run clockwise from +x with y pointing down, so 180° to 360°
                    // passes 270° at the top. The arc is centred on (p, ro), so its two ends meet
                    // the tops of the legs.
                    g.DrawArc(pen, new RectangleF(p - ri, ro - ri, 2f * ri, 2f * ri), 180f, 180f); // nửa vòng cung phía trên
                    g.DrawLine(pen, left, ro, left, y0);                  // chân trái
                    g.DrawLine(pen, right, ro, right, y0);                // chân phải
                }
                using (SolidBrush b = new SolidBrush(ink)) {
                    float sw = s * 0.15f, sh = s * 0.10f;   // kích thước vùng màu nam châm
                    // Each pole block is centred on the bottom end of its leg.
                    g.FillRectangle(b, left - sw * 0.5f, y0 - sh * 0.5f, sw, sh);   // đầu nam châm trái
                    g.FillRectangle(b, right - sw * 0.5f, y0 - sh * 0.5f, sw, sh);  // đầu nam châm phải
                }
                break;
            }
            case TimelineIcon.ArrowUp: {   // arrow up
                using var pen = new Pen(ink, MathF.Max(1.7f, s * 0.11f)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
                g.DrawLine(pen, p, s * 0.74f, p, s * 0.30f);                                  // thân
                g.DrawLines(pen, new[] { new PointF(p - s * 0.18f, s * 0.46f), new PointF(p, s * 0.28f), new PointF(p + s * 0.18f, s * 0.46f) }); // đầu mũi tên ∧
                break;
            }
            case TimelineIcon.ArrowDown: {   // arrow down
                using var pen = new Pen(ink, MathF.Max(1.7f, s * 0.11f)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
                g.DrawLine(pen, p, s * 0.26f, p, s * 0.70f);                // thân
                g.DrawLines(pen, new[] { new PointF(p - s * 0.18f, s * 0.54f), new PointF(p, s * 0.72f), new PointF(p + s * 0.18f, s * 0.54f) });  // đầu mũi tên ∨
                break;
            }
            case TimelineIcon.PackLeft: {   // dồn sang trái = mũi tên trượt sang trái (điểm bắt đầu layer)
                using var pen = new Pen(ink, MathF.Max(1.8f, s * 0.12f)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                g.DrawLine(pen, s * 0.24f, s * 0.24f, s * 0.24f, s * 0.76f);                  // vạch chặn bên trái
                using var b = new SolidBrush(ink);
                g.FillRectangle(b, s * 0.34f, s * 0.30f, s * 0.30f, s * 0.16f);               // thanh trên
                g.FillRectangle(b, s * 0.34f, s * 0.54f, s * 0.20f, s * 0.16f);               // thanh dưới ngắn
                g.FillPolygon(b, new[] { new PointF(s * 0.86f, s * 0.40f), new PointF(s * 0.86f, s * 0.60f), new PointF(s * 0.74f, r) }); // mũi tên về phía vạch
                break;
            }
            case TimelineIcon.Loop: {   // loop = vòng hở + đầu mũi tên (lặp hiệu ứng clip đang chọn)
                float cr = s * 0.27f;
                RectangleF arcRect = new RectangleF(p - cr, r - cr, 2 * cr, 2 * cr);
                // A 280° sweep from -50° ends at 230°, which leaves an 80° gap from 230° to 310°,
                // centred on the top at 270°.
                float startDeg = -50f, sweep = 280f;       // hở phía trên, quay theo chiều kim đồng hồ
                using Pen pen = new Pen(ink, MathF.Max(1.5f, s * 0.085f)) {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round
                };
                g.DrawArc(pen, arcRect, startDeg, sweep);
                // tiếp tuyến (theo chiều chạy) tại điểm cuối sweep: vuông góc bán kính
                float end = (startDeg + sweep) * MathF.PI / 180f;
                // Because y points down, cos and sin here follow the same clockwise angles DrawArc
                // uses, so (cx, cy) is the exact end of the arc.
                float cx = p + cr * MathF.Cos(end), cy = r + cr * MathF.Sin(end);
                // Adding 90° gives the direction of travel at the end of a clockwise arc. The two
                // back corners sit "arrow" px behind the tip, ±0.5 rad (about 29°) either side of
                // that direction.
                float tan = end + MathF.PI / 2f, arrow = s * 0.16f;
                using var b = new SolidBrush(ink);
                g.FillPolygon(b, new[] { new PointF(cx, cy), new PointF(cx - arrow * MathF.Cos(tan - 0.5f), cy - arrow * MathF.Sin(tan - 0.5f)), new PointF(cx - arrow * MathF.Cos(tan + 0.5f), cy - arrow * MathF.Sin(tan + 0.5f)) });
                break;
            }
        }
        return bmp;
    }
}
