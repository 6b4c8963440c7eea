/*
 * Edits a copy of a 32-color palette in a borderless dialog and reports back the edited copy and
 * the selection the user ended on. The selection is either one solid cell of the 4x8 grid or the
 * A0/M0 mode. Grid clicks, the HSV picker, the system color dialog and the Random button write
 * into the copy, then call RefreshSelection so the preview and mode buttons follow. The
 * frame-count box and the smooth switch write into the copy as they change. The caller reads
 * Choice and EditedPalette after the dialog closes. OK, Cancel, the close button and Escape only
 * set DialogResult.
 */
using SeldaFen.App.Controls;
using SeldaFen.App.Services;

namespace SeldaFen.App.Forms;

/// <summary>Bảng Màu: 32 màu có thể sửa.</summary>
public sealed class ColorPaletteForm : Form
{
    private static readonly Color Surface = Color.FromArgb(28, 28, 30);
    private static readonly Color Accent = Color.FromArgb(0, 122, 204);

    /// <summary>
    /// Every edit in this dialog goes to this object, made with source.Clone() in the constructor;
    /// the caller gets it back through EditedPalette.
    /// </summary>
    private readonly ColorPalette edited;
    /// <summary>
    /// Current selection: Solid points at a grid cell by Row/Col, while the A0 and M0 buttons set
    /// Auto or Multi with row and column 0.
    /// </summary>
    private ColorSel choice;

