/*
 * Renders a rotating flower of spiral petals. For each pixel, rotated polar coordinates give a
 * phase u. A power of sin(u) shapes the petals, a soft circular mask limits them to the size
 * radius, and the petal index k picks the palette colour. Rotation is either steady with time or a
 * back-and-forth swing, and in swing mode twist and bend scale with the swing's signed speed.
 * Pixels with coverage below one 8-bit step are left untouched.
 */
using System;
using System.Collections.Generic;
using SeldaFen.App.Services;

namespace MagicEffects;

/// <summary>Cánh hoa xoáy.</summary>
internal sealed class SpiralEffect : MagicEffectBase
{
    public override MagicFxKind Kind => MagicFxKind.Spiral;
    private readonly IReadOnlyList<FxParam> parameters = new FxParam[]
    {
        MagicEffectBase.Col("color", "Màu", "M0"),
        MagicEffectBase.SliderParam("arms", "Số cánh", 1, 12, 3),
        MagicEffectBase.SliderParam("twist", "Xoắn", 0, 40, 12),
        MagicEffectBase.SliderParam("open", "Góc mở", 2, 50, 2),
        MagicEffectBase.SliderParam("bend", "Góc uốn", -40, 40, 8),
        MagicEffectBase.SliderParam("size", "Kích thước", 10, 100, 50),
        MagicEffectBase.SliderParam("zoom", "Zoom", 3, 40, 10),
        MagicEffectBase.RadioParam("dir", "Chiều chạy", new[] { "Phải", "Trái" }, 0),
        MagicEffectBase.RadioParam("run", "Kiểu chạy", new[] { "1 chiều", "Lắc lư" }, 1),
        MagicEffectBase.SliderParam("spin", "Tốc độ lắc lư", 0, 240, 30),
        MagicEffectBase.SliderParam("speed", "Tốc độ", 1, 20, 4),
        MagicEffectBase.SliderParam("opacity", "Độ mờ", 1, 100, 100, "%"),
    };
    public override IReadOnlyList<FxParam> Parameters => parameters;

    public override void Render(EffectFrame f, double t, FxValues v)
    {
        ColorSel colors = v.GetColorSel("color");
        ColorPalette pal = v.Palette;
        long frame = (long)Math.Round(t);
        // Index 0 yields -1, which mirrors x in the pixel loop and reverses the apparent turning
        // direction.
        double dir = v.Index("dir") == 0 ? -1.0 : 1.0;
        double baseAngle = -v.Num("speed") * 0.05;
        double angle, angleDamp;
        if (v.Index("run") == 1)
        {
            double pause = Math.Max(0.0, v.Num("spin"));
            double decel = Math.Max(6.0, 0.5 * pause);        // pha giảm tốc (parabol)
            double cycle = pause + decel, full = 2.0 * cycle;
            // The swing cycle lasts full = 2*(pause+decel): steady forward motion for pause, a
            // parabolic slow-down and reversal over decel, then the mirror image. ph is the signed
            // speed and p the position it accumulates. The double modulo keeps m in 0..full even
            // for negative t. With spin 30: pause 30, decel 15, full 90, and at m 37.5, ph is 0
            // and p = 30 + 7.5 - 3.75 = 33.75.
            double m = ((t % full) + full) % full;
            double ph, p;
            if (m < pause) { ph = 1.0; p = m; }
            else if (m < cycle) { double x = m - pause; ph = 1.0 - 2.0 * x / decel; p = pause + x - x * x / decel; }
            else if (m < cycle + pause) { double x = m - cycle; ph = -1.0; p = pause - x; }
            else { double x = m - cycle - pause; ph = -1.0 + 2.0 * x / decel; p = -x + x * x / decel; }
            angle = baseAngle * p;
            angleDamp = ph;
        }
        else
        {
            angle = baseAngle * t;
            angleDamp = 1.0;
        }
        double c = Math.Cos(angle), s = Math.Sin(angle);
        int arms = Math.Max(1, v.Int("arms"));
        double zoom = Math.Max(0.1, v.Num("zoom") / 10.0);
        // angleDamp equals ph in swing mode, so twist and bend shrink to zero when the swing turns
        // round and change sign while it runs backward.
        double twist = v.Num("twist") * zoom * angleDamp;
        double bend = v.Num("bend") * zoom * angleDamp;
        // The exponent is 1/(open/10). With open 2 it is 5, which narrows each petal's bright
        // band; with open 50 it is 0.2, which widens it.
        double expInv = 1.0 / Math.Max(0.1, v.Num("open") / 10.0);
        // With size 50, the mask radius q is about 0.354 in the scaled units.
        double q = Math.Max(0.02, v.Num("size") / 100.0) * 0.7071;
        float opacity = (float)(v.Num("opacity") / 100.0);
        int width = f.Width, height = f.Height;
        double cx = width * 0.5;
        double cy = height * 0.5;
        // Dividing by the shorter side keeps the pattern circular on non-square frames.
        double invScale = 1.0 / Math.Min(width, height);
        for (int py = 0; py < height; py++)
        {
            for (int px = 0; px < width; px++)
            {
                double x = (px + 0.5 - cx) * invScale * dir;
                double y = (py + 0.5 - cy) * invScale;
                double xr = x * c - y * s;
                double yr = x * s + y * c;
                double theta = Math.Atan2(yr, xr);
                double rr = Math.Sqrt(xr * xr + yr * yr);
                double u = theta * arms + rr * twist + rr * rr * bend;
                // k counts which 2π band of u the pixel falls in. The π/2 shift centres each band
                // on a sine peak. The outer double modulo keeps k in 0..arms-1 when the floor is
                // negative.
                int k = ((int)Math.Floor((u + Math.PI / 2.0) / (2.0 * Math.PI)) % arms + arms) % arms;
                double w = Math.Pow(0.5 + 0.5 * Math.Sin(u), expInv);
                // The mask is 1 up to 0.85q and falls linearly to 0 at q.
                double g = Math.Clamp((q - rr) / (q * 0.15 + 0.0001), 0.0, 1.0);
                double val = w * g;
                if (val <= 0.0039) continue;     // < 1/255 → bỏ qua
                FxCanvas.Set(f, px, py, pal.ResolveObject(colors, k, frame), (float)(val * opacity));
            }
        }
    }
}
