/*
 * Builds a plasma from four sine fields per pixel: horizontal, vertical, diagonal and radial from
 * the frame centre. Their sum offsets the hue, so colour bands flow as the phase advances with
 * time. Saturation, value and opacity arrive as percentages, and opacity multiplies the RGB
 * channels.
 */
using System;
using System.Collections.Generic;

namespace MagicEffects;

using global::SeldaFen.App.Services;

internal sealed class PlasmaEffect : MagicEffectBase {
	public override MagicFxKind Kind => MagicFxKind.Plasma;
	public override IReadOnlyList<FxParam> Parameters => parameters;
	public override void Render(EffectFrame f, double t, FxValues v) {
		double speed = v.Num("speed");
		float scale = (float)v.Num("scale"), sat = (float)(v.Num("sat") / 100), val = (float)(v.Num("val") / 100),
			opacity = (float)(v.Num("opacity") / 100);
		// ph moves the sine phases slowly at 6% of t*speed, while th shifts the hue linearly by
		// t*speed plus the hue offset in degrees.
		float ph = (float)(t * speed * .06), th = (float)(t * speed + v.Num("hue"));
		for (int y = 0; y < f.Height; y++)
			for (int x = 0; x < f.Width; x++) {
				float fx = (x + .5f) / f.Width, fy = (y + .5f) / f.Height;
				float cx = fx - .5f, cy = fy - .5f;
				float v1 = MathF.Sin(fx * scale + ph);
				float v2 = MathF.Sin((fy * scale + ph) * 1.3f);
				float v3 = MathF.Sin((fx + fy) * scale * .7f + ph);
				float v4 = MathF.Sin(MathF.Sqrt(cx * cx + cy * cy) * scale * 2f - ph * 2f);
				// The four sines sum to -4..4, so after *50 the hue swings up to ±200 degrees
				// around th.
				var (r, g, b) = FxCanvas.Hsv((v1 + v2 + v3 + v4) * 50f + th, sat, val);
				FxCanvas.Set(f, x, y, r * opacity, g * opacity, b * opacity);
			}
	}

	private readonly IReadOnlyList<FxParam> parameters = new[] {
		SliderParam("scale", "Scale", 2, 40, 5), SliderParam("speed", "Tốc độ", 1, 20, 4), SliderParam("hue", "Lệch màu", 0, 360, 0, "°"),
		SliderParam("sat", "Bão hoà", 1, 100, 100, "%"), SliderParam("val", "Độ sáng", 1, 100, 100, "%"),
		SliderParam("opacity", "Độ mờ", 1, 100, 100, "%")
	};
}
