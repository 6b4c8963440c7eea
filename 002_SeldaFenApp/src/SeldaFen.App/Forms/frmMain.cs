/*
 * Hosts the editor's main window. A toolbar drives project files, export, the MAP editor and an
 * Online streaming mode, and a DockPanel holds eight tool panels that all bind to one shared
 * EditorSession. The constructor restores the session, binds the panels, wires the toolbar, builds
 * the dock and scales the toolbar for the screen DPI. Load then restores the saved layout and
 * starts the USB and Wi-Fi watchers. Watcher events and session scene events both end in
 * UpdateDeviceButtons, which shows only the device buttons that fit the current board, the
 * discovered devices and the stream state. Online mode wraps a USB or WebSocket transport in a
 * LedStreamController, restarts it when the scene signature changes, and tears it down through
 * StopStreaming or AbortStreaming.
 */
using Icons;
using SeldaFen.App.Controls;
using SeldaFen.App.Panels;
using SeldaFen.App.Services;
using SeldaFen.App.Services.Net;
using SeldaFen.App.Services.Update;
using SeldaFen.App.Services.Usb;
using SeldaFen.Trans6;
using WeifenLuo.WinFormsUI.Docking;

namespace SeldaFen.App.Forms;

/// <summary>
/// Cửa sổ chính: thanh công cụ để nạp/lưu project + chế độ Online; toàn bộ phần còn
/// lại là layout docking (dock/float/tab/autohide) giữ giữa các lần mở.
/// </summary>
public sealed class frmMain : Form
{
    /// <summary>
    /// Each panel is created once with the form and then reused. OnResetLayout detaches and reshows
    /// these same instances, and GetContentFromPersistString hands them back when a saved layout is
    /// loaded.
    /// </summary>
    private readonly SeldaFen.App.Panels.frmViewport _view = new SeldaFen.App.Panels.frmViewport();
    private readonly SeldaFen.App.Panels.frmScene _scene = new SeldaFen.App.Panels.frmScene();
    private readonly SeldaFen.App.Panels.frmLibrary _library = new SeldaFen.App.Panels.frmLibrary();
    private readonly SeldaFen.App.Panels.frmProperties _props = new SeldaFen.App.Panels.frmProperties();
    private readonly SeldaFen.App.Panels.frmTimeline _timeline = new SeldaFen.App.Panels.frmTimeline();
    private readonly SeldaFen.App.Panels.frmMask _mask = new SeldaFen.App.Panels.frmMask();
    private readonly SeldaFen.App.Panels.frmEffect _effect = new SeldaFen.App.Panels.frmEffect();
    private readonly SeldaFen.App.Panels.frmMagicFX _magicFx = new SeldaFen.App.Panels.frmMagicFX();

    /// <summary>
    /// One session is shared by every panel through Bind. Its SceneChanged and ScenePreviewChanged
    /// events drive both the USB readiness check and the Online restart logic.
    /// </summary>
    private readonly SeldaFen.App.Services.EditorSession _session = new SeldaFen.App.Services.EditorSession();

    /// <summary>Layout docking của cửa sổ chính.</summary>
    private readonly DockPanel _dock = new DockPanel();

    /// <summary>Một nút nhỏ trên thanh công cụ cho mỗi panel có thể dock.</summary>
    private readonly Dictionary<DockContent, ToolStripButton> _panelButtons = new Dictionary<DockContent, ToolStripButton>();

    /// <summary>Cờ chống vòng lặp: đồng bộ trạng thái nút khi một panel mở/đóng.</summary>
    private bool _syncingPanelButtons;

    // ---- Thiết bị: USB + Wi-Fi, chế độ Online
    private readonly SeldaFen.App.Services.Usb.SeldaFenUsbLink _usb = new SeldaFen.App.Services.Usb.SeldaFenUsbLink();
    /// <summary>
    /// The watchers are constructed after the toolbar is wired but started only in OnLoad. The USB
    /// watcher is paused while streaming or while the .mqd dialog runs, and resumed by every stop
    /// path.
    /// </summary>
    private readonly SeldaFen.App.Services.Usb.UsbDeviceWatcher _usbWatcher;
    private readonly SeldaFen.App.Services.Net.WifiDeviceWatcher _wifiWatcher;
    /// <summary>
    /// Holds the latest device list, replaced as a whole on the UI thread by OnWifiDevicesChanged.
    /// Starting from an empty array lets the Count checks work before the first event arrives.
    /// </summary>
    private IReadOnlyList<SeldaFen.App.Services.Net.WifiDevice> _wifiDevicesSnapshot = Array.Empty<SeldaFen.App.Services.Net.WifiDevice>();

    /// <summary>Các ToolStripItem đã đăng ký — co giãn từ kích thước gốc ở 96 DPI.</summary>
    private readonly Dictionary<ToolStripItem, ItemImageState> _dpiItems = new Dictionary<ToolStripItem, ItemImageState>();
    /// <summary>
    /// Records the unscaled size, margin and image for each toolbar item. ApplyDpi always scales
    /// from these values, so repeated DPI changes never compound. An item either has an
    /// IconProvider that renders at IconDip, or a BaseImage that gets resized. ScaledImage holds
    /// the image this form created and must dispose when it is replaced.
    /// </summary>
    private sealed class ItemImageState
    {
        public Size BaseSize; public Padding BaseMargin; public Image? BaseImage;
        public System.Func<int, Image>? IconProvider; public int IconDip;
        public Image? ScaledImage;
    }

    /// <summary>
    /// The controller and transport are both non-null only while _streaming is true. Every stop
    /// path clears them together.
    /// </summary>
    private LedStreamController? _streamController;
    private SeldaFen.App.Services.Usb.ILedTransport? _streamTransport;
    private ToolStripButton? _wifiButton;
    /// <summary>
    /// _streaming is set at the end of StartStreaming and cleared by StopStreaming or
    /// AbortStreaming. _isBootloader and _canDownloadOverUsb come from the device info read in
    /// OnUsbPresenceChanged or OnOnlineUsb.
    /// </summary>
    private bool _streaming, _isBootloader, _canDownloadOverUsb;
    /// <summary>
    /// Last info read from the plugged USB board. It is null when the board is unplugged or the
    /// read failed. PrepareUsbScene and the Online button visibility both require it.
    /// </summary>
    private DeviceInfo? _cachedUsbInfo;
    /// <summary>Hoạt cảnh hiện tại chuẩn bị được cho mạch USB đang cắm (PrepareScene không lỗi).</summary>
    private bool _usbSceneReady;
    /// <summary>Info của mạch trong phiên stream hiện hành.</summary>
    private DeviceInfo? _cachedStreamInfo;
    /// <summary>Chữ ký Scene đã dùng khi vào Online; khác đi thì khởi động lại stream.</summary>
    private string? _streamSceneSignature;
    /// <summary>Dedupe cho SceneChanged và ScenePreviewChanged, vốn có thể phát cùng một thao tác.</summary>
    private bool _streamSceneChangePending;

    /// <summary>
    /// Null after New and before the first save or open, which makes OnSave fall through to Save
    /// As.
    /// </summary>
    private string? _projectPath;

    /// <summary>
    /// Minimum client size in 96-DPI units. ApplyDpi scales it and caps it to the screen's working
    /// area.
    /// </summary>
    private const int MinClientWidth = 1000, MinClientHeight = 600;

    /// <summary>
    /// Captured by CaptureBaseLayout from the designer values. _appliedDpi stays 0 until the first
    /// ApplyDpi, and that 0 marks the first-run case.
    /// </summary>
    private Padding _initToolBarPadding;
    private Size _initToolBarImageSize, _initClientSize;
    private int _appliedDpi;

