/*
 * Hosts a TimelineView under a toolbar that controls playback, layer editing, snap, repeat and gap
 * closing. Every toolbar image is a bitmap drawn by IconRenderer at a DPI-scaled size. The toggle
 * buttons draw a fresh icon in blue or the default colour whenever their state flips. Bind links
 * timeline events and session events in both directions and starts playback. While the session is
 * picking LEDs for a layer, the timeline and toolbar are locked, and playback resumes afterwards
 * if it had been running.
 */
using Icons;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;
using WeifenLuo.WinFormsUI.Docking;
using DColor = System.Drawing.Color;

namespace SeldaFen.App.Panels;

/// <summary>
/// Timeline của một hoạt cảnh. Nội dung timeline nằm trong
/// <see cref="TimelineView"/>; phía trên là thanh công cụ điều khiển playback — chạy / tạm dừng
/// (cùng nút, icon hai trạng thái ▶/⏸), đồng hồ frame hiện tại / tổng, và nút lặp hiệu ứng.
/// </summary>
public sealed class frmTimeline : ToolWindow {
    private readonly ToolStripLabel _counter = new("0 / 0") { TextAlign = ContentAlignment.MiddleCenter };
    /// <summary>
    /// AutoSize is off so LayoutCounter can set Width directly to push the frame label toward the
    /// centre.
    /// </summary>
    private readonly ToolStripLabel _spacer = new() { AutoSize = false };
    private readonly ToolStripButton _btnPlay;
    private readonly ToolStripButton _btnRepeat;
    private readonly ToolStripButton _btnSnap;
    /// <summary>
    /// Set only at the moment LED picking begins and read when it ends, to decide whether playback
    /// restarts.
    /// </summary>
    private bool _resumeAfterPick;
    private System.ComponentModel.IContainer? components;
    private ToolStrip transport;
    private TimelineView tv;

    public frmTimeline() {
        InitializeComponent();
        Dpi.ScaleDesigned(this);
        DockAreas = DockAreas.Document | DockAreas.DockBottom | DockAreas.DockTop | DockAreas.Float;

        // LayoutCounter adds up the widths of every item placed before _spacer, so any left-side
        // button must be added before the spacer to be counted.
        _btnPlay = CreateToolButton(TimelineIcon.Play, "Phát", TogglePlay); transport.Items.Add(_btnPlay);
        transport.Items.Add(new ToolStripSeparator());
        transport.Items.Add(CreateToolButton(TimelineIcon.Plus, "Thêm layer", AddLayer));
        transport.Items.Add(CreateToolButton(TimelineIcon.Trash, "Xoá layer đang chọn", RemoveSelectedLayer));
        transport.Items.Add(CreateToolButton(TimelineIcon.ArrowUp, "Đưa layer đang chọn lên trên", MoveLayerUp));
        transport.Items.Add(CreateToolButton(TimelineIcon.ArrowDown, "Đưa layer đang chọn xuống dưới", MoveLayerDown));
        transport.Items.Add(_spacer);                        // đệm giữa công cụ và nhãn frame
        transport.Items.Add(_counter);

        _btnRepeat = CreateToolButton(TimelineIcon.Loop, "Lặp lại hiệu ứng đang chọn", ToggleRepeat);
        _btnRepeat.Alignment = ToolStripItemAlignment.Right;
        transport.Items.Add(_btnRepeat);
        _btnSnap = CreateToolButton(TimelineIcon.Magnet, "Bắt dính (snap) khi kéo hiệu ứng", ToggleSnap);
        _btnSnap.Alignment = ToolStripItemAlignment.Right;
        transport.Items.Add(_btnSnap);
        ToolStripButton btnCloseGaps = CreateToolButton(TimelineIcon.PackLeft, "Dồn hiệu ứng sang trái", CloseGaps);
        btnCloseGaps.Alignment = ToolStripItemAlignment.Right;
        transport.Items.Add(btnCloseGaps);
        ControlTheme.ApplyToolStripTheme(transport);
        transport.SizeChanged += OnTransportSizeChanged;

        // Buttons start with default-coloured icons from CreateToolButton, so the Update calls
        // below redraw them to match the timeline's current state.
        tv.FrameChanged += OnFrameChanged;
        tv.ZoomChanged += LayoutCounter;
        tv.PlayStateChanged += UpdatePlayIcon;
        UpdateCounter();
        UpdateSnapIcon();
        UpdateRepeatIcon();
        UpdatePlayIcon();
    }

    /// <summary>Flip snap button between on/off.</summary>
    private void ToggleSnap() {
        tv.SnapEnabled = !tv.SnapEnabled;
        UpdateSnapIcon();
    }

