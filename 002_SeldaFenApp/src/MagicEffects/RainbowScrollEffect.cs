/*
 * Fills the frame with a full-saturation rainbow laid along an angled axis, scrolled by adding
 * t*speed to the hue. The axis projection is normalised to 0..1 across the frame, so the len
 * slider alone sets how much of the spectrum fits.
 */
using System;
using System.Collections.Generic;

namespace MagicEffects;

using global::SeldaFen.App.Services;

internal sealed class RainbowScrollEffect : MagicEffectBase {
	public override MagicFxKind Kind => MagicFxKind.RainbowScroll;
	public override IReadOnlyList<FxParam> Parameters => parameters;
	public override void Render(EffectFrame f, double t, FxValues v) {
		float scroll = (float)(t * v.Num("speed"));
		float ang = (float)(v.Num("angle") * Math.PI / 180), cosA = MathF.Cos(ang), sinA = MathF.Sin(ang);
		float span = MathF.Abs(cosA) + MathF.Abs(sinA);
		if (span < 1e-4f)
			span = 1f;
		float offset = MathF.Min(0, cosA) + MathF.Min(0, sinA);
		// The len slider is in tenths: 10 gives one hue cycle per frame width along the axis, and
		// 20 stretches one cycle over two. The .2 floor keeps the divisor from getting tiny.
		float len = MathF.Max(.2f, (float)(v.Num("len") / 10));
		for (int y = 0; y < f.Height; y++)
			for (int x = 0; x < f.Width; x++) {
				float nx = (x + .5f) / f.Width, ny = (y + .5f) / f.Height;
				// For example, with angle 0 and len 1.0, the left edge gets hue ≈ scroll and the
				// right edge ≈ scroll + 360.
				float hue = (nx * cosA + ny * sinA - offset) / span * 360f / len + scroll;
				var (r, g, b) = FxCanvas.Hsv(hue, 1f, 1f);
				FxCanvas.Set(f, x, y, r, g, b);
			}
	}

	private readonly IReadOnlyList<FxParam> parameters = new[] {
		SliderParam("speed", "Tốc độ", 1, 50, 8),
		SliderParam("angle", "Góc quay", 0, 360, 0, "°"),
		SliderParam("len", "Độ dài dải", 2, 50, 10)
	};
}
