using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Icons {
	// Magic FX shared helpers
	internal static class RenderHelpers {
		public static (int w, int h) GetSize(SeldaFen.App.Services.EffectFrame f) => (Math.Max(1, f.Width), Math.Max(1, f.Height));

		public static int GetScaleFactor(SeldaFen.App.Services.EffectFrame j) {
			int max = Math.Max(1, Math.Max(j.Width, j.Height));
			int k = max >= 768 ? 1 : (int)Math.Ceiling(768d / max);
			k = Math.Clamp(k, 1, 8);
			while (k > 1 && (long)max * k > 3072)
				k--;
			return k;
		}

		public static (int w, int h, int s) GetSizeAndScale(SeldaFen.App.Services.EffectFrame f) => (Math.Max(1, f.Width), Math.Max(1, f.Height), GetScaleFactor(f));

		public static void CopyBitmapToFrame(Bitmap j, SeldaFen.App.Services.EffectFrame k) {
			if (j.Width == k.Width && j.Height == k.Height) {
				var bd = j.LockBits(new Rectangle(0, 0, k.Width, k.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				Marshal.Copy(bd.Scan0, k.Bgra, 0, k.Width * k.Height * 4);
				j.UnlockBits(bd);
			}
			else {
				using var tmp = new Bitmap(k.Width, k.Height, PixelFormat.Format32bppArgb);
				using (var g = Graphics.FromImage(tmp)) {
					g.Clear(Color.Transparent);
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
					g.DrawImage(j, new Rectangle(0, 0, k.Width, k.Height));
				}
				var bd = tmp.LockBits(new Rectangle(0, 0, k.Width, k.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				Marshal.Copy(bd.Scan0, k.Bgra, 0, k.Width * k.Height * 4);
				tmp.UnlockBits(bd);
			}
		}

		public static PointF[] RegularPolygonPoints(double j, double k, double l, int m, double n) {
			var pts = new PointF[m];
			for (int i = 0; i < m; i++) {
				double a = n + i * 2 * Math.PI / m - Math.PI / 2;
				pts[i] = new PointF((float)(j + l * Math.Cos(a)), (float)(k + l * Math.Sin(a)));
			}
			return pts;
		}

		public static PointF[] StarPoints(double j, double k, double l, int m, double n) {
			int nn = m * 2; double inner = l / 3.0;
			var pts = new PointF[nn];

			for (int i = 0; i < nn; i++) {
				double r = (i & 1) == 0 ? l : inner;
				double a = n + i * Math.PI / m - Math.PI / 2;
				pts[i] = new PointF((float)(j + r * Math.Cos(a)), (float)(k + r * Math.Sin(a)));
			}
			return pts;
		}

		public static double HashToUnit(int j, int k, int l) {
			int h = j * 73856093 ^ k * 19349663 ^ l * 83492791;
			int m = (h ^ (int)((uint)h >> 13)) * unchecked((int)0x85EBCA6B);
			return ((uint)((m ^ (int)((uint)m >> 16)) & 0xFFFFFF)) / 16777216.0;
		}
	}
}
