/*
 * Three frame effects (ripples, confetti and meteors) follow the same path: read parameters from
 * FxValues, get the frame size and supersampling factor from RenderHelpers.GetSizeAndScale, and
 * draw antialiased shapes into an offscreen premultiplied-ARGB bitmap `ss` times larger. A
 * ScaleTransform lets the drawing use frame coordinates, and RenderHelpers.CopyBitmapToFrame then
 * writes the bitmap into the frame. Positions come only from time `t` and per-index
 * RenderHelpers.HashToUnit values, so nothing is kept between calls. Colours are resolved from the
 * palette by index and by `t` rounded to a slot.
 */
using Icons;
using SeldaFen.App.Services;
using ColorPalette = SeldaFen.App.Services.ColorPalette;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Effects {
	/// <summary>
	/// Gợn sóng (Ripple): các vòng tròn loang ra từ tâm, một màu hoặc cầu vồng (hue theo vòng).
	/// Vẽ offscreen ở tỉ lệ siêu mẫu (`ss`) rồi chép vào khung để khử răng cưa.
	/// </summary>
	internal sealed class RippleEffect : MagicEffectBase {
		private readonly IReadOnlyList<FxParam> parameters = new FxParam[] {
			Col("color", "Màu", "M0"),
			SwitchParam("rainbow", "Cầu vồng", false),
			SliderParam("rings", "Số vòng", 1, 30, 6, ""),
			SliderParam("speed", "Tốc độ", 1, 100, 15, ""),
			SliderParam("thick", "Độ dày nét", 1, 40, 4, ""),
			SwitchParam("trail", "Để lại vệt", true),
			SliderParam("tlen", "Độ dài vệt", 1, 100, 40, "%"),
			SliderParam("opacity", "Độ mờ", 1, 100, 100, "%"),
		};
		public override MagicFxKind Kind => MagicFxKind.Ripple;
		public override IReadOnlyList<FxParam> Parameters => this.parameters;

		public override void Render(EffectFrame f, double t, FxValues v) {
			ColorSel sel = v.GetColorSel("color"); ColorPalette pal = v.Palette;
			long slot = (long)Math.Round(t);
			// This clamp matches the slider range and keeps `rings` at least 1, so the `i / rings`
			// phase offset below never divides by zero.
			int rings = Math.Clamp(v.Int("rings"), 1, 30);
			double spd = v.Num("speed") / 10.0;
			float baseW = Math.Max(1f, (float)v.Num("thick"));
			bool rainbow = v.Flag("rainbow");
			float op = (float)(v.Num("opacity") / 100.0);
			// Vệt: vẽ thêm nhiều vòng mờ dần phía sau mỗi vòng hiện tại.
			bool trail = v.Flag("trail") && v.Num("tlen") / 100.0 > 0.001;
			// The trail length is a fraction of ring progress, with a floor of 0.02, scaled by
			// 0.6; for example, 40% gives 0.4 × 0.6 = 0.24 of the full radius sweep.
			double tlen = Math.Max(0.02, v.Num("tlen") / 100.0) * 0.6;
			(int w, int h, int ss) = RenderHelpers.GetSizeAndScale(f);
			float cx = w / 2f, cy = h / 2f;
			double maxR = Math.Sqrt((double)w * w + (double)h * h) / 2.0;
			// This is the number of faded ghost rings drawn per ring. For a 200×100 frame, maxR ≈
			// 111.8, and with tlen 0.24 that gives 0.24 × 111.8 / 2 ≈ 13 steps, clamped to 4..48.
			int trailSteps = trail ? Math.Clamp((int)(tlen * maxR / 2.0), 4, 48) : 0;
			using var bmp = new Bitmap(w * ss, h * ss, PixelFormat.Format32bppPArgb);
			using (Graphics g = Graphics.FromImage(bmp)) {
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.ScaleTransform(ss, ss);
				for (int i = 0; i < rings; i++) {
					// Adding `i / rings` spaces the rings evenly through the cycle. The second
					// modulo keeps the phase in [0,1) even when `t` is negative.
					double prog = (((t * spd * 0.01 + (double)i / rings) % 1.0) + 1.0) % 1.0;
					// Alpha theo nhịp: 0 ở hai đầu/mép (mượt, không giật), đỉnh giữa nhịp.
					int alpha = (int)Math.Clamp(255 * Math.Sin(prog * Math.PI) * op, 0, 255);
					if (alpha <= 1)
						continue;
					// In rainbow mode the rings are spread evenly around the hue wheel, and the
					// whole set shifts 4 degrees per unit of `t`.
					Color c = rainbow ? ColorPalette.Hsv((float)((double)i / rings * 360.0 + t * 4.0), 1.0, 1.0) : pal.ResolveObject(sel, i, slot);
					if (trail) { // vòng mờ dần phía sau (cũ) — cùng alpha-curve, nhạt dần theo độ tuổi
						// The loop runs from the oldest ghost (largest k) to the newest, so nearer
						// ghosts paint over older ones.
						for (int k = trailSteps; k >= 1; k--) {
							double prog2 = prog - tlen * ((double)k / trailSteps);
							if (prog2 <= 0)
								continue;
							double r2 = prog2 * maxR;
							if (r2 < 1)
								continue;
							double tf2 = 1.0 - (double)k / trailSteps;
							// Fade falls off quadratically with age; at k = trailSteps the factor
							// is 0, so the oldest ghost is always skipped.
							int a2 = (int)Math.Clamp(alpha * tf2 * tf2, 0, 255);
							if (a2 <= 1)
								continue;
							using var p2 = new Pen(Color.FromArgb(a2, c), baseW);
							g.DrawEllipse(p2, cx - (float)r2, cy - (float)r2, (float)r2 * 2f, (float)r2 * 2f);
						}
					}
					double r = prog * maxR;
					// Radii under one pixel are skipped rather than drawn as degenerate ellipses.
					if (r < 1)
						continue;
					using var pen = new Pen(Color.FromArgb(alpha, c), baseW);
					g.DrawEllipse(pen, cx - (float)r, cy - (float)r, (float)r * 2f, (float)r * 2f);
				}
			}
			RenderHelpers.CopyBitmapToFrame(bmp, f);
		}
	}

	/// <summary><b>Mưa màu</b> (Confetti) — mảnh màu rơi, vừa rơi vừa xoay.</summary>
	internal sealed class ConfettiEffect : MagicEffectBase {
		private readonly IReadOnlyList<FxParam> parameters = new FxParam[] {
			Col("color", "Màu", "R"),
			SliderParam("count", "Số lượng", 1, 300, 20, ""),
			SliderParam("size", "Kích thước", 2, 100, 9, ""),
			SliderParam("fall", "Tốc độ rơi", 0, 100, 20, ""),
			SliderParam("spin", "Tốc độ xoay", 0, 200, 60, ""),
			SliderParam("opacity", "Độ mờ", 1, 100, 100, "%"),
		};
		public override MagicFxKind Kind => MagicFxKind.Confetti;
		public override IReadOnlyList<FxParam> Parameters => this.parameters;

		public override void Render(EffectFrame f, double t, FxValues v) {
			ColorSel sel = v.GetColorSel("color"); ColorPalette pal = v.Palette;
			long slot = (long)Math.Round(t);
			int count = Math.Clamp(v.Int("count"), 1, 300);
			double sz = Math.Max(2, v.Num("size"));
			double fall = v.Num("fall") / 10.0;
			double spin = v.Num("spin") / 10.0;
			// Opacity is folded into a single alpha that is applied to every piece's colour.
			int alpha = (int)Math.Clamp(v.Num("opacity") / 100.0 * 255, 0, 255);
			(int w, int h, int ss) = RenderHelpers.GetSizeAndScale(f);
			using var bmp = new Bitmap(w * ss, h * ss, PixelFormat.Format32bppPArgb);
			using (Graphics g = Graphics.FromImage(bmp)) {
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.ScaleTransform(ss, ss);
				for (int i = 0; i < count; i++) {
					// These are per-piece constants: `ax` is the horizontal position in 0..1, `ay`
					// a size factor in 0.5..1.3 and `sp` a speed factor in 0.6..1.6.
					double ax = RenderHelpers.HashToUnit(i, 0, 0), ay = 0.5 + 0.8 * RenderHelpers.HashToUnit(i, 1, 0), sp = 0.6 + 1.0 * RenderHelpers.HashToUnit(i, 2, 0);
					// Here `hue` is only used as the starting rotation angle; the fill colour
					// comes from the palette.
					double ph = RenderHelpers.HashToUnit(i, 3, 0), hue = RenderHelpers.HashToUnit(i, 4, 0) * 360.0;
					float s = (float)(sz * ay), s2 = s * 0.6f;
					// The fall wraps over a span that reaches 2s above and below the frame, so
					// pieces enter and leave fully off-screen; with h = 100 and s = 10, `cy` runs
					// from -20 to 120.
					double seg = h + 4 * s;
					float cy = (float)(((ph * seg + t * fall * sp) % seg + seg) % seg - 2 * s);
					float cx = (float)(ax * w + sz * Math.Sin(t * 0.05 * sp + ph * 6));
					float rot = (float)(hue + t * spin * sp);
					Color c = Color.FromArgb(alpha, pal.ResolveObject(sel, i, slot));
					// Saving and restoring the state keeps one piece's translate and rotate from
					// piling onto the next, while the outer ScaleTransform is kept.
					GraphicsState st = g.Save();
					g.TranslateTransform(cx, cy);
					g.RotateTransform(rot);
					using (var brush = new SolidBrush(c))
						g.FillRectangle(brush, -s / 2f, -s2 / 2f, s, s2);
					g.Restore(st);
				}
			}
			RenderHelpers.CopyBitmapToFrame(bmp, f);
		}
	}

	/// <summary>Mưa sao chổi (Meteor) — vệt + lõi dọc theo góc.</summary>
	internal sealed class MeteorEffect : MagicEffectBase {
		private readonly IReadOnlyList<FxParam> parameters = new FxParam[] {
			Col("color", "Màu", "M0"),
			SliderParam("count", "Số lượng", 1, 60, 8, ""),
			SliderParam("angle", "Góc", 0, 360, 30, "°"),
			SliderParam("tail", "Độ dài đuôi", 20, 1000, 50, ""),
			SliderParam("speed", "Tốc độ", 1, 100, 20, ""),
			SliderParam("thick", "Độ dày", 1, 30, 5, ""),
		};
		public override MagicFxKind Kind => MagicFxKind.Meteor;
		public override IReadOnlyList<FxParam> Parameters => this.parameters;

		public override void Render(EffectFrame f, double t, FxValues v) {
			ColorSel sel = v.GetColorSel("color"); ColorPalette pal = v.Palette;
			long slot = (long)Math.Round(t);
			int count = Math.Clamp(v.Int("count"), 1, 60);
			double ang = v.Num("angle") * Math.PI / 180.0;
			double dx = Math.Cos(ang), dy = Math.Sin(ang), nx = -dy, ny = dx; // hướng + pháp tuyến
			double tailLen = Math.Max(10, v.Num("tail"));
			double sp = v.Num("speed") / 10.0;
			float thick = (float)v.Num("thick");
			(int w, int h, int ss) = RenderHelpers.GetSizeAndScale(f);
			float mcx = w / 2f, mcy = h / 2f;
			double diag = Math.Sqrt((double)w * w + (double)h * h);
			// Adding two tail lengths to the diagonal lets a meteor and its tail start and finish
			// beyond the frame. The `along` value cycles over [-travel/2, travel/2) around the
			// centre.
			double travel = diag + tailLen * 2;
			using var bmp = new Bitmap(w * ss, h * ss, PixelFormat.Format32bppPArgb);
			using (Graphics g = Graphics.FromImage(bmp)) {
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.ScaleTransform(ss, ss);
				for (int i = 0; i < count; i++) {
					// Each meteor has its own lane offset within ±diag/2 along the normal and a
					// speed factor in 0.6..1.5.
					double lane = (RenderHelpers.HashToUnit(i, 0, 0) - 0.5) * diag, spd2 = 0.6 + 0.9 * RenderHelpers.HashToUnit(i, 1, 0);
					double along = (((RenderHelpers.HashToUnit(i, 2, 0) + t * sp * spd2 * 0.004) % 1.0) + 1.0) % 1.0 * travel - travel / 2;
					double hx = mcx + dx * along + nx * lane, hy = mcy + dy * along + ny * lane;
					Color c = pal.ResolveObject(sel, i, slot);
					for (int k = 16; k >= 0; k--) { // vệt tắt dần từ đuôi (cũ) tới hiện tại
						// 17 dots are drawn along the tail. At k = 16 (the tail end) alpha is 0,
						// so that dot is skipped; at k = 0 (the head) the dot has full alpha and
						// radius `thick`. The radius shrinks to 25% toward the tail.
						double f2 = k / 16.0;
						double px = hx - dx * tailLen * f2, py = hy - dy * tailLen * f2;
						int a = (int)Math.Clamp(255 * (1 - f2) * (1 - f2), 0, 255);
						if (a <= 1)
							continue;
						float r = (float)(thick * (1 - f2 * 0.75));
						using var br = new SolidBrush(Color.FromArgb(a, c));
						g.FillEllipse(br, (float)px - r, (float)py - r, r * 2, r * 2);
					}
				}
			}
			RenderHelpers.CopyBitmapToFrame(bmp, f);
		}
	}
}
