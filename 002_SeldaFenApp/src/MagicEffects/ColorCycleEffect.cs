/*
 * Fills every pixel with one colour whose hue advances with time. The hue is t*speed wrapped by %
 * 360, saturation comes from the sat percent, and the value is full.
 */
using System.Collections.Generic;

namespace MagicEffects;

using global::SeldaFen.App.Services;

internal sealed class ColorCycleEffect : MagicEffectBase {
	public override MagicFxKind Kind => MagicFxKind.ColorCycle;
	public override IReadOnlyList<FxParam> Parameters => parameters;
	public override void Render(EffectFrame f, double t, FxValues v) {
		var (r, g, b) = FxCanvas.Hsv((float)(t * v.Num("speed")) % 360f, (float)v.Num("sat") / 100f, 1f);
		for (int y = 0; y < f.Height; y++)
			for (int x = 0; x < f.Width; x++) FxCanvas.Set(f, x, y, r, g, b);
	}

	private readonly IReadOnlyList<FxParam> parameters = new[] {
		SliderParam("speed", "Tốc độ", 1, 50, 6),
		SliderParam("sat", "Độ bão hoà", 1, 100, 100, "%")
	};
}
