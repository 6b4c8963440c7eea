/*
 * Draws concentric rings that expand from a movable centre as time grows. Each pixel's distance
 * minus the grown radius is snapped to the nearest ring index. Pixels within half the ring width
 * get a cosine-shaped alpha and the palette colour resolved for that ring index, and all others
 * are skipped.
 */
using System;
using System.Collections.Generic;

namespace MagicEffects;

using global::SeldaFen.App.Services;

internal sealed class RadialPulseEffect : MagicEffectBase {
	public override MagicFxKind Kind => MagicFxKind.RadialPulse;
	public override IReadOnlyList<FxParam> Parameters => parameters;
	public override void Render(EffectFrame f, double t, FxValues v) {
		var sel = v.GetColorSel("color"); var pal = v.Palette;
		long tick = (long)Math.Round(t);
		double grow = t * v.Num("speed");
		double rw = Math.Max(1, v.Num("rw")), spacing = Math.Max(2, v.Num("spacing"));
		double half = rw / 2;
		double cx = v.Num("cx") / 100.0, cy = v.Num("cy") / 100.0;
		// cx and cy are offsets from -100 to 100 percent: 0 centres the rings on the frame, -100
		// puts the centre at the left or top edge, and 100 at the right or bottom.
		double ocx = f.Width / 2.0 * (1 + cx), ocy = f.Height / 2.0 * (1 + cy);
		for (int y = 0; y < f.Height; y++)
			for (int x = 0; x < f.Width; x++) {
				double dx = x + .5 - ocx, dy = y + .5 - ocy;
				double pos = Math.Sqrt(dx * dx + dy * dy) - grow;
				double ring = Math.Round(pos / spacing);
				double phase = pos - ring * spacing;
				if (Math.Abs(phase) > half) continue;
				// Alpha is 1 at the ring centre and falls to 0 at its edge: phase equal to half
				// gives cos(PI) = -1, so .5 + .5*-1 = 0.
				float a = (float)(.5 + .5 * Math.Cos(phase / half * Math.PI));
				FxCanvas.Set(f, x, y, pal.ResolveObject(sel, (int)ring, tick), a);
			}
	}

	private readonly IReadOnlyList<FxParam> parameters = new[] {
		Col("color", "Màu", "M0"), SliderParam("rw", "Độ dày vòng", 2, 100, 20), SliderParam("spacing", "Khoảng cách", 4, 200, 30),
		SliderParam("cx", "Tâm X", -100, 100, 0, "%"), SliderParam("cy", "Tâm Y", -100, 100, 0, "%"),
		SliderParam("speed", "Tốc độ", 1, 20, 5)
	};
}
