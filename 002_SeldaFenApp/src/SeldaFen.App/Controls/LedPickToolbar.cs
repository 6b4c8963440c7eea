using System.Drawing.Drawing2D;
using SeldaFen.App.Services;

namespace SeldaFen.App.Controls;

/// <summary>
/// Thanh nút nhỏ nổi trên khung nhìn khi đang chọn LED: mỗi mục là một nút bo tròn có biểu tượng
/// và chữ; mục <see cref="Item.Primary"/> tô đặc màu nhấn. <see cref="Relayout"/> xếp lại theo các mục đang hiện.
/// </summary>
public sealed class LedPickToolbar : Control
{
    public enum Icon { Reverse, Clear, Check }

    public sealed class Item
    {
        public string Text = "";
        public Icon Glyph;
        public Color Accent = Color.FromArgb(0, 122, 204);
        public string Tooltip = "";
        public bool Primary;
        public bool Visible = true;
        /// <summary>
        /// Raised only through RaiseClick, after a press and release on the same item.
        /// </summary>
        public event Action? Click;
        internal Rectangle Bounds;
        internal void RaiseClick() => Click?.Invoke();
    }

    private readonly List<Item> items = new();
    private readonly ToolTip tip = new();
    private Item? hover, pressed;

    public LedPickToolbar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        // Relayout derives the item height from Height, so a later change to Height needs another
        // Relayout.
        Height = Dpi.Dp(this, 36);
        ForeColor = Color.Gainsboro;
        Cursor = Cursors.Hand;
    }

    public Item Add(Item item)
    {
        items.Add(item);
        // Every Add lays out the whole bar again, so Width always follows the visible items.
        Relayout();
        return item;
    }

    /// <summary>Tính lại vị trí các mục đang hiện và bề rộng của thanh.</summary>
    public void Relayout()
    {
        // Each item is a square icon area of height h, plus the text width, plus 12 dp of padding.
        // Hidden items take no space.
        int pad = Dpi.Dp(this, 4), gap = Dpi.Dp(this, 6), x = pad, h = Height - pad * 2;
        foreach (var it in items)
        {
            if (!it.Visible) continue;
            int w = h + TextRenderer.MeasureText(it.Text, Font).Width + Dpi.Dp(this, 12);
            it.Bounds = new Rectangle(x, pad, w, h);
            x += w + gap;
        }
        // The trailing gap is dropped. With no visible item, the width is just the two paddings.
        Width = Math.Max(pad * 2, x - gap + pad);
        Invalidate();
    }

    /// <summary>
    /// Hidden items keep their old Bounds, so they are filtered out explicitly.
    /// </summary>
    private Item? HitTest(Point p) => items.FirstOrDefault(it => it.Visible && it.Bounds.Contains(p));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var h = HitTest(e.Location);
        // The tooltip and repaint change only when the hovered item changes, not on every mouse
        // move.
        if (h == hover) return;
        hover = h;
        tip.SetToolTip(this, h?.Tooltip ?? "");
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        hover = null;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) { pressed = HitTest(e.Location); Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var p = pressed;
        pressed = null;
        Invalidate();
        // Fires only if the release lands on the item that was pressed, so dragging off cancels.
        // State is reset before the handler runs.
        if (p != null && p == HitTest(e.Location)) p.RaiseClick();
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip is not in the Controls collection, so it is disposed here.
        if (disposing) tip.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var it in items)
        {
            if (!it.Visible) continue;
            var r = it.Bounds;
            // Non-primary items get a translucent accent that strengthens on hover. Pressed
            // overrides both states.
            var fill = it.Primary ? it.Accent : Color.FromArgb(it == hover ? 70 : 45, it.Accent);
            if (it == pressed) fill = ControlPaint.Dark(it.Accent, 0.1f);
            using (var path = Pill(r))
            {
                using var b = new SolidBrush(fill);
                g.FillPath(b, path);
                using var p = new Pen(it.Accent);
                g.DrawPath(p, path);
            }
            var ink = it.Primary ? Color.White : it.Accent;
            int s = r.Height;
            // The glyph fills the middle half of the left square, and the text starts after that
            // square.
            DrawGlyph(g, it.Glyph, new RectangleF(r.X + s * 0.25f, r.Y + s * 0.25f, s * 0.5f, s * 0.5f), ink);
            TextRenderer.DrawText(g, it.Text, Font, new Rectangle(r.X + s, r.Y, r.Width - s, r.Height), it.Primary ? Color.White : ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPadding);
        }
    }

    private static GraphicsPath Pill(Rectangle r)
    {
        var path = new GraphicsPath();
        int d = r.Height;
        path.AddArc(r.X, r.Y, d, d, 90, 180);
        // Two half-circles with diameter equal to the height, joined by CloseFigure, form the
        // pill. The -1 keeps the right arc inside the rectangle.
        path.AddArc(r.Right - d - 1, r.Y, d, d, 270, 180);
        path.CloseFigure();
        return path;
    }

    private static void DrawGlyph(Graphics g, Icon icon, RectangleF r, Color ink)
    {
        // The stroke scales with the glyph and is at least 1.5 px.
        using var pen = new Pen(ink, Math.Max(1.5f, r.Width / 7f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        switch (icon)
        {
            case Icon.Reverse: // hai mũi tên ngược chiều
                g.DrawLines(pen, new[] { new PointF(r.Left, r.Top + r.Height * 0.3f), new PointF(r.Right, r.Top + r.Height * 0.3f), new PointF(r.Right - r.Width * 0.25f, r.Top + r.Height * 0.05f) });
                g.DrawLines(pen, new[] { new PointF(r.Right, r.Top + r.Height * 0.7f), new PointF(r.Left, r.Top + r.Height * 0.7f), new PointF(r.Left + r.Width * 0.25f, r.Top + r.Height * 0.95f) });
                break;
            case Icon.Clear: // dấu ✕
                g.DrawLine(pen, r.Left, r.Top, r.Right, r.Bottom);
                g.DrawLine(pen, r.Right, r.Top, r.Left, r.Bottom);
                break;
            default: // dấu ✓
                g.DrawLines(pen, new[] { new PointF(r.Left, r.Top + r.Height * 0.55f), new PointF(r.Left + r.Width * 0.38f, r.Bottom - r.Height * 0.1f), new PointF(r.Right, r.Top + r.Height * 0.1f) });
                break;
        }
    }
}