    // ---- Layout docking (kích thước ở px vật lý) -------------------------
    private const double LeftWidthDip = 260, RightWidthDip = 300, BottomHeightDip = 200;
    /// <summary>
    /// ApplyDockPortions treats portions of 1 or more as pixel sizes and portions below 1 as
    /// fractions. The top region is clamped to at most this value.
    /// </summary>
    private const double TopPortionMax = 1;
    /// <summary>
    /// Converts the dip constants to physical pixels for the current screen. For example, if
    /// Dpi.Factor returns 1.5, LeftWidthPx is Math.Round(260 * 1.5) = 390.
    /// </summary>
    private double LeftWidthPx => Math.Round(LeftWidthDip * Dpi.Factor(this));
    private double RightWidthPx => Math.Round(RightWidthDip * Dpi.Factor(this));
    private double BottomHeightPx => Math.Round(BottomHeightDip * Dpi.Factor(this));

    public frmMain()
    {
        // CaptureBaseLayout must run right after InitializeComponent. It has to see only the
        // designer items at their unscaled sizes, before any item is added in code or rescaled.
        InitializeComponent();
        CaptureBaseLayout();
        Icon = EmbeddedIcons.AppIcon();
        Text = "Full X  —  " + AppVersion.Display;
        // The filter is added to the application's message loop, not only to this form, so it sees
        // messages for every window in the process.
        Application.AddMessageFilter(new MouseWheelRouter());

        // The session is restored before the panels bind, so each panel first sees the restored
        // state. RoundPixels is then overridden from settings, because the settings value takes
        // priority over the saved one.
        SessionPersistence.Restore(_session);
        _session.RoundPixels = AppSettings.RoundLeds;
        // Binds the same eight panels that OnResetLayout later detaches and reshows.
        foreach (ToolWindow panel in new ToolWindow[] { _view, _scene, _library, _props, _timeline, _mask, _effect, _magicFx })
        {
            panel.Bind(_session);
        }

        // Order matters here. The panel buttons are inserted relative to _btnResetLayout, so the
        // designer toolbar must already exist. BuildDockLayout must create _dock's portions before
        // ApplyDpi calls ApplyDockPortions on them.
        ControlTheme.ApplyToolStripTheme(_toolBar);
        WireToolbarButtons();
        WireDeviceButtons();
        BuildPanelButtons();
        BuildDockLayout();
        // This first ApplyDpi sees _appliedDpi 0 and does the full scaling. The later call in
        // OnLoad does nothing unless DeviceDpi has changed since.
        ApplyDpi();

        // The watcher reads its VID/PID from settings here. OnSettings retargets it after the user
        // edits them.
        _usbWatcher = new UsbDeviceWatcher(AppSettings.UsbVid, AppSettings.UsbPid, 1000);
        _usbWatcher.PresenceChanged += OnUsbPresenceChanged;
        _wifiWatcher = new WifiDeviceWatcher();
        _wifiWatcher.DevicesChanged += OnWifiDevicesChanged;
        // Both scene events go to one handler. It posts at most one pending HandleSceneChanged at
        // a time, because one edit can raise both events.
        _session.SceneChanged += OnSceneOrBuildChanged;
        _session.ScenePreviewChanged += OnSceneOrBuildChanged;

        // The layout restore and watcher start are deferred to Load, after construction finishes.
        Load += OnLoad;
        Shown += OnShown;
        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// Handles keys before the focused control sees them. Escape is taken only while a layer LED
    /// pick is active; any other Escape passes to the base. Returning true marks the key as
    /// consumed.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape && _session.LayerLedPickActive)
        {
            _session.EndLayerLedPick();
            return true;
        }
        if (keyData == Keys.F1)
        {
            frmHelp.Show(this, "Hướng dẫn — Màn hình chính", HelpContent.Main);
            return true;
        }
        if (keyData == Keys.F4)
        {
            _view.FitView();
            return true;
        }
        if (keyData == Keys.F6)
        {
            FitSelectedLayer();
            return true;
        }
        if (keyData == (Keys.Control | Keys.E))
        {
            OnExport();
            return true;
        }
        // Phím tắt dự án theo bảng trong trang hướng dẫn chính
        Action? fileCommand = keyData switch
        {
            Keys.Control | Keys.N => OnNew,
            Keys.Control | Keys.O => OnOpen,
            Keys.Control | Keys.S => OnSave,
            Keys.Control | Keys.Shift | Keys.S => OnSaveAs,
            _ => null,
        };
        // keyData carries the exact modifier set. Ctrl+Shift+S therefore reaches OnSaveAs and
        // never matches the plain Ctrl+S arm.
        if (fileCommand != null)
        {
            fileCommand();
            return true;
        }
        // Space toggles playback only when no text box has focus, so typing spaces still works. It
        // is also ignored during an LED pick.
        if (keyData == Keys.Space && !_session.LayerLedPickActive && FindFocusedControl() is not TextBoxBase)
        {
            _session.TogglePlayback();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Control đang giữ focus thật sự (đi sâu qua các ContainerControl lồng nhau).</summary>
    private Control? FindFocusedControl()
    {
        // The form's ActiveControl can itself be a container, such as a docked panel, whose own
        // ActiveControl holds the real focus. The loop descends until it reaches a non-container
        // or a container with nothing active.
        Control? control = ActiveControl;
        while (control is ContainerControl container && container.ActiveControl != null)
        {
            control = container.ActiveControl;
        }
        return control;
    }

    private void FitSelectedLayer() => _session.FitSelectedLayerToLeds();

    // ---- Nút trên thanh công cụ ----------------------------------------

    private void WireToolbarButtons()
    {
        // Menu-style buttons get 18-dip icons through SetupMenuButton. The export button registers
        // a 22-dip icon that replaces its designer image.
        _btnNew.Click += (_, _) => OnNew();
        _btnOpen.Click += (_, _) => OnOpen();
        _btnSave.Click += (_, _) => OnSave();
        _btnSaveAs.Click += (_, _) => OnSaveAs();
        _btnOpenMap.Click += (_, _) => OnOpenMap();
        SetupMenuButton(_btnResetLayout, MenuIcon.ResetLayout, "Đặt lại bố cục mặc định", OnResetLayout);
        SetupMenuButton(_btnSettings, MenuIcon.Settings, "Cài đặt", OnSettings);
        RegisterDpiIcon(_btnExport, 22, size => MenuIcons.For(MenuIcon.ExportData, size));
        _btnExport.Click += (_, _) => OnExport();
    }

    /// <summary>
    /// Settings are reapplied only after OK. Cancel leaves the session's RoundPixels and the
    /// watcher's VID/PID untouched.
    /// </summary>
    private void OnSettings()
    {
        using var dlg = new frmSettings();
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        _session.RoundPixels = AppSettings.RoundLeds;
        _usbWatcher.SetTarget(AppSettings.UsbVid, AppSettings.UsbPid);
    }

    private void WireDeviceButtons()
    {
        _btnOnline.Click += (_, _) => OnOnlineUsb();

        // The Wi-Fi button is built in code and starts hidden. UpdateDeviceButtons shows it once
        // at least one device is discovered.
        _wifiButton = new ToolStripButton
        {
            Name = "_btnOnlineWifi",
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.Gainsboro,
            Margin = new Padding(5, 1, 5, 2),
            AutoSize = false,
            Size = new Size(64, 30),
            Text = "○ Wi-Fi",
            Visible = false,
        };
        // Registering the button records its 64x30 base size and margin. Because AutoSize is
        // false, ApplyDpi resizes it along with the designer items.
        GetDpiState(_wifiButton);
        _wifiButton.Click += (_, _) => OnOnlineWifi();
        // Inserted right after the USB Online button, so the two Online buttons sit side by side.
        _toolBar.Items.Insert(_toolBar.Items.IndexOf(_btnOnline) + 1, _wifiButton);
        // Sets the initial texts and tooltips before any device event arrives.
        UpdateOnlineButtons();

        _btnLoadMqd.Click += (_, _) => OnLoadMqd();
        _btnLoadMqd.ToolTipText = "Nạp dữ liệu từ file";
        RegisterDpiIcon(_btnLoadMqd, 22, size => MenuIcons.For(MenuIcon.LoadData, size));

        _btnFlashInfo.Click += (_, _) => OnHardwareInfo();
        _btnFlashInfo.ToolTipText = "Thông tin mạch điều khiển";
        RegisterDpiIcon(_btnFlashInfo, 22, size => MenuIcons.For(MenuIcon.HardwareInfo, size));

        var help = new ToolStripButton
        {
            Name = "_btnHelp",
            DisplayStyle = ToolStripItemDisplayStyle.Image,
            ToolTipText = "Hướng dẫn sử dụng phần mềm  (F1)",
            Alignment = ToolStripItemAlignment.Right,
        };
        RegisterDpiIcon(help, 22, size => MenuIcons.For(MenuIcon.Help, size));
        help.Click += (_, _) => frmHelp.Show(this, "Hướng dẫn — Màn hình chính", HelpContent.Main);
        // Added last and aligned right, so it stays at the far right end of the toolbar.
        _toolBar.Items.Add(help);
    }

    private void OnHardwareInfo()
    {
        // Refused while streaming, because the dialog gets the same _usb link the stream may be
        // using.
        if (_streaming)
        {
            MessageBox.Show(this, "Đang stream Online — hãy dừng trước khi mở thông tin mạch.",
                "Mạch điều khiển", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new frmHardwareInfo(_usb);
        dlg.ShowDialog(this);
    }

    private void OnLoadMqd()
    {
        if (_streaming)
        {
            MessageBox.Show(this, "Đang stream Online — hãy dừng trước khi nạp file .mqd.",
                "Nạp file .mqd", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The watcher is paused and the main window hidden while the modal .mqd dialog owns the
        // screen. The finally block restores both, even if the dialog throws.
        _usbWatcher.Pause();
        Hide();
        try
        {
            using var dlg = new frmTrans6(null, "Nạp dữ liệu từ file  —  " + AppVersion.Display)
            {
                Icon = this.Icon,
                StartPosition = FormStartPosition.CenterScreen,
                ShowInTaskbar = true,
            };
            dlg.ShowDialog();
        }
        finally
        {
            Show();
            Activate();
            // wasPresent is read before Resume. If the board is present both before and after,
            // OnUsbPresenceChanged(true) is called directly, so the device info, bootloader flag
            // and scene readiness are read again after the dialog.
            bool wasPresent = _usbWatcher.IsPresent;
            _usbWatcher.Resume();
            if (_usbWatcher.IsPresent && wasPresent)
            {
                OnUsbPresenceChanged(true);
            }
        }
    }

    // ---- Chế độ Online -------------------------------------------------

    /// <summary>Chữ, màu và tooltip của hai nút Online (USB / Wi-Fi).</summary>
    private void UpdateOnlineButtons()
    {
        // A USB stream is recognised by reference identity with the _usb field, and a Wi-Fi stream
        // by its transport type. At most one of the two flags can be true.
        bool usbStreaming = _streaming && ReferenceEquals(_streamTransport, _usb);
        bool wifiStreaming = _streaming && _streamTransport is SeldaFenWebSocketLink;

        if (_btnOnline != null)
        {
            if (usbStreaming)
            {
                _btnOnline.Text = "● Đang stream";
                _btnOnline.BackColor = Color.FromArgb(0, 128, 64);
                _btnOnline.ForeColor = Color.White;
                _btnOnline.ToolTipText = "Click để dừng";
            }
            else
            {
                _btnOnline.Text = "○ Online";
                _btnOnline.BackColor = Color.Empty;
                _btnOnline.ForeColor = Color.Gainsboro;
                _btnOnline.ToolTipText = "Vào chế độ Online qua USB";
            }
        }

        if (_wifiButton != null)
        {
            if (wifiStreaming)
            {
                _wifiButton.Text = "● Wi-Fi";
                _wifiButton.BackColor = Color.FromArgb(0, 128, 64);
                _wifiButton.ForeColor = Color.White;
                _wifiButton.ToolTipText = "Đang stream qua Wi-Fi — click để dừng";
                // A streaming Wi-Fi button keeps its green "stop" look; the idle text and tooltip
                // below are skipped.
                return;
            }
            // The tooltip warns that a picker will appear when more than one device is known. With
            // 0 or 1 device it shows the plain text, since PickWifiDevice then needs no choice.
            int count = _wifiDevicesSnapshot.Count;
            _wifiButton.Text = "○ Wi-Fi";
            _wifiButton.BackColor = Color.Empty;
            _wifiButton.ForeColor = Color.Gainsboro;
            _wifiButton.ToolTipText = count > 1
                ? $"Stream qua Wi-Fi ({count} thiết bị — sẽ hỏi chọn)"
                : "Stream qua Wi-Fi (ESP32)";
        }
    }

    private void OnUsbPresenceChanged(bool present)
    {
        // _isBootloader is reset on every call. It becomes true only when a fresh read reports a
        // bootloader.
        _isBootloader = false;
        // Device info is read only when no stream is running, because a running stream is using
        // the link. While streaming, the cached info and the download flag keep their old values.
        if (present && !_streaming)
        {
            DeviceInfo? info = ReadUsbInfo();
            _cachedUsbInfo = info;
            if (info is { } device)
            {
                _isBootloader = device.IsBootloader;
                _canDownloadOverUsb = device.CanDownloadOverUsb;
            }
            else
            {
                _canDownloadOverUsb = false;
            }
        }
        // An unplugged board clears the cached info. PrepareUsbScene then marks the scene not
        // ready, and the Online button hides.
        if (!present)
        {
            _canDownloadOverUsb = false;
            _cachedUsbInfo = null;
        }
        PrepareUsbScene();
        // Only a USB stream is stopped on unplug; a Wi-Fi stream keeps running.
        if (!present && _streaming && ReferenceEquals(_streamTransport, _usb))
        {
            StopStreaming("Mất kết nối USB tới mạch.");
        }
        UpdateDeviceButtons();
    }

    private void OnWifiDevicesChanged(IReadOnlyList<WifiDevice> devices)
    {
        // Watcher events can arrive off the UI thread. BeginInvoke re-enters this method on the UI
        // thread before any field or control is touched.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => OnWifiDevicesChanged(devices)));
            return;
        }
        _wifiDevicesSnapshot = devices;
        UpdateDeviceButtons();
    }

    /// <summary>Hiện/ẩn các nút thiết bị theo mạch đang cắm, thiết bị Wi-Fi dò thấy và trạng thái stream.</summary>
    private void UpdateDeviceButtons()
    {
        bool usbPresent = _usbWatcher.IsPresent;
        // The USB Online button needs four things together: the board is present, it is not a
        // bootloader, its info was read, and the scene was prepared. For example, a board in
        // bootloader mode shows only the info button: Load .mqd and Online both stay hidden.
        bool usbReady = usbPresent && !_isBootloader && _cachedUsbInfo.HasValue && _usbSceneReady;
        bool wifiFound = _wifiDevicesSnapshot.Count > 0;
        bool usbStreaming = _streaming && ReferenceEquals(_streamTransport, _usb);
        bool wifiStreaming = _streaming && _streamTransport is SeldaFenWebSocketLink;

        if (_btnFlashInfo != null)
        {
            _btnFlashInfo.Visible = usbPresent;
        }
        if (_btnLoadMqd != null)
        {
            // Loading a .mqd over USB also needs the board to report CanDownloadOverUsb.
            _btnLoadMqd.Visible = usbPresent && !_isBootloader && _canDownloadOverUsb;
        }
        if (_btnOnline != null)
        {
            // While streaming, only the active transport's button stays visible so it can stop the
            // stream. The other Online button hides until streaming ends.
            _btnOnline.Visible = usbStreaming || (!_streaming && usbReady);
        }
        if (_wifiButton != null)
        {
            _wifiButton.Visible = wifiStreaming || (!_streaming && wifiFound);
        }
        UpdateOnlineButtons();
    }

    private DeviceInfo? ReadUsbInfo()
    {
        try
        {
            // The link is opened only for this query and closed in finally, whether GetInfo
            // succeeds or throws. Any failure becomes null, which the caller treats as "no usable
            // board".
            _usb.Open(AppSettings.UsbVid, AppSettings.UsbPid,
                      (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
            return _usb.GetInfo(2000);
        }
        catch
        {
            return null;
        }
        finally
        {
            // A failing Close is swallowed, so the finally block cannot replace the result or
            // exception of the try.
            try { _usb.Close(); } catch { }
        }
    }

    private void OnOnlineUsb()
    {
        // The same button starts and stops: a click while any stream runs stops it.
        if (_streaming)
        {
            StopStreaming(null);
            return;
        }
        try
        {
            // Unlike ReadUsbInfo, the link stays open here, because it becomes the stream
            // transport. Any failure from Open onward is handled by AbortStreaming below.
            _usb.Open(AppSettings.UsbVid, AppSettings.UsbPid,
                      (byte)AppSettings.UsbEndpoint, (byte)AppSettings.UsbInEndpoint);
            DeviceInfo info = _usb.GetInfo(2000);
            _cachedUsbInfo = info;
            _canDownloadOverUsb = info.CanDownloadOverUsb;
            StartStreaming(_usb, false, info);
        }
        catch (Exception ex)
        {
            // dispose is false because _usb is a long-lived field reused for later reads and
            // streams. It is disposed only in OnFormClosing.
            AbortStreaming(_usb, false);
            MessageBox.Show(this, ex.Message, "Không vào được chế độ Online (USB)",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OnOnlineWifi()
    {
        if (_streaming)
        {
            StopStreaming(null);
            return;
        }
        WifiDevice? device = PickWifiDevice();
        if (device == null)
        {
            return;
        }
        SeldaFenWebSocketLink? link = null;
        try
        {
            // A new link is created for each Wi-Fi session, and the stream takes it over. It is
            // declared outside try so the catch can close and dispose it when Open, GetInfo or
            // StartStreaming fails.
            link = new SeldaFenWebSocketLink(device.Name, device.Ports, device.Units);
            link.Open(device.Host, device.Port, 4000);
            StartStreaming(link, true, link.GetInfo(2000));
        }
        catch (Exception ex)
        {
            // link may still be null if the constructor threw; AbortStreaming skips a null
            // transport.
            AbortStreaming(link, true);
            MessageBox.Show(this, ex.Message, "Không vào được chế độ Online (Wi-Fi)",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void StartStreaming(ILedTransport transport, bool ownsTransport, DeviceInfo info)
    {
        // The controller is started before any field is set. If Start throws, no stream state is
        // recorded and the caller's catch cleans up through AbortStreaming.
        var controller = new LedStreamController(transport);
        controller.Stopped += OnStreamStopped;
        controller.Start(_session, info);
        // The USB watcher is paused for the whole stream. Every stop path resumes it.
        _usbWatcher.Pause();
        _streamTransport = transport;
        _cachedStreamInfo = info;
        // Records the scene's signature at start, so RestartStreamIfSceneChanged can tell whether
        // a later scene event needs a restart.
        _streamSceneSignature = SceneSignature();
        _streamController = controller;
        _streaming = true;
        UpdateDeviceButtons();
    }

    /// <summary>Gom SceneChanged/ScenePreviewChanged về một lần xử lý trên luồng UI.</summary>
    private void OnSceneOrBuildChanged()
    {
        // Coalesces both scene events. For example, one edit raising SceneChanged and then
        // ScenePreviewChanged sets the flag and posts once; the second call returns here, so
        // HandleSceneChanged runs once.
        if (_streamSceneChangePending)
        {
            return;
        }
        // BeginInvoke needs a window handle. Before the handle exists, or after the form is
        // disposed, the handler runs synchronously instead.
        if (!IsHandleCreated || IsDisposed)
        {
            HandleSceneChanged();
            return;
        }
        _streamSceneChangePending = true;
        BeginInvoke(new Action(HandleSceneChanged));
    }

    private void HandleSceneChanged()
    {
        // The flag is cleared first, so scene events raised while this runs can post a new pass
        // instead of being dropped.
        _streamSceneChangePending = false;
        if (IsDisposed)
        {
            return;
        }
        if (_streaming)
        {
            RestartStreamIfSceneChanged();
        }
        PrepareUsbScene();
        UpdateDeviceButtons();
    }

    private void PrepareUsbScene()
    {
        // Readiness starts false. It becomes true only for a cached non-bootloader board whose
        // PrepareScene call does not throw, so any exception leaves the USB Online button hidden.
        _usbSceneReady = false;
        if (_cachedUsbInfo is not { } info || info.IsBootloader)
        {
            return;
        }
        try
        {
            LedStreamController.PrepareScene(_session.CurrentScene, info);
            _usbSceneReady = true;
        }
        catch { }
    }

    private string SceneSignature()
    {
        var scene = _session.CurrentScene;
        if (scene == null)
        {
            return "";
        }
        // If the map file is missing or unreadable, stamp stays 0 and only the scene identity and
        // path count.
        long stamp = 0;
        try
        {
            if (File.Exists(scene.MapPath))
            {
                stamp = File.GetLastWriteTimeUtc(scene.MapPath).Ticks;
            }
        }
        catch { }
        // The signature changes when the Scene object is replaced, its MapPath changes, or the map
        // file is rewritten, for example after editing in the MAP editor. With no scene it is the
        // empty string.
        return $"{System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(scene)}|{scene.MapPath}|{stamp}";
    }

    private void RestartStreamIfSceneChanged()
    {
        ILedTransport? transport = _streamTransport;
        if (transport == null || _cachedStreamInfo is not { } info)
        {
            return;
        }
        if (SceneSignature() == _streamSceneSignature)
        {
            return;
        }
        // The old controller is detached from OnStreamStopped before it is stopped. Otherwise a
        // Stopped event from it could run StopStreaming and close the transport this method is
        // about to reuse.
        var old = _streamController;
        _streamController = null;
        if (old != null)
        {
            old.Stopped -= OnStreamStopped;
            try { old.Stop(); } catch { }
        }
        try
        {
            // The stream restarts on the same transport with the same device info. If the new
            // scene cannot run, the catch ends streaming and shows why.
            StartStreaming(transport, !ReferenceEquals(transport, _usb), info);
        }
        catch (Exception ex)
        {
            StopStreaming("Hoạt cảnh này không chạy Online được trên mạch đang kết nối:\n" + ex.Message);
        }
    }

    private void AbortStreaming(ILedTransport? transport, bool dispose)
    {
        // Cleanup for a failed start. The transport passed in may not yet be stored in
        // _streamTransport, which is why it is closed here explicitly.
        try { _streamController?.Stop(); } catch { }
        _streamController = null;
        _usbWatcher.Resume();
        // Only a transport the caller owns is disposed; the shared _usb link is closed but kept.
        if (transport != null)
        {
            try { transport.Close(); } catch { }
            if (dispose)
            {
                try { transport.Dispose(); } catch { }
            }
        }
        _streamTransport = null;
        _streaming = false;
        UpdateDeviceButtons();
    }

    private WifiDevice? PickWifiDevice()
    {
        // The snapshot is read once, so the count checks and the indexing see the same list even
        // if a watcher event replaces the field meanwhile.
        var devices = _wifiDevicesSnapshot;
        if (devices.Count == 0)
        {
            MessageBox.Show(this, "Chưa dò thấy thiết bị Wi-Fi nào trên mạng.", "Online Wi-Fi",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        if (devices.Count == 1)
        {
            return devices[0];
        }
        // With two or more devices the user picks one. A null result is treated by OnOnlineWifi as
        // nothing to do.
        return WifiDevicePicker.Pick(this, devices);
    }

    private void StopStreaming(string? message)
    {
        // Teardown runs in order: stop the controller, resume the watcher, close the transport,
        // clear all stream state, and refresh the buttons. The message box comes last, so the
        // toolbar already shows the stopped state while it is open.
        try { _streamController?.Stop(); } catch { }
        _streamController = null;
        _usbWatcher.Resume();
        CloseStreamTransport();
        _streaming = false;
        _cachedStreamInfo = null;
        _streamSceneSignature = null;
        UpdateDeviceButtons();
        if (message != null)
        {
            MessageBox.Show(this, message, "Chế độ Online đã dừng",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void CloseStreamTransport()
    {
        // The field is cleared before closing, so a re-entrant call finds no transport and returns
        // early.
        var transport = _streamTransport;
        _streamTransport = null;
        if (transport == null)
        {
            return;
        }
        try { transport.Close(); } catch { }
        // _usb is only closed, because the field is reused; any other transport, such as a Wi-Fi
        // link, is also disposed.
        if (!ReferenceEquals(transport, _usb))
        {
            try { transport.Dispose(); } catch { }
        }
    }

    private void OnStreamStopped(string? reason)
    {
        // A stop report with no reason after streaming has already ended is ignored. A report that
        // carries a reason always goes to StopStreaming, which shows it.
        if (!_streaming && reason == null)
        {
            return;
        }
        StopStreaming(reason);
    }

    // ---- Xuất file / MAP -----------------------------------------------

    private void OnExport()
    {
        // Export first stops any stream. If MapConsistencyChecker reports inconsistent maps, only
        // the consistency report is shown and nothing is exported. An empty stats list goes
        // straight to export.
        if (_streaming)
        {
            StopStreaming(null);
        }
        List<MapStat> stats = MapConsistencyChecker.Collect(_session);
        if (stats.Count > 0 && !MapConsistencyChecker.IsConsistent(stats))
        {
            using var check = new frmMapConsistency(stats);
            check.ShowDialog(this);
        }
        else
        {
            using var dlg = new frmExport(_session);
            // The main window is hidden while the export dialog runs. The finally block shows it
            // again even if the dialog throws.
            Hide();
            try
            {
                dlg.ShowDialog(this);
            }
            finally
            {
                Show();
            }
        }
    }

    private void OnOpenMap()
    {
        if (_streaming)
        {
            StopStreaming(null);
        }
        // The stream is stopped and the window hidden for the MAP editor. The finally block
        // restores the window whether the editor closes normally or throws.
        Hide();
        try
        {
            using var dlg = new frmMap();
            dlg.ShowDialog(this);
        }
        finally
        {
            Show();
            // The map may have changed in the editor, so the scene background is reloaded. The
            // scene-change handler then re-runs PrepareUsbScene and the button updates.
            _session.ReloadSceneBackground();
            OnSceneOrBuildChanged();
        }
    }

    private void SetupMenuButton(ToolStripButton button, MenuIcon icon, string toolTip, Action action)
    {
        // Menu buttons use 18-dip icons, smaller than the 22-dip device and export icons.
        RegisterDpiIcon(button, 18, size => MenuIcons.For(icon, size));
        button.ToolTipText = toolTip;
        button.Click += (_, _) => action();
    }

    // ---- Nút bật/tắt panel ---------------------------------------------

    private void BuildPanelButtons()
    {
        (DockContent Content, string Title, PanelIcon Icon)[] panels =
        {
            (_scene, "Hoạt cảnh", PanelIcon.Scene),
            (_library, "Library", PanelIcon.Library),
            (_props, "Properties", PanelIcon.Properties),
            (_magicFx, "Magic FX", PanelIcon.MagicFx),
            (_timeline, "Timeline", PanelIcon.Timeline),
        };
        // The loop walks backwards and inserts each button just before _btnResetLayout, so the
        // buttons keep the array's order. For example, Timeline goes in first, then Magic FX lands
        // before it, and the result is Hoạt cảnh, Library, Properties, Magic FX, Timeline, Reset.
        for (int i = panels.Length - 1; i >= 0; i--)
        {
            var button = CreatePanelButton(panels[i].Content, panels[i].Title, panels[i].Icon);
            _toolBar.Items.Insert(_toolBar.Items.IndexOf(_btnResetLayout), button);
        }
    }

    private ToolStripButton CreatePanelButton(DockContent content, string title, PanelIcon icon)
    {
        // Each button starts checked. RefreshPanelButtons corrects it after the layout is
        // restored. Checking the button shows and activates the panel, and unchecking hides it.
        var button = new ToolStripButton
        {
            CheckOnClick = true,
            Checked = true,
            DisplayStyle = ToolStripItemDisplayStyle.Image,
            ImageScaling = ToolStripItemImageScaling.None,
            Alignment = ToolStripItemAlignment.Right,
            AutoSize = false,
            Size = new Size(46, 30),
            Margin = new Padding(2, 1, 0, 2),
            ToolTipText = title,
        };
        RegisterDpiIcon(button, 18, size => PanelIcons.For(icon, size));
        button.CheckedChanged += (_, _) =>
        {
            if (_syncingPanelButtons)
            {
                return;
            }
            if (button.Checked)
            {
                // A panel detached from the dock, as OnResetLayout leaves them, must be shown into
                // _dock. A panel that is still attached only needs Show.
                if (content.DockPanel == null)
                {
                    content.Show(_dock);
                }
                else
                {
                    content.Show();
                }
                content.Activate();
                return;
            }
            content.Hide();
        };
        // Keeps the button in step when a panel is closed or shown through the dock itself. The
        // _syncingPanelButtons guard stops that programmatic Checked change from showing or hiding
        // the panel again.
        content.VisibleChanged += (_, _) => SyncPanelButton(content);
        _panelButtons[content] = button;
        return button;
    }

    private void SyncPanelButton(DockContent content)
    {
        if (!_panelButtons.TryGetValue(content, out var button))
        {
            return;
        }
        // Checked is set inside the guard, so the CheckedChanged handler above returns at once.
        _syncingPanelButtons = true;
        button.Checked = !content.IsHidden;
        _syncingPanelButtons = false;
    }

    private void RefreshPanelButtons()
    {
        foreach (var content in _panelButtons.Keys)
        {
            SyncPanelButton(content);
        }
    }

    // ---- DPI -------------------------------------------------------------

    private void CaptureBaseLayout()
    {
        // Captures the toolbar padding, image size, client size and every designer item before any
        // scaling. ApplyDpi later derives all sizes from these values.
        _initToolBarPadding = _toolBar.Padding;
        _initToolBarImageSize = _toolBar.ImageScalingSize;
        _initClientSize = ClientSize;
        foreach (ToolStripItem item in _toolBar.Items)
        {
            GetDpiState(item);
        }
    }

    private ItemImageState GetDpiState(ToolStripItem item)
    {
        // The first call records the item's current values; later calls return the same record.
        // Base values are therefore never overwritten by already-scaled ones.
        if (!_dpiItems.TryGetValue(item, out var state))
        {
            state = new ItemImageState
            {
                BaseSize = item.Size,
                BaseMargin = item.Margin,
                BaseImage = item.Image,
            };
            _dpiItems[item] = state;
        }
        return state;
    }

    private void RegisterDpiIcon(ToolStripItem item, int iconDip, System.Func<int, Image> provider)
    {
        var state = GetDpiState(item);
        state.IconProvider = provider;
        state.IconDip = iconDip;
        // BaseImage is cleared, so the provider's rendered icon replaces any designer image at
        // every DPI.
        state.BaseImage = null;
        ApplyItemImage(item, state);
    }

    private void ApplyItemImage(ToolStripItem item, ItemImageState state)
    {
        // A provider gets the icon size in pixels for the current DPI. Without a provider, the
        // base image is used as is at 96 DPI and resized otherwise. An item with neither ends up
        // with no image.
        Image? image = state.IconProvider != null
            ? state.IconProvider(Dpi.Dp(this, state.IconDip))
            : state.BaseImage == null
                ? null
                : this.DeviceDpi == 96 ? state.BaseImage : Dpi.ScaleImage(state.BaseImage, Dpi.Factor(this));
        // Asking again for the same image object changes nothing and disposes nothing.
        if (image == item.Image)
        {
            return;
        }
        item.Image = image;
        // Disposes the image this form created last time. ScaledImage stays null when the base
        // image itself is shown, so the designer resource is never disposed.
        state.ScaledImage?.Dispose();
        state.ScaledImage = image == state.BaseImage ? null : image;
    }

    private void ApplyDpi()
    {
        // Runs only when DeviceDpi differs from the value last applied; the OnLoad call after the
        // constructor call relies on this.
        if (_appliedDpi == this.DeviceDpi)
        {
            return;
        }
        int previousDpi = _appliedDpi;
        _appliedDpi = this.DeviceDpi;

        Size work = Screen.FromControl(this).WorkingArea.Size;
        // Each minimum dimension is the scaled constant capped to the working area, so the window
        // can still fit on a small screen.
        MinimumSize = new Size(Math.Min(Dpi.Dp(this, MinClientWidth), work.Width),
                               Math.Min(Dpi.Dp(this, MinClientHeight), work.Height));
        // Only the very first application on a non-96-DPI screen resizes the window from its
        // designer size (1375x898), again capped to the working area.
        if (previousDpi == 0 && this.DeviceDpi != 96)
        {
            ClientSize = new Size(Math.Min(Dpi.Dp(this, _initClientSize.Width), work.Width),
                                  Math.Min(Dpi.Dp(this, _initClientSize.Height), work.Height));
        }

        _toolBar.SuspendLayout();
        _toolBar.Padding = Dpi.DpPad(this, _initToolBarPadding);
        _toolBar.ImageScalingSize = Dpi.DpSize(this, _initToolBarImageSize);
        // Fixed-size items get a scaled size, while AutoSize items size themselves. Every item
        // gets a scaled margin and a refreshed image.
        foreach (var (item, state) in _dpiItems)
        {
            if (!item.AutoSize)
            {
                item.Size = Dpi.DpSize(this, state.BaseSize);
            }
            item.Margin = Dpi.DpPad(this, state.BaseMargin);
            ApplyItemImage(item, state);
        }
        _toolBar.ResumeLayout(true);

        if (previousDpi > 0)
        {
            // Pixel-sized dock portions follow the DPI change; fractions below 1 are left alone.
            // For example, going from 96 to 144 DPI gives ratio 1.5, so a 260-px left portion
            // becomes 390.
            double ratio = (double)this.DeviceDpi / previousDpi;
            if (_dock.DockLeftPortion >= 1) _dock.DockLeftPortion *= ratio;
            if (_dock.DockRightPortion >= 1) _dock.DockRightPortion *= ratio;
            if (_dock.DockBottomPortion >= 1) _dock.DockBottomPortion *= ratio;
        }
        ApplyDockPortions();
    }

    // ---- Sự kiện form ----------------------------------------------------

    private void OnLoad(object? sender, EventArgs e)
    {
        // ApplyDpi does anything here only if DeviceDpi now differs from the value applied in the
        // constructor.
        ApplyDpi();
        RestoreLayout();
        // Syncs each toggle button's Checked state with the visibility the restored layout
        // produced.
        RefreshPanelButtons();
        // The watchers start last, after the layout and buttons are ready for their first events.
        _usbWatcher.Start();
        _wifiWatcher.Start();
    }

    private async void OnShown(object? sender, EventArgs e)
    {
        // The update check runs once the window is already visible.
        await AutoUpdater.CheckAsync(this, true, null);
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Device objects are disposed before the layout and session are saved. The layout is saved
        // together with the current DeviceDpi.
        _usbWatcher.Dispose();
        _wifiWatcher.Dispose();
        _streamController?.Dispose();
        _usb.Dispose();
        WorkspaceLayout.Save(_dock, WorkspaceLayout.DefaultPath, this.DeviceDpi);
        SessionPersistence.Save(_session);
    }

    // ---- Thanh trên cùng: nạp / lưu project ----------------------------

    /// <summary>Tạo Scene rỗng và đặt lại các tham số hiển thị mặc định.</summary>
    private void OnNew()
    {
        // New stops any stream and clears the project path, so the next Save asks for a file name.
        if (_streaming)
        {
            StopStreaming(null);
        }
        _projectPath = null;

        _session.ShowGrid = false;
        _session.FillPixels = true;
        _session.RoundPixels = AppSettings.RoundLeds;
        // All scenes are removed before a fresh current scene is created. The scene panel is then
        // reseeded with its defaults.
        _session.Scenes.Clear();
        _session.InitCurrentScene(-1);
        _scene.ReloadFromSession(seedDefaults: true);
        OnSceneOrBuildChanged();
    }

    private void OnOpen()
    {
        using var dlg = new OpenFileDialog { Filter = SaveFilter() };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // _projectPath is set only after Load succeeds, so a failed open keeps the previous
            // path. A running stream is not stopped; the scene-change handler restarts it if the
            // loaded scene's signature differs.
            SessionPersistence.Load(_session, dlg.FileName);
            _projectPath = dlg.FileName;
            _scene.ReloadFromSession(seedDefaults: false);
            OnSceneOrBuildChanged();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Không mở được file project:\n" + ex.Message,
                "SeldaFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OnSave()
    {
        // With no known path, Save behaves exactly like Save As.
        if (string.IsNullOrEmpty(_projectPath))
        {
            OnSaveAs();
        }
        else
        {
            SaveTo(_projectPath);
        }
    }

    private void OnSaveAs()
    {
        // Suggests the current file's name, or project.fxprj when nothing has been saved yet.
        using var dlg = new SaveFileDialog
        {
            Filter = SaveFilter(), DefaultExt = "fxprj",
            FileName = string.IsNullOrEmpty(_projectPath) ? "project.fxprj" : Path.GetFileName(_projectPath),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        SaveTo(dlg.FileName);
    }

    private void SaveTo(string path)
    {
        try
        {
            // The path is remembered only after a successful save, so later Saves never target a
            // file that failed to write.
            SessionPersistence.Save(_session, path);
            _projectPath = path;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Không lưu được file project:\n" + ex.Message,
                "SeldaFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Open and Save As share this filter, so both dialogs offer .fxprj files first.
    /// </summary>
    private static string SaveFilter() => "Full X Project (*.fxprj)|*.fxprj|All files (*.*)|*.*";

    // ---- Designer --------------------------------------------------------

    private System.ComponentModel.IContainer? components = null;
    private ToolStrip _toolBar;
    private ToolStripButton _btnNew;
    private ToolStripButton _btnOpen;
    private ToolStripButton _btnSave;
    private ToolStripButton _btnSaveAs;
    private ToolStripSeparator _sepFile;
    private ToolStripButton _btnExport;
    private ToolStripButton _btnOpenMap;
    private ToolStripSeparator _sepDevice;
    private ToolStripButton _btnResetLayout;
    private ToolStripButton _btnSettings;
    private ToolStripButton _btnOnline;
    private ToolStripButton _btnLoadMqd;
    private ToolStripButton _btnFlashInfo;
    private ToolStripSeparator _sepRight;

    protected override void Dispose(bool disposing)
    {
        // Only the designer container is disposed here; the device objects are disposed in
        // OnFormClosing.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer values are the unscaled sizes that CaptureBaseLayout records. AutoScaleMode.None
    /// leaves all DPI scaling to ApplyDpi.
    /// </summary>
    private void InitializeComponent()
    {
        _toolBar = new ToolStrip();
        _btnNew = new ToolStripButton();
        _btnOpen = new ToolStripButton();
        _btnSave = new ToolStripButton();
        _btnSaveAs = new ToolStripButton();
        _sepFile = new ToolStripSeparator();
        _btnOpenMap = new ToolStripButton();
        _sepRight = new ToolStripSeparator();
        _btnExport = new ToolStripButton();
        _sepDevice = new ToolStripSeparator();
        _btnOnline = new ToolStripButton();
        _btnLoadMqd = new ToolStripButton();
        _btnFlashInfo = new ToolStripButton();
        _btnResetLayout = new ToolStripButton();
        _btnSettings = new ToolStripButton();
        //
        _toolBar.SuspendLayout();
        SuspendLayout();
        // 
        // ToolStrip
        // 
        _toolBar.BackColor = Color.FromArgb(45, 45, 48);
        _toolBar.GripStyle = ToolStripGripStyle.Hidden;
        _toolBar.ImageScalingSize = new Size(22, 22);
        _toolBar.Items.AddRange(new ToolStripItem[] { _btnNew, _btnOpen, _btnSave, _btnSaveAs, _sepFile, _btnOpenMap, _sepRight, _btnExport, _sepDevice, _btnOnline, _btnFlashInfo, _btnLoadMqd, _btnResetLayout, _btnSettings });
        _toolBar.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
        _toolBar.Location = new Point(0, 0);
        _toolBar.Name = "toolBar";
        _toolBar.Padding = new Padding(6, 2, 6, 2);
        _toolBar.Size = new Size(1375, 37);
        _toolBar.TabIndex = 0;
        // 
        // btnNew
        // 
        _btnNew.DisplayStyle = ToolStripItemDisplayStyle.Image;
        _btnNew.Image = ThemeResources.New1;
        _btnNew.ImageScaling = ToolStripItemImageScaling.None;
        _btnNew.Margin = new Padding(5, 1, 5, 2);
        _btnNew.Name = "btnNew";
        _btnNew.Size = new Size(29, 30);
        _btnNew.Text = "Mới";
        _btnNew.ToolTipText = "Dự án mới";
        // 
        // btnOpen
        // 
        _btnOpen.DisplayStyle = ToolStripItemDisplayStyle.Image;
        _btnOpen.Image = ThemeResources.Open;
        _btnOpen.ImageScaling = ToolStripItemImageScaling.None;
        _btnOpen.Margin = new Padding(5, 1, 5, 2);
        _btnOpen.Name = "btnOpen";
        _btnOpen.Size = new Size(29, 30);
        _btnOpen.Text = "Mở";
        _btnOpen.ToolTipText = "Mở dự án";
        // 
        // btnSave
        // 
        _btnSave.DisplayStyle = ToolStripItemDisplayStyle.Image;
        _btnSave.Image = ThemeResources.Save;
        _btnSave.ImageScaling = ToolStripItemImageScaling.None;
        _btnSave.Margin = new Padding(5, 1, 5, 2);
        _btnSave.Name = "btnSave";
        _btnSave.Size = new Size(29, 30);
        _btnSave.Text = "Lưu";
        _btnSave.ToolTipText = "Lưu dự án";
        // 
        // btnSaveAs
        // 
        _btnSaveAs.DisplayStyle = ToolStripItemDisplayStyle.Image;
        _btnSaveAs.Image = ThemeResources.Save_as;
        _btnSaveAs.ImageScaling = ToolStripItemImageScaling.None;
        _btnSaveAs.Margin = new Padding(5, 1, 5, 2);
        _btnSaveAs.Name = "btnSaveAs";
        _btnSaveAs.Size = new Size(29, 30);
        _btnSaveAs.Text = "Lưu thành";
        _btnSaveAs.ToolTipText = "Lưu thành…";
        // 
        // sepFile
        // 
        _sepFile.ForeColor = SystemColors.ControlDarkDark;
        _sepFile.Margin = new Padding(5);
        _sepFile.Name = "sepFile";
        _sepFile.Size = new Size(6, 23);
        // 
        // btnOpenMap
        // 
        _btnOpenMap.DisplayStyle = ToolStripItemDisplayStyle.Image;
        _btnOpenMap.Image = ThemeResources.Map;
        _btnOpenMap.ImageScaling = ToolStripItemImageScaling.None;
        _btnOpenMap.Margin = new Padding(5, 1, 5, 2);
        _btnOpenMap.Name = "btnOpenMap";
        _btnOpenMap.Size = new Size(29, 30);
        _btnOpenMap.Text = "MAP";
        _btnOpenMap.ToolTipText = "Mở trình chỉnh MAP";
        // 
        // sepRight
        // 
        _sepRight.ForeColor = SystemColors.ControlDarkDark;
        _sepRight.Margin = new Padding(5);
        _sepRight.Name = "toolStripSeparator1";
        _sepRight.Size = new Size(6, 23);
        // 
        // btnExport
        // 
        _btnExport.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _btnExport.ForeColor = Color.White;
        _btnExport.Image = ThemeResources.TfImage;
        _btnExport.Name = "btnExport";
        _btnExport.Size = new Size(81, 30);
        _btnExport.Text = "Xuất File";
        _btnExport.ToolTipText = "Xuất dữ liệu LED (Ctrl+E)";
        // 
        // sepDevice
        // 
        _sepDevice.ForeColor = SystemColors.ControlDarkDark;
        _sepDevice.Margin = new Padding(5);
        _sepDevice.Name = "sepDevice";
        _sepDevice.Size = new Size(6, 23);
        // 
        // _btnOnline
        // 
        _btnOnline.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _btnOnline.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _btnOnline.ForeColor = Color.Gainsboro;
        _btnOnline.Margin = new Padding(5, 1, 5, 2);
        _btnOnline.Name = "_btnOnline";
        _btnOnline.Size = new Size(60, 30);
        _btnOnline.Text = "○ Online";
        _btnOnline.Visible = false;
        // 
        // _btnLoadMqd
        // 
        _btnLoadMqd.AutoSize = false;
        _btnLoadMqd.DisplayStyle = ToolStripItemDisplayStyle.Image;
        _btnLoadMqd.ImageScaling = ToolStripItemImageScaling.None;
        _btnLoadMqd.Margin = new Padding(5, 1, 5, 2);
        _btnLoadMqd.Name = "_btnLoadMqd";
        _btnLoadMqd.Size = new Size(30, 30);
        _btnLoadMqd.Text = "Nạp .mqd";
        _btnLoadMqd.Visible = false;
        // 
        // _btnFlashInfo
        // 
        _btnFlashInfo.AutoSize = false;
        _btnFlashInfo.DisplayStyle = ToolStripItemDisplayStyle.Image;
        _btnFlashInfo.ImageScaling = ToolStripItemImageScaling.None;
        _btnFlashInfo.Margin = new Padding(5, 1, 5, 2);
        _btnFlashInfo.Name = "_btnFlashInfo";
        _btnFlashInfo.Size = new Size(30, 30);
        _btnFlashInfo.Text = "HW info";
        _btnFlashInfo.Visible = false;
        // 
        // btnReset
        // 
        _btnResetLayout.Alignment = ToolStripItemAlignment.Right;
        _btnResetLayout.AutoSize = false;
        _btnResetLayout.DisplayStyle = ToolStripItemDisplayStyle.Image;
        _btnResetLayout.ImageScaling = ToolStripItemImageScaling.None;
        _btnResetLayout.Margin = new Padding(5, 1, 5, 2);
        _btnResetLayout.Name = "btnReset";
        _btnResetLayout.Size = new Size(30, 30);
        _btnResetLayout.Text = "Đặt lại bố cục";
        // 
        // btnSettings
        // 
        _btnSettings.Alignment = ToolStripItemAlignment.Right;
        _btnSettings.AutoSize = false;
        _btnSettings.DisplayStyle = ToolStripItemDisplayStyle.Image;
        _btnSettings.ImageScaling = ToolStripItemImageScaling.None;
        _btnSettings.Margin = new Padding(5, 1, 5, 2);
        _btnSettings.Name = "btnSettings";
        _btnSettings.Size = new Size(30, 30);
        _btnSettings.Text = "Cài đặt";
        //
        // frmMain
        // 
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(64, 64, 64);
        ClientSize = new Size(1375, 898);
        Controls.Add(_toolBar);
        Name = "frmMain";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Full X";
        //
        _toolBar.ResumeLayout(false);
        _toolBar.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    // ---- Layout docking --------------------------------------------------

    private void BuildDockLayout()
    {
        // Pixel portions come from the dip constants. SizeChanged re-runs ApplyDockPortions, so
        // fractional portions are replaced again after every resize.
        var theme = new VS2015DarkTheme();
        PatchThemeColors(theme);                 // tiêu đề & tab đang active dùng màu của trạng thái inactive
        _dock.Dock = DockStyle.Fill;
        _dock.Theme = theme;
        _dock.DocumentStyle = DocumentStyle.DockingSdi;
        _dock.DockLeftPortion = LeftWidthPx;
        _dock.DockRightPortion = RightWidthPx;
        _dock.DockBottomPortion = BottomHeightPx;
        _dock.DockTopPortion = TopPortionMax;
        // The dock is added after the toolbar. BringToFront puts the fill control at the front of
        // the z-order, so it takes only the space the top-docked toolbar leaves.
        Controls.Add(_dock);
        _dock.BringToFront();
        _dock.SizeChanged += OnDockSizeChanged;
    }

    private static void PatchThemeColors(VS2015DarkTheme theme)
    {
        // Active caption and selected-tab colours are overwritten with the inactive ones before
        // the theme is assigned to the dock.
        var p = theme.ColorPalette;
        CopyColors(p.ToolWindowCaptionActive, p.ToolWindowCaptionInactive);
        CopyColors(p.ToolWindowTabSelectedActive, p.ToolWindowTabSelectedInactive);
    }

    private static void CopyColors(object target, object source)
    {
        // Only readable, writable Color properties on the target are copied, each from a readable
        // source property of the same name. Other properties and missing names are skipped.
        foreach (var pi in target.GetType().GetProperties())
        {
            if (pi.PropertyType != typeof(Color) || !pi.CanWrite || !pi.CanRead)
            {
                continue;
            }
            var src = source.GetType().GetProperty(pi.Name);
            if (src != null && src.CanRead)
            {
                pi.SetValue(target, src.GetValue(source));
            }
        }
    }

    /// <summary>Khôi phục layout đã lưu; không có (hoặc đọc lỗi) → layout mặc định.</summary>
    private void RestoreLayout()
    {
        // Unknown panel names map to null and are skipped. If nothing could be restored, the
        // default layout is used instead.
        bool restored = WorkspaceLayout.Load(_dock, WorkspaceLayout.DefaultPath, GetContentFromPersistString, this.DeviceDpi);
        if (!restored)
        {
            ShowDefaultLayout();
        }
        ApplyDockPortions();
        // Mask and Effect are hidden after every restore, even when the saved layout had them
        // visible.
        HideAuxiliaryPanels();
    }

    /// <summary>Portion &lt; 1 (tỉ lệ) được thay bằng kích thước pixel mặc định; vùng trên cùng không quá TopPortionMax.</summary>
    private void ApplyDockPortions()
    {
        // Fractions or zero from a restored layout are replaced by the default pixel sizes. For
        // example, a left portion of 0.25 becomes LeftWidthPx.
        if (_dock.DockLeftPortion < 1) _dock.DockLeftPortion = LeftWidthPx;
        if (_dock.DockRightPortion < 1) _dock.DockRightPortion = RightWidthPx;
        if (_dock.DockBottomPortion < 1) _dock.DockBottomPortion = BottomHeightPx;
        if (_dock.DockTopPortion > TopPortionMax) _dock.DockTopPortion = TopPortionMax;
    }

    private void ShowDefaultLayout()
    {
        // Order matters: _scene and _props must be shown before Library and Magic FX are placed
        // into their panes.
        _view.Show(_dock, DockState.Document);           // giữa — Document (tab)
        _scene.Show(_dock, DockState.DockLeft);          // trái — Hoạt cảnh
        _library.Show(_scene.Pane, DockAlignment.Bottom, 0.45);   // dock dưới Hoạt cảnh — Library
        _props.Show(_dock, DockState.DockRight);         // phải — Properties
        _magicFx.Show(_props.Pane, (IDockContent?)null);  // Magic FX — tab bên cạnh Properties
        _timeline.Show(_dock, DockState.DockBottom);     // dưới
        // Activating Properties makes it the selected tab over Magic FX in the right pane.
        _props.Activate();
    }

    /// <summary>Mask và Effect luôn bắt đầu ở trạng thái ẩn.</summary>
    private void HideAuxiliaryPanels()
    {
        // Hiding keeps each panel attached to the dock, so its toolbar button can show it again in
        // place.
        _mask.Hide();
        _effect.Hide();
    }

    /// <summary>Giữ kích thước các vùng dock khi DockPanel đổi kích thước.</summary>
    private void OnDockSizeChanged(object? sender, EventArgs e) => ApplyDockPortions();

    /// <summary>Bỏ layout đã lưu, đóng mọi panel, hiện lại layout mặc định (nút toolbar).</summary>
    private void OnResetLayout()
    {
        var path = WorkspaceLayout.DefaultPath;
        // A failed delete is ignored; the reset continues on the panels in memory.
        if (File.Exists(path))
        {
            try { File.Delete(path); } catch { }
        }
        // Each panel is detached first, so ShowDefaultLayout places it afresh instead of moving it
        // from its current spot.
        foreach (var c in new DockContent[] { _view, _scene, _library, _props, _timeline, _mask, _effect, _magicFx })
        {
            c.DockPanel = null;                         // gỡ khỏi DockPanel
        }
        ShowDefaultLayout();
        ApplyDockPortions();
        HideAuxiliaryPanels();
        // Re-syncs the panel buttons, because detaching and reshowing changed panel visibility.
        RefreshPanelButtons();
    }

    private IDockContent? GetContentFromPersistString(string persistString)
    {
        // Saved entries are matched by panel type full name and mapped to this form's single
        // instance of each panel.
        if (persistString == typeof(SeldaFen.App.Panels.frmViewport).FullName)  return _view;
        if (persistString == typeof(SeldaFen.App.Panels.frmScene).FullName)     return _scene;
        if (persistString == typeof(SeldaFen.App.Panels.frmLibrary).FullName)   return _library;
        if (persistString == typeof(SeldaFen.App.Panels.frmProperties).FullName) return _props;
        if (persistString == typeof(SeldaFen.App.Panels.frmTimeline).FullName)  return _timeline;
        if (persistString == typeof(SeldaFen.App.Panels.frmMask).FullName)      return _mask;
        if (persistString == typeof(SeldaFen.App.Panels.frmEffect).FullName)    return _effect;
        if (persistString == typeof(SeldaFen.App.Panels.frmMagicFX).FullName)   return _magicFx;
        return null;                                        // panel lạ → bỏ qua
    }
}
