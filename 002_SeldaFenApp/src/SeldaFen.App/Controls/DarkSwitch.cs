/*
 * DarkSwitch is an owner-drawn on/off toggle that draws a pill, green when on and grey when off,
 * with a white knob at the right or left end. A click toggles it through Checked, which repaints
 * and raises CheckedChanged only when the state actually changes. SetCheckedSilent sets the state
 * without raising the event.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using SeldaFen.App.Services;

namespace SeldaFen.App.Controls;

public sealed class DarkSwitch : Control
{
    private const int SwitchWidth = 42;
    private const int SwitchHeight = 20;
    private const int KnobPad = 2;

    public DarkSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Height = Dpi.Dp(this, 22);
        BackColor = Color.FromArgb(45, 45, 48);
        Cursor = Cursors.Hand;
    }

    private bool isChecked;

    [Category("Behavior")]
    public bool Checked
    {
        get => isChecked;
        set
        {
            if (isChecked != value)
            {
                isChecked = value;
                Invalidate();
                CheckedChanged?.Invoke(value);
            }
        }
    }

    public void SetCheckedSilent(bool v)
    {
        isChecked = v;
        Invalidate();
    }

    public event Action<bool>? CheckedChanged;

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Checked = !isChecked;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int w = Dpi.Dp(this, SwitchWidth);
        int h = Dpi.Dp(this, SwitchHeight);
        int pad = Dpi.Dp(this, KnobPad);
        // The pill sits at the left edge and is centred vertically in the control's height.
        int top = (Height - h) / 2;
        using (var path = Pill(new Rectangle(0, top, w, h)))
        {
            using var brush = new SolidBrush(isChecked ? OnColor : OffColor);
            g.FillPath(brush, path);
        }
        // The knob's diameter is the pill's height minus padding on both sides. At unscaled sizes,
        // d is 16, and its x is 24 when on and 2 when off.
        int d = h - (pad * 2);
        int knobX = isChecked ? w - d - pad : pad;
        using var knobBrush = new SolidBrush(Color.White);
        g.FillEllipse(knobBrush, knobX, top + pad, d, d);
    }

    private static readonly Color OnColor = Color.FromArgb(0, 170, 90);
    private static readonly Color OffColor = Color.FromArgb(75, 75, 82);

    private static GraphicsPath Pill(Rectangle c)
    {
        int d = c.Height;
        var path = new GraphicsPath();
        // The left arc sweeps from 90° to 270° and the right arc from 270° through 90°.
        // CloseFigure then joins them with the straight top and bottom edges.
        path.AddArc(c.X, c.Y, d, d, 90f, 180f);
        path.AddArc(c.Right - d, c.Y, d, d, 270f, 180f);
        path.CloseFigure();
        return path;
    }
}
