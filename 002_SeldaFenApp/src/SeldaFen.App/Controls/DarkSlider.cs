/*
 * DarkSlider is a dark, owner-drawn slider with a horizontal track on the left and a numeric value
 * area on the right. It changes value by dragging with the left button or by the mouse wheel, and
 * a right-click resets it to 0. Clicking the value area starts in-place typing, which is committed
 * by Enter, a wheel turn, a click on the track or losing focus, and cancelled by Escape. Value
 * raises ValueChanged, while SetValueSilent changes the value without the event. Painting and
 * hit-testing both use the same geometry properties, so the track, knob and value box always line
 * up.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using SeldaFen.App.Services;

namespace SeldaFen.App.Controls;

public class DarkSlider : Control
{
    public DarkSlider()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        Height = Dpi.Dp(this, 24);
        BackColor = Color.FromArgb(45, 45, 48);
        ForeColor = Color.Gainsboro;
    }

    /// <summary>
    /// The setters keep minimum &lt; maximum and minimum &lt;= current &lt;= maximum at all times,
    /// so ValueToX and SetFromX never divide by zero.
    /// </summary>
    private int minimum, maximum = 100, current;

    [Category("Behavior")]
    public int Minimum
    {
        get => minimum;
        set
        {
            // Raising Minimum can push Maximum up. For example, with Maximum 100, setting Minimum
            // to 100 makes Maximum 101, and then current is clamped into the new range.
            minimum = value;
            if (maximum <= minimum)
                maximum = minimum + 1;
            current = Math.Clamp(current, minimum, maximum);
            Invalidate();
        }
    }

    [Category("Behavior")]
    public int Maximum
    {
        get => maximum;
        set
        {
            // A Maximum at or below Minimum is raised to Minimum + 1 rather than rejected.
            maximum = Math.Max(value, minimum + 1);
            current = Math.Clamp(current, minimum, maximum);
            Invalidate();
        }
    }

    [Category("Behavior")]
    public int Value
    {
        get => current;
        set
        {
            // The event fires only after clamping and only on a real change, so setting 500 while
            // the value is already at a Maximum of 100 raises nothing.
            var c = Math.Clamp(value, minimum, maximum);
            if (c != current)
            {
                current = c;
                Invalidate();
                ValueChanged?.Invoke(c);
            }
        }
    }
    public event Action<int>? ValueChanged;

    /// <summary>
    /// SetValueSilent clamps and repaints like Value, but it never raises ValueChanged.
    /// </summary>
    public void SetValueSilent(int v)
    {
        current = Math.Clamp(v, minimum, maximum);
        Invalidate();
    }

    private const int TrackPadLeft = 8;
    private const int TrackPadRight = 8;
    private const int ValueMinWidth = 40;

    /// <summary>
    /// The value area is at least ValueMinWidth scaled, or wider if the text of Maximum plus Suffix
    /// needs more room (plus a 2 dp margin).
    /// </summary>
    private int ValueWPx => Math.Max(Dpi.Dp(this, ValueMinWidth), TextRenderer.MeasureText(maximum + Suffix, Font).Width + Dpi.Dp(this, 2));
    private int TrackLeft   => Dpi.Dp(this, TrackPadLeft);
    /// <summary>
    /// The floor of 1 keeps the divisor in SetFromX nonzero when the control is too narrow for the
    /// padding and the value area.
    /// </summary>
    private int TrackWidth  => Math.Max(1, Width - Dpi.Dp(this, TrackPadLeft + TrackPadRight) - ValueWPx);
    private int TrackRight  => TrackLeft + TrackWidth;
    private Rectangle ValueRect => new Rectangle(Width - ValueWPx, TopInset, ValueWPx, Height - TopInset);
    /// <summary>
    /// Subclasses can reserve space at the top by overriding this, which moves the value box and
    /// the track's midline down.
    /// </summary>
    protected virtual int TopInset => 0;   // lớp con dành phần trên cho nhãn

    private bool dragging;

    private void SetFromX(int x)
    {
        // Maps x to a fraction of the track and then into the range. For example, with TrackLeft
        // 8, TrackWidth 200, x 108 and a range of -100..100, tt is 0.5 and the value is 0.
        var tt = Math.Clamp((float)(x - TrackLeft) / TrackWidth, 0f, 1f);
        Value = (int)Math.Round(minimum + tt * (maximum - minimum));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // pravé tlačítko: 0 zpět na výchozí (zruší editaci hodnoty, pokud probíhá)
        if (e.Button == MouseButtons.Right)
        {
            // The reset to 0 applies only when the range strictly spans zero. Otherwise a
            // right-click does nothing.
            if (minimum < 0 && maximum > 0)
            {
                if (editing) CancelEdit();
                Value = 0;
            }
            return;
        }
        if (e.Button != MouseButtons.Left)
            return;
        // The value box is checked before the track, so a click there edits the value instead of
        // dragging.
        if (ValueRect.Contains(e.Location))
        {
            BeginEdit();
            return;
        }
        // A pending edit is applied first, so a click on the track can then override the typed
        // number.
        if (editing) CommitEdit();   // klik na slider editaci odešle
        // Clicks in the side padding start no drag.
        if (e.X >= TrackLeft && e.X <= TrackRight)
        {
            dragging = true;
            SetFromX(e.X);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragging)
            SetFromX(e.X);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        dragging = false;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (editing) CommitEdit();   // kolečkem se editace odešle
        // With a Delta of 120 the step is 1 and with 240 it is 2. A fine-grained Delta such as 30
        // would give 0, so Math.Sign still moves it by 1. A WheelStep below 1 counts as 1.
        int s = e.Delta / 120;   // krok kolečka = 1 dílek (při WheelStep 1)
        if (s == 0)
            s = Math.Sign(e.Delta);
        Value = current + s * Math.Max(1, WheelStep);
    }

    [Category("Behavior")]
    public int WheelStep { get; set; } = 1;   // počet dílků na 1 klik kolečka (1 = bez zrychlení)
    public string Suffix { get; set; } = "";   // text za hodnotou (např. "%" u úhlu rotace)

    private bool editing, replaceOnType;
    private string editText = "";

    private void BeginEdit()
    {
        editing = true;
        // Editing starts from the bare number, without Suffix.
        editText = current.ToString();
        replaceOnType = true;   // první stisk nahradí celé číslo
        Focus();
        Invalidate();
    }

    private void CommitEdit()
    {
        if (!editing)
            return;
        editing = false;
        // Empty text, a lone "-" or a number beyond the int range fails to parse, so the edit ends
        // and the value is left unchanged.
        if (int.TryParse(editText, out var v))
            Value = v;   // Value se clampuje podle Minimum/Maximum
        Invalidate();
    }

    private void CancelEdit()
    {
        if (!editing)
            return;
        editing = false;
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Marking these keys as input keys lets them reach OnKeyDown while editing, instead of
        // being taken by form navigation.
        if (keyData == Keys.Enter || keyData == Keys.Escape || keyData == Keys.Back)
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!editing)
            return;
        if (e.KeyCode == Keys.Enter)
        {
            CommitEdit();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Escape)
        {
            CancelEdit();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Back)
        {
            // první stisk smaže celé zadané číslo; další stisky mažou jednotlivé (od konce)
            editText = replaceOnType ? "" : (editText.Length > 0 ? editText[..^1] : "");
            replaceOnType = false;
            Invalidate();
            e.Handled = true;
        }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (!editing)
            return;
        char ch = e.KeyChar;
        // The first digit or minus clears the old number. Any other character leaves replace mode
        // on.
        if (replaceOnType)
        {
            if (char.IsDigit(ch) || ch == '-')
            {
                editText = "";
                replaceOnType = false;
            }
        }
        if (char.IsDigit(ch))
        {
            editText += ch;   // na konec (zadávání jako na normálním místě)
            Invalidate();
            e.Handled = true;
        }
        else if (ch == '-' && editText.Length == 0)
        {
            editText = "-";
            Invalidate();
            e.Handled = true;
        }
        else
            e.Handled = true;   // nepovolený znak ignorovat
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        CommitEdit();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The track's midline is the vertical centre of the area below TopInset.
        int mid = TopInset + (Height - TopInset) / 2;
        float thickness = Dpi.DpF(this, 3f);
        using (var trackPen = new Pen(Color.FromArgb(70, 70, 76), thickness))
            g.DrawLine(trackPen, TrackLeft, mid, TrackRight, mid);
        var knobX = ValueToX(current);
        // When the range spans zero, the blue fill runs from the zero position to the knob, so
        // negative values fill leftward.
        var fillStart = minimum < 0 && maximum > 0 ? ValueToX(0) : TrackLeft;
        using (var fillPen = new Pen(Color.FromArgb(0, 122, 204), thickness))
            g.DrawLine(fillPen, fillStart, mid, knobX, mid);
        int r = Dpi.Dp(this, 6);
        using (var knobBrush = new SolidBrush(Color.Gainsboro))
            g.FillEllipse(knobBrush, knobX - r, mid - r, r * 2, r * 2);
        var valueRect = ValueRect;
        if (editing)
        {
            var box = new Rectangle(valueRect.X, valueRect.Y + Dpi.Dp(this, 3), valueRect.Width - Dpi.Dp(this, 1), valueRect.Height - Dpi.Dp(this, 6));
            // The blue box background marks that the whole number will be replaced. After the
            // first keystroke, a "|" caret is appended instead.
            using (var boxBrush = new SolidBrush(replaceOnType ? Color.FromArgb(0, 90, 158) : Color.FromArgb(37, 37, 38)))
                g.FillRectangle(boxBrush, box);
            using (var boxPen = new Pen(Color.FromArgb(0, 122, 204)))
                g.DrawRectangle(boxPen, box);
            TextRenderer.DrawText(g, replaceOnType ? editText : editText + "|", Font, valueRect, Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        else
            TextRenderer.DrawText(g, current + Suffix, Font, valueRect, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private int ValueToX(int va)
    {
        // This is the inverse of SetFromX, truncated to whole pixels.
        return TrackLeft + (int)((maximum == minimum ? 0f : (float)(va - minimum) / (maximum - minimum)) * TrackWidth);
    }
}
