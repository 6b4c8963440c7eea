/*
 * Shows a modal dark dialog listing the given devices by their Display text. It returns the device
 * at the chosen list index, or null when the dialog is cancelled or nothing is selected. List
 * indexes match the devices list because items are added in the same order.
 */
using SeldaFen.App.Services.Net;

namespace SeldaFen.App.Controls;

/// <summary>Hộp chọn một trong các thiết bị Wi-Fi dò được (chữ hiển thị: <see cref="WifiDevice.Display"/>).</summary>
public static class WifiDevicePicker
{
    /// <summary>Thiết bị được chọn, hoặc null khi huỷ.</summary>
    public static WifiDevice? Pick(IWin32Window owner, IReadOnlyList<WifiDevice> devices)
    {
        using var form = new Form
        {
            Text = "Chọn thiết bị Wi-Fi", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(320, 220),
            BackColor = Color.FromArgb(45, 45, 48), ForeColor = Color.Gainsboro,
        };
        var list = new ListBox
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false,
            BackColor = Color.FromArgb(37, 37, 38), ForeColor = Color.Gainsboro,
        };
        foreach (var d in devices) list.Items.Add(d.Display);
        // The first device is preselected so Enter works at once. An empty list leaves nothing
        // selected, and the result is then null.
        if (devices.Count > 0) list.SelectedIndex = 0;
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var ok = new Button { Text = "Chọn", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 122, 204), ForeColor = Color.White };
        var cancel = new Button { Text = "Huỷ", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
        // In a right-to-left flow, the first button added, Chọn, sits at the right edge.
        bottom.Controls.Add(ok);
        bottom.Controls.Add(cancel);
        // Setting DialogResult on a modal form closes it, so double-clicking an item acts like
        // pressing Chọn.
        list.DoubleClick += (_, _) => { if (list.SelectedIndex >= 0) form.DialogResult = DialogResult.OK; };
        form.Controls.Add(list);
        form.Controls.Add(bottom);
        // Enter presses Chọn and Escape presses Huỷ.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog(owner) == DialogResult.OK && list.SelectedIndex >= 0 ? devices[list.SelectedIndex] : null;
    }
}
