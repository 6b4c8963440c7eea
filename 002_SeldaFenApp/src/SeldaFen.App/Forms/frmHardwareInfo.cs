/*
 * Shows what a USB-connected controller board reports about itself (identity, mode, firmware and
 * hardware codes, port counts, flash size and SD card details) and flashes new firmware from a
 * local file or from a newer online release. On Load, LoadDeviceInfo queries the board, fills the
 * labels, starts the online release check and closes the link; if the board cannot be reached,
 * WaitForDeviceAsync polls with ProbeDevice and reloads once it answers. The online check sets
 * either a release to offer or the manual-update flag, and RelayoutControls recomputes visibility,
 * positions and form height from these flags. The Update button either downloads the latest
 * release or opens a file; both paths end in FlashFirmwareImage, which checks the hardware code,
 * then enters the bootloader, writes and restarts on a worker through frmProgress. Each step opens
 * the link and closes it when done rather than keeping it open across steps.
 */
using System.ComponentModel;
using SeldaFen.App.Services;
using SeldaFen.App.Services.Update;
using SeldaFen.App.Services.Usb;

namespace SeldaFen.App.Forms;

public sealed class frmHardwareInfo : Form
{
    /// <summary>
    /// USB connection shared by every method here. It is opened and closed around each operation.
    /// The designer constructor leaves it null.
    /// </summary>
    private readonly SeldaFenUsbLink _link;
    /// <summary>
    /// True once SdGetInfo answered, even when it reports no card. It controls whether the SD
    /// toggle button is shown at all.
    /// </summary>
    private bool _sdAvailable;
    /// <summary>
    /// Expanded state of the SD section, flipped by the toggle button.
    /// </summary>
    private bool _sdExpanded;
    /// <summary>
    /// Last info read successfully. DownloadAndFlashLatest reads it to show the running version.
    /// </summary>
    private DeviceInfo? _deviceInfo;
    /// <summary>
    /// Set only when the online check found a release newer than the board's firmware.
    /// CancelOnlineCheck clears it.
    /// </summary>
    private FirmwareUpdateClient.LatestFirmware? _latestFirmware;
    /// <summary>
    /// Token source of the running online check. It is cancelled when a new check starts, when the
    /// board is lost, and when the form closes.
    /// </summary>
    private CancellationTokenSource? _onlineCheckCts;
    private bool _hasNewFirmware;
    /// <summary>
    /// True when the board has no hardware code or the online check failed. It keeps the Update
    /// button visible so a file can be picked manually.
    /// </summary>
    private bool _offerManualUpdate;
    /// <summary>
    /// True while Shift is held. The button then shows file picking instead of the online release.
    /// </summary>
    private bool _filePickMode;
    /// <summary>
    /// Guards WaitForDeviceAsync so only one polling loop runs at a time.
    /// </summary>
    private bool _waitingForDevice;

    private System.ComponentModel.IContainer? components;
    private System.Windows.Forms.Label _info = null!;
    private System.Windows.Forms.Button _btnToggleSd = null!;
    private System.Windows.Forms.GroupBox _grpSd = null!;
    private System.Windows.Forms.Label _sdInfo = null!;
    private System.Windows.Forms.Button _btnUpdate = null!;
    private System.Windows.Forms.Label _lblOnline = null!;

    /// <summary>
    /// Matches the 464-pixel width given to the panels in InitializeComponent.
    /// </summary>
    internal const int PanelWidth = 464;

    /// <summary>
    /// Used by the designer. It gets no link and wires no handlers.
    /// </summary>
    public frmHardwareInfo()
        : this(null, designMode: true)
    {
    }

    public frmHardwareInfo(SeldaFenUsbLink? link)
        : this(link, designMode: false)
    {
    }

