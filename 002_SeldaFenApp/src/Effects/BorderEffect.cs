using Icons;
using SeldaFen.App.Services;
using System;
using System.Collections.Generic;

namespace Effects {
	/// <summary>Viền: dải sáng chạy quanh mép khung theo mẫu, một màu hoặc cầu vồng.</summary>
	internal sealed class BorderEffect : MagicEffectBase {
		private readonly IReadOnlyList<FxParam> parameters = new FxParam[] {
			DropdownParam("src", "Kiểu mẫu", SourceNames, 0),
			Col("color", "Màu LED", "A0"),
			SwitchParam("rainbow", "Cầu vồng", false),
			DropdownParam("pattern", "Mẫu viền", PatternNames, 0),
			Col("head", "Màu đầu", "C00"),
			SliderParam("headlen", "Chiều dài đầu", 0, 100, 3, ""),
			SliderParam("thick", "Độ dày", 1, 50, 8, "%"),
			DropdownParam("runstyle", "Kiểu chạy", RunStyleNames, 0),
			RadioParam("dir", "Chiều", new[] { "Thuận", "Nghịch" }, 0),
			SliderParam("speed", "Tốc độ", 1, 30, 8, ""),
			SliderParam("opacity", "Độ mờ", 1, 100, 100, "%"),
		};
		private static readonly string[] PatternNames = new[] { "Sáng dần", "Tắt dần", "Sáng dần tắt dần" };
		private static readonly string[] SourceNames = new[] { "Chạy đuổi", "Theo file" };
		public static readonly string[] RunStyleNames = new[] {
			"Quay tròn", "Chạy bật", "Chạy tắt", "Bật tắt", "Đổi màu", "Chạy dồn", "Toả dần", "Dồn-toả", "Toả giữa", "Nhấp nháy",
		};
		public override MagicFxKind Kind => MagicFxKind.Border;
		public override IReadOnlyList<FxParam> Parameters => this.parameters;

		public override void Render(EffectFrame f, double t, FxValues v) {
			if (!string.IsNullOrEmpty(v.Text("leds")))
				return; // đã chọn LED riêng → không vẽ viền lên khung
			ColorSel sel = v.GetColorSel("color");
			ColorPalette pal = v.Palette;
			long slot = (long)Math.Round(t);
			int w = f.Width, h = f.Height;
			// Thickness is a percentage of the shorter side, rounded and kept at least 1 px; for
			// example 8% of a 50 px side gives 4 px.
			int thick = Math.Max(1, (int)Math.Round(v.Num("thick") / 100.0 * Math.Min(w, h))); // độ dày viền, % theo cạnh nhỏ
			int pattern = v.Index("pattern");
			bool rainbow = v.Flag("rainbow");
			bool neg = v.Index("dir") != 0; // 0 = Thuận (sáng xuôi vòng), 1 = Nghịch (sáng ngược)
			float op = (float)(v.Num("opacity") / 100.0);
			double cycle = t * v.Num("speed") * 0.005;
			// Each corner is counted once; a 10×5 frame gives 18 + 8 = 26. A 1×1 frame gives 0, so
			// the guard below prevents dividing by zero.
			double perim = 2.0 * (w - 1) + 2.0 * (h - 1);
			if (perim < 1)
				return;
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++) {
					int dl = x, dr = w - 1 - x, dt = y, db = h - 1 - y;
					if (Math.Min(Math.Min(dl, dr), Math.Min(dt, db)) >= thick)
						continue; // ngoài viền thickness px
					// vị trí trên chu vi (từ góc trên-trái theo chiều kim đồng hồ)
					double lin;
					// The order of these tests settles ties at corners and along diagonals: top
					// wins, then right, then bottom. Each pixel gets exactly one position, so u
					// stays in [0,1).
					if (dt <= dl && dt <= dr && dt <= db)
						lin = x; // mép trên: trái→phải
					else if (dr <= dl && dr <= db)
						lin = (w - 1) + y; // mép phải: trên→ dưới
					else if (db <= dl)
						lin = (w - 1) + (h - 1) + (w - 1 - x); // mép dưới: phải→trái
					else
						lin = 2.0 * (w - 1) + (h - 1) + (h - 1 - y); // mép trái: dưới→trên
					double u = lin / perim;
					// Only the pattern position is mirrored; the rainbow hue below still uses u,
					// so the colours do not reverse with the direction.
					double use = neg ? (1.0 - u) : u;
					if (!PatternMath.IsLit(pattern, use, cycle))
						continue;
					if (rainbow) {
						(float fr, float fg, float fb) = FxCanvas.Hsv((float)(u * 360.0 + slot * 2.0), 1f, 1f);
						FxCanvas.Set(f, x, y, fr * op, fg * op, fb * op);
					} else
						FxCanvas.Set(f, x, y, pal.Resolve(sel, slot), op);
				}
		}
	}
}
