/*
 * A modal dialog that splits a fixed port total into consecutive per-board ranges. The constructor
 * seeds rows in chunks of at most MaxPortsPerBoard. Every row add, remove or count change calls
 * UpdateAllocation, which renumbers captions, assigns each stripe its start port, recolors the
 * tally and enables or disables Export. While the form is open, an application-wide message filter
 * sends mouse-wheel input over the row list to the custom scroll bar. On Export, the rows are
 * copied into Boards, which the caller reads after a DialogResult of OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Icons;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;

namespace SeldaFen.App.Forms
{
    /// <summary>
    /// "Chia port theo board (Advanced)": the amount of ports is a FIXED total (set at open,
    /// never edited), split across mini boards however the user wants — rows are added (+) and
    /// removed freely, each with its own port count and named M1/M2/… by position. A color tally
    /// shows exactly allocated (green) → unallocated (yellow) → over-allocated (red) against the
    /// fixed total, and Export is DISABLED while allocated &gt; total.
    /// </summary>
    public sealed class frmAdvance : Form, IMessageFilter
    {
        /// <summary>
        /// Upper bound for one row, used by the seeding loop, the count boxes' Maximum and the add
        /// button's clamp.
        /// </summary>
        public const int MaxPortsPerBoard = 16;

        /// <summary>
        /// One mini-board row: its caption, how many ports, a stripe preview of those ports
        /// and a remove button.
        /// </summary>
        private sealed class BoardRow
        {
            public Label Caption = null!;
            public NumberBox CountBox = null!;
            public PortStripe Stripe = null!;
            public Button RemoveButton = null!;
            public Panel RowPanel = null!;
        }
        private FlowLayoutPanel _rows = null!;
        private Panel _canvas = null!;
        private MacScrollBar _vBar = null!;
        /// <summary>
        /// Always at least 1, because the constructor clamps it; no row edit changes it.
        /// </summary>
        private readonly int _total;
        private readonly List<BoardRow> _boardRows = new();
        /// <summary>
        /// Stays empty until Ok_Click fills it, so a cancelled dialog leaves Boards empty.
        /// </summary>
        private readonly List<BoardSplit> _boards = new();

        private IContainer? components;
        private Panel _center = null!;
        private Label _tally = null!;
        private Panel _bottom = null!;
        private Button _btnAdd = null!;
        private Button _ok = null!;
        private Button _btnCancel = null!;

        public List<BoardSplit> Boards => _boards;

        public frmAdvance() : this(8) { }
        public frmAdvance(int totalPorts)
        {
            // A total of 0 or a negative total becomes 1, so the seeding loop always creates at
            // least one row.
            _total = Math.Max(1, totalPorts);
            InitializeComponent();
            Dpi.ScaleDesigned(this);

            // In the designer, no handlers are wired and no rows are created.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

            _btnAdd.Click += AddBoard_Click;
            _ok.Click += Ok_Click;

            var (panel, rows, bar) = ControlTheme.CreateScrollableContainer(_center);
            _canvas = panel;
            _rows = rows;
            _vBar = bar;
            _rows.Padding = Dpi.DpPad(this, 8, 6, 8, 6); // breathing room around the rows
            AcceptButton = _ok;

            // Seed from the CURRENT port count (it's fixed — these rows only SPLIT it).
            int left = _total;
            // Seeding example: a total of 40 gives rows of 16, 16 and 8, so the split starts out
            // exactly allocated.
            while (left > 0) { int n = Math.Min(MaxPortsPerBoard, left); AddRow(n); left -= n; }
            UpdateAllocation();
        }

        /// <summary>The wheel must never scroll this dialog — the vertical list scrolls instead,
        /// wherever the pointer is inside it. Excluded: NumberBox counters — the wheel must reach them intact.</summary>
        private const int WM_MOUSEWHEEL = 0x020A;

        /// <summary>
        /// Takes a point in screen coordinates, which matches Cursor.Position.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point p);

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The filter sees every message in the application, so it is removed in OnFormClosed;
            // otherwise it would keep running after the dialog is gone.
            Application.AddMessageFilter(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Application.RemoveMessageFilter(this);
            base.OnFormClosed(e);
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_MOUSEWHEEL) return false;
            // The pointer position is used rather than the focused control, so the list scrolls
            // under the cursor even when focus is elsewhere.
            var c = Control.FromHandle(WindowFromPoint(Cursor.Position)); // control under the pointer
            if (c is null || !IsDescendantOf(c, _canvas)) return false;
            if (HasAncestor<NumberBox>(c)) return false; // counters keep wheel up/down
            // The high word of WParam holds the signed wheel delta; the short cast keeps its sign,
            // so one notch down gives -120.
            int d = (short)((long)m.WParam >> 16);
            _vBar.Wheel(d);
            // Returning true consumes the message, so no other control also handles this wheel
            // notch.
            return true;
        }

        private static bool IsDescendantOf(Control c, Control d)
        {
            // The loop checks c itself first, so the canvas counts as its own descendant.
            for (var p = c; p is not null; p = p.Parent) if (ReferenceEquals(p, d)) return true;
            return false;
        }

        private static bool HasAncestor<T>(Control c) where T : Control
        {
            for (var p = c; p is not null; p = p.Parent) if (p is T) return true;
            return false;
        }

        /// <summary>
        /// Never negative: with 20 ports total and 24 allocated, this returns 0.
        /// </summary>
        private int Unassigned() => Math.Max(0, _total - _boardRows.Sum(r => r.CountBox.Value));

        private void AddBoard_Click(object? sender, EventArgs e)
        {
            // With 20 ports total and 18 allocated, the new row gets 2. When nothing is left, the
            // clamp still gives 1, which pushes the tally into red.
            AddRow(Math.Clamp(Unassigned(), 1, MaxPortsPerBoard));
            UpdateAllocation();
        }

        private void AddRow(int n)
        {
            var row = new Panel { Width = Dpi.Dp(this, 480), Height = Dpi.Dp(this, 32), Margin = Dpi.DpPad(this, 2) };
            var tag = new Label { Text = "M", AutoSize = false, Width = Dpi.Dp(this, 36), Height = Dpi.Dp(this, 26), Location = Dpi.DpPoint(this, 2, 3), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, BackColor = Color.FromArgb(60, 60, 64), Font = new Font(Font, FontStyle.Bold) };
            // A Minimum of 1 means no board can have zero ports.
            var count = new NumberBox { Minimum = 1, Maximum = MaxPortsPerBoard, Value = Math.Clamp(n, 1, MaxPortsPerBoard), Location = Dpi.DpPoint(this, 44, 3), Size = Dpi.DpSize(this, 60, 26) };
            count.ValueChanged += (_, _) => UpdateAllocation();
            var stripe = new PortStripe { Location = Dpi.DpPoint(this, 112, 4) };
            // The X is placed from the stripe's actual width, so it depends on PortStripe's
            // default size.
            var del = new Button { Text = "✕", Width = Dpi.Dp(this, 26), Height = Dpi.Dp(this, 26), Location = new Point(Dpi.Dp(this, 112) + stripe.Width + Dpi.Dp(this, 6), Dpi.Dp(this, 3)) };
            StyleSmall(del);
            var boardRow = new BoardRow { Caption = tag, CountBox = count, Stripe = stripe, RemoveButton = del, RowPanel = row };
            // The last remaining row cannot be removed. UpdateAllocation runs after the row leaves
            // _boardRows, so the remaining rows are renumbered without it. The bold Font made for
            // the caption is disposed separately from the row.
            del.Click += (_, _) => { if (_boardRows.Count <= 1) return; _rows.Controls.Remove(row); _boardRows.Remove(boardRow); UpdateAllocation(); row.Dispose(); tag.Font.Dispose(); };
            row.Controls.Add(tag); row.Controls.Add(count); row.Controls.Add(stripe); row.Controls.Add(del);
            // Shrinks the row to end 4 dp past the remove button.
            row.Width = del.Right + Dpi.Dp(this, 4);
            _rows.Controls.Add(row);
            _boardRows.Add(boardRow);
        }

        private void UpdateAllocation()
        {
            // Renumber the rows and give each stripe its consecutive port range.
            int firstPort = 1;
            // Counts of 16 and 8 give M1 ports 1–16 and M2 ports 17–24.
            for (int i = 0; i < _boardRows.Count; i++)
            {
                var row = _boardRows[i];
                row.Caption.Text = $"M{i + 1}";
                row.Stripe.Start = firstPort;
                row.Stripe.Count = row.CountBox.Value;
                firstPort += row.CountBox.Value;
            }
            // Color tally (green exact / yellow unallocated / red over) + Export availability.
            int alloc = _boardRows.Sum(r => r.CountBox.Value);
            int left = _total - alloc;
            // Both under- and over-allocation show the gap as a positive number; only the color
            // set below tells them apart.
            _tally.Text = left == 0 ? $"{alloc}/{_total} Cổng" : left > 0 ? $"{alloc}/{_total} Cổng — ({left})" : $"{alloc}/{_total} Cổng — ({-left})";
            _tally.ForeColor = left == 0 ? Color.FromArgb(120, 220, 120) : left < 0 ? Color.FromArgb(235, 120, 120) : Color.FromArgb(240, 200, 90);
            // Under-allocation still allows Export; only a total above _total blocks it.
            bool allInRange = alloc <= _total;
            _ok.Enabled = allInRange;       // can't export alloc > actual ports (the whole point)
            _ok.BackColor = allInRange ? ControlTheme.AccentColor : Color.FromArgb(70, 70, 74);
        }

        private void Ok_Click(object? sender, EventArgs e)
        {
            // Repeats the over-allocation check before the result is built.
            if (_boardRows.Sum(r => r.CountBox.Value) > _total)
            {
                MessageBox.Show(this, $"Số cổng thực tế nhiều hơn số cổng trên MAP ({_total}). Hãy giảm bớt.", "Chia port",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Boards is rebuilt from scratch, so each name matches the row's current position.
            _boards.Clear();
            for (int i = 0; i < _boardRows.Count; i++) _boards.Add(new BoardSplit { Name = $"M{i + 1}", PortCount = _boardRows[i].CountBox.Value });
            DialogResult = DialogResult.OK; Close();
        }

        private static void StyleSmall(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = ControlTheme.SeparatorColor;
            b.BackColor = Color.FromArgb(60, 60, 64);
            b.ForeColor = ControlTheme.TextColor;
            b.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// All sizes here are at design scale. AutoScaleMode is None, so the constructor's
        /// Dpi.ScaleDesigned call right after this is the only scaling step.
        /// </summary>
        private void InitializeComponent()
        {
            _center = new Panel();
            _tally = new Label();
            _bottom = new Panel();
            _btnAdd = new Button();
            _ok = new Button();
            _btnCancel = new Button();
            _bottom.SuspendLayout();
            SuspendLayout();
            //
            // center
            //
            _center.BackColor = Color.FromArgb(30, 30, 30);
            _center.Dock = DockStyle.Fill;
            _center.Location = new Point(0, 72);
            _center.Name = "center";
            _center.Size = new Size(520, 292);
            _center.TabIndex = 1;
            //
            // _tally
            //
            _tally.Dock = DockStyle.Top;
            _tally.Location = new Point(0, 44);
            _tally.Name = "_tally";
            _tally.Padding = new Padding(12, 0, 0, 0);
            _tally.Size = new Size(520, 28);
            _tally.TabIndex = 2;
            _tally.TextAlign = ContentAlignment.MiddleLeft;
            //
            // bottom
            //
            _bottom.Controls.Add(_btnAdd);
            _bottom.Controls.Add(_ok);
            _bottom.Controls.Add(_btnCancel);
            _bottom.Dock = DockStyle.Bottom;
            _bottom.Location = new Point(0, 364);
            _bottom.Name = "bottom";
            _bottom.Size = new Size(520, 56);
            _bottom.TabIndex = 3;
            //
            // btnAdd
            //
            _btnAdd.BackColor = Color.FromArgb(60, 60, 64);
            _btnAdd.Cursor = Cursors.Hand;
            _btnAdd.FlatAppearance.BorderColor = Color.FromArgb(63, 63, 70);
            _btnAdd.FlatStyle = FlatStyle.Flat;
            _btnAdd.ForeColor = Color.Gainsboro;
            _btnAdd.Location = new Point(12, 6);
            _btnAdd.Name = "btnAdd";
            _btnAdd.Size = new Size(120, 30);
            _btnAdd.TabIndex = 0;
            _btnAdd.Text = "+ Thêm mạch";
            _btnAdd.UseVisualStyleBackColor = false;
            //
            // _ok
            //
            _ok.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _ok.BackColor = Color.FromArgb(0, 122, 204);
            _ok.Cursor = Cursors.Hand;
            _ok.FlatAppearance.BorderColor = Color.FromArgb(63, 63, 70);
            _ok.FlatStyle = FlatStyle.Flat;
            _ok.ForeColor = Color.White;
            _ok.Location = new Point(418, 6);
            _ok.Name = "_ok";
            _ok.Size = new Size(90, 30);
            _ok.TabIndex = 1;
            _ok.Text = "Xuất";
            _ok.UseVisualStyleBackColor = false;
            //
            // btnCancel
            //
            _btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnCancel.BackColor = Color.FromArgb(60, 60, 64);
            _btnCancel.Cursor = Cursors.Hand;
            _btnCancel.DialogResult = DialogResult.Cancel;
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(63, 63, 70);
            _btnCancel.FlatStyle = FlatStyle.Flat;
            _btnCancel.ForeColor = Color.Gainsboro;
            _btnCancel.Location = new Point(322, 6);
            _btnCancel.Name = "btnCancel";
            _btnCancel.Size = new Size(90, 30);
            _btnCancel.TabIndex = 2;
            _btnCancel.Text = "Huỷ";
            _btnCancel.UseVisualStyleBackColor = false;
            //
            // frmAdvance
            //
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(45, 45, 48);
            CancelButton = _btnCancel;
            ClientSize = new Size(520, 420);
            Controls.Add(_center);
            Controls.Add(_tally);
            Controls.Add(_bottom);
            ForeColor = Color.Gainsboro;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "frmAdvance";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Chia port theo board (Advanced)";
            _bottom.ResumeLayout(false);
            ResumeLayout(false);
        }

        public sealed class BoardSplit
        {
            /// <summary>
            /// Taken from a count box, so it always lies in 1..MaxPortsPerBoard.
            /// </summary>
            public int PortCount;
            public string Name = "";
        }
    }
}