    /// <summary>
    /// In design mode the constructor returns before any handler is attached, so the null link is
    /// never touched.
    /// </summary>
    private frmHardwareInfo(SeldaFenUsbLink? link, bool designMode)
    {
        _link = link!;
        InitializeComponent();

        // Runs after InitializeComponent so the designed controls exist to be scaled.
        Dpi.ScaleDesigned(this);

        if (designMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime)
        {
            return;
        }

        _btnUpdate.Click += BtnUpdate_Click;
        // Lets the form see Shift presses even while a button has focus.
        KeyPreview = true;
        KeyDown += Form_KeyDown;
        KeyUp += Form_KeyUp;
        Deactivate += Form_Deactivate;
        FormClosed += Form_FormClosed;
        _btnToggleSd.Click += BtnToggleSd_Click;
        Load += Form_Load;
    }

    /// <summary>
    /// Stacks the visible parts below _info: online label, SD toggle, SD group, then the Update
    /// button, and sizes the form to end after the last one. For example, with no release and no
    /// SD, the button sits at _info.Bottom + 10dp and the height is the button's bottom + 10dp.
    /// Call it after every flag change.
    /// </summary>
    private void RelayoutControls()
    {
        _btnToggleSd.Visible = _sdAvailable;
        _grpSd.Visible = _sdAvailable && _sdExpanded;
        _btnToggleSd.Text = (_sdExpanded ? "▼  " : "►  ") + "Thông tin thẻ nhớ";

        int top = _info.Bottom + Dpi.Dp(this, 10);

        _lblOnline.Visible = _hasNewFirmware;
        if (_hasNewFirmware)
        {
            _lblOnline.Top = top;
            top = _lblOnline.Bottom + Dpi.Dp(this, 6);
        }

        if (_sdAvailable)
        {
            _btnToggleSd.Top = top;
            top = _btnToggleSd.Bottom + Dpi.Dp(this, 6);
            if (_sdExpanded)
            {
                _grpSd.Top = top;
                top = _grpSd.Bottom + Dpi.Dp(this, 10);
            }
        }

        // Must run before the height is computed, because the height depends on whether the button
        // ended up visible.
        RefreshUpdateButton();

        _btnUpdate.Top = top;
        // A hidden button leaves the height at top, which already includes the trailing gap of the
        // last shown part.
        int height = (_btnUpdate.Visible ? (_btnUpdate.Bottom + Dpi.Dp(this, 10)) : top);
        base.ClientSize = new Size(Dpi.Dp(this, 480), height);
    }

    /// <summary>
    /// The button is visible only when it is enabled (the board answered) and there is something to
    /// do: a release, a manual offer, or Shift held. It is green for the online release and blue
    /// whenever a file will be picked.
    /// </summary>
    private void RefreshUpdateButton()
    {
        // With no release, a click picks a file even without Shift, so the blue colour is used.
        bool picksFile = _filePickMode || _latestFirmware == null;
        _btnUpdate.Visible = _btnUpdate.Enabled && (_latestFirmware != null || _offerManualUpdate || _filePickMode);
        _btnUpdate.Text = (_filePickMode ? "Chọn file…" : "Update…");
        _btnUpdate.BackColor = (picksFile ? Color.FromArgb(40, 110, 200) : Color.FromArgb(30, 130, 70));
    }

    /// <summary>
    /// Relayouts only on a real change, since KeyDown repeats while Shift is held down.
    /// </summary>
    private void SetFilePickMode(bool enabled)
    {
        if (_filePickMode != enabled)
        {
            _filePickMode = enabled;
            RelayoutControls();
        }
    }

