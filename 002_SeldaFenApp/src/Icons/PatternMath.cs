using System;

namespace Icons {
	/// <summary>
	/// Mẫu viền: u ∈ [0,1) là vị trí LED trên chu kỳ (u=0 = LED đầu), <c>cycle</c> là pha theo thời gian.
	/// Mẫu 0 = sáng dần, 1 = tắt dần, 2 = sáng dần rồi tắt dần.
	/// </summary>
	internal static class PatternMath {
		public static bool IsLit(int pattern, double u, double cycle) => IsLit(pattern, u, cycle, 0).Item1;

		/// <summary>
		/// (bật, là đầu phần sáng) của mẫu tại vị trí u. <c>headLength</c> = chiều dài phần đầu (0..1 chu kỳ)
		/// ở mép di chuyển của phần đang sáng.
		/// </summary>
		public static (bool on, bool head) IsLit(int pattern, double u, double cycle, double headLength) {
			switch (pattern) {
				case 1: // tắt dần: tắt từ đầu chuỗi
					// Clamped rather than wrapped: once cycle passes 1, pattern 1 stays all off
					// and pattern 0 stays all lit.
					double p = Math.Clamp(cycle, 0.0, 1.0);
					bool on1 = u >= p;
					return (on1, on1 && u - p < headLength);
				case 2: { // sáng dần rồi tắt dần, chu kỳ 2
					// The double modulo keeps r in [0,2) for negative cycle values.
					double r = ((cycle % 2.0) + 2.0) % 2.0;
					if (r < 1.0) {
						double q = r; // nửa đầu: sáng dần
						return (u < q, u < q && q - u < headLength);
					}
					double q2 = r - 1.0; // nửa sau: tắt dần
					bool on2 = u >= q2;
					return (on2, on2 && u - q2 < headLength);
				}
				default: { // sáng dần: LED nằm trong dải [0, cycle) là sáng
					double o = Math.Clamp(cycle, 0.0, 1.0);
					return (u < o, u < o && o - u < headLength);
				}
			}
		}
	}
}
