/*
 * Paints a two-colour linear gradient whose axis rotates over time, or a full-spectrum rainbow
 * with a drifting hue when the rainbow switch is on. Each pixel's position is projected onto the
 * axis, normalised to 0..1 and repeated rep times. It is then folded into a 0→1→0 ramp that sets
 * the blend between the two palette colours resolved for the current tick.
 */
using System;
using System.Collections.Generic;

namespace MagicEffects;

using global::SeldaFen.App.Services;

internal sealed class GradientSweepEffect : MagicEffectBase {
	public override MagicFxKind Kind => MagicFxKind.GradientSweep;
	public override IReadOnlyList<FxParam> Parameters => parameters;
	public override void Render(EffectFrame f, double t, FxValues v) {
		long tick = (long)Math.Round(t);
		var c1 = v.GetPalette("color").Resolve(v.GetColorSel("color"), tick);
		var c2 = v.GetPalette("color2").Resolve(v.GetColorSel("color2"), tick);
		bool rainbow = v.Flag("rainbow");
		// hue cycling + the gradient axis turns as time passes
		float hueShift = (float)(t * 4);
		// The axis angle in radians is the starting angle plus speed degrees per unit of t.
		float ang = (float)((v.Num("angle") + t * v.Num("speed")) * Math.PI / 180);
		float cosA = MathF.Cos(ang), sinA = MathF.Sin(ang);
		// span and offset normalise the projection, since over the unit square nx*cos+ny*sin runs
		// from offset to offset+span. For example, angle 0 gives cos 1 and sin 0, so span is 1 and
		// offset 0, and proj runs 0..rep from left to right.
		float span = MathF.Abs(cosA) + MathF.Abs(sinA);
		if (span < 1e-4f)
			span = 1f;
		float offset = MathF.Min(0, cosA) + MathF.Min(0, sinA);
		int rep = Math.Max(1, v.Int("repeat"));
		for (int y = 0; y < f.Height; y++)
			for (int x = 0; x < f.Width; x++) {
				float nx = (x + .5f) / f.Width, ny = (y + .5f) / f.Height;
				float proj = (nx * cosA + ny * sinA - offset) / span * rep;
				float k = FxCanvas.Frac(proj);
				float half = k < .5f ? k * 2f : (1f - k) * 2f;	// ping-pong so tiles join seamlessly
				if (rainbow) {
					var (r, gg, bb) = FxCanvas.Hsv(hueShift + half * 360f, 1f, 1f);
					FxCanvas.Set(f, x, y, r, gg, bb);
				}
				else
					FxCanvas.Set(f, x, y, ColorPalette.Lerp(c1, c2, half));
			}
	}

	private readonly IReadOnlyList<FxParam> parameters = new[] {
		Col("color", "Màu đầu", "C00"), Col("color2", "Màu cuối", "C04"),
		SwitchParam("rainbow", "Cầu vồng", false),
		SliderParam("angle", "Góc", 0, 360, 0, "°"), SliderParam("repeat", "Lặp", 1, 8, 1),
		SliderParam("speed", "Tốc độ", 1, 20, 2)
	};
}
