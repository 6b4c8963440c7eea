/*
 * An HSV picker that keeps hue, saturation and value as its own state rather than a Color, so a
 * grey keeps the last chosen hue. A mouse press decides which part is being dragged. Track turns
 * the pointer position into hue, or into saturation and value, and raises ColorChanged. OnPaint
 * redraws the square for the current hue and places the ring and the hue marker at the stored
 * values.
 */
using System.Drawing.Drawing2D;
using SeldaFen.App.Services;

namespace SeldaFen.App.Controls;

/// <summary>
/// Bộ chọn màu HSV: ô vuông bão hoà (ngang) × độ sáng (dọc) và thanh sắc độ bên phải.
/// Kéo chuột đổi màu và báo <see cref="ColorChanged"/>; gán <see cref="Color"/> thì không báo.
/// </summary>
public sealed class HsvColorPicker : Control
{
    private double hue, sat = 1, val = 1;
    private int dragPart; // 0 = không kéo, 1 = ô vuông, 2 = thanh sắc độ

    public event Action<Color>? ColorChanged;

    public HsvColorPicker()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(28, 28, 30);
        Size = new Size(190, 190);
        Cursor = Cursors.Cross;
    }

    public Color Color
    {
        get => HoneycombPicker.FromHsv(hue, sat, val);
        set
        {
            // Value is the largest channel and saturation is the spread relative to it. For
            // example, (255, 128, 0) gives val 1, sat 1, and a hue from GetHue of about 30.
            double max = Math.Max(value.R, Math.Max(value.G, value.B)) / 255.0, min = Math.Min(value.R, Math.Min(value.G, value.B)) / 255.0;
            val = max;
            sat = max <= 0 ? 0 : (max - min) / max;
            if (max > min) hue = value.GetHue(); // màu xám: giữ sắc độ cũ
            Invalidate();
        }
    }

    private int BarW => Dpi.Dp(this, 16);
    private int Gap => Dpi.Dp(this, 8);
    private Rectangle SquareRect => new(0, 0, Math.Max(1, Width - BarW - Gap), Height);
    private Rectangle BarRect => new(Width - BarW, 0, BarW, Height);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // The bar is tested first. A press outside both areas, such as in the gap between them,
        // sets dragPart to 0, so moves are ignored until the next press.
        dragPart = BarRect.Contains(e.Location) ? 2 : SquareRect.Contains(e.Location) ? 1 : 0;
        Track(e.Location);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragPart != 0) Track(e.Location);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        dragPart = 0;
    }

    private void Track(Point p)
    {
        if (dragPart == 0) return;
        // Y is normalized over Height - 1 so the bottom pixel reaches exactly 1. A pointer dragged
        // outside the control clamps to the top or bottom edge.
        double fy = Math.Clamp(p.Y / (double)Math.Max(1, Height - 1), 0, 1);
        // Hue is capped at 359.9 so the bottom of the bar stays below 360, which FromHsv would
        // wrap back to 0.
        if (dragPart == 2) hue = fy * 359.9;
        else
        {
            var sq = SquareRect;
            sat = Math.Clamp(p.X / (double)Math.Max(1, sq.Width - 1), 0, 1);
            val = 1 - fy;
        }
        Invalidate();
        ColorChanged?.Invoke(Color);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var sq = SquareRect;
        using (var h = new LinearGradientBrush(sq, Color.White, HoneycombPicker.FromHsv(hue, 1, 1), 0f)) g.FillRectangle(h, sq);
        // A transparent-to-black vertical gradient laid over the white-to-hue horizontal one forms
        // the saturation/value square: the top row is full value and the bottom row is black.
        using (var d = new LinearGradientBrush(sq, Color.FromArgb(0, 0, 0, 0), Color.Black, 90f)) g.FillRectangle(d, sq);
        var bar = BarRect;
        for (int y = 0; y < bar.Height; y++)
            using (var p = new Pen(HoneycombPicker.FromHsv(y * 360.0 / Math.Max(1, bar.Height), 1, 1)))
                g.DrawLine(p, bar.Left, y, bar.Right, y);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int r = Dpi.Dp(this, 5);
        // The ring and the hue marker positions invert the mapping in Track, so each sits exactly
        // where the pointer put it.
        int cx = (int)(sat * (sq.Width - 1)), cy = (int)((1 - val) * (Height - 1));
        using (var ring = new Pen(val > 0.5 ? Color.Black : Color.White, 2)) g.DrawEllipse(ring, cx - r, cy - r, r * 2, r * 2);
        int hy = (int)(hue / 360 * (Height - 1));
        using (var mark = new Pen(Color.White, 2)) g.DrawRectangle(mark, bar.Left, hy - 2, bar.Width - 1, 4);
    }
}
