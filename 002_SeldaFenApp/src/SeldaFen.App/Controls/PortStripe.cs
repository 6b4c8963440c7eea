/*
 * Draws a row of 16 equal cells. The first Count cells are filled blue and numbered in order from
 * Start, and the remaining cells are drawn as empty outlines. Setting Start or Count repaints the
 * control.
 */
using SeldaFen.App.Services;

namespace SeldaFen.App.Controls;

/// <summary>Dải ô cổng của một mạch: <see cref="Count"/> ô sáng đánh số từ <see cref="Start"/>, đủ chỗ 16 ô.</summary>
public sealed class PortStripe : Control
{
    private const int Cells = 16;
    private int start = 1, count;

    public PortStripe()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Size = Dpi.DpSize(this, 320, 24);
        BackColor = Color.FromArgb(30, 30, 30);
        Font = new Font(Font.FontFamily, 7f);
    }

    public int Start { get => start; set { start = value; Invalidate(); } }
    public int Count { get => count; set { count = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        // Width is divided as a float so the cells span the full control. For example, Width 320
        // gives 20 px per cell, and each cell is drawn as an 18 px wide box inset by 1 px.
        float w = Width / (float)Cells;
        using var on = new SolidBrush(Color.FromArgb(0, 122, 204));
        using var off = new Pen(Color.FromArgb(63, 63, 70));
        for (int i = 0; i < Cells; i++)
        {
            var r = new Rectangle((int)(i * w) + 1, 1, (int)w - 2, Height - 2);
            // A Count above 16 still fills only the 16 cells, and zero or a negative Count leaves
            // every cell outlined.
            if (i < count)
            {
                g.FillRectangle(on, r);
                TextRenderer.DrawText(g, (start + i).ToString(), Font, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else g.DrawRectangle(off, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
    }
}
