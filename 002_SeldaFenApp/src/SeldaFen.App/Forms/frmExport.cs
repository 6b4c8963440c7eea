using System.ComponentModel;
using Icons;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;
using SeldaFen.App.Services.Export;
using SeldaFen.App.Services.Usb;
using SeldaFen.Core.Models;

namespace SeldaFen.App.Forms
{
    /// <summary>
    /// Popup xuất dữ liệu LED ra file thẻ nhớ hoặc nạp xuống mạch qua USB.
    ///
    /// Chỉ chứa nút và tiến trình — mọi phần chỉnh tham số xuất (thứ tự màu, độ sáng,
    /// tốc độ…) nằm ở một popup riêng để không làm rối bảng điều khiển.
    /// </summary>
    public sealed class frmExport : Form
    {
        private static readonly Color AccentColor = Color.FromArgb(0, 122, 204);

        /// <summary>
        /// Phiên đang mở trong editor.
        /// </summary>
        private readonly EditorSession _Session;

        private enum ExportMode
        {
            SingleFile,
            Advanced,
        }

        private ExportMode _Target = ExportMode.SingleFile;

        private ContextMenuStrip? ddmTarget;
        private ToolStripMenuItem? mniSingleFile;
        private ToolStripMenuItem? mniAdvanced;

        private const int HT_CAPTION = 0x0002;
        private const int WM_NCLBUTTONDOWN = 0x00A1;

        /// <summary>
        /// Dùng để kéo form khi không có title bar
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Dùng để kéo form khi không có title bar
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Dùng để kéo form khi không có title bar
        /// </summary>
        private void frmExport_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) { return; }

            ReleaseCapture();

