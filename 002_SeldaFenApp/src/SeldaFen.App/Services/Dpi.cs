/*
 * Converts sizes designed at 96 dpi into pixels for a control's DeviceDpi. For example, at 120 dpi
 * the Factor is 1.25. Dp(c, 10) gives 12.5, which Math.Round's default round-to-even turns into
 * 12; Dp(c, 28) gives 35.
 */
namespace SeldaFen.App.Services;

/// <summary>Quy đổi giá trị thiết kế ở 96 dpi sang DPI của control.</summary>
public static class Dpi
{
    public static float Factor(Control c) => c.DeviceDpi / 96f;

    public static int Dp(Control c, int value) => (int)Math.Round(value * Factor(c));

    public static float DpF(Control c, float value) => value * Factor(c);

    public static Padding DpPad(Control c, int all) => new(Dp(c, all));

    public static Padding DpPad(Control c, int left, int top, int right, int bottom)
        => new(Dp(c, left), Dp(c, top), Dp(c, right), Dp(c, bottom));

    public static Padding DpPad(Control c, Padding p) => DpPad(c, p.Left, p.Top, p.Right, p.Bottom);

    public static Size DpSize(Control c, int width, int height) => new(Dp(c, width), Dp(c, height));

    public static Size DpSize(Control c, Size s) => DpSize(c, s.Width, s.Height);

    public static Point DpPoint(Control c, int x, int y) => new(Dp(c, x), Dp(c, y));

    public static Rectangle DpRect(Control c, int x, int y, int width, int height)
        => new(Dp(c, x), Dp(c, y), Dp(c, width), Dp(c, height));

    /// <summary>Form/panel dựng ở 96 dpi: phóng theo DPI hiện tại (96 thì giữ nguyên).</summary>
    public static void ScaleDesigned(Control c)
    {
        float f = Factor(c);
        // A factor within 0.01 of 1 leaves the control untouched, so nothing is scaled twice at 96
        // dpi.
        if (Math.Abs(f - 1f) > 0.01f) c.Scale(new SizeF(f, f));
    }

    public static Image ScaleImage(Image image, float factor)
    {
        // Each side is at least 1 pixel: a 20-pixel image at factor 0.01 gives 0 pixels, which is
        // raised to 1. The caller owns the new bitmap, and the source image is left as it is.
        var bmp = new Bitmap(Math.Max(1, (int)Math.Round(image.Width * factor)), Math.Max(1, (int)Math.Round(image.Height * factor)));
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(image, 0, 0, bmp.Width, bmp.Height);
        return bmp;
    }
}
