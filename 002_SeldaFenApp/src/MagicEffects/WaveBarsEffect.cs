/*
 * Draws a row of bars across the frame whose heights wobble with time. Bars grow up from the
 * bottom edge, or down from the top when the top switch is on. Each height is the product of two
 * sines with bar-dependent phases, mapped to 0..1 of the frame height.
 */
using System;
using System.Collections.Generic;

namespace MagicEffects;

using global::SeldaFen.App.Services;

internal sealed class WaveBarsEffect : MagicEffectBase {
	public override MagicFxKind Kind => MagicFxKind.WaveBars;
	public override IReadOnlyList<FxParam> Parameters => parameters;
	public override void Render(EffectFrame f, double t, FxValues v) {
		var sel = v.GetColorSel("color"); var pal = v.Palette;
		long tick = (long)Math.Round(t);
		bool rainbow = v.Flag("rainbow");
		int bars = v.Int("bars"), gap = v.Int("gap"), size = v.Int("size");
		bool fromTop = v.Flag("top");
		float phase = (float)(t * v.Num("speed") * .05);
		for (int b = 0; b < bars; b++) {
			// Integer division spreads the width evenly: width 100 with 12 bars starts slots at 0,
			// 8, 16, 25, …, so slots are 8 or 9 pixels.
			int x0 = b * f.Width / bars;
			int slot = Math.Max(1, (b + 1) * f.Width / bars - x0);
			int barW = Math.Max(1, slot - gap);
			// Bar width is the slot minus the gap, scaled by the size percent, and never below 1
			// pixel.
			int w = Math.Max(1, barW * size / 100);
			// sin*cos lies in -1..1, so the factor ranges 0..1 and h runs from 0 to the frame
			// height.
			int h = (int)((.5f + .5f * MathF.Sin(phase + b * .7f) * MathF.Cos(phase * .5f + b)) * f.Height);
			var c = rainbow ? ColorPalette.Hsv(b * 25, 1, 1) : pal.ResolveObject(sel, b, tick);
			// x stops at the frame edge so a bar cannot write past the right side.
			for (int x = x0; x < x0 + w && x < f.Width; x++)
				for (int yy = 0; yy < h; yy++)
					FxCanvas.Set(f, x, fromTop ? yy : f.Height - 1 - yy, c);
		}
	}

	private readonly IReadOnlyList<FxParam> parameters = new[] {
		SwitchParam("rainbow", "Cầu vồng", false), Col("color", "Màu", "M0"),
		SliderParam("bars", "Số cột", 4, 64, 12), SliderParam("gap", "Khoảng cách", 0, 20, 1),
		SliderParam("size", "Kích thước cột", 10, 100, 100, "%"),
		SliderParam("speed", "Tốc độ", 1, 30, 8), SwitchParam("top", "Từ trên", false)
	};
}
