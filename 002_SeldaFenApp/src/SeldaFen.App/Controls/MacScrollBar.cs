/*
 * A thin vertical scrollbar that reads its position from its target rather than storing one.
 * Metrics returns first, visible and total, in rows for a ListView or in pixels for a host whose
 * first child is moved up. ScrollTo clamps and applies a position, and Thumb maps the metrics to a
 * rectangle. The mouse handlers, Wheel and a 100 ms timer all go through these. The timer repaints
 * only when the metrics differ from the cached tuple, and nothing scrolls until Attach sets a
 * target.
 */
using SeldaFen.App.Services;

namespace SeldaFen.App.Controls;

/// <summary>
/// Thanh cuộn dọc mảnh kiểu macOS gắn vào một ListView (cuộn theo hàng) hoặc một khung có một
/// control nội dung con (cuộn bằng cách dời nội dung lên). Kéo/bấm trên rãnh để cuộn; <see cref="Wheel"/>
/// cho bánh xe chuột. Vị trí được đồng bộ theo chu kỳ ngắn vì ListView không báo sự kiện cuộn.
/// </summary>
public sealed class MacScrollBar : Control
{
    private readonly System.Windows.Forms.Timer sync = new() { Interval = 100 };
    private Control? target;
    private (int first, int visible, int total) last;
    /// <summary>
    /// This is -1 when no thumb drag is active. Otherwise it holds the pointer's offset from the
    /// thumb top, so the thumb does not jump to the pointer.
    /// </summary>
    private int dragOffset = -1;

    public MacScrollBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Width = Dpi.Dp(this, 10);
        BackColor = Color.FromArgb(37, 37, 38);
        ForeColor = Color.FromArgb(110, 110, 116);
        sync.Tick += (_, _) => { var m = Metrics(); if (m != last) { last = m; Invalidate(); } };
    }

    public void Attach(Control control)
    {
        target = control;
        // A host that is not a ListView is re-clamped on resize, so its content is not left
        // scrolled past the new end.
        control.Resize += (_, _) => { if (target is not ListView) ScrollTo(Metrics().first); Invalidate(); };
        if (control is not ListView && control.Controls.Count > 0) control.Controls[0].SizeChanged += (_, _) => { ScrollTo(Metrics().first); Invalidate(); };
        sync.Start();
    }

    /// <summary>Cuộn theo một nấc bánh xe (delta 120 = một nấc).</summary>
    public void Wheel(int delta)
    {
        var m = Metrics();
        // A ListView scrolls 3 rows per notch and a host scrolls 40 scaled pixels. A delta of -120
        // moves first forward by one step.
        int step = target is ListView ? 3 : Dpi.Dp(this, 40);
        ScrollTo(m.first - delta * step / 120);
    }

    /// <summary>(đầu, số thấy được, tổng) theo hàng (ListView) hoặc điểm ảnh (khung nội dung).</summary>
    private (int first, int visible, int total) Metrics()
    {
        if (target is ListView lv)
        {
            if (lv.Items.Count == 0 || !lv.IsHandleCreated) return (0, 1, 1);
            var r0 = lv.GetItemRect(0);
            if (lv.View == View.Details)
            {
                int rowH = Math.Max(1, r0.Height);
                // In Details view, the visible count is the whole rows that fit minus one, never
                // below 1.
                return (lv.TopItem?.Index ?? 0, Math.Max(1, lv.ClientSize.Height / rowH - 1), lv.Items.Count);
            }
            int perRow = PerRow(lv, r0);
            // In the other views, the row stride is the distance from item 0 to the first item of
            // the next row. With only one row it falls back to the item height. first is how many
            // strides item 0 has moved above the top.
            int stride = lv.Items.Count > perRow ? Math.Max(1, lv.GetItemRect(perRow).Top - r0.Top) : Math.Max(1, r0.Height);
            int rows = (lv.Items.Count + perRow - 1) / perRow;
            return ((int)Math.Round(-r0.Top / (double)stride), Math.Max(1, lv.ClientSize.Height / stride), rows);
        }
        if (target is { Controls.Count: > 0 } host)
        {
            var content = host.Controls[0];
            return (-content.Top, Math.Max(1, host.ClientSize.Height), Math.Max(host.ClientSize.Height, content.Height));
        }
        return (0, 1, 1);
    }

    private static int PerRow(ListView lv, Rectangle r0)
    {
        int n = 1;
        while (n < lv.Items.Count && lv.GetItemRect(n).Top == r0.Top) n++;
        return n;
    }

    private void ScrollTo(int first)
    {
        var m = Metrics();
        // first is clamped to 0 through total - visible. When total is below visible the upper
        // bound goes negative, and Math.Max turns it into 0.
        first = Math.Max(0, Math.Min(first, m.total - m.visible));
        if (target is ListView lv && lv.Items.Count > 0)
        {
            if (lv.View == View.Details) lv.TopItem = lv.Items[Math.Min(first, lv.Items.Count - 1)];
            else
            {
                int perRow = PerRow(lv, lv.GetItemRect(0));
                // EnsureVisible only brings an item into view. So when scrolling down it targets
                // the row that should become the last visible one, and when scrolling up the row
                // that should become the first.
                int row = first < m.first ? first : first + m.visible - 1;
                lv.EnsureVisible(Math.Min(lv.Items.Count - 1, row * perRow));
            }
        }
        else if (target is { Controls.Count: > 0 } host) host.Controls[0].Top = -first;
        // The metrics are cached here so the next timer tick does not repaint again for the change
        // just made.
        last = Metrics();
        Invalidate();
    }

    private Rectangle Thumb((int first, int visible, int total) m)
    {
        if (m.total <= m.visible) return Rectangle.Empty;
        int track = Height - 4;
        // The thumb height is proportional but at least 24 scaled pixels. For example, a track of
        // 200 with visible 10 and total 40 gives 50.
        int h = Math.Max(Dpi.Dp(this, 24), track * m.visible / m.total);
        // y runs from 2 when first is 0 to the end of the track when first equals total - visible.
        int y = 2 + (track - h) * m.first / Math.Max(1, m.total - m.visible);
        return new Rectangle(2, y, Width - 4, h);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        var t = Thumb(Metrics());
        if (t.IsEmpty) return;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var b = new SolidBrush(ForeColor);
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        int d = Math.Min(t.Width, t.Height);
        path.AddArc(t.X, t.Y, d, d, 180, 180);
        path.AddArc(t.X, t.Bottom - d, d, d, 0, 180);
        path.CloseFigure();
        e.Graphics.FillPath(b, path);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var m = Metrics();
        var t = Thumb(m);
        if (t.IsEmpty) return;
        if (t.Contains(e.Location)) dragOffset = e.Y - t.Y;
        else ScrollTo(e.Y < t.Y ? m.first - m.visible : m.first + m.visible); // bấm rãnh: lật trang
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragOffset < 0) return;
        var m = Metrics();
        var t = Thumb(m);
        int range = Height - 4 - t.Height;
        // This is the inverse of the Thumb mapping: the thumb top's place within its free range
        // becomes first in 0 through total - visible.
        if (range > 0) ScrollTo((int)Math.Round((e.Y - dragOffset - 2) * (double)(m.total - m.visible) / range));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        dragOffset = -1;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Wheel(e.Delta);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed together with the control so its ticks stop.
        if (disposing) sync.Dispose();
        base.Dispose(disposing);
    }
}
