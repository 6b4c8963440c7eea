using System;

namespace Icons {
	/// <summary>
	/// Mẫu viền: u ∈ [0,1) là vị trí LED trên chu kỳ (u=0 = LED đầu), <c>cycle</c> là pha theo thời gian.
	/// Mẫu 0 = sáng dần, 1 = tắt dần, 2 = sáng dần rồi tắt dần.
	/// </summary>
	internal static class PatternMath {
		public static bool IsLit(int j, double k, double l) => IsLit(j, k, l, 0).Item1;

		/// <summary>
		/// (bật, là đầu phần sáng) của mẫu tại vị trí u. <c>m</c> = chiều dài phần đầu (0..1 chu kỳ)
		/// ở mép di chuyển của phần đang sáng.
		/// </summary>
		public static (bool on, bool head) IsLit(int j, double k, double l, double m) {
			switch (j) {
				case 1: // tắt dần: tắt từ đầu chuỗi
					double p = Math.Clamp(l, 0.0, 1.0);
					bool on1 = k >= p;
					return (on1, on1 && k - p < m);
				case 2: { // sáng dần rồi tắt dần, chu kỳ 2
					double r = ((l % 2.0) + 2.0) % 2.0;
					if (r < 1.0) {
						double q = r; // nửa đầu: sáng dần
						return (k < q, k < q && q - k < m);
					}
					double q2 = r - 1.0; // nửa sau: tắt dần
					bool on2 = k >= q2;
					return (on2, on2 && k - q2 < m);
				}
				default: { // sáng dần: LED nằm trong dải [0, l) là sáng
					double o = Math.Clamp(l, 0.0, 1.0);
					return (k < o, k < o && o - k < m);
				}
			}
		}
	}
}
