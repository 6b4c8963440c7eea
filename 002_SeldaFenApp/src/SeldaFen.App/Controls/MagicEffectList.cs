/*
 * A focusable grid of effect tiles, centred in rows holding as many fixed-size tiles as fit the
 * width, with a vertical scroll offset in pixels. TileRect is the single layout function used by
 * hit testing, painting and keyboard scrolling, so all three agree on where each tile is. Clicking
 * a tile or pressing Enter calls Activate, which selects the tile and raises Activated. Arrow keys
 * only move the selection and scroll it into view. SetItems resets scroll, hover and selection.
 */
using System.Drawing.Drawing2D;
using SeldaFen.App.Services;

namespace SeldaFen.App.Controls;

/// <summary>Một mục của danh mục Magic FX: tên, biểu tượng, màu, loại hiệu ứng; Media = mục chọn file/video.</summary>
public sealed record MagicEffect(string Name, MagicFxIcon Icon, Color Color, MagicFxKind Kind, bool Media);

/// <summary>
/// Lưới ô tự vẽ của danh mục Magic FX: mỗi ô có biểu tượng trên nền màu của mục và tên bên dưới.
/// Bấm vào ô hoặc Enter trên ô đang chọn → <see cref="Activated"/>; mũi tên đổi ô, bánh xe cuộn.
/// </summary>
public sealed class MagicEffectList : Control
{
    private const int TileW = 84, TileH = 76;
    private MagicEffect[] items = Array.Empty<MagicEffect>();
    /// <summary>
    /// scroll ranges from 0 to MaxScroll. hover and selected are item indexes, or -1 for none.
    /// </summary>
    private int scroll, hover = -1, selected = -1;

    public event Action<MagicEffect>? Activated;

