/*
 * Lets the user pick an .mqd file, shows a summary of it and the USB board's state, then writes
 * the file to the board's memory chip. A file is accepted only when its summary can be read, and
 * the bytes are then kept in _mqd. _cts is non-null exactly while a flash runs; IsBusy, the
 * buttons and the close logic all depend on it. StartFlash pauses the USB watcher and runs the
 * static Flash on the thread pool. Flash opens the link, brings the board out of bootloader if
 * needed, converts the file to a playlist image sized to the real chip, and downloads it. A close
 * request during a flash cancels it and closes the form once the flash has stopped.
 */
using Icons;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;
using SeldaFen.App.Services.Export;
using SeldaFen.App.Services.Usb;

namespace SeldaFen.Trans6;

/// <summary>
/// "Nạp dữ liệu từ file": chọn file .mqd, xem tóm tắt, rồi nạp xuống chip nhớ của mạch qua USB
/// (đổi sang ảnh playlist theo dung lượng chip thật, các bước như khi nạp từ frmExport).
/// </summary>
public sealed class frmTrans6 : Form
{
    private readonly Label _lblFile = new(), _lblSummary = new(), _lblBoard = new(), _lblStatus = new();
    private readonly Button _btnPick = new(), _btnFlash = new(), _btnClose = new();
    private readonly DarkProgressBar _progress = new();
    private readonly UsbDeviceWatcher _watcher = new(AppSettings.UsbVid, AppSettings.UsbPid, 1000);
    private readonly string? _startPath;
    /// <summary>
    /// Non-null only when the last file loaded was parsed successfully; the flash button depends on
    /// this field.
    /// </summary>
    private byte[]? _mqd;
    /// <summary>
    /// Non-null exactly while a flash is in progress; it is cleared in StartFlash's finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set when the user tries to close during a flash, so StartFlash closes the form after it
    /// finishes cleaning up.
    /// </summary>
    private bool _closeWhenDone;

    public frmTrans6(string? path, string title)
    {
        _startPath = path;
        Text = title;
        InitializeComponent();
        Dpi.ScaleDesigned(this);

        _btnPick.Click += (_, _) => PickFile();
        _btnFlash.Click += (_, _) => StartFlash();
        // While a flash runs, the close button works as Cancel, matching the caption set in
        // UpdateButtons.
        _btnClose.Click += (_, _) => { if (_cts != null) _cts.Cancel(); else Close(); };
        _watcher.PresenceChanged += _ => ShowBoard();
        // The watcher start and the file prompt wait until Shown, so the file dialog opens over a
        // visible form. Without a start path, the picker opens straight away.
        Shown += (_, _) =>
        {
            _watcher.Start();
            ShowBoard();
            if (_startPath == null) PickFile();
            else LoadFile(_startPath);
        };
        FormClosed += (_, _) => _watcher.Dispose();
    }

    /// <summary>Đang nạp xuống mạch.</summary>
    public bool IsBusy => _cts != null;