    /// <summary>
    /// Escape closes the dialog whichever control has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Runs on the UI thread. Each device call may block up to its 2000 ms timeout. On success it
    /// fills the labels and enables Update. On failure it clears the online state and starts
    /// polling.
    /// </summary>
    private void LoadDeviceInfo()
    {
        try
        {
            _link.Open(AppSettings.UsbVid, AppSettings.UsbPid, (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
            DeviceInfo info = _link.GetInfo(2000);
            // The build-date line is left out when empty, and a missing hardware code shows a
            // placeholder.
            string text = FormatInfoLine("Tên thiết bị", info.Name) + FormatInfoLine("Chế độ", info.IsBootloader ? "BOOTLOADER (chờ nạp FW)" : "Chương trình chính") + FormatInfoLine("Phiên bản FW", info.FwVersionText) + (string.IsNullOrEmpty(info.FwDateText) ? "" : FormatInfoLine("Ngày build", info.FwDateText)) + FormatInfoLine("Mã phần cứng", string.IsNullOrEmpty(info.HwCode) ? "(chưa ghi)" : info.HwCode) + FormatInfoLine("Số cổng LED", info.Ports.ToString()) + FormatInfoLine("LED/cổng tối đa", info.MaxLedPerPort.ToString());
            try
            {
                // A flash query failure is ignored. The size is shown only in application mode and
                // is truncated by integer division, e.g. 16777216 bytes gives 16 MB and 1.5 MB
                // would show 1.
                FlashInfo flashInfo = _link.FlashGetInfo(2000);
                if (!info.IsBootloader)
                {
                    text += FormatInfoLine("Chip nhớ", $"{flashInfo.SizeBytes / 1024 / 1024} MB");
                }
            }
            catch
            {
            }

            _info.Text = text;
            _deviceInfo = info;
            // Runs after _deviceInfo is set, so any release found later always has device info to
            // compare against.
            StartOnlineCheck(info);
            try
            {
                // If the SD query throws, the whole SD section is hidden. A card that is merely
                // absent still shows the section with a message.
                SdCardInfo sdCardInfo = _link.SdGetInfo(2000);
                if (!sdCardInfo.Present)
                {
                    _sdInfo.Text = "Chưa đọc được thẻ (chưa gắn / sai định dạng).";
                }
                else
                {
                    _sdInfo.Text = $"Nhà sản xuất : {sdCardInfo.ManufacturerName}\n" + $"OEM          : {sdCardInfo.Oem}\n" + $"Tên sản phẩm : {sdCardInfo.ProductName}\n" + $"Phiên bản    : {sdCardInfo.Revision}\n" + $"Số serial    : {sdCardInfo.SerialText}\n" + $"Ngày SX      : {sdCardInfo.DateText}\n" + $"Loại thẻ     : {sdCardInfo.TypeText}\n" + $"Dung lượng   : {sdCardInfo.CapacityText}\n" + $"Tốc độ tối đa: {sdCardInfo.SpeedText}\n" + $"Command class: {sdCardInfo.CccText}";
                }

                _sdAvailable = true;
                RelayoutControls();
            }
            catch
            {
                _sdAvailable = false;
                RelayoutControls();
            }

            // Enabled is set before the final relayout so RefreshUpdateButton can make the button
            // visible.
            _btnUpdate.Enabled = true;
            RelayoutControls();
        }
        catch (Exception ex)
        {
            // The board is unreachable. Disabling Update hides the button, and any release found
            // for the previous connection is dropped.
            _info.Text = "Không kết nối được mạch điều khiển:\n" + ex.Message + "\n\nKiểm tra cáp USB — thông tin sẽ tự cập nhật khi mạch kết nối lại.";
            _btnUpdate.Enabled = false;
            _sdAvailable = false;
            CancelOnlineCheck();
            _offerManualUpdate = false;
            RefreshUpdateButton();
            RelayoutControls();
            // WaitForDeviceAsync returns at its first await, so the finally block below closes the
            // link before its first probe runs.
            WaitForDeviceAsync();
        }
        finally
        {
            // Stops any stream and closes the link on both paths, ignoring errors, so the next
            // operation can reopen it.
            try
            {
                _link.SendStreamStop(2000);
            }
            catch
            {
            }

            try
            {
                _link.Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Loads the chosen file through FirmwareImage.LoadAppImage. A load error is shown and nothing
    /// is flashed. A good image goes to FlashFirmwareImage with confirmation.
    /// </summary>
    private void PickFirmwareFile()
    {
        using OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.Title = "Chọn firmware chương trình chính (.bin)";
        openFileDialog.Filter = "Firmware (*.bin)|*.bin|Intel HEX (*.hex)|*.hex|Tất cả (*.*)|*.*";
        if (openFileDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        byte[] image;
        try
        {
            image = FirmwareImage.LoadAppImage(openFileDialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Không đọc được file firmware:\n" + ex.Message, "Update", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
        }

        FlashFirmwareImage(image, openFileDialog.FileName, confirm: true);
    }

    /// <summary>
    /// Checks the file's embedded hardware code against the board, optionally confirms with the
    /// user, then runs bootloader entry, writing and restart under frmProgress. On success it
    /// closes the form. On cancel or error it leaves the form waiting for the board to return.
    /// </summary>
    private void FlashFirmwareImage(byte[] bytes, string path, bool confirm)
    {
        string fileHw = SeldaFenUsbLink.ExtractFirmwareHwCode(bytes);
        string boardHw = "";
        try
        {
            _link.Open(AppSettings.UsbVid, AppSettings.UsbPid, (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
            // If the board cannot be read, boardHw stays empty and the hardware check below is
            // skipped.
            boardHw = _link.GetInfo(2000).HwCode;
        }
        catch
        {
        }
        finally
        {
            try
            {
                _link.Close();
            }
            catch
            {
            }
        }

        // A board that reports a code must match the file exactly (ordinal). A file with no
        // embedded code counts as a mismatch, e.g. board "A1" with an empty file code aborts.
        if (!string.IsNullOrEmpty(boardHw) && !string.Equals(fileHw, boardHw, StringComparison.Ordinal))
        {
            string fileHwText = (string.IsNullOrEmpty(fileHw) ? "không nhúng mã phần cứng" : "dành cho \"" + fileHw + "\"");
            MessageBox.Show(this, $"Mạch hiện tại là \"{boardHw}\" nhưng firmware {fileHwText}.\n" + "Đã HỦY để tránh nạp nhầm firmware.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return;
        }

        FileInfo fileInfo = new FileInfo(path);
        // Ceiling division into write chunks: with a chunk of 256, a 1000-byte image gives (1000 +
        // 255) / 256 = 4 pages.
        int pages = (bytes.Length + SeldaFenUsbLink.FlashWriteChunk - 1) / SeldaFenUsbLink.FlashWriteChunk;
        if (confirm)
        {
            string message = $"Tên file:\t{fileInfo.Name}\n" + $"Thư mục:\t{fileInfo.DirectoryName}\n" + $"Kích thước:\t{bytes.Length:N0} byte ({(double)bytes.Length / 1024.0:0.0} KB, {pages} trang)\n" + $"Sửa đổi:\t{fileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}\n" + $"HW firmware:\t{(string.IsNullOrEmpty(fileHw) ? "(không nhúng)" : fileHw)}\n" + $"HW mạch:\t{(string.IsNullOrEmpty(boardHw) ? "(chưa đọc được)" : boardHw)}\n\n" + "Bắt đầu nạp firmware này vào mạch?";
            // Cancel is the default button, so pressing Enter does not start flashing.
            if (MessageBox.Show(this, message, "Xác nhận cập nhật firmware", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                return;
            }
        }

        // Progress runs 0 while entering the bootloader, 8 to 96 while writing, 98 for restart and
        // 100 when done. A cancel is raised from the write callback.
        var (ok, cancelled, error) = frmProgress.Run(this, "Cập nhật firmware", delegate (Action<int, string> progress, CancellationToken cancel)
        {
            try
            {
                progress(0, "Vào chế độ bootloader…");
                EnsureBootloader(cancel, progress);
                progress(8, $"Đang nạp 0/{bytes.Length} byte…");
                _link.FlashFirmware(bytes, delegate (int done)
                {
                    cancel.ThrowIfCancellationRequested();
                    // For example, 512 of 1024 bytes gives 8 + 44 = 52. The long product avoids
                    // int overflow on large images, and Math.Max avoids division by zero for an
                    // empty image.
                    int percent = 8 + (int)((long)done * 88L / Math.Max(1, bytes.Length));
                    progress(Math.Min(96, percent), $"Đang nạp {Math.Min(done, bytes.Length)}/{bytes.Length} byte…");
                });
                progress(98, "Khởi động lại chương trình chính…");
                _link.RunApp(2000);
                progress(100, "Hoàn tất");
            }
            finally
            {
                // EnsureBootloader leaves the link open for FlashFirmware, so it is closed here
                // whether writing finished or threw.
                try
                {
                    _link.Close();
                }
                catch
                {
                }
            }
        });
        if (cancelled)
        {
            MessageBox.Show(this, "Đã huỷ. Thiết bị có thể vẫn đang ở bootloader — bấm Update để nạp lại.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        else if (!ok)
        {
            MessageBox.Show(this, "Nạp firmware lỗi:\n" + error?.Message, "Update", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        else
        {
            MessageBox.Show(this, "Nạp firmware thành công.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            Close();
            return;
        }

        // After a cancel or error the board may be in the bootloader or restarting, so the old
        // state is cleared and polling takes over.
        CancelOnlineCheck();
        _offerManualUpdate = false;
        _btnUpdate.Enabled = false;
        _info.Text = "Đang chờ mạch điều khiển phản hồi…\n\nNếu lâu không thấy: rút cáp USB rồi cắm lại, thông tin sẽ tự cập nhật.\nMạch vào chế độ BOOTLOADER thì bấm Update để nạp lại.";
        RelayoutControls();
        WaitForDeviceAsync();
    }

    /// <summary>
    /// Every 1.5 s it starts a probe on the thread pool and waits up to 3 s for it. A probe still
    /// running is reused on the next round, so probes never overlap. The flag is cleared before
    /// LoadDeviceInfo because a failed load calls back in here, and that call would otherwise
    /// return at once.
    /// </summary>
    private async Task WaitForDeviceAsync()
    {
        if (_waitingForDevice)
        {
            return;
        }

        _waitingForDevice = true;
        try
        {
            Task<bool>? checkTask = null;
            while (!IsDisposed)
            {
                await Task.Delay(1500);
                if (IsDisposed)
                {
                    return;
                }

                if (checkTask == null || checkTask.IsCompleted)
                {
                    checkTask = Task.Run<bool>(ProbeDevice);
                }

                // Result does not block here because WhenAny returned the completed probe.
                if (await Task.WhenAny(checkTask, Task.Delay(3000)) == checkTask && checkTask.Result && !IsDisposed)
                {
                    _waitingForDevice = false;
                    LoadDeviceInfo();
                    return;
                }
            }
        }
        finally
        {
            _waitingForDevice = false;
        }
    }

    /// <summary>
    /// Returns true only if the link opens and GetInfo answers. The link is closed either way.
    /// </summary>
    private bool ProbeDevice()
    {
        try
        {
            _link.Open(AppSettings.UsbVid, AppSettings.UsbPid, (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
            _link.GetInfo(2000);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                _link.Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A board without a hardware code skips the online lookup and gets the manual file option
    /// instead.
    /// </summary>
    private void StartOnlineCheck(DeviceInfo info)
    {
        CancelOnlineCheck();
        _offerManualUpdate = string.IsNullOrWhiteSpace(info.HwCode);
        if (!_offerManualUpdate)
        {
            _onlineCheckCts = new CancellationTokenSource();
            CheckLatestFirmwareAsync(info, _onlineCheckCts.Token);
        }
    }

    /// <summary>
    /// Also drops any release found, so a release for a previous board is never offered after
    /// reconnecting.
    /// </summary>
    private void CancelOnlineCheck()
    {
        _onlineCheckCts?.Cancel();
        _onlineCheckCts = null;
        _latestFirmware = null;
        _hasNewFirmware = false;
    }

    /// <summary>
    /// Cancellation ends silently. Any other error turns on the manual offer. A release is shown
    /// only when FirmwareUpdateClient.IsNewer says it beats the running firmware.
    /// </summary>
    private async Task CheckLatestFirmwareAsync(DeviceInfo info, CancellationToken cancel)
    {
        FirmwareUpdateClient.LatestFirmware? latest = null;
        string? error = null;
        try
        {
            latest = await FirmwareUpdateClient.GetLatestAsync(info.HwCode, cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // Re-checked after the await, because the form may have closed or a newer check may have
        // replaced this one.
        if (!cancel.IsCancellationRequested && !IsDisposed)
        {
            if (error != null)
            {
                _offerManualUpdate = true;
            }
            else if (latest != null && FirmwareUpdateClient.IsNewer(latest, info))
            {
                _latestFirmware = latest;
                _hasNewFirmware = true;
                _lblOnline.ForeColor = Color.LightGreen;
                _lblOnline.Text = $"Có firmware mới: {latest.Display} ({latest.ReleaseDate.ToLocalTime():dd/MM/yyyy}) — click Update để cập nhật";
            }

            RelayoutControls();
        }
    }

    private void DownloadAndFlashLatest()
    {
        // A local copy keeps the release fixed even if the field is cleared while dialogs are
        // open.
        FirmwareUpdateClient.LatestFirmware? latestFirmware = _latestFirmware;
        if (latestFirmware == null)
        {
            return;
        }

        string runningVersion = (_deviceInfo!.Value.IsBootloader ? "(bootloader – chưa có chương trình chính)" : _deviceInfo.Value.FwVersionText);
        // Notes longer than 700 characters are cut through Truncate.
        string releaseNotes = (string.IsNullOrWhiteSpace(latestFirmware.ReleaseNotes) ? "" : ("\n\nNội dung cập nhật:\n" + Truncate(latestFirmware.ReleaseNotes!.Trim(), 700)));
        string message = $"Có firmware mới cho mạch \"{latestFirmware.HardwareCode}\".\n\n" + $"Đang chạy:\t{runningVersion}\n" + $"Bản mới:\t\t{latestFirmware.Display}\n" + $"Phát hành:\t{latestFirmware.ReleaseDate.ToLocalTime():dd/MM/yyyy}\n" + $"Kích thước:\t{latestFirmware.File.SizeBytes:N0} byte" + releaseNotes + "\n\n(Không rút cáp USB trong lúc cập nhật.)";
        if (MessageBox.Show(this, message, "Cập nhật firmware", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
        {
            return;
        }

        string? downloadedPath = null;
        // The download runs synchronously inside the worker. GetResult rethrows its exceptions, so
        // frmProgress reports them as errors.
        var (ok, cancelled, error) = frmProgress.Run(this, "Tải firmware", delegate (Action<int, string> progress, CancellationToken cancel)
        {
            progress(0, "Đang tải " + latestFirmware.File.FileName + "…");
            downloadedPath = FirmwareUpdateClient.DownloadAsync(latestFirmware, delegate (long got, long total)
            {
                // For example, 300 of 1200 bytes shows 25%. Math.Max guards a zero total.
                progress((int)(got * 100 / Math.Max(1L, total)), $"Đang tải {got / 1024:N0} / {total / 1024:N0} KB…");
            }, cancel).GetAwaiter().GetResult();
            progress(100, "Đã tải xong, mã kiểm tra SHA-256 khớp.");
        });
        // A cancelled download ends without a message.
        if (cancelled)
        {
            return;
        }

        if (!ok || downloadedPath == null)
        {
            MessageBox.Show(this, "Không tải được firmware từ máy chủ:\n" + error?.Message, "Cập nhật firmware", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return;
        }

        // The downloaded file is deleted whether flashing succeeded, failed or the file was
        // rejected. No second confirmation is asked because the user already agreed above.
        try
        {
            byte[] bytes;
            try
            {
                bytes = FirmwareImage.LoadAppImage(downloadedPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "File firmware tải về không hợp lệ:\n" + ex.Message, "Cập nhật firmware", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            FlashFirmwareImage(bytes, downloadedPath, confirm: false);
        }
        finally
        {
            try
            {
                File.Delete(downloadedPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// For example, 705 characters with a maximum of 700 give the first 700 plus an ellipsis.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (text.Length <= maxLength)
        {
            return text;
        }

        return text.Substring(0, maxLength) + "…";
    }

    /// <summary>
    /// Returns with the link open once the board reports bootloader mode. Otherwise it sends the
    /// enter command, then reopens every 400 ms until the 2000 ms deadline and throws
    /// UsbLinkException if the mode never appears. A slow GetInfo can stretch the real wait past 2
    /// s.
    /// </summary>
    private void EnsureBootloader(CancellationToken cancel, Action<int, string> progress)
    {
        _link.Open(AppSettings.UsbVid, AppSettings.UsbPid, (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
        if (_link.GetInfo(2000).IsBootloader)
        {
            return;
        }

        _link.EnterBootloader(2000);
        try
        {
            _link.Close();
        }
        catch
        {
        }

        progress(3, "Đợi thiết bị khởi động lại vào bootloader…");
        int deadline = Environment.TickCount + 2000;
        while (Environment.TickCount < deadline)
        {
            cancel.ThrowIfCancellationRequested();
            Thread.Sleep(400);
            try
            {
                _link.Open(AppSettings.UsbVid, AppSettings.UsbPid, (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
                if (_link.GetInfo(2000).IsBootloader)
                {
                    return;
                }

                try
                {
                    _link.Close();
                }
                catch
                {
                }
            }
            catch
            {
                try
                {
                    _link.Close();
                }
                catch
                {
                }
            }
        }

        throw new UsbLinkException("Thiết bị không vào bootloader (hết thời gian chờ).");
    }

    /// <summary>
    /// Standard disposal of the designer component container.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout in design pixels. RelayoutControls later replaces the vertical positions and
    /// the form height. AutoScaleMode is None, leaving scaling to Dpi.ScaleDesigned.
    /// </summary>
    private void InitializeComponent()
    {
        _info = new System.Windows.Forms.Label();
        _btnToggleSd = new System.Windows.Forms.Button();
        _grpSd = new System.Windows.Forms.GroupBox();
        _sdInfo = new System.Windows.Forms.Label();
        _btnUpdate = new System.Windows.Forms.Button();
        _lblOnline = new System.Windows.Forms.Label();
        _grpSd.SuspendLayout();
        SuspendLayout();
        _info.AutoSize = true;
        _info.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        _info.Font = new System.Drawing.Font("Consolas", 9.5f);
        _info.Location = new System.Drawing.Point(8, 8);
        _info.MinimumSize = new System.Drawing.Size(464, 96);
        _info.MaximumSize = new System.Drawing.Size(464, 0);
        _info.Name = "_info";
        _info.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        _info.Size = new System.Drawing.Size(464, 96);
        _info.TabIndex = 0;

        _btnToggleSd.BackColor = System.Drawing.Color.FromArgb(55, 55, 58);
        _btnToggleSd.Cursor = System.Windows.Forms.Cursors.Hand;
        _btnToggleSd.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
        _btnToggleSd.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        _btnToggleSd.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
        _btnToggleSd.ForeColor = System.Drawing.Color.Gainsboro;
        _btnToggleSd.Location = new System.Drawing.Point(8, 112);
        _btnToggleSd.Name = "_btnToggleSd";
        _btnToggleSd.Size = new System.Drawing.Size(464, 28);
        _btnToggleSd.TabIndex = 1;
        _btnToggleSd.Text = "►  Thông tin thẻ nhớ";
        _btnToggleSd.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        _btnToggleSd.UseVisualStyleBackColor = false;
        _btnToggleSd.Visible = false;

        _grpSd.Controls.Add(_sdInfo);
        _grpSd.ForeColor = System.Drawing.Color.Gainsboro;
        _grpSd.Location = new System.Drawing.Point(8, 146);
        _grpSd.Name = "_grpSd";
        _grpSd.Size = new System.Drawing.Size(464, 212);
        _grpSd.TabIndex = 2;
        _grpSd.TabStop = false;
        _grpSd.Text = "Thẻ nhớ (SD)";
        _grpSd.Visible = false;

        _sdInfo.Font = new System.Drawing.Font("Consolas", 9.5f);
        _sdInfo.ForeColor = System.Drawing.Color.Gainsboro;
        _sdInfo.Location = new System.Drawing.Point(12, 24);
        _sdInfo.Name = "_sdInfo";
        _sdInfo.Size = new System.Drawing.Size(440, 180);
        _sdInfo.TabIndex = 0;

        _btnUpdate.BackColor = System.Drawing.Color.FromArgb(40, 110, 200);
        _btnUpdate.FlatAppearance.BorderColor = System.Drawing.Color.DarkGray;
        _btnUpdate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        _btnUpdate.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
        _btnUpdate.ForeColor = System.Drawing.Color.White;
        _btnUpdate.Location = new System.Drawing.Point(376, 370);
        _btnUpdate.Name = "_btnUpdate";
        _btnUpdate.Size = new System.Drawing.Size(96, 28);
        _btnUpdate.TabIndex = 4;
        _btnUpdate.Text = "Update…";
        _btnUpdate.UseVisualStyleBackColor = false;

        _lblOnline.AutoEllipsis = true;
        _lblOnline.Font = new System.Drawing.Font("Segoe UI", 9f);
        _lblOnline.ForeColor = System.Drawing.Color.Gainsboro;
        _lblOnline.Location = new System.Drawing.Point(8, 112);
        _lblOnline.Name = "_lblOnline";
        _lblOnline.Size = new System.Drawing.Size(464, 28);
        _lblOnline.TabIndex = 5;
        _lblOnline.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        _lblOnline.Visible = false;

        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        BackColor = System.Drawing.Color.FromArgb(45, 45, 48);
        ClientSize = new System.Drawing.Size(480, 410);
        Controls.Add(_info);
        Controls.Add(_lblOnline);
        Controls.Add(_btnToggleSd);
        Controls.Add(_grpSd);
        Controls.Add(_btnUpdate);
        ForeColor = System.Drawing.Color.Gainsboro;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "frmHardwareInfo";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Thông tin mạch điều khiển";
        _grpSd.ResumeLayout(false);
        ResumeLayout(false);
    }

    /// <summary>
    /// Holding Shift forces a file pick even when an online release is available.
    /// </summary>
    private void BtnUpdate_Click(object? sender, EventArgs e)
    {
        if (_latestFirmware != null && (Control.ModifierKeys & Keys.Shift) == 0)
        {
            DownloadAndFlashLatest();
        }
        else
        {
            PickFirmwareFile();
        }
    }

    private void Form_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.ShiftKey)
        {
            SetFilePickMode(enabled: true);
        }
    }

    private void Form_KeyUp(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.ShiftKey)
        {
            SetFilePickMode(enabled: false);
        }
    }

    /// <summary>
    /// Clears Shift mode when focus leaves, since the KeyUp would then never arrive.
    /// </summary>
    private void Form_Deactivate(object? sender, EventArgs e)
    {
        SetFilePickMode(enabled: false);
    }

    /// <summary>
    /// Cancels the online check so its continuation skips all UI updates.
    /// </summary>
    private void Form_FormClosed(object? sender, FormClosedEventArgs e)
    {
        _onlineCheckCts?.Cancel();
    }

    private void BtnToggleSd_Click(object? sender, EventArgs e)
    {
        _sdExpanded = !_sdExpanded;
        RelayoutControls();
    }

    /// <summary>
    /// The board is queried on Load, so the constructor does no USB work.
    /// </summary>
    private void Form_Load(object? sender, EventArgs e)
    {
        LoadDeviceInfo();
    }

    /// <summary>
    /// Pads the label to 15 characters so the colons line up in the monospaced info label, e.g.
    /// "Ports" gets ten trailing spaces before " : 4".
    /// </summary>
    internal static string FormatInfoLine(string label, string value)
    {
        return $"{label,-15} : {value}\n";
    }
}
