/*
 * Draws count discs that drift downward and wrap from the bottom back to the top, each with its
 * own column, start height and depth. A Random with a fixed seed regenerates the same stars on
 * every call, so only t moves them and motion stays continuous across frames.
 */
using System;
using System.Collections.Generic;

namespace MagicEffects;

using global::SeldaFen.App.Services;

internal sealed class StarfieldEffect : MagicEffectBase {
	public override MagicFxKind Kind => MagicFxKind.Starfield;
	public override IReadOnlyList<FxParam> Parameters => parameters;
	public override void Render(EffectFrame f, double t, FxValues v) {
		var sel = v.GetColorSel("color"); var pal = v.Palette;
		long tick = (long)Math.Round(t);
		int count = Math.Max(1, v.Int("count"));
		double spd = v.Num("speed");
		bool twinkle = v.Flag("twinkle");
		float radius = Math.Max(.1f, (float)(v.Num("size") / 10));
		int wd = f.Width, ht = f.Height;
		var rng = new Random(20240531);
		for (int i = 0; i < count; i++) {
			double sx = rng.NextDouble(), sy0 = rng.NextDouble();
			double depth = .25 + rng.NextDouble();
			// Deeper stars (depth .25 to 1.25) fall faster. % 1 wraps them to the top, and a
			// negative remainder is shifted back into 0..1 on the next line.
			double y = (sy0 + t * spd * .0025 * depth) % 1;
			if (y < 0) y += 1;
			float x = (float)(sx * wd), yy = (float)(y * ht);
			// Nearer stars are also larger: depth .25 gives 1.0×radius and depth 1.25 gives
			// 2.6×radius.
			float sr = (float)((.6 + depth * 1.6) * radius);
			// Twinkle brightness oscillates between .47 and 1.0, with each star's phase offset by
			// i*1.7.
			float tw = twinkle ? (float)(.47 + .53 * (.5 + .5 * Math.Sin(t * .2 + i * 1.7))) : 1f;
			var c = pal.ResolveObject(sel, i, tick);
			FxCanvas.Disc(f, x, yy, sr, c.R / 255f * tw, c.G / 255f * tw, c.B / 255f * tw);
		}
	}

	private readonly IReadOnlyList<FxParam> parameters = new[] {
		Col("color", "Màu", "M0"), SliderParam("count", "Số sao", 10, 600, 120), SliderParam("speed", "Tốc độ", 1, 20, 4),
		SliderParam("size", "Cỡ sao", 3, 50, 10), SwitchParam("twinkle", "Lấp lánh", true)
	};
}