    private void UpdateSnapIcon() {
        bool on = tv.SnapEnabled;
        // A new bitmap is rendered on every toggle: blue when snap is on, while null falls back to
        // IconRenderer's default grey.
        _btnSnap.Image = IconRenderer.CreateIcon(TimelineIcon.Magnet, Dpi.Dp(this, 18), on ? DColor.FromArgb(0, 122, 204) : null);
        _btnSnap.ToolTipText = on ? "Tắt bắt dính (snap)" : "Bật bắt dính (snap)";
    }

    /// <summary>Bật/tắt lặp hiệu ứng đang chọn.</summary>
    private void ToggleRepeat() {
        tv.RepeatSelected = !tv.RepeatSelected;
        UpdateRepeatIcon();
    }

    private void UpdateRepeatIcon() {
        bool on = tv.RepeatSelected;
        _btnRepeat.Image = IconRenderer.CreateIcon(TimelineIcon.Loop, Dpi.Dp(this, 18), on ? DColor.FromArgb(0, 122, 204) : null);
        _btnRepeat.ToolTipText = on ? "Tắt lặp hiệu ứng" : "Lặp lại hiệu ứng đang chọn";
    }

    private void TogglePlay() {
        if (tv.IsPlaying) tv.Pause(); else tv.Play();
    }

    private void UpdatePlayIcon() {
        bool playing = tv.IsPlaying;
        _btnPlay.Image = IconRenderer.CreateIcon(playing ? TimelineIcon.Pause : TimelineIcon.Play, Dpi.Dp(this, 18));
        _btnPlay.ToolTipText = playing ? "Tạm dừng" : "Phát";
    }

    private void UpdateCounter() {
        // Frames can be fractional, so they are rounded for display; for example 12.6 of 240.0
        // shows "13 / 240".
        _counter.Text = $"{(int)Math.Round(tv.CurrentFrame)} / {(int)Math.Round(tv.MaxFrame)}";
        LayoutCounter();
    }

    /// <summary>Co/giãn ô đệm công cụ theo bề rộng thanh để nhãn frame luôn đứng giữa chiều ngang.</summary>
    private void LayoutCounter() {
        // Before the toolbar has been laid out its width is 0, so the spacer keeps its current
        // width.
        if (transport.ClientSize.Width <= 0) return;
        int left = 0;
        foreach (ToolStripItem it in transport.Items) {
            if (ReferenceEquals(it, _spacer)) break;
            left += it.Width + it.Margin.Horizontal;
        }
        // Example: a toolbar 800 wide, 170 of left items and a counter 40 wide give 400 - 170 - 20
        // = 210, so the counter's midpoint falls at x = 400. Math.Max keeps the width at 0 when
        // the bar is too narrow.
        _spacer.Width = Math.Max(0, transport.ClientSize.Width / 2 - left - _counter.Width / 2);
    }