            // ReleaseCapture ends the mouse capture taken on mouse-down. This message then makes
            // Windows treat the drag as a drag on the title bar.
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HT_CAPTION, IntPtr.Zero);
        }

        /// <summary>
        /// Dùng để vẽ border
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            using var pen = new Pen(Color.FromArgb(70, 70, 76));

            // Width and height are reduced by 1 because a 1-pixel rectangle covers Width+1 pixels,
            // which would clip the right and bottom edges.
            e.Graphics.DrawRectangle(pen, 0, 0, this.ClientSize.Width - 1, this.ClientSize.Height - 1);
        }

        #region constructors

        /// <summary>
        /// Khởi tạo form dùng ở phần thiết kế
        /// </summary>
        public frmExport() : this(new EditorSession(), true) { }

        /// <summary>
        /// Khởi tạo form chạy tĩnh
        /// </summary>
        public frmExport(EditorSession session) : this(session, false) { }

        #endregion

        #region fields

        /// <summary>
        /// cho phép theo dõi MCU đang cắm hay không
        /// </summary>
        private readonly UsbDeviceWatcher _Watcher = new UsbDeviceWatcher(
            AppSettings.UsbVid, AppSettings.UsbPid, 1000);

        /// <summary>
        /// Hoạt động export
        /// </summary>
        private readonly BackgroundWorker _Worker = new BackgroundWorker
        {
            WorkerReportsProgress = true,
            WorkerSupportsCancellation = true,
        };

        private IContainer? components;
        private DarkProgressBar _progress;
        private Button btnFlash;
        private SplitButton btnFile;
        private ToolTip toolTip;
        private CheckBox chkAuto;
        private Button btnSet;

        #endregion

        /// <summary>
        /// Khởi tạo form
        /// </summary>
        private frmExport(EditorSession session, bool designMode)
        {
            _Session = session;

            InitializeComponent();
            // AutoScaleMode is None in the designer, so the designed pixel sizes are scaled only
            // by this call.
            Dpi.ScaleDesigned(this);

            btnFlash.BackgroundImageLayout = btnSet.BackgroundImageLayout = ImageLayout.Zoom;
            Icon = EmbeddedIcons.AppIcon();

            btnFile.Glyph = ThemeResources.downloads;
            btnFile.GlyphLeft = 2; // sát mép trái, sau mũi tên dropdown
            btnFile.GlyphTopOffset = 0;

            this.toolTip.SetToolTip(this.btnFlash, "Nạp xuống chip nhớ qua USB (mạch chạy độc lập)");
            this.toolTip.SetToolTip(this.btnFile, "Xuất file cho thẻ TF");
            this.toolTip.SetToolTip(this.btnSet, "Cấu hình xuất (thứ tự màu…)");

            BuildTargetMenu();

#pragma warning disable CS8604 // Possible null reference argument.
            // In the designer, no events are hooked and the USB device is not queried.
            if (!designMode && LicenseManager.UsageMode != LicenseUsageMode.Designtime)
#pragma warning restore CS8604 // Possible null reference argument.
            {
                RegisterEvent();

                // Hiện nút nạp ngay nếu mạch USB đã cắm sẵn
                ApplyFlashButtonVisibility(_Watcher.IsPresent);
                UpdateSummary();
            }
        }

        /// <summary>
        /// đăng ký các sự kiện
        /// </summary>
        private void RegisterEvent()
        {
            this.KeyDown += this.frmExport_KeyDown;
            this.btnSet.Click += this.btnSettings_Click;
            this.btnFlash.Click += this.btnFlash_Click;
            this.btnFile.Click += this.btnExport_Click;

            _Worker.DoWork += this.ExportWorker_DoWork;
            _Worker.ProgressChanged += this.ExportWorker_ProgressChanged;
            _Worker.RunWorkerCompleted += this.ExportWorker_RunWorkerCompleted;

            _Watcher.PresenceChanged += this.OnPresenceChanged;
            this.chkAuto.CheckedChanged += this.chkAuto_CheckedChanged;
            this.Load += frmExport_Load;
            this.FormClosed += this.frmExport_FormClosed;
        }

        /// <summary>
        /// Xử lí khi kiếm thấy USB có kết nối
        /// </summary>
        /// <param name="present">USB có kết nối ?</param>
        private void OnPresenceChanged(bool present)
        {
            ApplyFlashButtonVisibility(present);
            if (present)
            {
                TryAutoDownload();
            }
        }

        /// <summary>
        /// Tự động nạp khi cắm USB, nếu bật tùy chọn và có dữ liệu.
        /// </summary>
        private void TryAutoDownload()
        {
            if (!chkAuto.Checked || !_Watcher.IsPresent || _Worker.IsBusy)
            {
                return;
            }

            // Chỉ nạp khi có hoạt cảnh đã gắn MAP.
            int scenes = _Session.Scenes.Count(s => !string.IsNullOrEmpty(s.MapPath));
            // Same check as TryCountMappedScenes but silent, because plugging in the board must
            // not pop a warning.
            if (scenes == 0)
            {
                return;
            }

            StartFlash();
        }

        /// <summary>
        /// Hiện nút "nạp" khi mạch USB nạp được (đọc CanDownloadOverUsb); các mạch khác
        /// chỉ xuất ra file rồi copy thẻ.
        /// </summary>
        private void ApplyFlashButtonVisibility(bool present)
        {
            // While busy, visibility is left alone. CanDownloadOverUsb would otherwise open a
            // second link to the board. SetWorking(false) re-applies visibility once the run ends.
            if (_Worker.IsBusy)
            {
                return;
            }

            // CanDownloadOverUsb opens the device and can wait up to its 2000 ms timeout before
            // the button updates.
            btnFlash.Visible = present && CanDownloadOverUsb();
        }

        /// <summary>
        /// Đọc CanDownloadOverUsb qua INFO; lỗi khi mở hay đọc thì trả về false.
        /// </summary>
        private static bool CanDownloadOverUsb()
        {
            try
            {
                using var link = new SeldaFenUsbLink();
                link.Open(AppSettings.UsbVid, AppSettings.UsbPid,
                    (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
                var info = link.GetInfo(timeoutMs: 2000);
                bool can = info.CanDownloadOverUsb;
                link.Close();
                return can;
            }
            catch
            {
                return false;
            }
        }

        #region button click

        /// <summary>
        /// Bấm vào nút cấu hình export
        /// </summary>
        private void btnSettings_Click(object? sender, EventArgs e)
        {
            if (_Worker.IsBusy)
            {
                return;
            }

            using var dialog = new frmExportSettings();

            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Bấm nút xuất file: chạy theo đích đang chọn trên menu.
        /// </summary>
        private void btnExport_Click(object? sender, EventArgs e)
        {
            StartExport();
        }

        /// <summary>
        /// Bấm nút nạp xuống MCU qua USB.
        /// </summary>
        private void btnFlash_Click(object? sender, EventArgs e)
        {
            StartFlash();
        }

        /// <summary>
        /// Bật/tắt tự nạp: bật lúc mạch đang cắm thì nạp luôn.
        /// </summary>
        private void chkAuto_CheckedChanged(object? sender, EventArgs e)
        {
            TryAutoDownload();
        }

        /// <summary>
        /// tạo tham số xuất hiện tại từ thiết lập.
        /// </summary>
        private ExportOptions CurrentOptions()
        {
            return new ExportOptions
            {
                FrameDelayMs = frmExportSettings.EffectiveDelayMs(
                    AppSettings.ExportDelayMs, AppSettings.ExportSpeed),
                PerPortColorOrder = AppSettings.ExportPerPortOrder,
                UniformColorOrder = ColorOrders.All[
                    Math.Clamp(AppSettings.ExportUniformOrder, 0, ColorOrders.All.Count - 1)],
                Brightness = Math.Clamp(AppSettings.ExportBrightness, frmExportSettings.BrightMin, frmExportSettings.BrightMax),
                BrightnessInData = AppSettings.ExportBrightnessInData,
                BoardIndex = AppSettings.BoardIndex,
            };
        }

        /// <summary>
        /// Đếm số hoạt cảnh và số frame sẽ xuất.
        /// </summary>
        private void UpdateSummary()
        {
            int scenes = 0;
            long frames = 0;

            foreach (var scene in _Session.Scenes)
            {
                if (string.IsNullOrEmpty(scene.MapPath))
                {
                    continue;
                }

                scenes++;
                frames += LedExporter.FrameCount(scene.Layers);
            }

        }

        #endregion

        #region target menu (1 file vs theo board)

        /// <summary>
        /// Dựng menu đích cho nút SplitButton: tick hiển thị đích đang dùng.
        /// </summary>
        private void BuildTargetMenu()
        {
            Color iconColor = Color.FromArgb(60, 60, 60);

            mniSingleFile = new ToolStripMenuItem("Xuất tất cả ra 1 file")
            {
                Image = Tint(ThemeResources.Save, iconColor),
            };
            // Choosing a menu item both changes the target and starts the export at once.
            mniSingleFile.Click += (_, _) => SetTarget(ExportMode.SingleFile, true);

            mniAdvanced = new ToolStripMenuItem("Advanced…")
            {
                Image = Tint(ThemeResources.Map, iconColor),
            };
            mniAdvanced.Click += (_, _) => SetTarget(ExportMode.Advanced, true);

            ddmTarget = new ContextMenuStrip
            {
                ShowImageMargin = true,
                ImageScalingSize = Dpi.DpSize(this, 16, 16),
                RenderMode = ToolStripRenderMode.Professional
            };
            ddmTarget.Items.Add(mniSingleFile);
            ddmTarget.Items.Add(mniAdvanced);
            btnFile.DropDownMenu = ddmTarget;

            // Xuất 1 file là mặc định; dropdown là chỗ duy nhất để đổi đích.
            UpdateTargetMenu();
        }

        /// <summary>
        /// Phủ màu phẳng lên ảnh .png, giữ nguyên alpha
        /// </summary>
        private static Image Tint(Image src, Color color)
        {
            var bmp = new Bitmap(src.Width, src.Height);
            using (var g = Graphics.FromImage(bmp))
            {
                // ma trận: zero ở RGB cũ, đổ màu ở RGB mới; dùng alpha gốc.
                var matrix = new System.Drawing.Imaging.ColorMatrix(new float[][]
                {
                            new float[]{0,0,0,0,0},
                            new float[]{0,0,0,0,0},
                            new float[]{0,0,0,0,0},
                            new float[]{0,0,0,1,0},
                            new float[]{color.R/255f,color.G/255f,color.B/255f,0,1},
                });
                using var ia = new System.Drawing.Imaging.ImageAttributes();
                ia.SetColorMatrix(matrix);
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height),
                    0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
            }
            // The new bitmap belongs to the caller; it is not disposed here.
            return bmp;
        }

        /// <summary>
        /// Đặt đích export (cập nhật menu + (tùy chọn) chạy export luôn).
        /// </summary>
        private void SetTarget(ExportMode target, bool runNow)
        {
            _Target = target;
            UpdateTargetMenu();
            if (runNow)
            {
                StartExport();
            }
        }

        /// <summary>
        /// Đánh dấu đích đang dùng trên menu.
        /// </summary>
        private void UpdateTargetMenu()
        {
            if (mniSingleFile != null) mniSingleFile.Checked = _Target == ExportMode.SingleFile;
            if (mniAdvanced != null) mniAdvanced.Checked = _Target == ExportMode.Advanced;
        }

        #endregion

        #region export

        /// <summary>
        /// Xuất file theo đích đang chọn: 1 file chung hoặc mỗi board một file.
        /// </summary>
        private void StartExport()
        {
            // BackgroundWorker throws if RunWorkerAsync is called while busy, so every start goes
            // through this guard.
            if (_Worker.IsBusy)
            {
                return;
            }

            if (_Target == ExportMode.Advanced)
            {
                ExportAdvanced();
                return;
            }

            ExportSingleFile();
        }

        /// <summary>
        /// Hỏi tên file rồi xuất tất cả hoạt cảnh ra một file .mqd.
        /// </summary>
        private void ExportSingleFile()
        {
            // Checked before the save dialog so the user is not asked for a file name when there
            // is nothing to export.
            if (!TryCountMappedScenes(out _))
            {
                return;
            }

            using var dialog = new SaveFileDialog
            {
                Title = "Lưu dữ liệu LED",
                Filter = "Led Data (*.mqd)|*.mqd|Tất cả tệp (*.*)|*.*",
                DefaultExt = "mqd",
                FileName = "output.mqd",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            RunExport(new ExportJob
            {
                ToFile = true,
                FilePath = dialog.FileName,
                Options = CurrentOptions(),
            });
        }

        /// <summary>
        /// Chia port MAP cho từng board, hỏi tên gốc rồi xuất mỗi board một file.
        /// </summary>
        private void ExportAdvanced()
        {
            if (!TryCountMappedScenes(out _))
            {
                return;
            }

            int ports = MaxPortCount();
            // MaxPortCount counts only the scenes BuildScenes accepts, so 0 means no valid scene
            // or no ports in any MAP.
            if (ports <= 0)
            {
                Notify("Không đọc được số port từ MAP để chia board.");
                return;
            }

            using var advance = new frmAdvance(ports);
            if (advance.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            using var dialog = new SaveFileDialog
            {
                Title = "Lưu các file board (chọn tên gốc)",
                Filter = "Led Data (*.mqd)|*.mqd",
                DefaultExt = "mqd",
                FileName = "output.mqd",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // Boards is read while the frmAdvance dialog is still alive; it is disposed when the
            // method returns.
            RunExport(new ExportJob
            {
                ToFile = true,
                Boards = advance.Boards,
                OutputDirectory = Path.GetDirectoryName(dialog.FileName),
                FileBaseName = Path.GetFileNameWithoutExtension(dialog.FileName),
                Options = CurrentOptions(),
            });
        }

        /// <summary>
        /// Số port lớn nhất trong các hoạt cảnh hợp lệ.
        /// </summary>
        private int MaxPortCount()
        {
            int max = 0;
            foreach (var scene in LedExporter.BuildScenes(_Session))
            {
                max = Math.Max(max, scene.Ports.Count);
            }
            return max;
        }

        /// <summary>
        /// Nạp thẳng xuống chip nhớ của mạch qua USB.
        /// </summary>
        private void StartFlash()
        {
            if (!TryCountMappedScenes(out _))
            {
                return;
            }

            RunExport(new ExportJob
            {
                ToFile = false,
                Options = CurrentOptions(),
            });
        }

        /// <summary>
        /// Đếm các hoạt cảnh đã gắn file MAP, báo nếu chưa có.
        /// </summary>
        /// <returns>True nếu có ít nhất một hoạt cảnh dùng được.</returns>
        private bool TryCountMappedScenes(out int active)
        {
            active = _Session.Scenes.Count(s => !string.IsNullOrEmpty(s.MapPath));

            if (active == 0)
            {
                Notify("Chưa có hoạt cảnh nào gắn file MAP để xuất.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Bắt đầu thực thi export
        /// </summary>
        private void RunExport(ExportJob job)
        {
            // Buttons are locked before the worker starts, so no second click can slip in before
            // IsBusy is set.
            SetWorking(true);
            _progress.Value = 0;
            _Worker.RunWorkerAsync(job);
        }

        /// <summary>
        /// Khóa/mở bấm nút, dùng khi export diễn ra
        /// </summary>
        private void SetWorking(bool working)
        {
            bool idle = !working;
            this.btnFlash.Enabled = btnFile.Enabled = btnSet.Enabled = idle;
            if (idle)
            {
                // Presence changes during a run were skipped, so visibility is recomputed from the
                // watcher here.
                ApplyFlashButtonVisibility(_Watcher.IsPresent);
            }
        }

        /// <inheritdoc />
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While the worker runs, closing only requests cancellation and is refused. The form
            // does not close on its own afterwards; the user has to close it again.
            if (_Worker.IsBusy)
            {
                _Worker.CancelAsync();
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Dựng dữ liệu trên worker, ghi ra đĩa hoặc nạp xuống MCU (không block UI).
        /// </summary>
        private void ExportWorker_DoWork(object? sender, DoWorkEventArgs e)
        {
            try
            {
                DoExportWork((ExportJob)e.Argument!, e);
            }
            catch (OperationCanceledException)
            {
                // Marking the run as cancelled makes RunWorkerCompleted see Cancelled instead of
                // Error. Any other exception reaches e.Error and is shown through Notify.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Thực thi xuất hoạt cảnh từ editor
        /// </summary>
        /// <param name="job">gói dữ liệu chứa thứ cần chạy</param>
        /// <param name="e">sự kiện phát sinh trên worker</param>
        private void DoExportWork(ExportJob job, DoWorkEventArgs e)
        {
            // Cancellation is only seen inside progress callbacks, so a cancel request takes
            // effect at the next reported frame.
            void ThrowIfCancelled()
            {
                if (_Worker.CancellationPending)
                {
                    throw new OperationCanceledException();
                }
            }

            var cts = new CancellationTokenSource();

            var scenes = LedExporter.BuildScenes(_Session);
            // Không có hoạt cảnh hợp lệ (MAP rỗng/0 port) → giữ dữ liệu cũ trên thẻ/MCU,
            // không ghi đè bằng 1 frame rỗng.
            if (scenes.Count == 0)
            {
                throw new InvalidOperationException(
                    "Không có dữ liệu hợp lệ để xuất (MAP rỗng hoặc chưa nối LED).");
            }

            // Kept at least 1 so the progress divisions below never divide by zero.
            long totalFrames = Math.Max(1, LedExporter.TotalFrames(scenes));

            void ReportCompose(long frame)
            {
                ThrowIfCancelled();
                // Writing to a file maps composing to 0–50% and writing to 50–100%. Example: with
                // 200 frames, compose frame 100 shows 25% and write frame 100 shows 75%. The
                // product is taken in long before dividing.
                _Worker.ReportProgress((int)(frame * 50 / totalFrames), $"Đang dựng frame {frame}/{totalFrames}");
            }

            void ReportWrite(long frame)
            {
                ThrowIfCancelled();
                _Worker.ReportProgress(50 + (int)(frame * 50 / totalFrames), $"Đang ghi frame {frame}/{totalFrames}");
            }

            void ReportUsbCompose(long frame)
            {
                ThrowIfCancelled();
                // The USB path maps composing to 0–90% and packing to 90–100%. Example: with 200
                // frames, compose frame 150 shows 67% and pack frame 100 shows 95%.
                _Worker.ReportProgress((int)(frame * 90 / totalFrames), $"Đang dựng frame {frame}/{totalFrames}");
            }

            void ReportPack(long frame)
            {
                ThrowIfCancelled();
                _Worker.ReportProgress(90 + (int)(frame * 10 / totalFrames), $"Đang đóng gói {frame}/{totalFrames}");
            }

            // Theo board: mỗi file nhận đúng phần port của board đó, ghép nguyên port.
            if (job.ToFile && job.Boards is not null)
            {
                e.Result = ExportPerBoard(scenes, job, totalFrames, ThrowIfCancelled);
                return;
            }

            if (job.ToFile)
            {
                // Xuất ra đĩa: tất cả hoạt cảnh vào một file .mqd.
                try
                {
                    long done = 0;
                    foreach (var scene in scenes)
                    {
                        // done is passed by ref so the frame count keeps growing across scenes
                        // instead of restarting at 0 for each scene.
                        LedExporter.ComposeFramesParallel(scene, job.Options, ReportCompose, ref done);
                    }

                    using var stream = new FileStream(job.FilePath!, FileMode.Create, FileAccess.Write);
                    // The token is default, so this write can only stop through the callback
                    // throwing.
                    SdCardExporter.Write(stream, scenes, job.Options, ReportWrite, default);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled export removes the partial file. A failed delete is ignored so
                    // the cancellation is still rethrown. Other exceptions leave whatever was
                    // written.
                    try { File.Delete(job.FilePath!); } catch { /* bỏ dở dang */ }
                    throw;
                }
                e.Result = $"Đã xuất {scenes.Count} hoạt cảnh ra:\n{job.FilePath}";
                return;
            }

            // Nạp vào chip nhớ qua USB — mạch chạy độc lập.
            using var link = new SeldaFenUsbLink();
            link.Open(AppSettings.UsbVid, AppSettings.UsbPid,
                (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
            try
            {
                var info = link.GetInfo(timeoutMs: 2000);
                // The capability is checked before any composing, so a board that cannot take USB
                // downloads fails fast.
                if (!info.CanDownloadOverUsb)
                {
                    throw new UsbLinkException(
                        "Mạch này không hỗ trợ nạp dữ liệu LED qua USB (dùng thẻ nhớ).\n" +
                        "Hãy dùng \"Export ra file\" (.mqd) rồi chép vào thẻ.");
                }

                // Nếu mạch kẹt ở bootloader thì bảo nó chạy chương trình chính.
                EnsureRunApplication(link);

                _Worker.ReportProgress(0, "Đang dựng dữ liệu…");
                long buildDone = 0;
                foreach (var scene in scenes)
                {
                    LedExporter.ComposeFramesParallel(scene, job.Options, ReportUsbCompose, ref buildDone);
                }

                // Đóng gói theo dung lượng chip thật.
                var flashInfo = link.FlashGetInfo(timeoutMs: 2000);
                var playlist = PlaylistExporter.Build(
                    scenes, job.Options, flashInfo.SizeBytes,
                    ReportPack,
                    cts.Token);
                // The download phase reports its own percentages, so the bar restarts from 0 here.
                _Worker.ReportProgress(0, "Đang nạp xuống chip nhớ…");
                FlashDownloader.DownloadPlaylist(link, playlist,
                    (pct, msg) => { ThrowIfCancelled(); _Worker.ReportProgress(pct, msg); },
                    cts.Token);

                // A failed stop command is ignored so a finished download still reports success.
                try { link.SendStreamStop(timeoutMs: 2000); } catch { /* bỏ qua */ }
            }
            finally
            {
                // Errors while closing are swallowed so they cannot replace the exception already
                // in flight.
                try { link.Close(); } catch { /* bỏ qua */ }
            }

            e.Result = $"Đã nạp {scenes.Count} hoạt cảnh xuống chip nhớ.\nMạch sẽ chạy chương trình mới ngay (không cần rút USB).";
        }

        /// <summary>
        /// Xuất mỗi board một file, tách theo số port MAP trên từng board.
        /// </summary>
        private string ExportPerBoard(List<ExportScene> scenes, ExportJob job,
            long totalFrames, Action throwIfCancelled)
        {
            var boards = job.Boards!;
            // Every board file holds every frame of every scene and only carries fewer ports, so
            // each board counts the full totalFrames. Example: 3 boards with 200 frames give
            // allFrames 600, and frame 50 of board 2 reports (200+50)*100/600 = 41%.
            long framesPerBoard = totalFrames;
            long allFrames = Math.Max(1, framesPerBoard * boards.Count);
            long framesDone = 0;

            var written = new List<string>();
            var skipped = new List<string>();
            // Boards take consecutive port ranges in list order. Example: boards of 4, 4 and 4
            // ports on a 10-port scene get ports 0–3, 4–7 and 8–9.
            int start = 0;
            int nb = 0;

            while (nb < boards.Count)
            {
                var bd = boards[nb];
                int count = bd.PortCount;

                // Cắt đúng phần port của board này, giữ nguyên thứ tự port.
                var cut = new List<ExportScene>(scenes.Count);
                int remainingPorts = 0;

                foreach (var ex in scenes)
                {
                    // Skip/Take past the end of a scene's ports yields an empty list rather than
                    // throwing. That scene stays in the cut with PixelsPerFrame 0, so every board
                    // file has the same scene count and order.
                    var p = ex.Ports.Skip(start).Take(count).ToList();
                    remainingPorts += p.Count;
                    cut.Add(new ExportScene
                    {
                        Name = ex.Name,
                        Repeat = ex.Repeat,
                        Music = ex.Music,
                        MusicKind = ex.MusicKind,
                        Volume = ex.Volume,
                        Layers = ex.Layers,
                        FrameCount = ex.FrameCount,
                        Ports = p,
                        PixelsPerFrame = p.Sum(x => x.Positions.Count),
                    });
                }
                start += count;

                // Board không còn port nào → không xuất.
                if (remainingPorts == 0)
                {
                    skipped.Add(bd.Name);
                    framesDone += framesPerBoard;
                    nb++;
                    continue;
                }

                // Mỗi file mang chỉ số board của nó.
                var opts = new ExportOptions
                {
                    FrameDelayMs = job.Options.FrameDelayMs,
                    PerPortColorOrder = job.Options.PerPortColorOrder,
                    UniformColorOrder = job.Options.UniformColorOrder,
                    Brightness = job.Options.Brightness,
                    BrightnessInData = job.Options.BrightnessInData,
                    BoardIndex = nb,
                };

                string path = Path.Combine(job.OutputDirectory!,
                    job.FileBaseName + "_" + SafeFileName(bd.Name) + ".mqd");

                // framesDone is reset after the write to exactly framesBefore + framesPerBoard,
                // whatever the callback reported.
                long framesBefore = framesDone;
                try
                {
                    using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
                    SdCardExporter.Write(stream, cut, opts,
                        f =>
                        {
                            throwIfCancelled();
                            long current = framesBefore + f;
                            _Worker.ReportProgress((int)(current * 100 / allFrames),
                                $"Board {nb + 1}/{boards.Count}: ghi frame {f}/{framesPerBoard}");
                        },
                        default);
                }
                catch (OperationCanceledException)
                {
                    // Only the file for the current board is deleted on cancel. Files already
                    // written for earlier boards remain.
                    try { File.Delete(path); } catch { /* bỏ dở dang */ }
                    throw;
                }

                framesDone = framesBefore + framesPerBoard;
                written.Add(path);
                nb++;
            }

            var sb = new System.Text.StringBuilder();
            sb.Append($"Đã xuất {written.Count} file board vào:\n{job.OutputDirectory}");
            foreach (var w in written)
            {
                sb.Append($"\n  • {Path.GetFileName(w)}");
            }
            if (skipped.Count > 0)
            {
                sb.Append($"\n(Bỏ qua vì vượt số port của MAP: {string.Join(", ", skipped)})");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes '_', then surrounding spaces are
        /// trimmed. Example: " A/1 " becomes "A_1".
        /// </summary>
        private static string SafeFileName(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                s = s.Replace(c, '_');
            }
            return s.Trim();
        }

        /// <summary>
        /// Mạch đang kẹt bootloader → bảo nó chạy chương trình chính, đợi nó trở lại.
        /// Không làm gì nếu mạch đã chạy bình thường. Không thoát được thì báo lỗi rõ ràng.
        /// </summary>
        private void EnsureRunApplication(SeldaFenUsbLink link)
        {
            var info = link.GetInfo(timeoutMs: 2000);
            if (!info.IsBootloader)
            {
                return;
            }

            _Worker.ReportProgress(0, "Mạch đang ở bootloader — chuyển sang chạy chương trình…");
            link.RunApp(timeoutMs: 2000);
            // RunApp makes the board leave the bootloader, so the old handle is closed here and
            // the link is reopened below.
            try { link.Close(); } catch { /* handle có thể đã mất */ }

            // Mở lại liên tục cho tới khi mạch báo đã ra khỏi bootloader.
            int deadline = Environment.TickCount + 4000;
            while (Environment.TickCount < deadline)
            {
                if (_Worker.CancellationPending)
                {
                    throw new OperationCanceledException();
                }
                Thread.Sleep(400);
                try
                {
                    link.Open(AppSettings.UsbVid, AppSettings.UsbPid,
                        (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
                    if (!link.GetInfo(timeoutMs: 2000).IsBootloader)
                    {
                        // The link is left open on purpose, because the caller keeps using it for
                        // the download.
                        return; // đã là app
                    }
                    try { link.Close(); } catch { /* bỏ qua */ }
                }
                catch
                {
                    try { link.Close(); } catch { /* bỏ qua */ }
                }
            }

            throw new InvalidOperationException(
                "Mạch đang ở chế độ BOOTLOADER và không tự chạy được chương trình chính " +
                "(có thể chưa nạp firmware app). Hãy rút rồi cắm lại USB, hoặc nạp firmware, rồi thử lại.");
        }

        private void ExportWorker_ProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            // Values outside 0..100 are clamped before reaching the bar.
            _progress.Value = Math.Clamp(e.ProgressPercentage, 0, 100);
        }

        /// <summary>
        /// SetWorking(false) runs first so the buttons are usable again before any message box
        /// blocks. Cancelled is tested before Error, and Error before Result, because reading
        /// e.Result throws when the run was cancelled or failed.
        /// </summary>
        private void ExportWorker_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            SetWorking(false);

            if (e.Cancelled)
            {
                _progress.Value = 0;
                return;
            }

            if (e.Error != null)
            {
                _progress.Value = 0;
                Notify(e.Error.Message);
                return;
            }

            // Kết quả rỗng → không báo thành công.
            if (e.Result is string s && s.Length == 0)
            {
                _progress.Value = 0;
                return;
            }

            _progress.Value = 100;
            SoundEffects.PlaySendOk();
            if (e.Result is string done)
            {
                MessageBox.Show(this, done, "SeldaFen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Báo lỗi/thông tin bằng hộp thoại cảnh báo.
        /// </summary>
        private void Notify(string message)
        {
            MessageBox.Show(this, message, "SeldaFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        #endregion

        /// <summary>
        /// bấm ESC hủy
        /// </summary>
        private void frmExport_KeyDown(object? sender, KeyEventArgs e)
        {
            // Escape closes only while idle, matching the close guard in OnFormClosing.
            if (e.KeyCode == Keys.Escape && !_Worker.IsBusy)
            {
                this.Close();
            }
        }

        private void frmExport_Load(object? sender, EventArgs e)
        {
            // The watcher starts on Load and is disposed on FormClosed, so presence events only
            // arrive while the form is open.
            _Watcher.Start();
        }

        private void frmExport_FormClosed(object? sender, FormClosedEventArgs e)
        {
            _Watcher.Dispose();
        }

        #region designer

        private void InitializeComponent()
        {
            components = new Container();
            _progress = new DarkProgressBar();
            btnFlash = new Button();
            btnFile = new SplitButton();
            toolTip = new ToolTip(components);
            chkAuto = new CheckBox();
            btnSet = new Button();
            SuspendLayout();
            //
            // _progress
            //
            _progress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _progress.BorderColor = Color.DarkGray;
            _progress.FillColor = AccentColor;
            _progress.ForeColor = Color.Gainsboro;
            _progress.Location = new Point(27, 68);
            _progress.Maximum = 100;
            _progress.Minimum = 0;
            _progress.Name = "_progress";
            _progress.ShowPercentage = true;
            _progress.Size = new Size(425, 20);
            _progress.TabIndex = 15;
            _progress.TrackColor = Color.White;
            _progress.Value = 0;
            //
            // btnFlash
            //
            btnFlash.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnFlash.BackgroundImage = ThemeResources.Mcu;
            btnFlash.FlatAppearance.BorderSize = 0;
            btnFlash.FlatStyle = FlatStyle.Flat;
            btnFlash.ForeColor = Color.White;
            btnFlash.Location = new Point(359, 15);
            btnFlash.Name = "_btnFlash";
            btnFlash.Size = new Size(35, 35);
            btnFlash.TabIndex = 17;
            btnFlash.UseVisualStyleBackColor = false;
            //
            // btnFile
            //
            btnFile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnFile.DropDownHoverColor = AccentColor;
            btnFile.DropDownHoverWidth = 12;
            btnFile.DropDownMenu = null;
            btnFile.DropDownWidth = 16;
            btnFile.FlatAppearance.BorderSize = 0;
            btnFile.FlatStyle = FlatStyle.Flat;
            btnFile.ForeColor = Color.FromArgb(64, 64, 64);
            btnFile.Glyph = ThemeResources.downloads;
            btnFile.GlyphLeft = -2;
            btnFile.GlyphTopOffset = 0;
            btnFile.Location = new Point(401, 15);
            btnFile.Name = "_btnFile";
            btnFile.Size = new Size(48, 35);
            btnFile.TabIndex = 18;
            btnFile.TriangleRightMargin = 3;
            btnFile.UseVisualStyleBackColor = false;
            //
            // chkAuto
            //
            chkAuto.AutoSize = true;
            chkAuto.Cursor = Cursors.Hand;
            chkAuto.Location = new Point(6, 70);
            chkAuto.Name = "chkAuto";
            chkAuto.Size = new Size(15, 14);
            chkAuto.TabIndex = 19;
            chkAuto.UseVisualStyleBackColor = false;
            //
            // btnSet
            //
            btnSet.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSet.BackgroundImage = MenuIcons.For(MenuIcon.Settings, 24);
            btnSet.FlatAppearance.BorderSize = 0;
            btnSet.FlatStyle = FlatStyle.Flat;
            btnSet.ForeColor = Color.White;
            btnSet.Location = new Point(12, 15);
            btnSet.Name = "btnSet";
            btnSet.Size = new Size(35, 35);
            btnSet.TabIndex = 20;
            btnSet.UseVisualStyleBackColor = false;
            //
            // frmExport
            //
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(461, 96);
            Controls.Add(btnSet);
            Controls.Add(chkAuto);
            Controls.Add(btnFile);
            Controls.Add(btnFlash);
            Controls.Add(_progress);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            KeyPreview = true;
            MaximizeBox = false;
            Name = "frmExport";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Xuất dữ liệu LED";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        /// <summary>
        /// Gói dữ liệu cho một lần export chạy trên worker.
        /// </summary>
        private sealed class ExportJob
        {
            public bool ToFile;
            public string? FilePath;
            public List<frmAdvance.BoardSplit>? Boards;
            public string? OutputDirectory;
            public string? FileBaseName;
            /// <summary>
            /// Never null, so the worker can read options without a null check.
            /// </summary>
            public ExportOptions Options = new ExportOptions();
        }
    }
}
