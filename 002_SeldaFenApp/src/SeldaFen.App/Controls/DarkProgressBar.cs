namespace SeldaFen.App.Controls;

/// <summary>Thanh tiến trình phẳng: rãnh, phần đã chạy, viền và (tuỳ chọn) số phần trăm.</summary>
public sealed class DarkProgressBar : Control
{
    private int minimum, maximum = 100, value;

    public DarkProgressBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        ForeColor = Color.Gainsboro;
        Size = new Size(200, 20);
    }

    public Color BorderColor { get; set; } = Color.FromArgb(63, 63, 70);
    public Color FillColor { get; set; } = Color.FromArgb(0, 122, 204);
    public Color TrackColor { get; set; } = Color.FromArgb(37, 37, 38);
    public bool ShowPercentage { get; set; }

    /// <summary>
    /// Re-assigning Value clamps the current value into the new range. If Minimum exceeds Maximum,
    /// Math.Max wins and the value equals Minimum.
    /// </summary>
    public int Minimum { get => minimum; set { minimum = value; Value = this.value; } }
    public int Maximum { get => maximum; set { maximum = value; Value = this.value; } }
    public int Value
    {
        get => value;
        set { this.value = Math.Max(minimum, Math.Min(maximum, value)); Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var t = new SolidBrush(TrackColor)) g.FillRectangle(t, ClientRectangle);
        // A range of zero or less draws an empty bar and 0%, which avoids dividing by zero.
        double f = maximum > minimum ? (value - minimum) / (double)(maximum - minimum) : 0;
        // The fill excludes the 1 px border on each side. Example: Width 202 at 50% gives 100 px.
        int w = (int)Math.Round((Width - 2) * f);
        using (var b = new SolidBrush(FillColor)) g.FillRectangle(b, 1, 1, w, Height - 2);
        using (var p = new Pen(BorderColor)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        if (ShowPercentage)
            TextRenderer.DrawText(g, $"{(int)Math.Round(f * 100)}%", Font, ClientRectangle, f >= 0.5 ? Color.White : ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
