namespace SeldaFen.App.Controls;

/// <summary>Đổi màu HSV sang RGB (dùng cho bảng màu hiệu ứng và bộ chọn HSV).</summary>
public static class HoneycombPicker
{
    /// <summary>hue 0..360 (độ), s và v 0..1.</summary>
    public static Color FromHsv(int hue, float s, float v) => FromHsv((double)hue, s, v);

    internal static Color FromHsv(double hue, double s, double v)
    {
        hue = ((hue % 360) + 360) % 360;
        s = Math.Clamp(s, 0, 1);
        v = Math.Clamp(v, 0, 1);
        double c = v * s, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = v - c;
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x),
            3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x),
        };
        return Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
    }
}
