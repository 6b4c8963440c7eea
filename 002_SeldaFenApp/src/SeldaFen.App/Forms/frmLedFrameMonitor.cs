/*
 * Shows a single monitor window for LED frame snapshots published on a diagnostics bus. The bus
 * handler only stores the newest snapshot in a locked slot. A 200 ms UI timer drains that slot and
 * rebuilds the view: a summary line, one owner-drawn tab per port, each with its own grid, and a
 * footer. Subscribing and the timer start on Load and are torn down on FormClosed, so frames
 * arrive only while the window is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SeldaFen.App.Forms;

/// <summary>
/// Màn hình nội bộ để tester kiểm tra dữ liệu frame LED theo từng port.
/// </summary>
public sealed class frmLedFrameMonitor : Form
{
    /// <summary>
    /// Caps the rows built per port, since every LED becomes a grid row on each refresh; larger
    /// ports show only their first 2,000 LEDs and the footer reports the cap.
    /// </summary>
    private const int MaxLedRowsPerPort = 2_000;

    /// <summary>
    /// Shared window reused by ShowMonitor; it is reset to null on close, and a disposed instance
    /// is also replaced.
    /// </summary>
    private static frmLedFrameMonitor? _instance;

    /// <summary>
    /// Calling this again while the window exists does not open a second one; it shows, restores
    /// and activates the existing window instead.
    /// </summary>
    public static void ShowMonitor()
    {
        if (_instance == null || _instance.IsDisposed)
            _instance = new frmLedFrameMonitor();

        if (!_instance.Visible)
            _instance.Show();

        if (_instance.WindowState == FormWindowState.Minimized)
            _instance.WindowState = FormWindowState.Normal;

        _instance.Activate();
    }

    private readonly TableLayoutPanel _root = new();
    private readonly Label _summary = new();
    private readonly Label _footerNote = new();
    private readonly TabControl _ports = new();
    private readonly List<DataGridView> _grids = new();
    /// <summary>
    /// At 200 ms the grids are rebuilt at most five times a second, however often frames are
    /// published.
    /// </summary>
    private readonly System.Windows.Forms.Timer _drainTimer = new() { Interval = 200 };
    private readonly object _pendingLock = new();
    /// <summary>
    /// Latest-wins slot: a newer snapshot overwrites one not yet drained, so intermediate frames
    /// are dropped rather than queued.
    /// </summary>
    private SeldaFen.App.Services.Diagnostics.LedFrameSnapshot? _pending;

    public frmLedFrameMonitor()
    {
        Text = "Test dữ liệu frame LED";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = SeldaFen.App.Services.Dpi.DpSize(this, 940, 600);
        BackColor = Color.FromArgb(28, 28, 30);

        BuildShell();
        BuildSummary();
        BuildPortTabs();
        BuildFooter();

        _drainTimer.Tick += (_, _) => DrainPending();
        // Subscribing on Load rather than in the constructor keeps frames from collecting before
        // the window is shown.
        Load += (_, _) =>
        {
            SeldaFen.App.Services.Diagnostics.LedFrameDebugBus.FramePublished += OnFramePublished;
            _drainTimer.Start();
        };
        FormClosed += (_, _) =>
        {
            _drainTimer.Stop();
            // Unsubscribing releases the static bus's reference to this form, so a closed window
            // stops receiving frames.
            SeldaFen.App.Services.Diagnostics.LedFrameDebugBus.FramePublished -= OnFramePublished;
            // The identity check keeps a closing older window from clearing a newer instance that
            // ShowMonitor already created.
            if (ReferenceEquals(_instance, this))
                _instance = null;
        };
    }

    private void BuildShell()
    {
        _root.Dock = DockStyle.Fill;
        _root.Margin = Padding.Empty;
        _root.Padding = Padding.Empty;
        _root.ColumnCount = 1;
        _root.RowCount = 3;
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Row 0 is a fixed 48 px summary, row 1 takes the remaining height for the port tabs, and
        // row 2 is a fixed 28 px footer.
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        Controls.Add(_root);
    }

    private void BuildSummary()
    {
        _summary.Dock = DockStyle.Fill;
        _summary.Margin = Padding.Empty;
        _summary.Padding = SeldaFen.App.Services.Dpi.DpPad(this, 12, 0, 12, 0);
        _summary.ForeColor = Color.Gainsboro;
        _summary.BackColor = Color.FromArgb(37, 37, 38);
        _summary.Font = new Font(Font.FontFamily, 9f, FontStyle.Bold);
        _summary.TextAlign = ContentAlignment.MiddleLeft;
        _summary.Text = "Chưa có frame.";
        _root.Controls.Add(_summary, 0, 0);
    }

    private void BuildPortTabs()
    {
        _ports.Dock = DockStyle.Fill;
        _ports.Margin = Padding.Empty;
        // Owner drawing is needed so DrawPortTab can paint the dark theme; the blue fill marks the
        // selected tab.
        _ports.DrawMode = TabDrawMode.OwnerDrawFixed;
        _ports.Padding = SeldaFen.App.Services.Dpi.DpPoint(this, 16, 4);
        _ports.DrawItem += DrawPortTab;
        _root.Controls.Add(_ports, 0, 1);
    }

    private void DrawPortTab(object? sender, DrawItemEventArgs e)
    {
        bool selected = e.Index == _ports.SelectedIndex;
        using var back = new SolidBrush(selected
            ? Color.FromArgb(0, 122, 204)
            : Color.FromArgb(45, 45, 48));
        e.Graphics.FillRectangle(back, e.Bounds);
        TextRenderer.DrawText(
            e.Graphics,
            _ports.TabPages[e.Index].Text,
            _ports.Font,
            e.Bounds,
            selected ? Color.White : Color.Gainsboro,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private DataGridView BuildLedGrid()
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            BackgroundColor = Color.FromArgb(28, 28, 30),
            BorderStyle = BorderStyle.None,
            GridColor = Color.FromArgb(63, 63, 70),
            EnableHeadersVisualStyles = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersDefaultCellStyle =
            {
                BackColor = Color.FromArgb(45, 45, 48),
                ForeColor = Color.Gainsboro,
                SelectionBackColor = Color.FromArgb(45, 45, 48)
            },
            DefaultCellStyle =
            {
                BackColor = Color.FromArgb(32, 32, 34),
                ForeColor = Color.Gainsboro,
                SelectionBackColor = Color.FromArgb(0, 122, 204),
                SelectionForeColor = Color.White
            }
        };
        grid.Columns.Add(Column("LED", 72));
        grid.Columns.Add(Column("Wire HEX", 120));
        grid.Columns.Add(Column("RGB", 130));
        grid.Columns.Add(Column("Color", 90));
        grid.Columns.Add(Column("LED Type", 110));
        return grid;
    }

    /// <summary>
    /// Adds or removes pages at the end until the tab count equals the port count, keeping _grids
    /// index-aligned with TabPages. For example, three tabs and a one-port snapshot leave only the
    /// first tab.
    /// </summary>
    private void EnsurePortTabs(int count)
    {
        while (_ports.TabPages.Count < count)
        {
            var grid = BuildLedGrid();
            var page = new TabPage
            {
                BackColor = Color.FromArgb(28, 28, 30),
                Padding = new Padding(0)
            };
            page.Controls.Add(grid);
            _ports.TabPages.Add(page);
            _grids.Add(grid);
        }

        while (_ports.TabPages.Count > count)
        {
            _ports.TabPages.RemoveAt(_ports.TabPages.Count - 1);
            _grids.RemoveAt(_grids.Count - 1);
        }
    }

    private void BuildFooter()
    {
        _footerNote.Dock = DockStyle.Fill;
        _footerNote.Margin = Padding.Empty;
        _footerNote.Padding = SeldaFen.App.Services.Dpi.DpPad(this, 12, 0, 12, 0);
        _footerNote.ForeColor = Color.Silver;
        _footerNote.BackColor = Color.FromArgb(37, 37, 38);
        _footerNote.TextAlign = ContentAlignment.MiddleLeft;
        _root.Controls.Add(_footerNote, 0, 2);
    }

    private static DataGridViewTextBoxColumn Column(string header, int width) => new()
    {
        HeaderText = header,
        Width = width,
        SortMode = DataGridViewColumnSortMode.NotSortable
    };

    /// <summary>
    /// Only swaps the stored reference and touches no controls; all UI work waits for the timer.
    /// </summary>
    private void OnFramePublished(SeldaFen.App.Services.Diagnostics.LedFrameSnapshot snapshot)
    {
        lock (_pendingLock)
            _pending = snapshot;
    }

    private void DrainPending()
    {
        SeldaFen.App.Services.Diagnostics.LedFrameSnapshot? snapshot;
        // The slot is taken and cleared under the lock, and the slow grid rebuild runs outside it
        // so the publisher is never blocked.
        lock (_pendingLock)
        {
            snapshot = _pending;
            _pending = null;
        }
        if (snapshot == null)
            return;

        ApplySnapshot(snapshot);
    }

    private void ApplySnapshot(SeldaFen.App.Services.Diagnostics.LedFrameSnapshot snapshot)
    {
        // FrameIndex is zero-based and shown one-based, so index 0 of 120 frames reads "Frame:
        // 1/120".
        _summary.Text =
            $"Nguồn: {snapshot.Source}   Scene: {snapshot.SceneName}   " +
            $"Frame: {snapshot.FrameIndex + 1}/{snapshot.FrameCount}   " +
            $"LED: {snapshot.LedCount:N0}   Bytes/frame: {snapshot.TotalBytes:N0}   " +
            snapshot.Timestamp.ToString("HH:mm:ss.fff");

        // Resizes the tabs first, so the loop below can index _grids and TabPages by port
        // position.
        EnsurePortTabs(snapshot.Ports.Count);

        bool truncated = false;
        for (int p = 0; p < snapshot.Ports.Count; p++)
        {
            var port = snapshot.Ports[p];
            string order = port.ColorOrder.ToString().ToUpperInvariant();
            _ports.TabPages[p].Text =
                $"Port {port.PortId}  ·  {port.LedCount:N0} LED  ·  {order}";

            var grid = _grids[p];
            grid.SuspendLayout();
            // Each refresh clears and refills the rows. Suspending layout around this avoids
            // relayout after every added row.
            grid.Rows.Clear();
            int rows = Math.Min(port.LedCount, MaxLedRowsPerPort);
            for (int i = 0; i < rows; i++)
            {
                // Each LED occupies three consecutive wire bytes, so LED 5 (i = 4) reads bytes 12,
                // 13 and 14 in wire order.
                int b = i * 3;
                byte b0 = port.Bytes[b];
                byte b1 = port.Bytes[b + 1];
                byte b2 = port.Bytes[b + 2];
                Color realColor = DecodeRealColor(b0, b1, b2, port.ColorOrder);
                // The colour cell is added empty and filled afterwards, because its back colour,
                // text colour and hex value are set through that cell's own style.
                int row = grid.Rows.Add(
                    i + 1,
                    $"{b0:X2} {b1:X2} {b2:X2}",
                    $"{realColor.R}, {realColor.G}, {realColor.B}",
                    "",
                    SeldaFen.Core.Models.LedTypeNames.Display(port.LedType));

                var cell = grid.Rows[row].Cells[3];
                cell.Style.BackColor = realColor;
                cell.Style.ForeColor = TextColor(realColor);
                cell.Value = $"#{realColor.R:X2}{realColor.G:X2}{realColor.B:X2}";
            }
            grid.ResumeLayout();

            // One flag covers all ports, so a single footer message appears if any port exceeds
            // the cap.
            if (port.LedCount > MaxLedRowsPerPort)
                truncated = true;
        }

        _footerNote.Text = truncated
            ? $"Mỗi port hiển thị tối đa {MaxLedRowsPerPort:N0} LED. Tổng {snapshot.LedCount:N0} LED, {snapshot.Ports.Count} port."
            : $"Tổng {snapshot.LedCount:N0} LED, {snapshot.Ports.Count} port.";
    }

    /// <summary>
    /// The order says which channel each wire byte carries. With GRB and bytes 10 20 30 the result
    /// is R=20, G=10, B=30. Orders not listed are read as RGB.
    /// </summary>
    private static Color DecodeRealColor(byte b0, byte b1, byte b2,
        SeldaFen.Core.Models.ColorOrder order) => order switch
    {
        SeldaFen.Core.Models.ColorOrder.RGB => Color.FromArgb(b0, b1, b2),
        SeldaFen.Core.Models.ColorOrder.RBG => Color.FromArgb(b0, b2, b1),
        SeldaFen.Core.Models.ColorOrder.GRB => Color.FromArgb(b1, b0, b2),
        SeldaFen.Core.Models.ColorOrder.BRG => Color.FromArgb(b1, b2, b0),
        SeldaFen.Core.Models.ColorOrder.GBR => Color.FromArgb(b2, b0, b1),
        SeldaFen.Core.Models.ColorOrder.BGR => Color.FromArgb(b2, b1, b0),
        _ => Color.FromArgb(b0, b1, b2)
    };

    private static Color TextColor(Color c)
    {
        // Integer weighted luminance: pure red (255,0,0) gives 76245/1000 = 76, which gets white
        // text. Yellow (255,255,0) gives 225930/1000 = 225, which gets black text.
        int luminance = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
        return luminance > 145 ? Color.Black : Color.White;
    }
}
