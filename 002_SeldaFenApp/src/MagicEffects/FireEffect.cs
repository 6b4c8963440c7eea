/*
 * Paints a flame by adding two octaves of FxCanvas.Noise2 that scroll with time, weakening the sum
 * toward the top of the frame, and mapping the resulting heat onto a red-to-yellow ramp. Every
 * pixel is rewritten on each call.
 */
using System;
using System.Collections.Generic;
using SeldaFen.App.Services;

namespace MagicEffects;

/// <summary>Ngọn lửa đơn giản: noise cuộn, nhạt dần lên trên.</summary>
internal sealed class FireEffect : MagicEffectBase
{
    public override MagicFxKind Kind => MagicFxKind.Fire;
    private readonly IReadOnlyList<FxParam> parameters = new FxParam[]
    {
        MagicEffectBase.SliderParam("speed", "Tốc độ", 1, 30, 10),
        MagicEffectBase.SliderParam("intensity", "Độ mạnh", 1, 100, 70, "%"),
    };
    public override IReadOnlyList<FxParam> Parameters => parameters;

    public override void Render(EffectFrame f, double t, FxValues v)
    {
        float intensity = (float)v.Num("intensity") / 100f;
        float flow = (float)(t * v.Num("speed") * 0.06);
        for (int y = 0; y < f.Height; y++)
        {
            for (int x = 0; x < f.Width; x++)
            {
                float u = (x + 0.5f) / f.Width;
                float w = 1f - (y + 0.5f) / f.Height;   // 0 ở đáy, 1 ở đỉnh (hàng 0 của khung là hàng trên)
                float n = FxCanvas.Noise2(u * 6f, w * 8f - flow) * 0.6f
                        + FxCanvas.Noise2(u * 12f, w * 16f - flow * 1.7f) * 0.4f;
                // Multiplying by (1 - w) makes heat fade to zero at the top row. For example, n
                // 0.5 at w 0.25 with intensity 0.7 gives 0.5*0.75*0.7*2.4 = 0.63, which the ramp
                // turns into red 1, green 0.89 and blue 0.
                float h = Math.Clamp(n * (1f - w) * intensity * 2.4f, 0f, 1f);
                // đỏ → cam → vàng theo độ nóng
                FxCanvas.Set(f, x, y, Math.Clamp(h * 3f, 0f, 1f), Math.Clamp(h * 3f - 1f, 0f, 1f), Math.Clamp(h * 3f - 2f, 0f, 1f));
            }
        }
    }
}
