/*
 * Draws parallel bands with GDI+ into a supersampled bitmap, rotated by angle and sheared by skew.
 * It then downsamples the bitmap into the frame through RenderHelpers.CopyBitmapToFrame. Bands are
 * indexed by integer i over a range that covers the frame diagonal plus the skew overhang, and
 * they slide by t*speed. Each band takes either a 25-degree hue step per index or the palette
 * colour for that index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace MagicEffects;

using global::Icons;
using global::SeldaFen.App.Services;

internal sealed class StripesEffect : MagicEffectBase {
	public override MagicFxKind Kind => MagicFxKind.Stripes;
	public override IReadOnlyList<FxParam> Parameters => parameters;
	public override void Render(EffectFrame f, double t, FxValues v) {
		var sel = v.GetColorSel("color"); var pal = v.Palette;
		long tick = (long)Math.Round(t);
		bool rainbow = v.Flag("rainbow");
		double ang = v.Num("angle");
		double skewTan = Math.Tan(Math.Clamp(v.Num("skew"), -80, 80) * Math.PI / 180d);
		double duty = Math.Clamp(v.Num("duty") / 100d, .01, 1d);
		// A length of 0 means stripes run the full frame diagonal, and any positive length draws
		// bars 2*length long centred on the frame.
		bool fixedLen = v.Num("length") > .5;
		var (W, H, ss) = RenderHelpers.GetSizeAndScale(f);
		double unitScale = H / (double)Math.Max(1, f.Height);
		double width = Math.Max(1d, v.Num("width")) * unitScale;
		double cur = t * v.Num("speed") * unitScale;
		double diag = Math.Sqrt(W * (double)W + H * (double)H);
		double len = fixedLen ? v.Num("length") * unitScale : diag;
		double skAmount = Math.Abs(skewTan) * len;
		using var bmp = new Bitmap(W * ss, H * ss, PixelFormat.Format32bppArgb);
		using (var g = Graphics.FromImage(bmp)) {
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// Transform order: scale up to the supersampled bitmap, move the origin to the frame
			// centre, rotate, then shear along x by tan(skew).
			g.ScaleTransform(ss, ss);
			g.TranslateTransform(W / 2f, H / 2f);
			g.RotateTransform((float)ang);
			using (var sk = new Matrix(1, 0, (float)skewTan, 1, 0, 0))
				g.MultiplyTransform(sk);
			// The index range covers x from -(diag+overhang) to +(diag+overhang) after the scroll
			// offset: diag 100, no skew, cur 0 and width 25 give i from -4 to 4.
			int a = (int)Math.Floor((-diag - skAmount - cur) / width);
			int b = (int)Math.Ceiling((diag + skAmount - cur) / width);
			// duty is the filled share of each period, so width 25 at 30% draws 7.5-pixel bars.
			float drawW = (float)(duty * width);
			for (int i = a; i <= b; i++) {
				float start = (float)(i * width + cur);
				// Palette colours have their alpha forced to 255 when the brush is made, so bands
				// are always opaque.
				var c = rainbow ? ColorPalette.Hsv(i * 25, 1, 1) : pal.ResolveObject(sel, i, tick);
				using var br = new SolidBrush(Color.FromArgb(255, c));
				g.FillRectangle(br, start, (float)-len, drawW, (float)(2 * len));
			}
		}
		RenderHelpers.CopyBitmapToFrame(bmp, f);
	}

	private readonly IReadOnlyList<FxParam> parameters = new[] {
		SwitchParam("rainbow", "Cầu vồng", false),
		Col("color", "Màu", "M0"),
		SliderParam("width", "Độ rộng", 2, 300, 25), SliderParam("skew", "Độ nghiêng", -80, 80, 45, "°"),
		SliderParam("angle", "Góc quay", 0, 360, 0, "°"), SliderParam("duty", "Tỉ lệ", 1, 100, 30, "%"),
		SliderParam("length", "Độ dài", 0, 200, 0),
		SliderParam("speed", "Tốc độ", 1, 20, 3)
	};
}