    private void PickFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Chọn file dữ liệu LED (.mqd)",
            Filter = "Dữ liệu LED (*.mqd)|*.mqd|Tất cả (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) LoadFile(dlg.FileName);
    }

    /// <summary>Đọc file .mqd và hiện tóm tắt; file hỏng thì báo lỗi, không cho nạp.</summary>
    public void LoadFile(string path)
    {
        // _mqd is cleared first so that a file that fails to read disables flashing instead of
        // leaving the previous file's bytes ready to flash.
        _mqd = null;
        _lblFile.Text = Path.GetFileName(path);
        _progress.Value = 0;
        try
        {
            var bytes = File.ReadAllBytes(path);
            var s = MqdConverter.ReadSummary(bytes);
            // Each entry goes through Line, which pads the label so the colons line up in the
            // monospace font. BoardIndex is zero-based, so 0 is shown as board 1.
            _lblSummary.Text =
                Line("Kích thước", $"{bytes.Length / 1024.0:N1} KB") +
                Line("Số hoạt cảnh", s.SceneCount.ToString()) +
                Line("Số cổng LED", s.PortCount.ToString()) +
                Line("LED/cổng", s.LedsPerPort.ToString()) +
                Line("Khung hình", $"{s.FrameDelayMs} ms ({s.Fps:0.#} fps)") +
                Line("Tổng số khung", s.TotalFrames.ToString("N0")) +
                Line("Thời lượng", s.DurationText) +
                Line("Dữ liệu chạy", $"{s.DataBytes / 1024.0:N1} KB") +
                Line("Nhạc", s.HasMusic ? "có" : "không") +
                Line("Mạch số", (s.BoardIndex + 1).ToString());
            _mqd = bytes;
            SetStatus("File hợp lệ — cắm mạch qua USB rồi bấm \"Nạp xuống mạch\".", Color.Gainsboro);
        }
        catch (Exception ex)
        {
            _lblSummary.Text = "";
            SetStatus("Không đọc được file .mqd:\n" + ex.Message, Color.IndianRed);
        }
        UpdateButtons();
    }

    /// <summary>Trạng thái mạch USB (tên, phiên bản FW) theo watcher.</summary>
    private void ShowBoard()
    {
        // This is skipped during a flash so the board query does not open the device while the
        // flash holds the link.
        if (IsBusy) return;
        if (!_watcher.IsPresent)
        {
            _lblBoard.Text = "Mạch: chưa cắm USB";
            UpdateButtons();
            return;
        }
        // Each query opens its own short-lived link, which is disposed when the method ends. Any
        // failure is shown in the label instead of being thrown.
        using var link = new SeldaFenUsbLink();
        try
        {
            link.Open(AppSettings.UsbVid, AppSettings.UsbPid, (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
            var info = link.GetInfo(2000);
            _lblBoard.Text = $"Mạch: {info.Name}  ·  {info.Ports} cổng  ·  " +
                             (info.IsBootloader ? "BOOTLOADER" : "FW " + info.FwVersionText);
        }
        catch (Exception ex)
        {
            _lblBoard.Text = "Mạch: không đọc được (" + ex.Message + ")";
        }
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        _btnPick.Enabled = !IsBusy;
        // Flashing is possible only when nothing is running, a valid file is loaded, and the
        // watcher sees the board.
        _btnFlash.Enabled = !IsBusy && _mqd != null && _watcher.IsPresent;
        _btnFlash.BackColor = _btnFlash.Enabled ? Color.FromArgb(40, 110, 200) : Color.FromArgb(55, 55, 58);
        _btnClose.Text = IsBusy ? "Huỷ" : "Đóng";
    }

    private void SetStatus(string text, Color color)
    {
        _lblStatus.Text = text;
        _lblStatus.ForeColor = color;
    }

    /// <summary>
    /// This is an async void click handler. Every exception from Flash is caught here and shown in
    /// the status line, so none escapes to the message loop.
    /// </summary>
    private async void StartFlash()
    {
        // This guard stops a second flash from starting while one is already running.
        if (_mqd == null || IsBusy) return;
        // A local copy is taken so that a LoadFile call during the flash cannot change the bytes
        // being written.
        var mqd = _mqd;
        _cts = new CancellationTokenSource();
        // The watcher is paused for the whole flash and resumed in the finally block on every
        // outcome.
        _watcher.Pause();
        UpdateButtons();
        _progress.Value = 0;
        SetStatus("Đang mở mạch…", Color.Gainsboro);
        // Flash calls this on a thread-pool thread, so the UI update is posted to the form's
        // thread.
        void Report(int pct, string msg) => BeginInvoke(new Action(() =>
        {
            _progress.Value = Math.Clamp(pct, 0, 100);
            SetStatus(msg, Color.Gainsboro);
        }));
        var token = _cts.Token;
        try
        {
            // The link is created, used and disposed entirely inside the thread-pool task.
            int scenes = await Task.Run(() =>
            {
                using var link = new SeldaFenUsbLink();
                return Flash(link, mqd, Report, token);
            });
            _progress.Value = 100;
            SetStatus($"Đã nạp {scenes} hoạt cảnh xuống chip nhớ.\nMạch sẽ chạy chương trình mới ngay (không cần rút USB).", Color.LightGreen);
            SoundEffects.PlaySendOk();
        }
        catch (OperationCanceledException)
        {
            _progress.Value = 0;
            SetStatus("Đã huỷ. Dữ liệu trên chip nhớ chưa hoàn chỉnh — hãy nạp lại.", Color.Orange);
        }
        catch (Exception ex)
        {
            SetStatus("Nạp lỗi:\n" + ex.Message, Color.IndianRed);
            SoundEffects.PlayFail();
        }
        finally
        {
            // _cts must be null before UpdateButtons and before the _closeWhenDone check;
            // otherwise the form would still look busy and would refuse to close.
            _cts.Dispose();
            _cts = null;
            UpdateButtons();
            _watcher.Resume();
        }
        // By this point _cts is null, so OnFormClosing lets this Close through.
        if (_closeWhenDone) Close();
    }

    /// <summary>
    /// Nạp file .mqd xuống chip nhớ của mạch: mở USB, mạch kẹt bootloader thì cho chạy chương trình chính,
    /// đổi .mqd sang ảnh playlist theo dung lượng chip rồi ghi (kèm header). Trả về số hoạt cảnh đã nạp.
    /// </summary>
    public static int Flash(SeldaFenUsbLink link, byte[] mqd, Action<int, string>? progress, CancellationToken cancel)
    {
        // The file is parsed before USB is touched, so a broken file fails without opening the
        // board.
        int scenes = MqdConverter.ReadSummary(mqd).SceneCount;
        try
        {
            link.Open(AppSettings.UsbVid, AppSettings.UsbPid, (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
            var info = link.GetInfo(2000);
            if (!info.CanDownloadOverUsb)
                throw new UsbLinkException("Mạch này không hỗ trợ nạp dữ liệu LED qua USB (dùng thẻ nhớ).");
            // RunApplication leaves the link open to a board running its main program, or it
            // throws.
            if (info.IsBootloader) RunApplication(link, progress, cancel);

            var chip = link.FlashGetInfo(2000);
            // The image is built for the capacity the chip itself reports, not for a fixed size.
            var image = MqdConverter.ToPlaylistImage(mqd, chip.SizeBytes);
            progress?.Invoke(0, "Đang nạp xuống chip nhớ…");
            FlashDownloader.DownloadPlaylist(link, image, progress, cancel);
            try { link.SendStreamStop(2000); } catch { /* bỏ qua */ }
            return scenes;
        }
        finally
        {
            // The link is closed on success, failure and cancel alike. Errors from closing are
            // ignored so they do not hide the original exception.
            try { link.Close(); } catch { /* bỏ qua */ }
        }
    }

    /// <summary>Mạch đang ở bootloader: bảo chạy chương trình chính rồi mở lại (tối đa 4 s).</summary>
    private static void RunApplication(SeldaFenUsbLink link, Action<int, string>? progress, CancellationToken cancel)
    {
        // This switches the board to its main program and then polls until it reopens in
        // application mode.
        progress?.Invoke(0, "Mạch đang ở bootloader — chuyển sang chạy chương trình…");
        link.RunApp(2000);
        // The old handle is closed before polling starts, and every retry opens a new one.
        try { link.Close(); } catch { /* handle có thể đã mất */ }
        // The deadline is 4000 ms after the start. With a 400 ms sleep on each pass, there are at
        // most about ten attempts.
        int deadline = Environment.TickCount + 4000;
        while (Environment.TickCount < deadline)
        {
            // A cancel here throws OperationCanceledException, which StartFlash reports as
            // cancelled.
            cancel.ThrowIfCancellationRequested();
            Thread.Sleep(400);
            try
            {
                link.Open(AppSettings.UsbVid, AppSettings.UsbPid, (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
                // The method returns only once the board no longer reports bootloader mode. Both a
                // bootloader answer and an open failure lead to a close and another try.
                if (!link.GetInfo(2000).IsBootloader) return;
                link.Close();
            }
            catch
            {
                try { link.Close(); } catch { /* bỏ qua */ }
            }
        }
        throw new InvalidOperationException(
            "Mạch đang ở chế độ BOOTLOADER và không tự chạy được chương trình chính " +
            "(có thể chưa nạp firmware app). Hãy nạp firmware rồi thử lại.");
    }

    /// <summary>
    /// The label is left-aligned in 15 characters. For example, "Nhạc" becomes "Nhạc" plus 11
    /// spaces, then " : có" and a newline.
    /// </summary>
    private static string Line(string label, string value) => $"{label,-15} : {value}\n";

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Esc goes through Close, so during a flash it is turned into a cancel by OnFormClosing.
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Đang nạp thì huỷ trước, đóng khi việc nạp đã dừng.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The close is refused for now and the flash is cancelled. StartFlash calls Close again
        // after its finally block.
        if (_cts != null)
        {
            _cts.Cancel();
            _closeWhenDone = true;
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// The layout is fixed in 96-dpi pixels with automatic scaling off; the constructor then scales
    /// it once with Dpi.ScaleDesigned.
    /// </summary>
    private void InitializeComponent()
    {
        var dark = Color.FromArgb(45, 45, 48);
        AutoScaleMode = AutoScaleMode.None;
        BackColor = dark;
        ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ClientSize = new Size(480, 404);

        _lblFile.AutoEllipsis = true;
        _lblFile.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _lblFile.Location = new Point(8, 10);
        _lblFile.Size = new Size(360, 24);
        _lblFile.Text = "(chưa chọn file .mqd)";
        _lblFile.TextAlign = ContentAlignment.MiddleLeft;

        StyleButton(_btnPick, "Chọn file…", new Point(376, 8), Color.FromArgb(55, 55, 58));

        _lblSummary.BorderStyle = BorderStyle.FixedSingle;
        _lblSummary.Font = new Font("Consolas", 9.5f);
        _lblSummary.Location = new Point(8, 44);
        _lblSummary.Padding = new Padding(8, 6, 8, 6);
        _lblSummary.Size = new Size(464, 202);

        _lblBoard.AutoEllipsis = true;
        _lblBoard.Location = new Point(8, 254);
        _lblBoard.Size = new Size(464, 22);
        _lblBoard.TextAlign = ContentAlignment.MiddleLeft;

        _progress.Location = new Point(8, 282);
        _progress.Size = new Size(464, 20);
        _progress.ShowPercentage = true;

        _lblStatus.Location = new Point(8, 308);
        _lblStatus.Size = new Size(464, 44);

        StyleButton(_btnFlash, "Nạp xuống mạch", new Point(248, 364), Color.FromArgb(40, 110, 200));
        _btnFlash.Width = 128;
        StyleButton(_btnClose, "Đóng", new Point(384, 364), Color.FromArgb(55, 55, 58));

        Controls.AddRange(new Control[] { _lblFile, _btnPick, _lblSummary, _lblBoard, _progress, _lblStatus, _btnFlash, _btnClose });
        AcceptButton = _btnFlash;
    }

    /// <summary>
    /// The buttons use a flat style with UseVisualStyleBackColor off, so the BackColor given here
    /// and later in UpdateButtons is actually drawn.
    /// </summary>
    private static void StyleButton(Button b, string text, Point at, Color back)
    {
        b.BackColor = back;
        b.FlatAppearance.BorderColor = Color.DarkGray;
        b.FlatStyle = FlatStyle.Flat;
        b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        b.ForeColor = Color.White;
        b.Location = at;
        b.Size = new Size(88, 28);
        b.Text = text;
        b.UseVisualStyleBackColor = false;
    }
}
