/*
 * Borderless dialog that edits one output port: a number from 1 to 99999, an LED type and a colour
 * order. The constructor fills both dropdowns in the same order as their backing lists, so the
 * read-back properties map SelectedIndex straight to TypeValues and ColorOrders.All. OK, Cancel,
 * Escape and the title bar's X button each set DialogResult and close the form; the caller then
 * reads PortId, LedType and ColorOrder. Because the system frame is removed, the form draws its
 * own title bar and border and handles dragging itself.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;
using SeldaFen.Core.Models;

namespace SeldaFen.App.Forms;

public sealed class PortEditorForm : Form
{
    private readonly DarkNumericBox _port;
    private readonly MobileDropdown _type;
    private readonly MobileDropdown _order;
    private static readonly Color Back = Color.FromArgb(28, 28, 30);
    private static readonly Color Title = Color.FromArgb(0, 122, 204);
    private static readonly Color BlueButton = Color.FromArgb(0, 122, 204);
    /// <summary>
    /// Cached once at type load; dropdown position i corresponds to TypeValues[i], and LedType
    /// relies on that mapping.
    /// </summary>
    private static readonly LedTypes[] TypeValues = Enum.GetValues<LedTypes>();

    public int PortId => (int)_port.Value;
    public LedTypes LedType => TypeValues[_type.SelectedIndex];
    /// <summary>
    /// Position i in the order dropdown is ColorOrders.All[i], which mirrors the constructor's fill
    /// loop.
    /// </summary>
    public ColorOrder ColorOrder => ColorOrders.All[_order.SelectedIndex];

    public PortEditorForm(int portId, LedTypes ledType, ColorOrder colorOrder)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        BackColor = Back;
        ClientSize = Dpi.DpSize(this, 392, 176);
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        Controls.Add(TitleBar());
        // Out-of-range port numbers are clamped before assignment, so 0 becomes 1 and 120000
        // becomes 99999.
        _port = new DarkNumericBox { Bounds = Dpi.DpRect(this, 118, 50, 86, 24), Minimum = 1, Maximum = 99999, Increment = 1, Value = Math.Clamp(portId, 1, 99999) };
        _type = new MobileDropdown { Bounds = Dpi.DpRect(this, 118, 81, 104, 26) };
        foreach (var item in TypeValues) _type.Items.Add(item.ToString());
        // Array.IndexOf returns -1 for a type that is not in the list, and Math.Max turns that
        // into the first entry.
        _type.SelectedIndex = Math.Max(0, Array.IndexOf(TypeValues, ledType));
        _order = new MobileDropdown { Bounds = Dpi.DpRect(this, 118, 113, 220, 26) };
        foreach (var item in ColorOrders.All) _order.Items.Add(ColorOrders.Display(item));
        _order.SelectedIndex = OrderIndex(colorOrder);
        Controls.AddRange(new Control[] { Label("Cổng số", 16, 51), _port, Label("Loại LED", 16, 83), _type, Label("Thứ tự màu", 16, 115), _order });
        var ok = Button("OK", BlueButton, Color.White); ok.Bounds = Dpi.DpRect(this, 224, 144, 72, 26); ok.Click += Ok; Controls.Add(ok);
        var cancel = Button("Thoát", Color.FromArgb(60, 60, 64), Color.Gainsboro); cancel.Bounds = Dpi.DpRect(this, 304, 144, 72, 26); cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(cancel);
        // AcceptButton lets Enter trigger Ok, while CancelButton and the Escape handler both
        // cancel.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private Panel TitleBar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = Dpi.Dp(this, 28), BackColor = Title };
        var label = new Label { Text = "  Thuộc tính cổng", Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold) };
        bar.Controls.Add(label);
        var close = new Button { Text = "X", Dock = DockStyle.Right, Width = Dpi.Dp(this, 36), FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(200, 50, 50), TabStop = false };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        bar.Controls.Add(close);
        // Both the bar and the label that fills it start a drag, because the label covers most of
        // the bar's area.
        bar.MouseDown += DragWindow;
        label.MouseDown += DragWindow;
        return bar;
    }

    private Label Label(string text, int x, int y) => new()
    {
        Text = text,
        Bounds = Dpi.DpRect(this, x, y, 96, 22),
        AutoSize = false,
        ForeColor = Color.Gainsboro,
        TextAlign = ContentAlignment.MiddleLeft
    };

    private static Button Button(string text, Color back, Color fore) => new()
    {
        Text = text,
        FlatStyle = FlatStyle.Flat,
        BackColor = back,
        ForeColor = fore,
        UseVisualStyleBackColor = false,
        FlatAppearance = { BorderSize = 0 }
    };

    /// <summary>
    /// Searches linearly by equality; a value not found in ColorOrders.All selects index 0,
    /// matching the fallback used for the type.
    /// </summary>
    private static int OrderIndex(ColorOrder order)
    {
        for (int i = 0; i < ColorOrders.All.Count; i++)
        {
            if (ColorOrders.All[i] == order) return i;
        }
        return 0;
    }

    private void Ok(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.OK;
        Close();
    }

    private void DragWindow(object? sender, MouseEventArgs e)
    {
        // Only left-button presses continue; mouse capture is released before the message is sent
        // to this form's own handle.
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, 161, (IntPtr)2, IntPtr.Zero);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Color.FromArgb(70, 70, 76));
        // Subtracting one from the width and height keeps the right and bottom edges of the
        // one-pixel frame inside the client area.
        e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
