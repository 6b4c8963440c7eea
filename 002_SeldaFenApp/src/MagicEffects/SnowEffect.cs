/*
 * Draws falling snowflakes as discs. When the transparent switch is off, they are drawn over a
 * background fill. Flakes are regenerated on each call from a Random with a fixed seed, so flake i
 * always gets the same start point and depth, and its position depends on t alone. Depth sets fall
 * speed, wind drift, sway rate and radius together, so near flakes are larger and faster.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SeldaFen.App.Services;

namespace MagicEffects;

/// <summary>Tuyết rơi/bay lơ lửng — chạy được ở chế độ TRONG SUỐT.</summary>
internal sealed class SnowEffect : MagicEffectBase
{
    public override MagicFxKind Kind => MagicFxKind.Snow;
    private readonly IReadOnlyList<FxParam> parameters = new FxParam[]
    {
        MagicEffectBase.SwitchParam("transparent", "Nền trong suốt", true),
        MagicEffectBase.Col("bg", "Màu nền", "M0"),
        MagicEffectBase.Col("snow", "Màu tuyết", "A0"),
        MagicEffectBase.SliderParam("count", "Số bông", 20, 600, 180),
        MagicEffectBase.SliderParam("speed", "Tốc độ", 1, 20, 4),
        MagicEffectBase.SliderParam("size", "Cỡ", 1, 10, 3),
        MagicEffectBase.SliderParam("drift", "Lắc ngang", 1, 100, 30, "%"),
        MagicEffectBase.SliderParam("wind", "Gió", -100, 100, 0, "%"),
    };
    public override IReadOnlyList<FxParam> Parameters => parameters;

    public override void Render(EffectFrame f, double t, FxValues v)
    {
        long frame = (long)Math.Round(t);
        if (!v.Flag("transparent"))
        {
            Color bg = v.GetPalette("bg").Resolve(v.GetColorSel("bg"), frame);
            for (int y = 0; y < f.Height; y++)
            {
                for (int x = 0; x < f.Width; x++) FxCanvas.Set(f, x, y, bg);
            }
        }
        Color snow = v.GetPalette("snow").Resolve(v.GetColorSel("snow"), frame);
        int count = Math.Max(1, v.Int("count"));
        double speed = v.Num("speed");
        float size = (float)v.Num("size");
        double drift = v.Num("drift") / 100.0;
        double wind = v.Num("wind") / 100.0;
        int w = f.Width, h = f.Height;
        // Hạt giả ngẫu nhiên ổn định theo chỉ số (không giữ mảng hạt riêng).
        var rnd = new Random(4242);
        for (int i = 0; i < count; i++)
        {
            // Each flake takes exactly three NextDouble draws. Adding, removing or reordering
            // draws here shifts the values of every later flake.
            double u0 = rnd.NextDouble();
            double v0 = rnd.NextDouble();
            double depth = 0.4 + rnd.NextDouble();        // bông xa (nhỏ, chậm) ↔ gần
            // The modulo is 1.05 rather than 1, so a flake falls a little past the bottom before
            // restarting at the top. Depth runs from 0.4 to 1.4, so the nearest flakes fall up to
            // 3.5 times faster than the farthest.
            double fall = (v0 + t * speed * 0.0025 * depth) % 1.05;
            double sway = Math.Sin(t * 0.04 * depth + i) * drift * 0.05;
            double windX = (t * speed * 0.0025 * depth) * wind;
            // C# % keeps the sign of the dividend, so a negative wind can make x negative. The
            // next line adds 1 to bring it back into 0..1.
            double x = (u0 + sway + windX) % 1.0;
            if (x < 0.0) x += 1.0;
            float cx = (float)(x * w);
            float cy = (float)(fall * h);
            // Across the depth range the radius runs from 0.7 to 1.2 times size. With size 3, that
            // is 2.1 to 3.6 pixels.
            float r = size * (float)(0.5 + depth * 0.5);
            FxCanvas.Disc(f, cx, cy, r, snow);
        }
    }
}
