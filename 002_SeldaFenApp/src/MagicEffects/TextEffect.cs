/*
 * Draws a line of text into an offscreen bitmap about four times the frame height. It then scales
 * the bitmap down to the frame with bicubic filtering and copies the pixels straight into the
 * frame's BGRA buffer, replacing its content. The text scrolls in one of four directions with an
 * offset that wraps modulo span, or it stays still. Its colour is a moving rainbow gradient, one
 * solid palette colour, or one palette colour per character for Multi and Random selections. Font
 * size and offsets are measured against the layer height and converted to canvas pixels through
 * rScale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using SeldaFen.App.Services;
using ColorPalette = SeldaFen.App.Services.ColorPalette;

namespace MagicEffects;

/// <summary>Chữ chạy: font/kiểu/hướng/cầu vồng/màu đơn — vẽ chữ ở khung lớn rồi lấy mẫu xuống khung, để chữ được làm dịu.</summary>
internal sealed class TextEffect : MagicEffectBase
{
    public override MagicFxKind Kind => MagicFxKind.Text;

    // Danh sách font đã cài, sắp theo tên.
    private static readonly string[] FontNames = LoadFontNames();

    /// <summary>
    /// If font enumeration throws, two fixed names are used instead. The sorted order is what the
    /// font dropdown's indices refer to.
    /// </summary>
    private static string[] LoadFontNames()
    {
        try
        {
            using var ic = new InstalledFontCollection();
            return ic.Families.Select(f => f.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch { return new[] { "Segoe UI", "Arial" }; }
    }

    // Mặc định 'Segoe UI' nếu có, ngược lại phần tử đầu.
    private static int DefaultFontIndex()
    {
        int i = Array.IndexOf(FontNames, "Segoe UI");
        return i < 0 ? 0 : i;
    }
    private readonly IReadOnlyList<FxParam> parameters = new FxParam[]
    {
        MagicEffectBase.SwitchParam("rainbow", "Cầu vồng", true),
        MagicEffectBase.Col("color", "Màu", "C00"),
        MagicEffectBase.TextParam("text", "Nội dung", "Calriro.example"),
        MagicEffectBase.DropdownParam("font", "Font", FontNames, DefaultFontIndex()),
        MagicEffectBase.DropdownParam("style", "Kiểu", new[] { "Thường", "Đậm", "Nghiêng", "Đậm nghiêng" }, 0),
        MagicEffectBase.SliderParam("size", "Cỡ chữ", 1, 100, 6),
        MagicEffectBase.DropdownParam("dir", "Hướng", new[] { "Phải→Trái", "Trái→Phải", "Dưới→Trên", "Trên→Dưới", "Tĩnh" }, 0),
        MagicEffectBase.SliderParam("speed", "Tốc độ", 1, 100, 20),
        MagicEffectBase.SliderParam("travel", "Quãng đường", 0, 1000, 0),
        MagicEffectBase.SliderParam("offx", "Lệch X", -500, 500, 0),
        MagicEffectBase.SliderParam("offy", "Lệch Y", -500, 500, 0),
    };
    public override IReadOnlyList<FxParam> Parameters => parameters;

    public override void Render(EffectFrame f, double t, FxValues v)
    {
        long frame = (long)Math.Round(t);
        string text = v.Text("text");
        // An empty string becomes a single space, so measuring and drawing still receive text.
        if (string.IsNullOrEmpty(text)) text = " ";
        // An out-of-range dropdown index is clamped to the ends of the list.
        string fontName = FontNames.Length == 0 ? "Segoe UI" : FontNames[Math.Clamp(v.Index("font"), 0, FontNames.Length - 1)];
        FontStyle style = v.Index("style") switch { 1 => FontStyle.Bold, 2 => FontStyle.Italic, 3 => FontStyle.Bold | FontStyle.Italic, _ => FontStyle.Regular };
        int dirSel = v.Index("dir");
        bool isStatic = dirSel == 4;                                               // Tĩnh
        bool horizontal = dirSel is 0 or 1;
        bool animated = false;                                                     // chữ lượn sóng: tắt
        float pulseAmp = 0f;
        float dirSpeed = (float)v.Num("speed");
        float offX = (float)v.Num("offx");
        float offY = (float)v.Num("offy");
        int travel = v.Int("travel");
        bool rainbow = v.Flag("rainbow");
        ColorSel colors = v.GetColorSel("color");
        ColorPalette palette = v.Palette;
        // The canvas height is four times the frame height, kept within 160..480, and the width
        // keeps the frame's aspect ratio up to 2048. For example, a 40x10 frame gives a 640x160
        // canvas.
        int canvasHeight = Math.Clamp(f.Height * 4, 160, 480);
        int canvasWidth = Math.Clamp((int)Math.Round((double)f.Width / Math.Max(1, f.Height) * canvasHeight), 1, 2048);
        // rScale converts layer-pixel units to canvas pixels; a LayerHeight below 1 counts as 1.
        float rScale = (float)(canvasHeight / Math.Max(1.0, v.LayerHeight));
        pulseAmp *= rScale;
        offX *= rScale;
        offY *= rScale;

        using var bmp = new Bitmap(canvasWidth, canvasHeight, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            // Because the result replaces the frame's bytes wholesale, every area the text does
            // not cover ends up with zero alpha.
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            // The size slider is multiplied by 10 and then by rScale, with a 4-pixel floor. The
            // default of 6 means 60 layer pixels.
            using var font = new Font(fontName, Math.Max(4f, (float)(v.Num("size") * 10.0) * rScale), style, GraphicsUnit.Pixel);

            SizeF textSize = g.MeasureString(text, font);
            Color solidColor = palette.ResolveObject(colors, 0, frame);
            // span is the distance from fully off one edge to fully off the opposite edge along
            // the scroll axis.
            float span = horizontal ? canvasWidth + textSize.Width : canvasHeight + textSize.Height;
            // When travel is positive, the count stops at travel once rounded t passes it, which
            // freezes the text. A travel of 0 never stops.
            long totalFrames = travel > 0 && frame > travel ? travel : frame;
            // For example, speed 20 at frame 100 moves 1000 canvas pixels; with a span of 800, the
            // offset is 200.
            float loopOffset = isStatic ? 0f : (float)(totalFrames * dirSpeed * 0.5 % span);
            float ax, ay;
            // Case 1 starts just off the left edge and moves right, case 2 starts below and moves
            // up, case 3 starts above and moves down, and the default starts off the right edge
            // and moves left. offX applies only to vertical and static placement, and offY only to
            // horizontal and static placement.
            switch (dirSel)
            {
                case 1: ax = -textSize.Width + loopOffset; ay = (canvasHeight - textSize.Height) / 2f + offY; break;
                case 2: ax = (canvasWidth - textSize.Width) / 2f + offX; ay = canvasHeight - loopOffset; break;   // dọc Dưới→Trên
                case 3: ax = (canvasWidth - textSize.Width) / 2f + offX; ay = -textSize.Height + loopOffset; break;   // dọc Trên→Dưới
                case 4: ax = (canvasWidth - textSize.Width) / 2f + offX; ay = (canvasHeight - textSize.Height) / 2f + offY; break;   // Tĩnh: căn giữa, không cuộn
                default: ax = canvasWidth - loopOffset; ay = (canvasHeight - textSize.Height) / 2f + offY; break;
            }
            bool usePalette = colors.Kind is ColorSelKind.Multi or ColorSelKind.Random;
            bool multiColor = animated | usePalette;
            double wavePhase = t * 0.15;
            // For directions 1 and 3, the hue phase runs backwards in time.
            double sweepDir = (dirSel == 1 || dirSel == 3) ? -1.0 : 1.0;
            double huePhase = t * 4.0 * sweepDir;

            // Builds a 13-stop gradient one text length long, starting at the draw origin. The
            // stops are 30 degrees apart beginning at huePhase, so a full hue circle spans the
            // text and shifts with t. The caller disposes the brush.
            LinearGradientBrush RainbowBrush(float x, float y)
            {
                float length = Math.Max(1f, horizontal ? textSize.Width : textSize.Height);
                PointF end = horizontal ? new PointF(x + length, y) : new PointF(x, y + length);
                var brush = new LinearGradientBrush(new PointF(x, y), end, Color.White, Color.White);
                var blend = new ColorBlend(13);
                for (int i = 0; i < 13; i++)
                {
                    float pos = i / 12f;
                    blend.Positions[i] = pos;
                    blend.Colors[i] = ColorPalette.Hsv((float)(huePhase + pos * 360.0), 1.0, 1.0);
                }
                brush.InterpolationColors = blend;
                return brush;
            }

            // Picks one of three colouring paths: rainbow, a single solid colour, or a separate
            // palette colour per character.
            void Draw(float x, float y)
            {
                if (rainbow)
                {
                    using var brush = RainbowBrush(x, y);
                    if (!animated)
                    {
                        g.DrawString(text, font, brush, x, y);
                        return;
                    }
                    float ux = x;
                    for (int i = 0; i < text.Length; i++)
                    {
                        string ch = text[i].ToString();
                        float chW = g.MeasureString(ch, font, PointF.Empty, StringFormat.GenericTypographic).Width;
                        float ddy = horizontal ? (float)(Math.Sin(wavePhase + ux * 0.04) * pulseAmp) : 0f;
                        float ddx = horizontal ? 0f : (float)(Math.Sin(wavePhase + i * 0.5) * pulseAmp);
                        g.DrawString(ch, font, brush, ux + ddx, y + ddy);
                        ux += chW;
                    }
                }
                else if (!multiColor)
                {
                    using var solidBrush = new SolidBrush(solidColor);
                    g.DrawString(text, font, solidBrush, x, y);
                }
                else
                {
                    float ux = x;
                    for (int i = 0; i < text.Length; i++)
                    {
                        string ch = text[i].ToString();
                        // GenericTypographic measures without the default padding MeasureString
                        // adds, so each character advances by its own width.
                        float chW = g.MeasureString(ch, font, PointF.Empty, StringFormat.GenericTypographic).Width;
                        float ddx = 0, ddy = 0;
                        if (animated)
                        {
                            if (horizontal)
                            {
                                ddy = (float)(Math.Sin(wavePhase + ux * 0.04) * pulseAmp);
                            }
                            else
                            {
                                ddx = (float)(Math.Sin(wavePhase + i * 0.5) * pulseAmp);
                            }
                        }
                        // Colour is picked by character index, so each character keeps its palette
                        // slot while the text moves.
                        using var charBrush = new SolidBrush(usePalette ? palette.ResolveObject(colors, i, frame) : solidColor);
                        g.DrawString(ch, font, charBrush, ux + ddx, y + ddy);
                        ux = ux + chW;
                    }
                }
            }

            Draw(ax, ay);
            if (!isStatic) Draw(horizontal ? ax + span : ax, horizontal ? ay : ay + span);
        }
        // The resampling onto a frame-sized bitmap is where the HighQualityBicubic filtering
        // smooths the glyph edges.
        using var resampled = new Bitmap(f.Width, f.Height, PixelFormat.Format32bppArgb);
        using (Graphics gOut = Graphics.FromImage(resampled))
        {
            gOut.Clear(Color.Transparent);
            gOut.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            gOut.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            gOut.DrawImage(bmp, new Rectangle(0, 0, f.Width, f.Height));
        }
        var data = resampled.LockBits(new Rectangle(0, 0, f.Width, f.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // For 32-bit pixels the stride equals Width*4, so one contiguous copy fills the buffer. In
        // memory, Format32bppArgb stores bytes as B, G, R, A.
        Marshal.Copy(data.Scan0, f.Bgra, 0, f.Width * f.Height * 4);
        resampled.UnlockBits(data);
    }
}