    /// <summary>Bind the timeline panel to an editor session.</summary>
    public override void Bind(EditorSession session) {
        base.Bind(session);
        tv.FrameChanged += session.SetPlayhead;   // timeline đang phát → playhead ô LED
        tv.ClipSelected += session.SelectEffectClip; // chọn clip → properties hiệu ứng
        tv.DefaultLayerBounds = () => session.SceneLedBounds(); // layer mới: mặc định = LED trong hoạt cảnh
        tv.SetLayers(session.EffectLayers);         // nạp layers đã lưu (nếu mở lại hoạt cảnh cũ)
        tv.SelectedLayerIndex = session.SelectedEffectLayer;
        tv.LayerSelected += i => session.SelectedEffectLayer = i;
        session.EffectLayerSelectionChanged += i => tv.SelectedLayerIndex = i;
        tv.LayerClicked += l => session.ShowLayerProperties(l);
        tv.LayerTitleDoubleClicked += l => {
            // A second double-click during a pick ends the pick. BeginLayerLedPick returning false
            // means the scene has no MAP, so there are no LEDs to offer.
            if (session.LayerLedPickActive) { session.EndLayerLedPick(); return; }
            if (!session.BeginLayerLedPick(l))
                MessageBox.Show(this, "Hoạt cảnh chưa có MAP nào nên không có LED để chọn.\nHãy chọn MAP cho hoạt cảnh rồi thử lại.",
                    "SeldaFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        session.LayerLedPickModeChanged += () => {
            bool picking = session.LayerLedPickActive;
            // The play state is captured only while the timeline is not yet locked, so a later
            // notification during the same pick cannot overwrite it.
            if (picking && !tv.Locked) _resumeAfterPick = tv.IsPlaying;       // nhớ trạng thái chạy khi vừa bắt đầu chọn
            tv.PickingLayer = session.LayerLedPickLayer;
            // Locking the view and disabling the toolbar together keeps edits and playback toggles
            // out while the session owns the pick.
            tv.Locked = picking;
            transport.Enabled = !picking;                            // khoá thanh công cụ khi đang chọn LED
            if (!picking && _resumeAfterPick) tv.Play();
            // Entering or leaving pick mode may change the play state, so the play/pause icon is
            // refreshed.
            UpdatePlayIcon();
        };
        session.LayerPropertiesRequested += l => tv.ClearClipSelectionVisual();
        session.PlaybackToggleRequested += TogglePlay;               // yêu cầu phát/tạm dừng từ nơi khác → nút ▶
        tv.PlayStateChanged += () => session.IsPlaying = tv.IsPlaying;
        // PlayStateChanged fires only on a change, so the current state is pushed once here to
        // bring the session into step.
        session.IsPlaying = tv.IsPlaying;
        // Trạng thái layer (tên / visible-enabled / loại-Kết quả) → cả layer vẽ lại theo, dù đổi từ
        // timeline hay từ properties.
        tv.LayersChanged += session.RaiseEffectLayersChanged;
        session.EffectLayersChanged += tv.Invalidate;
        // Layer edits can change MaxFrame, so the counter is recomputed whenever the layers
        // change.
        session.EffectLayersChanged += UpdateCounter;
        session.EffectRequested += name => {
            if (!tv.AddEffectToSelectedLayer(name))
                MessageBox.Show(this, "Chưa chọn layer nào trên timeline.\nHãy chọn một layer rồi thử lại.",
                    "SeldaFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        session.MagicEffectRequested += (kind, name) => {
            if (!tv.AddMagicEffectToSelectedLayer(kind, name))
                MessageBox.Show(this, "Chưa chọn layer nào trên timeline.\nHãy chọn một layer rồi thử lại.",
                    "SeldaFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        // Switching scenes reloads that scene's layers and selected layer, refreshes the counter
        // and restarts playback.
        session.SceneChanged += () => { tv.SetLayers(session.EffectLayers); tv.SelectedLayerIndex = session.SelectedEffectLayer; UpdateCounter(); tv.Play(); };
        // Playback starts as soon as the panel is bound.
        tv.Play(); // timeline luôn chạy
    }

    /// <summary>Nút công cụ timeline: icon vẽ bằng <see cref="IconRenderer"/> (màu mặc định).</summary>
    private ToolStripButton CreateToolButton(TimelineIcon icon, string tip, Action onClick) {
        // ImageScaling None keeps the 18 dp bitmap at its drawn size. The fixed 30 dp width keeps
        // spacer arithmetic stable because the buttons do not resize themselves.
        ToolStripButton btn = new(IconRenderer.CreateIcon(icon, Dpi.Dp(this, 18)));
        btn.ToolTipText = tip;
        btn.DisplayStyle = ToolStripItemDisplayStyle.Image;
        btn.ImageScaling = ToolStripItemImageScaling.None;
        btn.AutoSize = false;
        btn.Width = Dpi.Dp(this, 30);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    protected override void Dispose(bool disposing) {
        // components stays null unless something assigns it; the null-conditional call skips
        // disposal in that case.
        if (disposing) components?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// tv is added before transport, so WinForms docks transport to the top first and tv fills the
    /// space left below it.
    /// </summary>
    private void InitializeComponent() {
        transport = new ToolStrip();
        tv = new TimelineView();
        SuspendLayout();
        tv.Dock = DockStyle.Fill;
        tv.Name = "tv";
        transport.Dock = DockStyle.Top;
        transport.GripStyle = ToolStripGripStyle.Hidden;
        transport.Name = "transport";
        AutoScaleMode = AutoScaleMode.None;
        BackColor = DColor.FromArgb(45, 45, 48);
        ClientSize = new Size(800, 220);
        Controls.Add(tv);
        Controls.Add(transport);
        Name = "frmTimeline";
        Text = "Timeline";
        ResumeLayout(false);
    }

    private void AddLayer() { tv.AddLayer(); }
    private void RemoveSelectedLayer()     { tv.RemoveSelectedLayer(); }
    /// <summary>
    /// The offset is an index change: -1 moves the selected layer toward the top of the list, +1
    /// toward the bottom.
    /// </summary>
    private void MoveLayerUp()      { tv.MoveSelectedLayer(-1); }
    private void MoveLayerDown()    { tv.MoveSelectedLayer(1); }
    private void CloseGaps() { tv.CloseGaps(); }
    /// <summary>
    /// A resized toolbar changes its half-width, so the spacer is recomputed to keep the counter
    /// centred.
    /// </summary>
    private void OnTransportSizeChanged(object? sender, EventArgs e) { LayoutCounter(); }
    private void OnFrameChanged(double frame) { UpdateCounter(); }
}
