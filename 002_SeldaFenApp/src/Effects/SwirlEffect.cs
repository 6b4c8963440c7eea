/*
 * Colours every pixel with a fully bright HSV hue that depends on the pixel's angle around the
 * centre, its distance from the centre and the time, so the hue bands form spiral arms that turn
 * as t grows. Render reads the four sliders once per call, derives constants from them, then
 * visits every pixel and writes it through FxCanvas.Set.
 */
using System;
using System.Collections.Generic;
using SeldaFen.App.Services;

namespace Effects;

/// <summary>Xoáy màu: sắc độ theo góc và bán kính, quay theo thời gian.</summary>
internal sealed class SwirlEffect : MagicEffectBase
{
    public override MagicFxKind Kind => MagicFxKind.Swirl;

    private readonly IReadOnlyList<FxParam> parameters = new FxParam[]
    {
        MagicEffectBase.SliderParam("speed", "Tốc độ", 1, 20, 6),
        MagicEffectBase.SliderParam("scale", "Độ xoáy", 0, 200, 20),
        MagicEffectBase.SliderParam("arms", "Số cánh", 1, 12, 1),
        MagicEffectBase.SliderParam("sat", "Bão hoà", 1, 100, 100, "%"),
    };
    public override IReadOnlyList<FxParam> Parameters => parameters;

    public override void Render(EffectFrame f, double t, FxValues v)
    {
        double angle = t * v.Num("speed");
        double zoom = v.Num("scale") / 10.0;
        int arms = Math.Max(1, v.Int("arms"));
        float sat = (float)(v.Num("sat") / 100.0);
        for (int y = 0; y < f.Height; y++)
        {
            for (int x = 0; x < f.Width; x++)
            {
                // Pixel centres map to about -0.5..0.5 on each axis separately, so on a non-square
                // frame the pattern stretches to fill it.
                double xx = (x + 0.5) / f.Width - 0.5;
                double yy = (y + 0.5) / f.Height - 0.5;
                double armAngle = Math.Atan2(yy, xx) * 180.0 / Math.PI * arms;
                double radius = Math.Sqrt(xx * xx + yy * yy);
                // Hue in degrees: multiplying the angle by arms repeats the hue circle that many
                // times per turn. With scale 20, zoom is 2, so radius 0.5 adds 100 degrees.
                double deg = armAngle + radius * zoom * 100 - angle;
                (float r, float g, float b) = FxCanvas.Hsv((float)deg, sat, 1f);
                FxCanvas.Set(f, x, y, r, g, b);
            }
        }
    }
}
