/*
 * A single-choice strip drawn as equal-width cells. SetOptions replaces the labels and the
 * selection without raising an event. A left click maps its x position to a cell, repaints, and
 * raises SelectedChanged only when that cell differs from the current one.
 */
using SeldaFen.App.Services;

namespace SeldaFen.App.Controls;

/// <summary>Nhóm lựa chọn một trong nhiều, vẽ thành các ô liền nhau; ô đang chọn tô màu nhấn.</summary>
public sealed class DarkRadioGroup : Control
{
    private string[] options = Array.Empty<string>();
    /// <summary>
    /// -1 means no cell is selected. SetOptions stores whatever index it gets, and an index outside
    /// the options just leaves no cell highlighted, because OnPaint only compares it with each i.
    /// </summary>
    private int selected = -1;

    public event Action<int>? SelectedChanged;

    public DarkRadioGroup()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(45, 45, 48);
        ForeColor = Color.Gainsboro;
        Height = Dpi.Dp(this, 24);
        Cursor = Cursors.Hand;
    }

    public void SetOptions(string[] items, int index)
    {
        options = items;
        selected = index;
        Invalidate();
    }

    private Rectangle Cell(int i)
    {
        // Integer division spreads the remainder so the cells tile the width with no gaps. Width
        // 100 with 3 options gives edges 0, 33, 66 and 100. Math.Max keeps the divisor at least 1
        // when there are no options.
        int x0 = Width * i / Math.Max(1, options.Length), x1 = Width * (i + 1) / Math.Max(1, options.Length);
        return new Rectangle(x0, 0, x1 - x0, Height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || options.Length == 0) return;
        // This uses the same proportional mapping as Cell, clamped so a click at or past either
        // edge still lands in a valid cell. For example, x 99 of width 100 with 3 options gives
        // 297 / 100 = 2.
        int i = Math.Min(options.Length - 1, Math.Max(0, e.X * options.Length / Math.Max(1, Width)));
        if (i == selected) return;
        selected = i;
        Invalidate();
        SelectedChanged?.Invoke(i);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        using var border = new Pen(Color.FromArgb(70, 70, 76));
        using var accent = new SolidBrush(Color.FromArgb(0, 122, 204));
        using var field = new SolidBrush(Color.FromArgb(37, 37, 38));
        for (int i = 0; i < options.Length; i++)
        {
            var r = Cell(i);
            g.FillRectangle(i == selected ? accent : field, r);
            g.DrawRectangle(border, r.X, r.Y, r.Width - 1, r.Height - 1);
            TextRenderer.DrawText(g, options[i], Font, r, i == selected ? Color.White : ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
