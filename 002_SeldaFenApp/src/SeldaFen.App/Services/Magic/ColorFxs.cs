/*
 * Four full-frame color effects built on MagicEffectBase; each declares its tunable parameters
 * (sliders, colors, a switch) and, in Render, writes a color to every pixel of the EffectFrame
 * from the elapsed time t and the current FxValues. Most colors come from FxCanvas.Hsv, while
 * GradientSweep can also blend two palette colors. GradientSweep and RainbowScroll project each
 * pixel center onto the same rotated axis, normalized so the projection runs from 0 at one frame
 * corner to 1 at the opposite corner.
 */
namespace SeldaFen.App.Services;

/// <summary>Toàn khung một màu, hue xoay theo thời gian.</summary>
internal sealed class ColorCycleFx : MagicEffectBase
{
    public override MagicFxKind Kind => MagicFxKind.ColorCycle;
    public override IReadOnlyList<FxParam> Parameters { get; } =
        new[] { Sld("speed", "Tốc độ", 1, 50, 6, ""), Sld("sat", "Độ bão hoà", 1, 100, 100, "%") };

    public override void Render(EffectFrame f, double t, FxValues v)
    {
        // Hue advances by speed degrees per unit of t and wraps at 360, e.g. speed 6 and t 70 give
        // 420 % 360 = 60. The color is computed once and reused for every pixel.
        var hsv = FxCanvas.Hsv((float)(t * v.Num("speed")) % 360f, (float)v.Num("sat") / 100f, 1f);
        for (int y = 0; y < f.Height; y++)
        {
            for (int x = 0; x < f.Width; x++)
            {
                FxCanvas.Set(f, x, y, hsv.r, hsv.g, hsv.b);
            }
        }
    }
}

/// <summary>Dải chuyển giữa cặp màu (hoặc cầu vồng) theo góc xoay dần theo thời gian.</summary>
internal sealed class GradientSweepFx : MagicEffectBase
{
    public override MagicFxKind Kind => MagicFxKind.GradientSweep;
    public override IReadOnlyList<FxParam> Parameters { get; } = new[]
    {
        Col("color", "Màu đầu", "C00"), Col("color2", "Màu cuối", "C04"), Sw("rainbow", "Cầu vồng", false),
        Sld("angle", "Góc", 0, 360, 0, "°"), Sld("repeat", "Lặp", 1, 8, 1, ""), Sld("speed", "Tốc độ", 1, 20, 2, ""),
    };

    public override void Render(EffectFrame f, double t, FxValues v)
    {
        // Palette resolution receives t rounded to a whole number.
        long now = (long)Math.Round(t);
        var a = v.Pal("color").Resolve(v.Sel("color"), now);
        var b = v.Pal("color2").Resolve(v.Sel("color2"), now);
        bool rainbow = v.Flag("rainbow");
        float hueOff = (float)(t * 4);
        // The angle grows by speed degrees per unit of t, so the sweep direction keeps rotating.
        float rad = (float)((v.Num("angle") + t * v.Num("speed")) * Math.PI / 180.0f);
        float ux = MathF.Cos(rad), uy = MathF.Sin(rad);
        float axis = MathF.Abs(ux) + MathF.Abs(uy);
        if (axis < 0.0001f) axis = 1;
        // axis is the span of nx*ux+ny*uy over the unit square, and off is its minimum, so
        // subtracting off and dividing by axis yields 0..1. E.g. at 45°, axis ≈ 1.414 and off is
        // 0, so the pixel nearest (1,1) projects close to 1.
        float off = MathF.Min(0, ux) + MathF.Min(0, uy);
        // Repeat is kept at least 1 so each band spans at most the whole diagonal.
        int rep = Math.Max(1, v.Int("repeat"));
        for (int y = 0; y < f.Height; y++)
        {
            for (int x = 0; x < f.Width; x++)
            {
                float nx = (x + 0.5f) / f.Width;
                float ny = (y + 0.5f) / f.Height;
                float proj = (nx * ux + ny * uy - off) / axis * rep;   // 0..rep chéo
                float s = FxCanvas.Frac(proj);
                // Fractions 0, 0.25, 0.5 and 1 map to 0, 0.5, 1 and 0, so each repeat goes a→b→a
                // without a seam where the bands meet.
                float tri = s < 0.5f ? s * 2f : 2f - s * 2f;           // tam giác mượt
                if (rainbow)
                {
                    // Rainbow mode ignores both palette colors; the hue drifts by 4 degrees per
                    // unit of t.
                    var hv = FxCanvas.Hsv(hueOff + tri * 360f, 1f, 1f);
                    FxCanvas.Set(f, x, y, hv.r, hv.g, hv.b);
                }
                else
                {
                    FxCanvas.Set(f, x, y, ColorPalette.Lerp(a, b, tri));
                }
            }
        }
    }
}

