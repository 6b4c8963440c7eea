/*
 * Draws count vertical streaks over whatever the frame already holds. Each streak's column, start
 * phase and speed come from FxCanvas.Hash of its index, so the same drops come back on every call
 * without stored state. Each drop's colour comes from the palette by drop index and rounded time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SeldaFen.App.Services;

namespace MagicEffects;

/// <summary>Mưa rơi: nét dài từ trên xuống theo cột ngẫu nhiên.</summary>
internal sealed class RainEffect : MagicEffectBase
{
    public override MagicFxKind Kind => MagicFxKind.Rain;
    private readonly IReadOnlyList<FxParam> parameters = new FxParam[]
    {
        MagicEffectBase.Col("color", "Màu", "M0"),
        MagicEffectBase.SliderParam("count", "Số hạt", 20, 200, 80),
        MagicEffectBase.SliderParam("speed", "Tốc độ", 1, 40, 18),
    };
    public override IReadOnlyList<FxParam> Parameters => parameters;

    public override void Render(EffectFrame f, double t, FxValues v)
    {
        ColorSel colors = v.GetColorSel("color");
        ColorPalette pal = v.Palette;
        long frame = (long)Math.Round(t);
        int count = v.Int("count");
        float fall = (float)(t * v.Num("speed") * 0.02);
        int streak = Math.Max(2, f.Height / 8);
        for (int i = 0; i < count; i++)
        {
            int x = (int)(FxCanvas.Hash(i) * f.Width);
            // Frac wraps the start row over Height + streak, and the whole value is shifted up by
            // streak. A drop therefore enters fully above the top edge and leaves fully below the
            // bottom. The 0.6..1.0 factor gives each drop its own speed.
            int y0 = (int)(FxCanvas.Frac(FxCanvas.Hash(i + 3) + fall * (0.6f + 0.4f * FxCanvas.Hash(i))) * (f.Height + streak)) - streak;
            Color c = pal.ResolveObject(colors, i, frame);
            for (int s = 0; s < streak; s++)
            {
                // The weight rises from 0 at the streak's top pixel to (streak-1)/streak at its
                // lowest pixel.
                FxCanvas.Set(f, x, y0 + s, c, (float)s / streak);
            }
        }
    }
}
