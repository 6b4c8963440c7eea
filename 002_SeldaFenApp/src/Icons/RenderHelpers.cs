/*
 * Static helpers shared by the effects: frame size and supersampling factor, copying a GDI+ bitmap
 * into a frame's BGRA buffer, polygon and star vertex generation, and a deterministic integer hash
 * mapped to [0,1). Effects that draw with System.Drawing, such as the stripes effect, pick a scale
 * from GetSizeAndScale and draw into a bitmap that many times larger. They then hand that bitmap
 * to CopyBitmapToFrame, which downsamples it when the sizes differ.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Icons {
	// Magic FX shared helpers
	internal static class RenderHelpers {
		public static (int w, int h) GetSize(SeldaFen.App.Services.EffectFrame f) => (Math.Max(1, f.Width), Math.Max(1, f.Height));

		public static int GetScaleFactor(SeldaFen.App.Services.EffectFrame f) {
			int max = Math.Max(1, Math.Max(f.Width, f.Height));
			// Scale so the longer side reaches about 768 px: a longest side of 100 gives
			// ceil(7.68) = 8, 300 gives 3, and sides of 768 or more get 1.
			int k = max >= 768 ? 1 : (int)Math.Ceiling(768d / max);
			k = Math.Clamp(k, 1, 8);
			// Clamp keeps k in 1..8, and this loop then caps the supersampled side at 3072 pixels
			// by lowering k.
			while (k > 1 && (long)max * k > 3072)
				k--;
			return k;
		}

		public static (int w, int h, int s) GetSizeAndScale(SeldaFen.App.Services.EffectFrame f) => (Math.Max(1, f.Width), Math.Max(1, f.Height), GetScaleFactor(f));

		public static void CopyBitmapToFrame(Bitmap bmp, SeldaFen.App.Services.EffectFrame f) {
			// Same size: the locked 32bpp ARGB rows are B,G,R,A in memory, so they are copied
			// straight into Bgra, which must hold Width*Height*4 bytes.
			if (bmp.Width == f.Width && bmp.Height == f.Height) {
				var bd = bmp.LockBits(new Rectangle(0, 0, f.Width, f.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				Marshal.Copy(bd.Scan0, f.Bgra, 0, f.Width * f.Height * 4);
				bmp.UnlockBits(bd);
			}
			else {
				// Different size, as with a supersampled source: redraw onto a frame-sized
				// transparent bitmap with bicubic filtering to downsample, then copy that.
				using var tmp = new Bitmap(f.Width, f.Height, PixelFormat.Format32bppArgb);
				using (var g = Graphics.FromImage(tmp)) {
					g.Clear(Color.Transparent);
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
					g.DrawImage(bmp, new Rectangle(0, 0, f.Width, f.Height));
				}
				var bd = tmp.LockBits(new Rectangle(0, 0, f.Width, f.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				Marshal.Copy(bd.Scan0, f.Bgra, 0, f.Width * f.Height * 4);
				tmp.UnlockBits(bd);
			}
		}

		public static PointF[] RegularPolygonPoints(double cx, double cy, double radius, int sides, double rotation) {
			var pts = new PointF[sides];
			for (int i = 0; i < sides; i++) {
				// Subtracting PI/2 puts vertex 0 straight above the centre when rotation is 0,
				// because screen y grows downward.
				double a = rotation + i * 2 * Math.PI / sides - Math.PI / 2;
				pts[i] = new PointF((float)(cx + radius * Math.Cos(a)), (float)(cy + radius * Math.Sin(a)));
			}
			return pts;
		}

		public static PointF[] StarPoints(double cx, double cy, double radius, int points, double rotation) {
			// Vertices alternate between the outer radius and an inner radius of one third: 5
			// points gives 10 vertices spaced PI/5 apart.
			int nn = points * 2; double inner = radius / 3.0;
			var pts = new PointF[nn];

			for (int i = 0; i < nn; i++) {
				double r = (i & 1) == 0 ? radius : inner;
				double a = rotation + i * Math.PI / points - Math.PI / 2;
				pts[i] = new PointF((float)(cx + r * Math.Cos(a)), (float)(cy + r * Math.Sin(a)));
			}
			return pts;
		}

		public static double HashToUnit(int x, int y, int z) {
			// Multiplies and xors the three coordinates, then applies xor-shift mixing. The low 24
			// bits divided by 2^24 give a value in [0,1) that is the same for the same inputs.
			int h = x * 73856093 ^ y * 19349663 ^ z * 83492791;
			int m = (h ^ (int)((uint)h >> 13)) * unchecked((int)0x85EBCA6B);
			return ((uint)((m ^ (int)((uint)m >> 16)) & 0xFFFFFF)) / 16777216.0;
		}
	}
}