/// <summary>Cầu vồng cuộn theo góc, độ dài dải chỉnh được.</summary>
internal sealed class RainbowScrollFx : MagicEffectBase
{
    public override MagicFxKind Kind => MagicFxKind.RainbowScroll;
    public override IReadOnlyList<FxParam> Parameters { get; } = new[]
    {
        Sld("speed", "Tốc độ", 1, 50, 8, ""), Sld("angle", "Góc quay", 0, 360, 0, "°"), Sld("len", "Độ dài dải", 2, 50, 10, ""),
    };

    public override void Render(EffectFrame f, double t, FxValues v)
    {
        float hue = (float)(t * v.Num("speed"));
        float rad = (float)(v.Num("angle") * Math.PI / 180.0);
        float ux = MathF.Cos(rad), uy = MathF.Sin(rad);
        float axis = MathF.Abs(ux) + MathF.Abs(uy);
        if (axis < 0.0001f) axis = 1;
        float off = MathF.Min(0, ux) + MathF.Min(0, uy);
        // The 360° hue range is divided by len/10: len 10 gives one full rainbow across the
        // diagonal, and len 20 gives half. The 0.2 floor matches the slider minimum of 2.
        float scale = MathF.Max(0.2f, (float)(v.Num("len") / 10.0));
        for (int y = 0; y < f.Height; y++)
        {
            for (int x = 0; x < f.Width; x++)
            {
                float nx = (x + 0.5f) / f.Width;
                float ny = (y + 0.5f) / f.Height;
                var hv = FxCanvas.Hsv((nx * ux + ny * uy - off) / axis * 360f / scale + hue, 1f, 1f);
                FxCanvas.Set(f, x, y, hv.r, hv.g, hv.b);
            }
        }
    }
}

/// <summary>Plasma sin 4 lớp + HSV.</summary>
internal sealed class PlasmaFx : MagicEffectBase
{
    public override MagicFxKind Kind => MagicFxKind.Plasma;
    public override IReadOnlyList<FxParam> Parameters { get; } = new[]
    {
        Sld("scale", "Scale", 2, 40, 5, ""), Sld("speed", "Tốc độ", 1, 20, 4, ""), Sld("hue", "Lệch màu", 0, 360, 0, "°"),
        Sld("sat", "Bão hoà", 1, 100, 100, "%"), Sld("val", "Độ sáng", 1, 100, 100, "%"), Sld("opacity", "Độ mờ", 1, 100, 100, "%"),
    };

    public override void Render(EffectFrame f, double t, FxValues v)
    {
        double speed = v.Num("speed");
        float scale = (float)v.Num("scale");
        float sat = (float)(v.Num("sat") / 100.0);
        float val = (float)(v.Num("val") / 100.0);
        float opa = (float)(v.Num("opacity") / 100.0);
        // One phase drives all four sine layers; the radial layer uses -2×phase, so its rings move
        // against the others.
        float s1 = (float)(t * speed * 0.06);
        float hue = (float)(t * speed + v.Num("hue"));
        for (int y = 0; y < f.Height; y++)
        {
            for (int x = 0; x < f.Width; x++)
            {
                float nx = (x + 0.5f) / f.Width;
                float ny = (y + 0.5f) / f.Height;
                float dx = nx - 0.5f, dy = ny - 0.5f;
                // The sum lies in -4..4, so the ×50 below spreads the hue up to ±200° around the
                // base hue.
                float vv = MathF.Sin(nx * scale + s1)
                    + MathF.Sin((ny * scale + s1) * 1.3f)
                    + MathF.Sin((nx + ny) * scale * 0.7f + s1)
                    + MathF.Sin(MathF.Sqrt(dx * dx + dy * dy) * scale * 2f - s1 * 2f);
                var hv = FxCanvas.Hsv(vv * 50f + hue, sat, val);
                // Opacity scales each channel toward black.
                FxCanvas.Set(f, x, y, hv.r * opa, hv.g * opa, hv.b * opa);
            }
        }
    }
}