    private readonly HsvColorPicker picker = new();
    private readonly DoubleBufferedPanel grid = new();
    private readonly Button randomBtn = new() { Text = "Random màu", FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(70, 60, 90) };
    private readonly DarkNumericBox changeBox = new() { Minimum = 1, Maximum = 600, Increment = 1, Value = 25 };
    private readonly DarkSwitch smoothSwitch = new();
    private readonly Button aBtn = new() { Text = "A0", FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
    private readonly Button mBtn = new() { Text = "M0", FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
    private readonly Panel preview = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly Label previewLabel = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

    public ColorPaletteForm(ColorPalette source, ColorSel initial)
    {
        edited = source.Clone();
        choice = initial;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Surface;
        ClientSize = Dpi.DpSize(this, 578, 244);
        // Lets the form see Escape in OnKeyDown even while a child control such as the number box
        // has focus.
        KeyPreview = true;
        KeyDown += OnKeyDown;

        // Order matters: edited and choice are already set, because BuildContent reads both to
        // seed the picker, frame box and switch. RefreshSelection runs last because it writes to
        // controls that BuildContent places.
        BuildChrome();
        BuildContent();
        RefreshSelection();
    }

    public ColorSel Choice => choice;

    public ColorPalette EditedPalette => edited;

    private void BuildChrome()
    {
        var title = new Panel { Dock = DockStyle.Top, Height = Dpi.Dp(this, 28), BackColor = Accent };
        var titleLabel = new Label
        {
            Text = "  Bảng Màu", Dock = DockStyle.Fill, ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold),
        };
        title.Controls.Add(titleLabel);
        var close = new Button { Text = "✕", Dock = DockStyle.Right, Width = Dpi.Dp(this, 36), FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(200, 50, 50) };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        title.Controls.Add(close);
        // Both the strip and its label start a drag, since the label fills the strip and would
        // otherwise swallow the mouse.
        title.MouseDown += StartDrag;
        titleLabel.MouseDown += StartDrag;
        Controls.Add(title);
    }

    private void BuildContent()
    {
        // Cột trái: picker HSV theo tỷ lệ 190x190.
        picker.Bounds = Dpi.DpRect(this, 14, 40, 190, 190);
        picker.Color = edited.Resolve(choice);
        picker.ColorChanged += OnPickerChanged;
        Controls.Add(picker);

        // Cột phải: lưới 4x8 (346x96), cách picker 14px.
        grid.Bounds = Dpi.DpRect(this, 218, 40, 346, 96);
        grid.Paint += OnGridPaint;
        grid.MouseDown += OnGridMouseDown;
        grid.MouseDoubleClick += OnGridDoubleClick;
        Controls.Add(grid);

        // Random màu.
        randomBtn.Bounds = Dpi.DpRect(this, 218, 144, 100, 26);
        randomBtn.FlatAppearance.BorderSize = 0;
        randomBtn.Click += OnRandomClick;
        Controls.Add(randomBtn);

        // Đổi sau (frames), cùng hàng với Random màu.
        changeBox.Bounds = Dpi.DpRect(this, 508, 144, 56, 24);
        // Keeps the stored frame count inside the box's 1–600 range. The handler on the next line
        // is attached only after this, so loading the value does not write it back.
        changeBox.Value = Math.Clamp(edited.ChangeFrames, 1, 600);
        changeBox.ValueChanged += (_, _) => edited.ChangeFrames = (int)changeBox.Value;
        Controls.Add(new Label { Text = "Đổi sau (frame)", Bounds = Dpi.DpRect(this, 404, 146, 96, 18), ForeColor = Color.Gainsboro });
        Controls.Add(changeBox);

        // Chuyển mềm công tắc ngay dưới trường chỉnh.
        smoothSwitch.Bounds = Dpi.DpRect(this, 522, 174, 42, 22);
        Controls.Add(new Label { Text = "Chuyển mềm", Bounds = Dpi.DpRect(this, 404, 176, 80, 20), ForeColor = Color.Gainsboro, TextAlign = ContentAlignment.MiddleLeft });
        smoothSwitch.BackColor = Surface;
        // The handler is attached after the initial state is set, so loading the palette's Smooth
        // flag does not count as an edit.
        smoothSwitch.SetCheckedSilent(edited.Smooth);
        smoothSwitch.CheckedChanged += v => edited.Smooth = v;
        Controls.Add(smoothSwitch);

        // Ô A0/M0 ngay dưới Random màu.
        aBtn.Bounds = Dpi.DpRect(this, 218, 174, 48, 26);
        aBtn.FlatAppearance.BorderSize = 0;
        // Switching mode redraws the grid so the white outline on the previously selected solid
        // cell disappears.
        aBtn.Click += (_, _) => { choice = new ColorSel(ColorSelKind.Auto, 0, 0); grid.Invalidate(); RefreshSelection(); };
        Controls.Add(aBtn);
        mBtn.Bounds = Dpi.DpRect(this, 270, 174, 48, 26);
        mBtn.FlatAppearance.BorderSize = 0;
        mBtn.Click += (_, _) => { choice = new ColorSel(ColorSelKind.Multi, 0, 0); grid.Invalidate(); RefreshSelection(); };
        Controls.Add(mBtn);

        // Ô xem trước: ngay dưới hai Button A0/M0.
        preview.Bounds = Dpi.DpRect(this, 218, 204, 100, 26);
        preview.Controls.Add(previewLabel);
        Controls.Add(preview);

        // OK / Thoát ngoài cùng bên phải, dưới công tắc.
        var ok = new Button { Text = "OK", Bounds = Dpi.DpRect(this, 404, 204, 76, 26), FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Accent };
        ok.FlatAppearance.BorderSize = 0;
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        Controls.Add(ok);
        var exit = new Button { Text = "Thoát", Bounds = Dpi.DpRect(this, 488, 204, 76, 26), FlatStyle = FlatStyle.Flat, ForeColor = Color.Gainsboro, BackColor = Color.FromArgb(60, 60, 64) };
        exit.FlatAppearance.BorderSize = 0;
        exit.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(exit);
    }

    // ---- Lưới 4x8 ----

    private float CellW => grid.Width / 8f;
    /// <summary>
    /// Cell size follows the grid's current pixel size; for example, a 346x96 grid gives cells of
    /// 43.25x24.
    /// </summary>
    private float CellH => grid.Height / 4f;

    private void OnGridPaint(object? s, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Surface);
        using var font = new Font(Font.FontFamily, 7.5f, FontStyle.Bold);
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 8; col++)
            {
                // Each cell is drawn one scaled pixel short in both directions, which leaves a
                // thin gap of background between neighbours.
                var cell = new RectangleF(col * CellW, row * CellH, CellW - Dpi.Dp(this, 1), CellH - Dpi.Dp(this, 1));
                var color = edited.Get(row, col);
                using (var brush = new SolidBrush(color)) g.FillRectangle(brush, cell);
                // BT.601 luma picks the label color. For example, white gives 255, which is above
                // 140, so the text is black; pure blue gives about 29, so the text is white.
                double luma = color.R * 0.299 + color.G * 0.587 + color.B * 0.114;
                TextRenderer.DrawText(g, $"C{row * 8 + col:D2}", font, Rectangle.Round(cell),
                    luma > 140 ? Color.Black : Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // The outline marks only a Solid selection; in Auto or Multi mode no cell is
                // outlined.
                if (choice.Kind == ColorSelKind.Solid && choice.Row == row && choice.Col == col)
                    using (var pen = new Pen(Color.White, 2)) g.DrawRectangle(pen, cell.X, cell.Y, cell.Width, cell.Height);
            }
        }
    }

    private (int row, int col)? GridHit(Point p)
    {
        // Truncation maps a pixel to its cell. For example, with 43.25x24 cells, the point (100,
        // 50) gives col 2 and row 2, so it hits C18.
        int col = (int)(p.X / CellW);
        int row = (int)(p.Y / CellH);
        if (row < 0 || row >= 4 || col < 0 || col >= 8) return null;
        return (row, col);
    }

    private void OnGridMouseDown(object? s, MouseEventArgs e)
    {
        var hit = GridHit(e.Location);
        // Clicks that map outside the 4x8 range leave the selection unchanged.
        if (hit is not (int row, int col)) return;
        choice = new ColorSel(ColorSelKind.Solid, row, col);
        picker.Color = edited.Get(row, col);
        grid.Invalidate();
        RefreshSelection();
    }

    private void OnPickerChanged(Color c)
    {
        // Màu từ picker luôn ghi vào ô đang chọn; nếu chưa chọn ô thì dùng C00.
        if (choice.Kind != ColorSelKind.Solid) choice = new ColorSel(ColorSelKind.Solid, 0, 0);
        edited.Set(choice.Row, choice.Col, c);
        grid.Invalidate();
        RefreshSelection();
    }

    private void OnGridDoubleClick(object? s, MouseEventArgs e)
    {
        var hit = GridHit(e.Location);
        if (hit is not (int row, int col)) return;
        // The dialog opens on the cell's current color, and only an OK result writes the new color
        // back and selects that cell.
        using var dialog = new ColorDialog { Color = edited.Get(row, col), FullOpen = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        edited.Set(row, col, dialog.Color);
        choice = new ColorSel(ColorSelKind.Solid, row, col);
        grid.Invalidate();
        RefreshSelection();
    }

    private void OnRandomClick(object? s, EventArgs e)
    {
        // Every one of the 32 cells gets a random hue at full saturation and value. The current
        // choice stays as it was, and RefreshSelection shows its new color.
        var rng = new Random();
        for (int row = 0; row < 4; row++)
            for (int col = 0; col < 8; col++)
                edited.Set(row, col, ColorPalette.Hsv(rng.NextDouble() * 360, 1, 1));
        grid.Invalidate();
        RefreshSelection();
    }

    // ---- Xem trước + chọn hiện tại ----

    private void RefreshSelection()
    {
        // Resolve turns the selection into a concrete color, so the preview also shows a color in
        // Auto and Multi mode.
        var c = edited.Resolve(choice);
        preview.BackColor = c;
        double luma = c.R * 0.299 + c.G * 0.587 + c.B * 0.114;
        previewLabel.ForeColor = luma > 140 ? Color.Black : Color.White;
        // The label shows the selection's own text, for example which cell or mode is active.
        previewLabel.Text = choice.ToString();
        aBtn.BackColor = choice.Kind == ColorSelKind.Auto ? Accent : Color.FromArgb(55, 55, 60);
        mBtn.BackColor = choice.Kind == ColorSelKind.Multi ? Accent : Color.FromArgb(55, 55, 60);
    }

    // ---- Viền + kéo + phím ----

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wp, nint lp);
    /// <summary>
    /// These are the Win32 message for a non-client left-button press and the caption hit-test
    /// code, used together in StartDrag.
    /// </summary>
    private const int WmNcLeftButtonDown = 0xA1;
    private const int HtCaption = 2;

    private void StartDrag(object? s, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        // Capture is released from the clicked control first. Then a caption press is posed to
        // Windows, so the system's own move loop drags this borderless form as if its title bar
        // were grabbed.
        SendMessage(Handle, WmNcLeftButtonDown, HtCaption, 0);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var p = new Pen(Color.FromArgb(70, 70, 76));
        // Width and height are reduced by 1 because DrawRectangle covers one pixel beyond its
        // size, so the border stays inside the client area.
        e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    private void OnKeyDown(object? s, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
    }

    private sealed class DoubleBufferedPanel : Panel
    {
        /// <summary>
        /// Double buffering stops the grid flickering, since every selection or color change
        /// invalidates and repaints all 32 cells.
        /// </summary>
        public DoubleBufferedPanel() { DoubleBuffered = true; }
    }
}
