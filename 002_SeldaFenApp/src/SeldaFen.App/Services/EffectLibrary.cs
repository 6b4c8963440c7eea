/*
 * Renders animated effects into an EffectFrame at time t: wave strands, a hexagon grid,
 * whole-frame fills, rising bubbles, spreading ripples, falling confetti and meteors. Each class
 * declares its tunable parameters, and its Render reads them from FxValues, clamps several of
 * them, and works out every position from t and the item index rather than from stored state. All
 * classes but FillFx draw with GDI+ into a premultiplied 32-bit bitmap of W*s by H*s taken from
 * MagicFxGdi.Hi. They scale the Graphics by s so the geometry stays in W×H units, then finish with
 * MagicFxGdi.Downscale into the frame. FillFx writes each pixel through FxCanvas.Set instead, and
 * most colors come from the palette per item index together with t rounded to a whole tick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using SeldaFen.Core;

namespace SeldaFen.App.Services
{
    // Hiệu ứng phép thuật VẼ BẰNG CODE (không ảnh/GIF): gợn sóng, lưới, hiện dần,
    // bong bóng, gợn tròn. Mỗi effect là một deterministic kernel
    // f(x, y, t) → màu/alpha, render qua GDI (dùng hàm toán học mô tả
    // pixel color theo không-gian & thời-gian).

    /// <summary>Các dòng sóng cong xoay quanh tâm, có bóng mờ theo pha.</summary>
    internal sealed class WaveFx : MagicEffectBase
    {
        public override MagicFxKind Kind => MagicFxKind.Wave;

        /// <summary>
        /// Render does not rely on these ranges alone: it clamps count to 1–12 and floors thick at
        /// 1 itself.
        /// </summary>
        public override IReadOnlyList<FxParam> Parameters { get; } = new FxParam[]
        {
            Col("color", "Màu", "M0"),
            Sld("count", "Số lượng", 1, 12, 2),
            Sld("length", "Độ dài", 0, 350, 0),          // px; 0 = chéo toàn màn (trùm viền)
            Sld("tilt", "Góc quay", 0, 360, 0, "°"),     // hướng chính; tự chia nếu bật thêm
            Sw("autoangle", "Tự chia góc", true),        // bật: n tia cách đều quanh tâm
            Sld("amp", "Biên độ", 0, 1000, 40),
            Sw("ampmod", "Đổi biên độ", true),
            Sld("ampspd", "Tốc độ đổi biên độ", 1, 100, 10),
            Sld("speed", "Tốc độ", 1, 100, 30),
            Sld("thick", "Độ dày nét", 1, 40, 1),
            Sld("stretch", "Độ giãn", 2, 50, 10),
            Sw("trail", "Bóng mờ", true),
            Sld("tlen", "Độ dài bóng", 1, 100, 40, "%"),
            Sld("opacity", "Độ mờ", 1, 100, 100, "%"),
        };

        public override void Render(EffectFrame f, double t, FxValues v)
        {
            // tick is t rounded to a whole number; it goes to the palette together with each
            // strand index.
            var sel = v.Sel("color"); var palette = v.Palette; long tick = (long)Math.Round(t);
            int C = Math.Clamp(v.Int("count"), 1, 12);
            float th = Math.Max(1f, (float)v.Num("thick"));
            // Speed, stretch and ampspd are divided by 10 so whole-number parameter steps give
            // fractional rates; stretch 10 becomes 1.0.
            double tilt = v.Num("tilt"), speed = v.Num("speed") / 10.0;
            double stretch = v.Num("stretch") / 10.0;
            bool ampmod = v.Flag("ampmod");
            double ampspd = v.Num("ampspd") / 10.0;
            bool autoAngle = v.Flag("autoangle");
            float opV = (float)(v.Num("opacity") / 100.0);

            // The bitmap is s times larger than the frame, and ScaleTransform lets all geometry
            // below stay in W×H units until Downscale writes the result back into f.
            var (W, H, s) = MagicFxGdi.Hi(f);
            int W2 = W * s, H2 = H * s; using var bmp = new Bitmap(W2, H2, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.ScaleTransform(s, s);

            float cx = W / 2f, cy = H / 2f;
            double diag = Math.Sqrt((double)W * W + (double)H * H); // phủ toàn màn khi xoay
            double len = v.Num("length") > 0 ? v.Num("length") : diag; // nét dài bằng đường chéo → luôn trùm viền
            // k is radians per pixel along the strand: at stretch 1.0 the wave repeats every 120
            // px, and at stretch 0.2 every 24 px; Max(1, …) guards a zero stretch.
            double k = 2 * Math.PI / Math.Max(1, 120 * stretch);     // số chu kỳ qua toàn nét
            double phase = t * speed * 0.08;
            double ampT = t * ampspd * 0.02;
            // Example: an 800×600 frame with length 0 gives len 1000 and 333 segments; the clamp
            // keeps short strands at 16 points and caps long ones at 1200.
            int steps = Math.Clamp((int)(len / 3), 16, 1200);             // đoạn ngắn ~3px → nét mượt như vẽ tay
            bool trail = v.Flag("trail") && (v.Num("tlen") / 100.0) > 0.001;
            double ampBase = v.Num("amp");
            // With tlen 40 the span is 0.4 × 1.8 = 0.72 rad, the phase gap between the head and
            // the oldest trail copy; the 0.05 floor keeps it at least 0.09 rad.
            double trailSpan = Math.Max(0.05, v.Num("tlen") / 100.0) * 1.8; // độ lệch pha “đuôi” lùi về thời gian trước

            // Example with count 4, tilt 0 and autoangle on: strands at 0°, 45°, 90° and 135°;
            // 180° is enough because each strand is a full line through the center and points both
            // ways.
            for (int i = 0; i < C; i++)
            {
                // autoangle: chia N tia CÁCH ĐỀU 180° phủ kín mọi hướng; off: góc tùy chỉnh cho tất cả.
                double deg = tilt + (autoAngle ? i * 180.0 / C : 0.0);
                double shift = i * Math.PI * 2 / C;          // lệch pha sóng giữa các sợi → luôn có sợi tại mọi điểm
                // fac takes no time input, so it stays fixed per strand; it scales that strand's
                // breathing rate, and the + i offsets its timing, so with ampmod the amplitude
                // swings between 10% and 100% of amp.
                double fac = 0.9 + 0.2 * MagicFxGdi.H01(i, 11, 4242);
                double amp = ampmod ? ampBase * (0.55 + 0.45 * Math.Sin(ampT * fac + i)) : ampBase; // biên độ tự thở
                // Màu riêng của từng sợi (seed i).
                Color col = palette.ResolveObject(sel, i, tick);

                // Curve builds the strand in local coordinates: x runs from -len/2 to len/2 around
                // the origin and y is the sine displacement, so the caller's translate and rotate
                // place and orient it.
                PointF[] Curve(double phase)
                {
                    var pts = new PointF[steps + 1];
                    for (int j = 0; j <= steps; j++)
                    {
                        double a = (-len / 2 + len * j / steps);
                        double yy = amp * Math.Sin(a * k + phase);
                        pts[j] = new PointF((float)a, (float)yy);
                    }
                    return pts;
                }
                void DrawCurve(double phase, double aMul)
                {
                    // Alpha is the requested fade times opacity; curves at alpha 1 or less return
                    // early, which drops the faintest trail copies before any pen is made.
                    int al = (int)Math.Clamp(255 * aMul * opV, 0, 255); if (al <= 1) return;
                    using var pen = new Pen(Color.FromArgb(al, col), th) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                    g.DrawLines(pen, Curve(phase));
                }

                // Saving and restoring around each strand keeps its translate and rotate from
                // piling onto the next strand's transform.
                var st = g.Save();
                g.TranslateTransform(cx, cy); g.RotateTransform((float)deg);
                if (trail)
                {
                    // Đuôi: 14 nét lùi pha, càng lùi xa càng mờ.
                    for (int R = 14; R >= 1; R--)
                    {
                        // Copies run from R = 14 down to 1, so the oldest and faintest are painted
                        // first and newer ones cover them; fade is (1 − R/14)², for example 0.25
                        // at R = 7 and 0 at R = 14, which DrawCurve skips.
                        double d = R / 14.0;
                        DrawCurve(phase - d * trailSpan + shift, (1 - d) * (1 - d));
                    }
                }
                // The head uses the same shift as its trail so the two stay aligned; it is drawn
                // last at the full requested alpha.
                DrawCurve(phase + shift, 1);
                g.Restore(st);
            }
            MagicFxGdi.Downscale(bmp, f);
        }
    }

    /// <summary>Lưới lục giác (pointy-top): co giãn + dịch + xoay.</summary>
    internal sealed class GridFx : MagicEffectBase
    {
        public override MagicFxKind Kind => MagicFxKind.Grid;

        public override IReadOnlyList<FxParam> Parameters { get; } = new FxParam[]
        {
            Col("color", "Màu", "A0"),
            Sld("nx", "Số cột (ngang)", 1, 50, 10),
            Sld("ny", "Số hàng (dọc)", 1, 50, 10),
            Sld("size", "Kích thước", 4, 300, 15),
            Sld("thick", "Độ dày nét", 1, 30, 3),
            Sld("speed", "Tốc độ chạy", 0, 100, 50),
            Sw("spin", "Tự xoay", true),
            Sld("spinspd", "Tốc độ xoay", 0, 200, 30),
            Sw("drift", "Tự dịch", true),
            Sw("pulse", "Tự co giãn", true),
            Sld("pulsespd", "Tốc độ co giãn", 0, 200, 45),
            Sld("opacity", "Độ mờ", 1, 100, 100, "%"),
        };

        public override void Render(EffectFrame f, double t, FxValues v)
        {
            // Màu từng hex = KIND(color, index, tick): randmap→mỗi ô màu khác (kind R); gencolor nhịp theo idx.
            var sel = v.Sel("color"); var palette = v.Palette; long tick = (long)Math.Round(t);
            int nx = Math.Clamp(v.Int("nx"), 1, 50), ny = Math.Clamp(v.Int("ny"), 1, 50);
            double S = Math.Max(2, v.Num("size"));
            float th = Math.Max(1f, (float)v.Num("thick"));
            double speed = v.Num("speed") / 10.0;
            bool spin = v.Flag("spin"), drift = v.Flag("drift"), pulse = v.Flag("pulse");
            double spinSpd = v.Num("spinspd") / 100.0;
            double pulseSpd = v.Num("pulsespd") / 100.0;
            // Opacity is turned into a 0–255 alpha once and shared by every hexagon pen.
            int opacity = (int)Math.Clamp(v.Num("opacity") / 100.0 * 255, 0, 255);

            var (W, H, s) = MagicFxGdi.Hi(f);
            int W2 = W * s, H2 = H * s; using var bmp = new Bitmap(W2, H2, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.ScaleTransform(s, s);

            // pulseScale swings between 0.5 and 2.0 around 1.25; with pulse off it stays 1, so the
            // later pen-width division leaves the thickness unchanged.
            double pulseScale = pulse ? 1.25 + 0.75 * Math.Sin(t * pulseSpd * 0.04) : 1.0;
            // Hàng cách 1.5*S, cột cách S*√3, hàng lẻ lệch ngang S*√3/2.
            double colW = Math.Sqrt(3) * S, rowH = 1.5 * S;
            // These offsets center the grid on the transform origin: with nx 10 and size 15 the
            // columns span 9 × 25.98 ≈ 233.8, so ox0 ≈ -116.9; odd rows are shifted a further half
            // column to the right.
            double ox0 = -((nx - 1) * colW) / 2, oy0 = -((ny - 1) * rowH) / 2;

            // Dịch theo quỹ đạo hình chữ nhật bo góc, lặp theo chu kỳ.
            double driftX = 0, driftY = 0;
            if (drift)
            {
                double dt = t * speed * 0.002;
                // u is the fractional part of dt, a 0–1 position around the loop, so the path
                // restarts each time dt passes a whole number; speed 0 leaves the grid parked at
                // the path's start.
                double u = dt - Math.Floor(dt);
                (driftX, driftY) = RoundedRectPoint(u, W, H, Math.Min(W, H) / 3.0);
            }

            var st = g.Save();
            // Drift is added to the frame center, and RoundedRectPoint returns points on a W×H
            // outline, so the grid's middle travels right out to the frame edges.
            g.TranslateTransform((float)(W / 2.0 + driftX), (float)(H / 2.0 + driftY));
            if (pulse) g.ScaleTransform((float)pulseScale, (float)pulseScale);
            // With translate, then scale, then rotate, the grid spins and pulses around its own
            // center wherever drift has moved it.
            if (spin) g.RotateTransform((float)(t * spinSpd));

            for (int gy = 0; gy < ny; gy++)
                for (int gx = 0; gx < nx; gx++)
                {
                    double cx = ox0 + gx * colW + ((gy & 1) == 1 ? colW / 2 : 0);
                    double cy = oy0 + gy * rowH;
                    Color col = palette.ResolveObject(sel, gy * nx + gx, tick); // mỗi hex một chỉ số màu riêng
                    // Dividing by pulseScale cancels the scale transform's effect on the stroke,
                    // so lines keep about the same on-screen width while the cells grow and
                    // shrink.
                    using var pen = new Pen(Color.FromArgb(opacity, col), (float)(th / pulseScale));
                    pen.LineJoin = LineJoin.Round;
                    // S is the center-to-vertex radius; with pointy-top cells, a column spacing of
                    // √3·S and a row spacing of 1.5·S make neighbours share edges.
                    g.DrawPolygon(pen, Hexagon(cx, cy, S));
                }
            g.Restore(st);
            MagicFxGdi.Downscale(bmp, f);
        }

        // Lục giác nhọn trên: đỉnh tại các góc 30° + 60°·i.
        private static PointF[] Hexagon(double cx, double cy, double r)
        {
            // In screen space (y down) the vertices go clockwise from 30°; i = 1 gives 90°, the
            // bottom point.
            var p = new PointF[6];
            for (int i = 0; i < 6; i++)
            {
                double a = (Math.PI / 180.0) * (30 + 60 * i);
                p[i] = new PointF((float)(cx + r * Math.Cos(a)), (float)(cy + r * Math.Sin(a)));
            }
            return p;
        }

        // Điểm tại vị trí tuyến tính t∈[0,1] trên chu vi rounded-rect; tâm tại gốc.
        // Chu vi = 2 cạnh ngang + 2 cạnh dọc + tổng cung.
        private static (double x, double y) RoundedRectPoint(double t, double w, double h, double r)
        {
            // The corner radius is capped at half the shorter side so the straight lengths hw and
            // hh cannot go negative.
            r = Math.Min(r, Math.Min(w, h) / 2);
            double hw = w - 2 * r, hh = h - 2 * r, arcLen = (Math.PI / 2) * r;
            // Example for 300×150 with r 50: hw 200, hh 50, each quarter arc 78.54 and perimeter
            // 814.16; t = 0.1 gives d 81.4, which lies on the top edge at (-18.6, -75).
            double perim = 2 * hw + 2 * hh + 4 * arcLen;
            double d = t * perim;
            double x0 = w / 2, y0 = h / 2;

            // The segments are walked clockwise from the left end of the top edge, taking each
            // one's length off d until d falls inside one; arcs turn the leftover d into an angle
            // with d / r.
            if (d < hw) return (-hw / 2 + d, -y0);                  d -= hw;                 // cạnh trên →
            if (d < arcLen)                                          // góc phải-trên
            {
                double a = -Math.PI / 2 + d / r;
                return (x0 - r + r * Math.Cos(a), -(y0 - r) + r * Math.Sin(a));
            }
            d -= arcLen;
            if (d < hh) return (x0, -hh / 2 + d);                   d -= hh;                 // cạnh phải ↓
            if (d < arcLen)
            {
                double a = d / r;
                return (x0 - r + r * Math.Cos(a), y0 - r + r * Math.Sin(a));
            }
            d -= arcLen;
            if (d < hw) return (hw / 2 - d, y0);                    d -= hw;                 // cạnh dưới ←
            if (d < arcLen)
            {
                double a = Math.PI / 2 + d / r;
                return (-(x0 - r) + r * Math.Cos(a), y0 - r + r * Math.Sin(a));
            }
            d -= arcLen;
            if (d < hh) return (-x0, hh / 2 - d);                   d -= hh;                 // cạnh trái ↑
            // The last arc needs no test; t of exactly 1 would land here with angle 3π/2, which is
            // the starting point again.
            double b = Math.PI + d / r;                                                       // góc trái-trên
            return (-(x0 - r) + r * Math.Cos(b), -(y0 - r) + r * Math.Sin(b));
        }
    }

    /// <summary>Hiện dần: cả khung cùng màu, nhịp nháy lặp vô hạn (đứng yên / nhấp nháy / thở / quét).</summary>
    internal sealed class FillFx : MagicEffectBase
    {
        public override MagicFxKind Kind => MagicFxKind.Fill;

        public override IReadOnlyList<FxParam> Parameters { get; } = new FxParam[]
        {
            Col("color", "Màu", "C00"),
            Dd("mode", "Kiểu chạy", Modes, 0),
            Sld("speed", "Tốc độ", 1, 30, 6),
        };

        public override void Render(EffectFrame f, double t, FxValues v)
        {
            // One color serves the whole frame, resolved from the selection and the rounded t with
            // no item index.
            var c = v.Palette.Resolve(v.Sel("color"), (long)Math.Round(t));
            int mode = v.Index("mode");
            // At the default speed 6, phase grows by 0.6 per unit of t, so one blink or breath
            // cycle of 2π takes about 10.5 units.
            double phase = t * v.Num("speed") * 0.1;

            switch (mode)
            {
                case 1: // nháy sáng/tắt — chu kì gần như tắt hẳn
                    // The off half dims to 4% alpha rather than to zero.
                    FillSolid(f, c, Math.Sin(phase) >= 0 ? 1f : 0.04f);
                    break;
                case 2: // thở — đều trên mọi pixel
                    FillSolid(f, c, 0.5f + 0.5f * MathF.Sin((float)phase));
                    break;
                case 3: // quét ngang
                case 4: // quét dọc
                    bool horiz = mode == 3;
                    // len is at least 1 so an empty axis cannot divide by zero; coord runs from 0
                    // to just under 1 across the axis.
                    float len = Math.Max(1, horiz ? f.Width : f.Height);
                    for (int y = 0; y < f.Height; y++)
                        for (int x = 0; x < f.Width; x++)
                        {
                            double coord = (horiz ? x : y) / len; // 0..1 theo trục
                            // Alpha stays between 0.2 and 1.0 with one bright band per frame
                            // width; the band moves one full width each time phase grows by 1/0.15
                            // ≈ 6.67, and it repeats without a seam because the cosine has period
                            // 1 in coord.
                            float a = 0.2f + 0.8f * (float)(0.5 + 0.5 * Math.Cos((coord - phase * 0.15) * Math.PI * 2));
                            FxCanvas.Set(f, x, y, c, a);
                        }
                    break;
                case 5: // loang tròn
                    float cx = f.Width / 2f, cy = f.Height / 2f;
                    // maxR is the distance from the center to a corner, so d is 0 at the center
                    // and 1 at the corners; the cosine peak sits where d equals phase·0.15 modulo
                    // 1, so the rings move outward.
                    float maxR = Math.Max(1, MathF.Sqrt(cx * cx + cy * cy));
                    for (int y = 0; y < f.Height; y++)
                        for (int x = 0; x < f.Width; x++)
                        {
                            float d = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / maxR;
                            float a = 0.2f + 0.8f * (float)(0.5 + 0.5 * Math.Cos((d - phase * 0.15) * Math.PI * 2));
                            FxCanvas.Set(f, x, y, c, a);
                        }
                    break;
                // Mode 0 and any index outside 1–5 paint the solid color at full alpha.
                default:
                    FillSolid(f, c, 1f);
                    break;
            }
        }

        /// <summary>
        /// The label order matches the case numbers used in Render.
        /// </summary>
        private static readonly string[] Modes = { "Đứng yên", "Nhấp nháy", "Thở", "Quét ngang", "Quét dọc", "Loang" };

        private static void FillSolid(EffectFrame f, Color c, float a)
        {
            for (int y = 0; y < f.Height; y++)
                for (int x = 0; x < f.Width; x++) FxCanvas.Set(f, x, y, c, a);
        }
    }

    /// <summary>Bong bóng: vòng tròn nổi lên; đến đỉnh thì ẩn rồi xuất hiện lại từ đáy (loop kín).</summary>
    internal sealed class BubblesFx : MagicEffectBase
    {
        public override MagicFxKind Kind => MagicFxKind.Bubbles;

        public override IReadOnlyList<FxParam> Parameters { get; } = new FxParam[]
        {
            Col("color", "Màu", "M0"),
            Sld("count", "Số lượng", 1, 200, 15),
            Sld("size", "Kích thước", 2, 200, 14),
            Sld("speed", "Tốc độ", 1, 100, 5),
            Sld("wobble", "Lắc lư", 0, 200, 10),
            Sld("thick", "Độ dày nét", 0, 30, 0),
            Sld("opacity", "Độ mờ", 1, 100, 100, "%"),
        };

        public override void Render(EffectFrame f, double t, FxValues v)
        {
            // Màu từng bong bóng = KIND(color, index, tick): solid→đồng màu; randmap→mỗi cái màu khác (kind R).
            var sel = v.Sel("color"); var palette = v.Palette; long tick = (long)Math.Round(t);
            int count = Math.Clamp(v.Int("count"), 1, 200);
            double baseSize = Math.Max(2, v.Num("size"));
            double speed = v.Num("speed") / 10.0;
            double wobble = v.Num("wobble");
            // thick is not floored here: 0 or less selects filled discs below, and any positive
            // value a ring at least 1 px wide.
            float th = (float)v.Num("thick");
            double alpha = Math.Clamp(v.Num("opacity") / 100.0, 0, 1);

            var (W, H, s) = MagicFxGdi.Hi(f);
            int W2 = W * s, H2 = H * s; using var bmp = new Bitmap(W2, H2, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.ScaleTransform(s, s);

            for (int i = 0; i < count; i++)
            {
                // Each trait comes from H01 with the index and its own slot number and no time
                // input, so each bubble keeps its lane, size, rate, start height and sway phase
                // from frame to frame.
                double x0 = MagicFxGdi.H01(i, 0, 0);
                double sizeF = 0.4 + 0.9 * MagicFxGdi.H01(i, 1, 0);
                double rate = 0.5 + 1.2 * MagicFxGdi.H01(i, 2, 0);
                double y0 = MagicFxGdi.H01(i, 3, 0);
                double phase = MagicFxGdi.H01(i, 4, 0) * Math.PI * 2;

                float r = (float)(baseSize * 0.5 * sizeF);
                double travel = H + 4 * r; // bay từ đáy ra ngoài đỉnh
                // The double modulo keeps raw in [0, travel) even for negative t, since C# % keeps
                // the sign of its left operand.
                double raw = ((y0 * travel + t * speed * rate) % travel + travel) % travel;
                // Example with H 600 and r 7: travel is 628 and cy moves from 614, fully below the
                // bottom, up to -14, fully above the top, then jumps back; both ends are off
                // screen, so the wrap is hidden.
                float cy = (float)(H + 2 * r - raw); // y0 rải pha ban đầu; raw tăng theo thời gian
                // wobble is a pixel amplitude around the lane x0·W; rate also scales the sine's
                // time, so faster-rising bubbles sway faster.
                float cx = (float)(x0 * W + wobble * Math.Sin(t * 0.04 * rate + phase));

                Color stroke = palette.ResolveObject(sel, i, tick);
                // Opacity darkens the color by scaling R, G and B toward black while alpha stays
                // 255.
                Color core = Color.FromArgb(255, (int)(stroke.R * alpha), (int)(stroke.G * alpha), (int)(stroke.B * alpha));

                if (th <= 0f)
                {
                    using var solid = new SolidBrush(core);
                    g.FillEllipse(solid, cx - r, cy - r, r * 2, r * 2);
                }
                else
                {
                    using var rim = new Pen(core, Math.Max(1f, th));
                    g.DrawEllipse(rim, cx - r, cy - r, r * 2, r * 2);
                }
            }
            MagicFxGdi.Downscale(bmp, f);
        }
    }

    /// <summary>Gợn tròn: nhiều vòng lan tỏa từ tâm rồi tắt dần.</summary>
    internal sealed class RippleFx : MagicEffectBase
    {
        public override MagicFxKind Kind => MagicFxKind.Ripple;

        public override IReadOnlyList<FxParam> Parameters { get; } = new FxParam[]
        {
            Col("color", "Màu", "M0"),
            Sw("rainbow", "Cầu vồng", false),
            Sld("rings", "Số vòng", 1, 30, 6),
            Sld("speed", "Tốc độ", 1, 100, 15),
            Sld("thick", "Độ dày nét", 1, 40, 4),
            Sw("trail", "Để lại vệt", true),
            Sld("tlen", "Độ dài vệt", 1, 100, 40, "%"),
            Sld("opacity", "Độ mờ", 1, 100, 100, "%"),
        };

        public override void Render(EffectFrame f, double t, FxValues v)
        {
            var sel = v.Sel("color"); var palette = v.Palette;
            long tick = (long)Math.Round(t);
            int rings = Math.Clamp(v.Int("rings"), 1, 30);
            double speed = v.Num("speed") / 10.0;
            float th = Math.Max(1f, (float)v.Num("thick"));
            bool rainbow = v.Flag("rainbow");
            float opV = (float)(v.Num("opacity") / 100.0);
            bool trail = v.Flag("trail") && (v.Num("tlen") / 100.0) > 0.001;
            // tlen is in phase units, where phase 0–1 covers the whole radius: 40% gives 0.24, so
            // a trail reaches back about a quarter of the ring's travel.
            double tlen = Math.Max(0.02, v.Num("tlen") / 100.0) * 0.6; // độ dài vệt (đơn vị pha)

            var (W, H, s) = MagicFxGdi.Hi(f);
            int W2 = W * s, H2 = H * s; using var bmp = new Bitmap(W2, H2, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.ScaleTransform(s, s);

            float cx = W / 2f, cy = H / 2f;
            // maxR is half the diagonal, so a ring at phase 1 just reaches the corners.
            double maxR = Math.Sqrt((double)W * W + H * H) / 2;
            // Example for 800×600 with tlen 0.24: 0.24 × 500 / 2 = 60, clamped to 48 echo rings;
            // before clamping the echoes would sit about 2 px apart.
            int E = trail ? Math.Clamp((int)(tlen * maxR / 2), 4, 48) : 0; // số vòng phụ theo “đuôi”

            for (int i = 0; i < rings; i++)
            {
                // Each ring is offset by i/rings, so 6 rings are spaced a sixth of maxR apart; the
                // double % keeps phase in [0, 1) for negative t.
                double phase = ((t * speed * 0.01 + (double)i / rings) % 1.0 + 1.0) % 1.0;
                // Alpha follows sin(phase·π): zero when a ring is born at the center and when it
                // reaches maxR, and full halfway, which hides the jump when phase wraps.
                int baseA = (int)Math.Clamp(255 * Math.Sin(phase * Math.PI) * opV, 0, 255);
                if (baseA <= 1) continue;
                // Rainbow bypasses the palette: hues are spread evenly by ring index and turn by 4
                // per unit of t.
                Color main = rainbow
                    ? ColorPalette.Hsv((float)((double)i / rings * 360 + t * 4), 1, 1)
                    : palette.ResolveObject(sel, i, tick);

                if (trail)
                    for (int e = E; e >= 1; e--)
                    {
                        // Echo e sits tlen·e/E behind its ring in phase; echoes that would fall at
                        // or before the center are skipped, so a young ring shows a shorter trail.
                        double ph = phase - tlen * e / E;
                        if (ph <= 0) continue;
                        double rr = ph * maxR;
                        if (rr < 1) continue;
                        // The fade squares 1 − e/E and scales the ring's own baseA, so no echo is
                        // brighter than its ring and the farthest one (e = E) disappears.
                        double fade = 1 - (double)e / E;
                        int a = (int)Math.Clamp(baseA * fade * fade, 0, 255);
                        if (a <= 1) continue;
                        using var pen = new Pen(Color.FromArgb(a, main), th);
                        g.DrawEllipse(pen, cx - (float)rr, cy - (float)rr, (float)rr * 2, (float)rr * 2);
                    }

                double R = phase * maxR;
                // Only the head circle under 1 px is skipped here; its echoes lie further back and
                // were skipped too.
                if (R < 1) continue;
                using var cur = new Pen(Color.FromArgb(baseA, main), th);
                g.DrawEllipse(cur, cx - (float)R, cy - (float)R, (float)R * 2, (float)R * 2);
            }
            MagicFxGdi.Downscale(bmp, f);
        }
    }

    /// <summary>Mưa pháo giấy: nhiều mảnh rơi lệch ngang + xoay liên tục, vòng lặp kín.</summary>
    internal sealed class ConfettiFx : MagicEffectBase
    {
        public override MagicFxKind Kind => MagicFxKind.Confetti;

        public override IReadOnlyList<FxParam> Parameters { get; } = new FxParam[]
        {
            Col("color", "Màu", "R"),
            Sld("count", "Số lượng", 1, 300, 20),
            Sld("size", "Kích thước", 2, 100, 9),
            Sld("fall", "Tốc độ rơi", 0, 100, 20),
            Sld("spin", "Tốc độ xoay", 0, 200, 60),
            Sld("opacity", "Độ mờ", 1, 100, 100, "%"),
        };

        public override void Render(EffectFrame f, double t, FxValues v)
        {
            var sel = v.Sel("color"); var palette = v.Palette; long tick = (long)Math.Round(t);
            int count = Math.Clamp(v.Int("count"), 1, 300);
            double baseSize = Math.Max(2, v.Num("size"));
            // With fall 0 each piece stays at a fixed height but still sways and spins.
            double fall = v.Num("fall") / 10.0;
            double spin = v.Num("spin") / 10.0;
            int opacity = (int)Math.Clamp(v.Num("opacity") / 100.0 * 255, 0, 255);

            var (W, H, s) = MagicFxGdi.Hi(f);
            int W2 = W * s, H2 = H * s; using var bmp = new Bitmap(W2, H2, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.ScaleTransform(s, s);

            for (int i = 0; i < count; i++)
            {
                double x0 = MagicFxGdi.H01(i, 0, 0);
                double sizeF = 0.5 + 0.8 * MagicFxGdi.H01(i, 1, 0);
                double rate = 0.6 + 1.0 * MagicFxGdi.H01(i, 2, 0);
                double y0 = MagicFxGdi.H01(i, 3, 0);
                double ang0 = MagicFxGdi.H01(i, 4, 0) * 360;

                float w = (float)(baseSize * sizeF), h = w * 0.6f;
                double travel = H + 4 * w;
                // The vertical position runs from -2w to H + 2w and wraps, so pieces enter fully
                // hidden above the top and leave fully hidden below the bottom; the double %
                // handles negative t.
                float cy = (float)(((y0 * travel + t * fall * rate) % travel + travel) % travel - 2 * w);
                float cx = (float)(x0 * W + baseSize * Math.Sin(t * 0.05 * rate + y0 * 6)); // lắc lệch ngang (biên độ theo kích thước)
                float ang = (float)(ang0 + t * spin * rate);                                 // xoay liên tục

                // Opacity replaces the alpha of the palette color.
                Color col = Color.FromArgb(opacity, palette.ResolveObject(sel, i, tick));

                // Each piece gets its own saved transform, so its translate and rotate are undone
                // before the next piece; the rectangle is centered on the origin so it spins in
                // place.
                var st = g.Save();
                g.TranslateTransform(cx, cy); g.RotateTransform(ang);
                using var b = new SolidBrush(col);
                g.FillRectangle(b, -w / 2, -h / 2, w, h);
                g.Restore(st);
            }
            MagicFxGdi.Downscale(bmp, f);
        }
    }

    /// <summary>Sao băng: chấm sáng đuôi mờ chạy dài theo góc.</summary>
    internal sealed class MeteorFx : MagicEffectBase
    {
        public override MagicFxKind Kind => MagicFxKind.Meteor;

        public override IReadOnlyList<FxParam> Parameters { get; } = new FxParam[]
        {
            Col("color", "Màu", "M0"),
            Sld("count", "Số lượng", 1, 60, 8),
            Sld("angle", "Góc", 0, 360, 30, "°"),
            Sld("tail", "Độ dài đuôi", 20, 1000, 50),
            Sld("speed", "Tốc độ", 1, 100, 20),
            Sld("thick", "Độ dày", 1, 30, 5),
        };

        public override void Render(EffectFrame f, double t, FxValues v)
        {
            var sel = v.Sel("color"); var palette = v.Palette; long tick = (long)Math.Round(t);
            int count = Math.Clamp(v.Int("count"), 1, 60);
            double ang = v.Num("angle") * Math.PI / 180.0;
            double dx = Math.Cos(ang), dy = Math.Sin(ang);
            double px = -dy, py = dx; // vuông góc với góc
            double tail = Math.Max(10, v.Num("tail"));
            double speed = v.Num("speed") / 10.0;
            float th = (float)v.Num("thick");

            var (W, H, s) = MagicFxGdi.Hi(f);
            int W2 = W * s, H2 = H * s; using var bmp = new Bitmap(W2, H2, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.ScaleTransform(s, s);

            float cx = W / 2f, cy = H / 2f;
            double diag = Math.Sqrt((double)W * W + H * H);
            double pathR = diag + tail * 2; // phủ trọn quỹ đạo (kể cả đuôi) trong vùng vẽ

            for (int i = 0; i < count; i++)
            {
                // off spreads meteors across ±diag/2 at right angles to their travel, which covers
                // the frame at any angle.
                double off = (MagicFxGdi.H01(i, 0, 0) - 0.5) * diag;
                double rate = 0.6 + 0.9 * MagicFxGdi.H01(i, 1, 0);
                // along cycles through [-pathR/2, pathR/2); because pathR exceeds the diagonal by
                // twice the tail, the head starts beyond the frame and its tail end has reached
                // the frame's outer circle by the time it wraps.
                double along = ((MagicFxGdi.H01(i, 2, 0) + t * speed * rate * 0.004) % 1.0 + 1.0) % 1.0 * pathR - pathR / 2;
                double ox = cx + dx * along + px * off; // tâm chấm trên quỹ đạo
                double oy = cy + dy * along + py * off;

                Color col = palette.ResolveObject(sel, i, tick);
                const int Seg = 16;
                // Dots are drawn from the tail end (k = 16) toward the head (k = 0) so the larger,
                // brighter dots land on top; u = 1 gives alpha 0 and is skipped, and the head has
                // full alpha and radius th.
                for (int k = Seg; k >= 0; k--) // đuôi: các chấm lùi dần, nhỏ và mờ dần về cuối
                {
                    double u = k / (double)Seg;
                    double cxk = ox - dx * tail * u, cyk = oy - dy * tail * u;
                    int a = (int)Math.Clamp(255 * (1 - u) * (1 - u), 0, 255);
                    if (a <= 1) continue;
                    // The radius shrinks linearly to a quarter of th at the tail end; th comes
                    // straight from the parameter with no floor.
                    float r = (float)(th * (1 - u * 0.75));
                    using var b = new SolidBrush(Color.FromArgb(a, col));
                    g.FillEllipse(b, (float)cxk - r, (float)cyk - r, r * 2, r * 2);
                }
            }
            MagicFxGdi.Downscale(bmp, f);
        }
    }
}
