using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SeldaFen.App.Services;

/// <summary>
/// Helpers GDI+ cho FX vẽ hình: kích thước hi-res, hệ số supersample,
/// downscale về frame, đa giác, sao và hash toạ độ.
/// </summary>
internal static class MagicFxGdi
{
    /// <summary>Kích thước native của frame (clamp ≥1).</summary>
    public static (int w, int h) HiRes(EffectFrame f) =>
        (Math.Max(1, f.Width), Math.Max(1, f.Height));

    /// <summary>Hệ số supersample để cạnh dài đạt ~768 px (1..8, cạnh × hệ số ≤ 3072).</summary>
    public static int SS(EffectFrame f)
    {
        // The floor of 1 avoids dividing by zero on an empty frame.
        int side = Math.Max(1, Math.Max(f.Width, f.Height));
        // A side of 100 gives ceil(7.68) = 8, which is 800 px. A side of 50 would give 16, which
        // is clamped to 8 (400 px).
        int ss = side >= 768 ? 1 : (int)Math.Ceiling(768d / side);
        ss = Math.Clamp(ss, 1, 8);
        while (ss > 1 && (long)side * ss > 3072L) ss--;
        return ss;
    }

    public static (int w, int h, int ss) Hi(EffectFrame f) =>
        (Math.Max(1, f.Width), Math.Max(1, f.Height), SS(f));

    /// <summary>
    /// Thu nhỏ bitmap về kích thước frame (bicubic) rồi copy BGRA vào f.Bgra;
    /// cùng kích thước thì copy thẳng.
    /// </summary>
    public static void Downscale(Bitmap src, EffectFrame f)
    {
        // When the sizes match, the bytes are copied without resampling. Format32bppArgb is stored
        // as B,G,R,A in memory, matching f.Bgra. Its stride is Width×4, so the copy is contiguous.
        if (src.Width == f.Width && src.Height == f.Height)
        {
            var srcData = src.LockBits(new Rectangle(0, 0, f.Width, f.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(srcData.Scan0, f.Bgra, 0, f.Width * f.Height * 4);
            src.UnlockBits(srcData);
            return;
        }
        using Bitmap ds = new(f.Width, f.Height, PixelFormat.Format32bppArgb);
        // Clearing to transparent leaves zero alpha wherever DrawImage leaves gaps. HighQuality
        // pixel offset avoids a half-pixel shift at the edges.
        using (var g0 = Graphics.FromImage(ds)) { g0.Clear(Color.Transparent); g0.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g0.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality; g0.DrawImage(src, new Rectangle(0, 0, f.Width, f.Height)); }
        var scaledData = ds.LockBits(new Rectangle(0, 0, f.Width, f.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(scaledData.Scan0, f.Bgra, 0, f.Width * f.Height * 4);
        ds.UnlockBits(scaledData);
    }

    /// <summary>Đa giác đều n cạnh, đỉnh đầu tại angRad−90°.</summary>
    public static PointF[] Polygon(double cx, double cy, double r, int n, double angRad)
    {
        var p = new PointF[n];
        for (int k = 0; k < n; k++)
        {
            // Subtracting π/2 puts the first vertex straight up, since screen y points down.
            double a = angRad + k * 2 * Math.PI / n - Math.PI / 2;
            p[k] = new PointF((float)(cx + r * Math.Cos(a)), (float)(cy + r * Math.Sin(a)));
        }
        return p;
    }

    /// <summary>Sao n cánh (2n đỉnh, bán kính trong = R/3).</summary>
    public static PointF[] Star(double cx, double cy, double rOuter, int points, double angRad)
    {
        int n = points * 2;
        double rIn = rOuter / 3d;
        var p = new PointF[n];
        for (int k = 0; k < n; k++)
        {
            // Even indices are the tips and odd indices the notches. With 5 points the array holds
            // 10 vertices spaced 36° apart.
            double r = (k & 1) == 0 ? rOuter : rIn;
            double a = angRad + k * Math.PI / points - Math.PI / 2;
            p[k] = new PointF((float)(cx + r * Math.Cos(a)), (float)(cy + r * Math.Sin(a)));
        }
        return p;
    }

    /// <summary>
    /// Hash toạ độ ∈ [0,1) (2^24 mức), dùng chung cho các FX noise để giá trị
    /// LED không đổi theo thời gian.
    /// </summary>
    public static double H01(int a, int b, int c)
    {
        // Results are deterministic per (a, b, c). Negative inputs and products wrap in uint
        // arithmetic.
        uint h = (uint)a * 73856093u ^ (uint)b * 19349663u ^ (uint)c * 83492791u;
        h = (h ^ (h >> 13)) * 0x85ebca6bu;
        // Keeping 24 bits and dividing by 2^24 gives a maximum of 16777215/16777216, which is
        // always below 1.
        return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216.0;
    }
}