    public MagicEffectList()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Color.FromArgb(37, 37, 38);
        ForeColor = Color.Gainsboro;
        TabStop = true;
    }

    public void SetItems(MagicEffect[] effects)
    {
        items = effects;
        scroll = 0;
        hover = selected = -1;
        Invalidate();
    }

    private int Tw => Dpi.Dp(this, TileW);
    private int Th => Dpi.Dp(this, TileH);
    private int Cols => Math.Max(1, Width / Tw);
    /// <summary>
    /// This is the total row height minus the visible height. At unscaled size, 10 items in 3
    /// columns make 4 rows of 76 = 304, so a control 200 high can scroll by 104.
    /// </summary>
    private int MaxScroll => Math.Max(0, (items.Length + Cols - 1) / Cols * Th - Height);

    private Rectangle TileRect(int i)
    {
        // The leftover width is split evenly between both sides to centre the columns.
        int left = (Width - Cols * Tw) / 2;
        return new Rectangle(left + i % Cols * Tw, i / Cols * Th - scroll, Tw, Th);
    }

    private int HitIndex(Point p)
    {
        for (int i = 0; i < items.Length; i++) if (TileRect(i).Contains(p)) return i;
        return -1;
    }

    private void Activate(int i)
    {
        // A click on empty space, or Enter with nothing selected, arrives here as -1 and is
        // ignored.
        if (i < 0 || i >= items.Length) return;
        selected = i;
        Invalidate();
        Activated?.Invoke(items[i]);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The control takes focus on click so that arrow keys and Enter then reach OnKeyDown.
        Focus();
        if (e.Button == MouseButtons.Left) Activate(HitIndex(e.Location));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int h = HitIndex(e.Location);
        if (h != hover) { hover = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        hover = -1;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One 120-delta notch scrolls half a tile height.
        scroll = Math.Clamp(scroll - e.Delta * Th / 240, 0, MaxScroll);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The offset is re-clamped because a wider control needs fewer rows, which can lower
        // MaxScroll below the current scroll.
        scroll = Math.Clamp(scroll, 0, MaxScroll);
    }

    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (items.Length == 0) return;
        if (e.KeyCode == Keys.Enter) { Activate(selected); return; }
        int step = e.KeyCode switch { Keys.Left => -1, Keys.Right => 1, Keys.Up => -Cols, Keys.Down => Cols, _ => 0 };
        if (step == 0) return;
        // With no selection, the first arrow press selects tile 0. Steps past either end are
        // clamped, so Down with no tile directly below goes to the last item.
        selected = Math.Clamp(selected < 0 ? 0 : selected + step, 0, items.Length - 1);
        var r = TileRect(selected); // giữ ô đang chọn trong tầm nhìn
        // The view scrolls only by the amount the tile sticks out past the top or bottom edge.
        if (r.Top < 0) scroll += r.Top; else if (r.Bottom > Height) scroll += r.Bottom - Height;
        scroll = Math.Clamp(scroll, 0, MaxScroll);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int pad = Dpi.Dp(this, 4);
        for (int i = 0; i < items.Length; i++)
        {
            var r = TileRect(i);
            // Tiles lying entirely above or below the view are skipped.
            if (r.Bottom < 0 || r.Top > Height) continue;
            var it = items[i];
            var tile = Rectangle.Inflate(r, -pad, -pad);
            using (var b = new SolidBrush(i == hover || i == selected ? Color.FromArgb(62, 62, 66) : Color.FromArgb(45, 45, 48))) g.FillRectangle(b, tile);
            if (i == selected) using (var p = new Pen(Color.FromArgb(0, 122, 204), 2)) g.DrawRectangle(p, tile);
            // The icon side is what remains of the tile height after the label and three paddings.
            int s = tile.Height - Font.Height - pad * 3;
            var iconRect = new RectangleF(tile.X + (tile.Width - s) / 2f, tile.Y + pad, s, s);
            // A translucent disc in the item colour sits behind the icon, which is drawn inset by
            // 20% of the side on each edge.
            using (var b = new SolidBrush(Color.FromArgb(60, it.Color))) g.FillEllipse(b, iconRect);
            DrawIcon(g, it.Icon, RectangleF.Inflate(iconRect, -s * 0.2f, -s * 0.2f), it.Color);
            TextRenderer.DrawText(g, it.Name, Font, new Rectangle(tile.X, tile.Bottom - Font.Height - pad, tile.Width, Font.Height + pad), ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Biểu tượng đơn giản cho từng loại hiệu ứng, nét màu <paramref name="c"/>.</summary>
    private static void DrawIcon(Graphics g, MagicFxIcon icon, RectangleF r, Color c)
    {
        // The stroke width scales with the icon at one tenth of its width, but is never below 1.5.
        using var pen = new Pen(c, Math.Max(1.5f, r.Width / 10f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var fill = new SolidBrush(c);
        float x = r.X, y = r.Y, w = r.Width, h = r.Height, cx = x + w / 2, cy = y + h / 2;
        // P places a point by fractions of the box, so every shape built from it scales with the
        // tile.
        PointF P(float fx, float fy) => new(x + w * fx, y + h * fy);
        switch (icon)
        {
            case MagicFxIcon.Video: g.FillPolygon(fill, new[] { P(0.25f, 0.15f), P(0.25f, 0.85f), P(0.85f, 0.5f) }); break;
            case MagicFxIcon.File: g.DrawPolygon(pen, new[] { P(0.2f, 0), P(0.6f, 0), P(0.8f, 0.25f), P(0.8f, 1), P(0.2f, 1) }); break;
            case MagicFxIcon.Border: pen.DashStyle = DashStyle.Dot; g.DrawRectangle(pen, x, y + h * 0.15f, w, h * 0.7f); break;
            case MagicFxIcon.Fill: g.FillRectangle(fill, x, y + h * 0.15f, w, h * 0.7f); break;
            case MagicFxIcon.Text:
                g.DrawLine(pen, P(0.1f, 0.1f), P(0.9f, 0.1f));
                g.DrawLine(pen, P(0.5f, 0.1f), P(0.5f, 0.95f));
                break;
            case MagicFxIcon.GradientSweep:
            case MagicFxIcon.ColorCycle:
                using (var lg = new LinearGradientBrush(r, Color.FromArgb(30, c), c, 0f)) g.FillRectangle(lg, r);
                break;
            case MagicFxIcon.RainbowScroll:
                for (int i = 0; i < 6; i++)
                    using (var b = new SolidBrush(HoneycombPicker.FromHsv(i * 60, 1f, 1f))) g.FillRectangle(b, x + w * i / 6f, y, w / 6f + 0.5f, h);
                break;
            case MagicFxIcon.Stripes:
            case MagicFxIcon.Beams:
                for (int i = 0; i < 4; i++) g.DrawLine(pen, P(i * 0.33f - 0.2f, 1), P(i * 0.33f + 0.2f, 0));
                break;
            case MagicFxIcon.RadialPulse:
            case MagicFxIcon.Ripple:
                for (int i = 1; i <= 3; i++) g.DrawEllipse(pen, cx - w * i / 6f, cy - h * i / 6f, w * i / 3f, h * i / 3f);
                break;
            case MagicFxIcon.WaveBars:
                // Bar heights vary between 30% and 100% of the box following the absolute sine of
                // the bar index, which gives a fixed pattern.
                for (int i = 0; i < 5; i++) { float bh = h * (0.3f + 0.7f * (float)Math.Abs(Math.Sin(i * 1.1))); g.FillRectangle(fill, x + w * i / 5f, y + h - bh, w / 5f - 1, bh); }
                break;
            case MagicFxIcon.Wave:
            case MagicFxIcon.Scan:
            case MagicFxIcon.Blow:
                g.DrawCurve(pen, new[] { P(0, 0.5f), P(0.25f, 0.2f), P(0.5f, 0.5f), P(0.75f, 0.8f), P(1, 0.5f) });
                break;
            case MagicFxIcon.Fire:
                g.FillPolygon(fill, new[] { P(0.5f, 0), P(0.8f, 0.5f), P(0.75f, 0.9f), P(0.5f, 1), P(0.25f, 0.9f), P(0.2f, 0.5f), P(0.4f, 0.55f) });
                break;
            case MagicFxIcon.Spiral:
            case MagicFxIcon.Swirl:
            case MagicFxIcon.Plasma:
                // The spiral is 24 points whose radius grows by 1/24 of the half-width per point
                // while the angle steps by 0.55 radians.
                var pts = Enumerable.Range(0, 24).Select(i => { double a = i * 0.55, rr = i / 24.0 * w / 2; return new PointF(cx + (float)(rr * Math.Cos(a)), cy + (float)(rr * Math.Sin(a))); }).ToArray();
                g.DrawCurve(pen, pts);
                break;
            case MagicFxIcon.Star:
            case MagicFxIcon.Starfield:
            case MagicFxIcon.Fireworks:
                // Ten points alternate between outer radius w/2 and inner radius w/5, starting
                // straight up, to form a five-pointed star.
                var star = Enumerable.Range(0, 10).Select(i => { double a = -Math.PI / 2 + i * Math.PI / 5, rr = i % 2 == 0 ? w / 2 : w / 5; return new PointF(cx + (float)(rr * Math.Cos(a)), cy + (float)(rr * Math.Sin(a))); }).ToArray();
                g.FillPolygon(fill, star);
                break;
            case MagicFxIcon.Grid:
                for (int i = 0; i <= 3; i++) { g.DrawLine(pen, x + w * i / 3f, y, x + w * i / 3f, y + h); g.DrawLine(pen, x, y + h * i / 3f, x + w, y + h * i / 3f); }
                break;
            case MagicFxIcon.Meteor:
            case MagicFxIcon.Rain:
                g.DrawLine(pen, P(0.05f, 0.05f), P(0.75f, 0.75f));
                g.FillEllipse(fill, x + w * 0.65f, y + h * 0.65f, w * 0.3f, h * 0.3f);
                break;
            default: // Bubbles, Metaballs, Confetti, Snow...: vài chấm tròn
                g.FillEllipse(fill, x, y + h * 0.4f, w * 0.45f, h * 0.45f);
                g.DrawEllipse(pen, x + w * 0.5f, y, w * 0.4f, h * 0.4f);
                g.FillEllipse(fill, x + w * 0.6f, y + h * 0.65f, w * 0.25f, h * 0.25f);
                break;
        }
    }
}
