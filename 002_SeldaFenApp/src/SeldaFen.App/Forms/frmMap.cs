/*
 * Hosts the map editor window, where the menus, toolbars, port list, background-image panel and an
 * OpenTK GL view all forward user actions to one MapEditorViewModel. The form redraws and re-syncs
 * its controls when that view-model raises RedrawRequested, StateChanged, PortsChanged or
 * BackgroundChanged. Mouse events on the GL control become PointerDown/Move/Up calls, unless a
 * background-image gizmo drag or a Space-held pan takes them first. Keyboard shortcuts are
 * gathered into one dictionary while the menus and tool buttons are built, and ProcessCmdKey
 * dispatches them. File, import and export commands wrap view-model or exporter calls in dialogs
 * and show the exception message if a call fails.
 */
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Numerics;
using Icons;
using OpenTK.GLControl;
using SeldaFen.App.Controls;
using SeldaFen.App.Rendering;
using SeldaFen.App.Services;
using SeldaFen.App.ViewModels;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Models;
using SeldaFen.Core.Tools;

namespace SeldaFen.App.Forms;

/// <summary>
/// Trình biên tập MAP: vẽ LED, đi dây theo cổng, ảnh nền tham chiếu; tự mở/lưu tệp .mqmap.
/// Mọi thao tác đi qua <see cref="MapEditorViewModel"/>; khung GL vẽ bằng <see cref="GlMapRenderer"/>.
/// </summary>
public sealed class frmMap : Form
{
    private const string AppTitle = "Trình biên tập MAP";

    private readonly MapEditorViewModel _vm = new();
    private readonly GLControl _gl = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    private readonly GlMapRenderer _renderer = new();
    /// <summary>
    /// Set on the first Paint, after the renderer has been initialized. Resize and DisposeGl check
    /// it so that no renderer GL call runs before the context exists or after disposal.
    /// </summary>
    private bool _glReady;
    /// <summary>
    /// Grid visibility belongs to the form, not the view-model, and GlPaint pushes it to the
    /// renderer on every paint.
    /// </summary>
    private bool _showGrid = true;

    private readonly MenuStrip _menu = new();
    private readonly ToolStrip _bar = new() { GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStrip _tools = new() { Dock = DockStyle.Left, GripStyle = ToolStripGripStyle.Hidden, LayoutStyle = ToolStripLayoutStyle.VerticalStackWithOverflow };
    private readonly StatusStrip _status = new() { SizingGrip = false };
    private readonly ToolStripStatusLabel _stTool = new(), _stPorts = new(), _stLeds = new(), _stCursor = new(), _stZoom = new(), _stHover = new() { Spring = true, TextAlign = ContentAlignment.MiddleRight };
    /// <summary>
    /// Maps each selectable tool to its toggle button so SyncState can check only the active one.
    /// Momentary actions are never added here.
    /// </summary>
    private readonly Dictionary<ToolType, ToolStripButton> _toolButtons = new();
    /// <summary>
    /// Shortcut table filled by Add and BuildToolStrip and read by ProcessCmdKey. A later
    /// registration with the same Keys value replaces the earlier one.
    /// </summary>
    private readonly Dictionary<Keys, Action> _keys = new();
    /// <summary>
    /// Items whose Enabled state is recomputed from their predicate on every SyncState call.
    /// </summary>
    private readonly List<(ToolStripItem Item, Func<bool> Enabled)> _stateItems = new();
    /// <summary>
    /// Assigned in BuildMenuAndBar, which the constructor runs before the first SyncState reads
    /// them.
    /// </summary>
    private ToolStripMenuItem _miGrid = null!, _miSnap = null!, _miBgEdit = null!;

    private readonly PortListView _ports = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly CheckBox _bgEdit = new() { Text = "Chỉnh ảnh nền", Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleCenter };
    private readonly TrackBar _bgAlpha = new() { Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, Value = 100, AutoSize = false };
    private readonly Panel _bgPanel = new() { Dock = DockStyle.Bottom };
    /// <summary>
    /// True while RefreshPorts or SyncBackground write into controls. The handlers of _ports,
    /// _bgEdit and _bgAlpha check it, so these writes are not sent back to the view-model as user
    /// edits.
    /// </summary>
    private bool _syncing;

    // Kéo gizmo ảnh nền (chế độ chỉnh ảnh): thân = di chuyển, nút xoay, 8 nút co giãn.
    private bool _bgDragging;
    /// <summary>
    /// Handle hit at mouse down. None while _bgDragging is true means the image body is being
    /// moved.
    /// </summary>
    private GizmoHandle _bgHandle;
    /// <summary>
    /// World position from the previous drag step. Move uses the difference to the new point, and
    /// rotate uses the pair of points.
    /// </summary>
    private Vector2 _bgLast;
    // Space giữ + kéo chuột trái = pan (chuyển thành kéo chuột phải của view-model).
    private bool _space, _spacePan;

    public frmMap()
    {
        Text = AppTitle;
        Icon = EmbeddedIcons.MapIcon();
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = Dpi.DpSize(this, 1200, 760);
        MinimumSize = Dpi.DpSize(this, 800, 500);
        BackColor = ControlTheme.PanelBackColor;
        ForeColor = ControlTheme.TextColor;
        KeyPreview = true;

        // The build methods must run before SyncState, because SyncState writes to _miGrid,
        // _miSnap and _miBgEdit.
        BuildMenuAndBar();
        BuildToolStrip();
        var side = BuildSidePanel();
        _status.Items.AddRange(new ToolStripItem[] { _stTool, _stPorts, _stLeds, _stCursor, _stZoom, _stHover });
        _status.BackColor = ControlTheme.ToolStripBackColor;
        foreach (ToolStripItem i in _status.Items) i.ForeColor = ControlTheme.TextColor;

        // WinForms docks the most recently added control first. So _status and _menu take the
        // outer bottom and top edges, _bar sits under the menu, _tools and the side panel take the
        // left and right, and _gl fills what remains.
        Controls.Add(_gl);
        Controls.Add(side);
        Controls.Add(_tools);
        Controls.Add(_bar);
        Controls.Add(_menu);
        Controls.Add(_status);
        MainMenuStrip = _menu;
        WireGl();

        // Redraws only repaint the GL view and refresh the status counts. Passing null leaves the
        // cursor and hover labels as they were.
        _vm.RedrawRequested += () => { _gl.Invalidate(); UpdateStatus(null); };
        _vm.StateChanged += SyncState;
        _vm.PortsChanged += RefreshPorts;
        _vm.BackgroundChanged += SyncBackground;
        // Closing is cancelled when ConfirmSave returns false, which happens when the user picks
        // Cancel or when the requested save fails or is abandoned.
        FormClosing += (_, e) => { if (!ConfirmSave()) e.Cancel = true; };
        FormClosed += (_, _) => DisposeGl();
        // Initial sync so the controls show the view-model's starting state before any event
        // arrives.
        SyncState();
        RefreshPorts();
        SyncBackground();
    }

    /// <summary>Trạng thái biên tập (dự án, công cụ, lệnh, camera).</summary>
    public MapEditorViewModel ViewModel => _vm;

    // ───────────────────────── Dựng giao diện ─────────────────────────

    private void BuildMenuAndBar()
    {
        ControlTheme.ApplyToolStripTheme(_menu);
        ControlTheme.ApplyToolStripTheme(_bar);
        _bar.ImageScalingSize = Dpi.DpSize(this, 20, 20);

        // Each Add creates a menu item and registers its shortcut in _keys. State enrols an item
        // whose Enabled state depends on the view-model.
        var file = Menu("Tệp");
        Add(file, "Mới", NewMap, Keys.Control | Keys.N, MenuIcon.New);
        Add(file, "Mở…", OpenMap, Keys.Control | Keys.O, MenuIcon.Open);
        Add(file, "Lưu", () => SaveMap(), Keys.Control | Keys.S, MenuIcon.Save);
        Add(file, "Lưu thành…", () => SaveMapAs(), Keys.Control | Keys.Shift | Keys.S, MenuIcon.SaveAs);
        file.DropDownItems.Add(new ToolStripSeparator());
        Add(file, "Nhập DXF…", ImportDxf, Keys.Control | Keys.I, MenuIcon.ImportDxf);
        file.DropDownItems.Add(new ToolStripSeparator());
        Add(file, "Đóng", Close);

        var edit = Menu("Sửa");
        // Undo and Redo are enabled from the command stack's CanUndo/CanRedo, re-evaluated in
        // SyncState.
        State(Add(edit, "Hoàn tác", _vm.Undo, Keys.Control | Keys.Z, MenuIcon.Undo), () => _vm.Commands.CanUndo);
        State(Add(edit, "Làm lại", _vm.Redo, Keys.Control | Keys.Y, MenuIcon.Redo), () => _vm.Commands.CanRedo);
        edit.DropDownItems.Add(new ToolStripSeparator());
        Add(edit, "Sao chép", _vm.CopySelected, Keys.Control | Keys.C);
        Add(edit, "Dán", _vm.PasteClipboardPreview, Keys.Control | Keys.V);
        Add(edit, "Xoá LED đã chọn", _vm.DeleteSelected, Keys.Delete, MenuIcon.Delete);
        edit.DropDownItems.Add(new ToolStripSeparator());
        Add(edit, "Tạo cổng từ vùng chọn", _vm.CreatePortFromSelection);
        Add(edit, "Tách mỗi LED một cổng", _vm.ExplodeSelectionToPorts, Keys.Control | Keys.X);
        Add(edit, "Nhóm", _vm.GroupSelected, Keys.Control | Keys.G);
        Add(edit, "Tách nhóm", _vm.UngroupSelected, Keys.Control | Keys.U);
        // A doubled ampersand shows a literal "&", because a single one would mark a mnemonic.
        var align = new ToolStripMenuItem("Căn && giãn đều") { ForeColor = ControlTheme.TextColor };
        edit.DropDownItems.Add(align);
        // Shared Ctrl+Shift modifier for the align shortcuts. The two centre alignments have no
        // shortcut.
        const Keys cs = Keys.Control | Keys.Shift;
        Add(align, "Căn trên", () => _vm.Align(AlignMode.Top), cs | Keys.T);
        Add(align, "Căn dưới", () => _vm.Align(AlignMode.Bottom), cs | Keys.B);
        Add(align, "Căn trái", () => _vm.Align(AlignMode.Left), cs | Keys.L);
        Add(align, "Căn phải", () => _vm.Align(AlignMode.Right), cs | Keys.R);
        Add(align, "Căn giữa ngang", () => _vm.Align(AlignMode.CenterH));
        Add(align, "Căn giữa dọc", () => _vm.Align(AlignMode.CenterV));
        Add(align, "Giãn đều ngang", () => _vm.Align(AlignMode.DistributeH), cs | Keys.H);
        Add(align, "Giãn đều dọc", () => _vm.Align(AlignMode.DistributeV), cs | Keys.V);
        edit.DropDownItems.Add(new ToolStripSeparator());
        Add(edit, "Về công cụ Chọn", _vm.EscapeToSelect, Keys.Escape);

        var view = Menu("Xem");
        Add(view, "Phóng to", _vm.ZoomIn, Keys.Control | Keys.Oemplus, MenuIcon.ZoomIn);
        Add(view, "Thu nhỏ", _vm.ZoomOut, Keys.Control | Keys.OemMinus, MenuIcon.ZoomOut);
        Add(view, "Xem toàn bộ", _vm.FitAll, Keys.F4, MenuIcon.FitAll);
        view.DropDownItems.Add(new ToolStripSeparator());
        // Toggles the form-local flag. SyncState updates the check mark, and Invalidate repaints
        // because GlPaint reads _showGrid.
        _miGrid = Add(view, "Hiện lưới", () => { _showGrid = !_showGrid; SyncState(); _gl.Invalidate(); });
        // Snap lives on the view-model. Only the check mark needs refreshing, since snapping does
        // not change what is drawn.
        _miSnap = Add(view, "Bám lưới", () => { _vm.SnapToGrid = !_vm.SnapToGrid; SyncState(); });
        Add(view, "Thông số MAP…", EditSettings, icon: MenuIcon.Settings);

        var bg = Menu("Ảnh nền");
        Add(bg, "Nhập ảnh nền…", ImportBackground, icon: MenuIcon.ImportImage);
        // Kept in a field so SyncState can show the edit-mode check. It is enabled only while a
        // background image exists.
        _miBgEdit = State(Add(bg, "Chỉnh ảnh nền", () => _vm.SetBackgroundEdit(!_vm.IsEditingBackground), icon: MenuIcon.EditImage), () => _vm.HasBackground);
        State(Add(bg, "Vừa khít MAP", _vm.FitBackgroundToMap), () => _vm.HasBackground);
        State(Add(bg, "Bỏ ảnh nền", _vm.ClearBackground), () => _vm.HasBackground);

        var export = Menu("Xuất");
        Add(export, "Sơ đồ đi dây PNG…", ExportPng, icon: MenuIcon.Export);
        Add(export, "Sơ đồ đi dây PDF…", ExportPdf, icon: MenuIcon.Pdf);

        var help = Menu("?");
        Add(help, "Hướng dẫn", ShowHelp, Keys.F1, MenuIcon.Help);

        // Thanh nút nhanh
        Button(MenuIcon.New, "Mới (Ctrl+N)", NewMap);
        Button(MenuIcon.Open, "Mở (Ctrl+O)", OpenMap);
        Button(MenuIcon.Save, "Lưu (Ctrl+S)", () => SaveMap());
        Button(MenuIcon.SaveAs, "Lưu thành…", () => SaveMapAs());
        _bar.Items.Add(new ToolStripSeparator());
        State(Button(MenuIcon.Undo, "Hoàn tác (Ctrl+Z)", _vm.Undo), () => _vm.Commands.CanUndo);
        State(Button(MenuIcon.Redo, "Làm lại (Ctrl+Y)", _vm.Redo), () => _vm.Commands.CanRedo);
        Button(MenuIcon.Delete, "Xoá (Del)", _vm.DeleteSelected);
        _bar.Items.Add(new ToolStripSeparator());
        Button(MenuIcon.ZoomIn, "Phóng to", _vm.ZoomIn);
        Button(MenuIcon.ZoomOut, "Thu nhỏ", _vm.ZoomOut);
        Button(MenuIcon.FitAll, "Xem toàn bộ (F4)", _vm.FitAll);
        _bar.Items.Add(new ToolStripSeparator());
        Button(MenuIcon.ImportDxf, "Nhập DXF (Ctrl+I)", ImportDxf);
        Button(MenuIcon.ImportImage, "Nhập ảnh nền", ImportBackground);
        State(Button(MenuIcon.EditImage, "Chỉnh ảnh nền", () => _vm.SetBackgroundEdit(!_vm.IsEditingBackground)), () => _vm.HasBackground);
        _bar.Items.Add(new ToolStripSeparator());
        Button(MenuIcon.Export, "Xuất sơ đồ PNG", ExportPng);
        Button(MenuIcon.Pdf, "Xuất sơ đồ PDF", ExportPdf);
        // Aligned to the right so Help sits apart at the far end of the bar.
        Button(MenuIcon.Help, "Hướng dẫn (F1)", ShowHelp).Alignment = ToolStripItemAlignment.Right;
    }

    /// <summary>Mỗi công cụ của ToolCatalog một nút bật/tắt (icon + phím tắt); Nhập DXF là thao tác tức thời.</summary>
    private void BuildToolStrip()
    {
        ControlTheme.ApplyToolStripTheme(_tools);
        _tools.ImageScalingSize = Dpi.DpSize(this, 22, 22);
        // Remembers the previous category so that a separator is inserted only when the category
        // changes, and never before the first button.
        ToolCategory? last = null;
        foreach (var def in ToolCatalog.All)
        {
            if (last != null && last != def.Category) _tools.Items.Add(new ToolStripSeparator());
            last = def.Category;
            // Example: title "A", an empty tooltip and shortcut "B" give the tooltip "A (B)". A
            // non-empty tooltip is appended after an em dash.
            var tip = def.Title + (string.IsNullOrEmpty(def.Tooltip) ? "" : " — " + def.Tooltip) + (def.Shortcut != null ? $" ({def.Shortcut})" : "");
            // Nhập DXF (thao tác tức thời) dùng icon của nút DXF trên thanh trên
            var icon = def.IsMomentaryAction ? MenuIcons.For(MenuIcon.ImportDxf, Dpi.Dp(this, 22)) : ToolIcons.For(def.Type, Dpi.Dp(this, 22));
            var b = new ToolStripButton(def.Title, icon) { DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = tip, Tag = def.Type };
            // A momentary entry runs ImportDxf on click. It is not stored in _toolButtons and
            // never registers a shortcut, so it never appears checked.
            if (def.IsMomentaryAction)
                b.Click += (_, _) => ImportDxf();
            else
            {
                b.Click += (_, _) => _vm.SetActiveTool(def.Type);
                _toolButtons[def.Type] = b;
                // The shortcut string must be a Keys member name, because Enum.Parse throws
                // otherwise. The key is registered without modifiers, so it matches only a bare
                // press.
                if (def.Shortcut != null) _keys[(Keys)Enum.Parse(typeof(Keys), def.Shortcut)] = () => _vm.SetActiveTool(def.Type);
            }
            _tools.Items.Add(b);
        }
    }

    /// <summary>Cột phải: danh sách cổng (sửa/xoá) và ảnh nền (chỉnh, độ mờ, vừa MAP, bỏ).</summary>
    private Panel BuildSidePanel()
    {
        var side = new Panel { Dock = DockStyle.Right, Width = Dpi.Dp(this, 270), Padding = Dpi.DpPad(this, 6), BackColor = ControlTheme.PanelBackColor };
        ControlTheme.ApplyControlTheme(_ports);
        ControlTheme.EnableOwnerDraw(_ports);
        _ports.Columns.Add("Cổng", Dpi.Dp(this, 48), HorizontalAlignment.Center);
        _ports.Columns.Add("Tên", Dpi.Dp(this, 80));
        _ports.Columns.Add("LED", Dpi.Dp(this, 50), HorizontalAlignment.Right);
        _ports.Columns.Add("Loại", Dpi.Dp(this, 70));
        // Selecting a row selects that port's pixels on the map. The _syncing guard ignores
        // selection that RefreshPorts restores.
        _ports.SelectedIndexChanged += (_, _) => { if (!_syncing && SelectedPort() is { } p) _vm.SelectPortPixels(p.PortId); };
        _ports.DoubleClick += (_, _) => EditSelectedPort();

        var portButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Dpi.Dp(this, 34), FlowDirection = FlowDirection.LeftToRight, Padding = Dpi.DpPad(this, 0, 4, 0, 0) };
        portButtons.Controls.Add(SideButton("Sửa cổng…", EditSelectedPort));
        portButtons.Controls.Add(SideButton("Xoá cổng", () => { if (SelectedPort() is { } p) _vm.DeletePort(p.PortId); }));

        _bgPanel.Height = Dpi.Dp(this, 150);
        _bgPanel.Padding = Dpi.DpPad(this, 0, 8, 0, 0);
        var bgTitle = Header("Ảnh nền");
        // Undocked so it can be placed at absolute coordinates like the other controls in
        // _bgPanel.
        bgTitle.Dock = DockStyle.None;
        bgTitle.Bounds = Dpi.DpRect(this, 0, 8, 256, 22);
        _bgEdit.Bounds = Dpi.DpRect(this, 0, 34, 120, 28);
        _bgEdit.FlatAppearance.BorderColor = ControlTheme.SeparatorColor;
        _bgEdit.FlatAppearance.CheckedBackColor = ControlTheme.AccentColor;
        // Toggles background edit mode on the view-model unless the change came from
        // SyncBackground.
        _bgEdit.CheckedChanged += (_, _) => { if (!_syncing) _vm.SetBackgroundEdit(_bgEdit.Checked); };
        var import = SideButton("Nhập ảnh…", ImportBackground);
        import.Location = Dpi.DpPoint(this, 126, 34);
        var alphaLabel = new Label { Text = "Độ rõ", Bounds = Dpi.DpRect(this, 0, 72, 50, 24), TextAlign = ContentAlignment.MiddleLeft };
        _bgAlpha.Bounds = Dpi.DpRect(this, 50, 70, 196, 28);
        _bgAlpha.BackColor = ControlTheme.PanelBackColor;
        // Maps the 0..100 slider onto an alpha of 0..1, so a value of 35 becomes 0.35f.
        _bgAlpha.ValueChanged += (_, _) => { if (!_syncing) _vm.BackgroundAlpha = _bgAlpha.Value / 100f; };
        var fit = SideButton("Vừa MAP", _vm.FitBackgroundToMap);
        fit.Location = Dpi.DpPoint(this, 0, 106);
        var remove = SideButton("Bỏ ảnh", _vm.ClearBackground);
        remove.Location = Dpi.DpPoint(this, 126, 106);
        // bgTitle must stay first in this collection, because SyncBackground skips Controls[0]
        // when it disables the panel.
        _bgPanel.Controls.AddRange(new Control[] { bgTitle, _bgEdit, import, alphaLabel, _bgAlpha, fit, remove });

        // Added last, _bgPanel docks to the bottom first. The header takes the top, portButtons
        // sit above _bgPanel, and _ports fills the space between.
        side.Controls.Add(_ports);
        side.Controls.Add(portButtons);
        side.Controls.Add(Header("Cổng"));
        side.Controls.Add(_bgPanel);
        return side;
    }

    private ToolStripMenuItem Menu(string text)
    {
        var m = new ToolStripMenuItem(text) { ForeColor = ControlTheme.TextColor };
        _menu.Items.Add(m);
        return m;
    }

    /// <summary>Mục menu; phím tắt (nếu có) ghi vào bảng phím của form, xử lý ở ProcessCmdKey.</summary>
    private ToolStripMenuItem Add(ToolStripMenuItem parent, string text, Action action, Keys keys = Keys.None, MenuIcon? icon = null)
    {
        var mi = new ToolStripMenuItem(text) { ForeColor = ControlTheme.TextColor };
        if (icon is { } ic) mi.Image = MenuIcons.For(ic, Dpi.Dp(this, 16));
        if (keys != Keys.None)
        {
            // Only the display string is set; ShortcutKeys stays unset, so the key is handled
            // through _keys. Example: Control|Oemplus is converted to a string, and its "Oemplus"
            // becomes "+".
            mi.ShortcutKeyDisplayString = new KeysConverter().ConvertToString(keys)!.Replace("Oemplus", "+").Replace("OemMinus", "-");
            _keys[keys] = action;
        }
        mi.Click += (_, _) => action();
        parent.DropDownItems.Add(mi);
        return mi;
    }

    /// <summary>
    /// Image-only toolbar button whose tip also serves as its text. It is appended to _bar in call
    /// order.
    /// </summary>
    private ToolStripButton Button(MenuIcon icon, string tip, Action action)
    {
        var b = new ToolStripButton(tip, MenuIcons.For(icon, Dpi.Dp(this, 20))) { DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = tip };
        b.Click += (_, _) => action();
        _bar.Items.Add(b);
        return b;
    }

    /// <summary>
    /// Returns the item so the call can wrap Add or Button inline. The predicate takes effect at
    /// the next SyncState.
    /// </summary>
    private T State<T>(T item, Func<bool> enabled) where T : ToolStripItem
    {
        _stateItems.Add((item, enabled));
        return item;
    }

    /// <summary>
    /// Flat side-panel button with a fixed 120×28 DPI-scaled size. Callers place it by setting
    /// Location or adding it to a flow panel.
    /// </summary>
    private Button SideButton(string text, Action action)
    {
        var b = new Button { Text = text, Size = Dpi.DpSize(this, 120, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(62, 62, 66), ForeColor = ControlTheme.TextColor, UseVisualStyleBackColor = false };
        b.FlatAppearance.BorderColor = ControlTheme.SeparatorColor;
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>
    /// Top-docked bold label that uses a bold copy of the form's font.
    /// </summary>
    private Label Header(string text) => new()
    {
        Text = text, Dock = DockStyle.Top, Height = Dpi.Dp(this, 24), ForeColor = ControlTheme.TextColor,
        Font = new Font(Font, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
    };

    // ───────────────────────── Đồng bộ từ view-model ─────────────────────────

    private void SyncState()
    {
        Text = _vm.Title + "  —  " + AppTitle;
        // Exactly one button is checked when the active tool has one, and none otherwise.
        foreach (var kv in _toolButtons) kv.Value.Checked = kv.Key == _vm.ActiveToolType;
        foreach (var (item, enabled) in _stateItems) item.Enabled = enabled();
        _miGrid.Checked = _showGrid;
        _miSnap.Checked = _vm.SnapToGrid;
        _miBgEdit.Checked = _vm.IsEditingBackground;
        UpdateStatus(null);
    }

    /// <summary>
    /// With a null mouse only the tool, count and zoom labels change. The cursor and hover labels
    /// are updated only when a position is given.
    /// </summary>
    private void UpdateStatus(Point? mouse)
    {
        var tool = ToolCatalog.All.FirstOrDefault(t => t.Type == _vm.ActiveToolType);
        _stTool.Text = "Công cụ: " + (tool?.Title ?? _vm.ActiveToolType.ToString());
        _stPorts.Text = "Cổng: " + _vm.Map.Ports.Count;
        _stLeds.Text = "LED: " + _vm.Map.PixelCount;
        if (mouse is { } m)
        {
            // Converts the screen point through the camera and shows world coordinates to one
            // decimal place.
            var w = _vm.Camera.ScreenToWorld(m.X, m.Y);
            _stCursor.Text = $"X: {w.X:0.0}  Y: {w.Y:0.0}";
            // Cổng dưới con trỏ (trừ khi đang kéo LED)
            var hit = _vm.IsMovingPixels ? null : _vm.HitPixel(m.X, m.Y);
            var port = hit is { HasPort: true } ? _vm.Map.GetPort(hit.PortId) : null;
            // Index is zero-based and shown one-based, so index 0 on a 50-LED port reads "LED
            // 1/50".
            _stHover.Text = port != null ? $"Cổng {port.Number} · LED {hit!.Index + 1}/{port.PixelCount} · {port.LedType.Display()}" : "";
        }
        // The zoom factor is shown as a whole percentage, so 1.25 reads "Zoom: 125%".
        _stZoom.Text = $"Zoom: {_vm.Camera.Zoom * 100:0}%";
    }

    /// <summary>
    /// Rebuilds the port list from scratch and reselects the row whose PortId matches the previous
    /// selection. keep is -1 when nothing was selected.
    /// </summary>
    private void RefreshPorts()
    {
        // Reselecting a row raises SelectedIndexChanged. Without this flag that event would
        // reselect the port's pixels on the map.
        _syncing = true;
        try
        {
            int keep = SelectedPort()?.PortId ?? -1;
            _ports.BeginUpdate();
            _ports.Items.Clear();
            foreach (var p in _vm.PortItems())
            {
                var row = new ListViewItem(new[] { p.PortNumber.ToString(), p.Name, p.PixelCount.ToString(), p.LedTypeDisplay }) { Tag = p };
                _ports.Items.Add(row);
                if (p.PortId == keep) row.Selected = true;
            }
            _ports.EndUpdate();
        }
        finally { _syncing = false; }
        UpdateStatus(null);
    }

    private void SyncBackground()
    {
        _syncing = true;
        try
        {
            bool has = _vm.HasBackground;
            // Enables or disables every panel control except the title at index 0 and the import
            // button, which is matched by its text. Renaming that button would make it follow the
            // background state too.
            foreach (Control c in _bgPanel.Controls)
                if (c != _bgPanel.Controls[0] && !(c is Button { Text: "Nhập ảnh…" })) c.Enabled = has;
            _bgEdit.Checked = _vm.IsEditingBackground;
            // Flat checkbox buttons get no automatic highlight here, so the checked colour is set
            // by hand.
            _bgEdit.BackColor = _bgEdit.Checked ? ControlTheme.AccentColor : Color.FromArgb(62, 62, 66);
            // Converts alpha back to the slider scale, so 0.35 becomes 35. TrackBar.Value throws
            // for results outside 0..100.
            _bgAlpha.Value = (int)Math.Round(_vm.BackgroundAlpha * 100);
        }
        finally { _syncing = false; }
        // Runs after the guard is released so the menu's edit check and enabled states follow the
        // new background state.
        SyncState();
        _gl.Invalidate();
    }

    /// <summary>
    /// Tag holds the PortListItem stored in RefreshPorts. Returns null when no row is selected.
    /// </summary>
    private PortListItem? SelectedPort() => _ports.SelectedItems.Count > 0 ? _ports.SelectedItems[0].Tag as PortListItem : null;

    // ───────────────────────── Khung GL ─────────────────────────

    private void WireGl()
    {
        _gl.Paint += GlPaint;
        // The viewport size always goes to the view-model. The renderer is resized only after
        // initialization, because GlPaint sizes it on the first paint.
        _gl.Resize += (_, _) =>
        {
            _vm.SetViewport(_gl.ClientSize.Width, _gl.ClientSize.Height);
            if (!_glReady) return;
            _gl.MakeCurrent();
            _renderer.Resize(_gl.ClientSize.Width, _gl.ClientSize.Height);
        };
        _gl.MouseDown += GlMouseDown;
        _gl.MouseMove += GlMouseMove;
        _gl.MouseUp += GlMouseUp;
        _gl.MouseWheel += GlMouseWheel;
        _gl.MouseDoubleClick += (_, e) =>
        {
            // Double-clicking an LED that belongs to a port opens that port's editor. Any other
            // double-click does nothing.
            if (e.Button != MouseButtons.Left || _vm.HitPixel(e.X, e.Y) is not { HasPort: true } px) return;
            EditPort(px.PortId);
        };
        // Clears hover feedback when the cursor leaves the GL view, since no further MouseMove
        // will update it.
        _gl.MouseLeave += (_, _) => { _vm.ClearHoverPreview(); _stHover.Text = ""; };
    }

    /// <summary>
    /// Initializes the renderer lazily on the first paint, after MakeCurrent, and then copies the
    /// view-model state into it for each frame.
    /// </summary>
    private void GlPaint(object? sender, PaintEventArgs e)
    {
        _gl.MakeCurrent();
        if (!_glReady)
        {
            _renderer.Initialize();
            _glReady = true;
            _vm.SetViewport(_gl.ClientSize.Width, _gl.ClientSize.Height);
            _renderer.Resize(_gl.ClientSize.Width, _gl.ClientSize.Height);
            // Frames the map only on the first paint, and only when it already holds LEDs.
            if (_vm.Map.PixelCount > 0) _vm.FitAll();
        }
        // LEDs are drawn at 1.5 times the configured diameter.
        _renderer.PixelDiameter = _vm.Settings.PixelDiameter * 1.5f;
        _renderer.GridSpacing = _vm.Settings.GridSpacing;
        _renderer.ShowGrid = _showGrid;
        _renderer.FillPixels = true;
        _renderer.RoundPixels = AppSettings.RoundLeds;
        _renderer.Background = _vm.Background;
        _renderer.BackgroundEditing = _vm.IsEditingBackground;
        // Draws the map, camera and overlay, then presents the back buffer.
        _renderer.Render(_vm.Map, _vm.Camera, _vm.Overlay);
        _gl.SwapBuffers();
    }

    private void DisposeGl()
    {
        // Guard so the renderer is disposed at most once, and only if it was ever initialized.
        if (!_glReady) return;
        try { _gl.MakeCurrent(); _renderer.Dispose(); }
        catch { /* ngữ cảnh đã mất khi đóng */ }
        _glReady = false;
    }

    private void GlMouseDown(object? sender, MouseEventArgs e)
    {
        // Moving focus to the GL view makes ActiveControl stop being a text box, so ProcessCmdKey
        // treats later keys as shortcuts.
        _gl.Focus();
        var b = MapButton(e.Button);
        // With Space held, a left press becomes a right press for panning. _spacePan keeps that
        // mapping for Move and Up even after Space is released. A press that starts a background
        // drag never reaches the view-model.
        if (b == PointerButton.Left && _space) { _spacePan = true; b = PointerButton.Right; }
        else if (b == PointerButton.Left && BeginBackgroundDrag(e.X, e.Y)) return;
        _vm.PointerDown(e.X, e.Y, b, Shift, Ctrl, Alt);
    }

    private void GlMouseMove(object? sender, MouseEventArgs e)
    {
        // While the background is being dragged, every move goes to the gizmo and none reaches the
        // view-model.
        if (_bgDragging) { DragBackground(_vm.Camera.ScreenToWorld(e.X, e.Y)); UpdateStatus(e.Location); return; }
        var b = MapButton(e.Button);
        if (_spacePan && b == PointerButton.Left) b = PointerButton.Right;
        _vm.PointerMove(e.X, e.Y, b, Shift, Ctrl, Alt);
        // A gizmo cursor takes precedence over the tool's cursor hint.
        _gl.Cursor = BackgroundCursor(e.X, e.Y) ?? (_vm.CursorHint == ToolCursor.Crosshair ? Cursors.Cross : Cursors.Default);
        UpdateStatus(e.Location);
    }

    private void GlMouseUp(object? sender, MouseEventArgs e)
    {
        // Any button release ends a background drag. The view-model gets no Up, matching the Down
        // it never received.
        if (_bgDragging) { _bgDragging = false; return; }
        var b = MapButton(e.Button);
        // The left release that ends a Space-pan is sent as a right release, and _spacePan is
        // cleared.
        if (_spacePan && b == PointerButton.Left) { _spacePan = false; b = PointerButton.Right; }
        _vm.PointerUp(e.X, e.Y, b, Shift, Ctrl, Alt);
    }

    private void GlMouseWheel(object? sender, MouseEventArgs e)
    {
        // Chế độ chỉnh ảnh: lăn trên ảnh = co giãn ảnh; còn lại zoom (Ctrl+lăn tới công cụ trước).
        if (_vm.IsEditingBackground && _vm.Background is { } bg && bg.Contains(_vm.Camera.ScreenToWorld(e.X, e.Y)))
            _vm.ScaleBackground(e.Delta > 0 ? 1.05f : 1f / 1.05f);
        else
            _vm.Wheel(e.X, e.Y, e.Delta, Ctrl);
        // Refreshes the zoom percentage and the world coordinates under the cursor.
        UpdateStatus(e.Location);
    }

    // ───────────────────────── Gizmo ảnh nền ─────────────────────────

    private GizmoHandle HitBackground(int x, int y, out bool inside)
    {
        // Returns None with inside false whenever edit mode is off or there is no background.
        inside = false;
        if (!_vm.IsEditingBackground || _vm.Background is not { } bg) return GizmoHandle.None;
        var cam = _vm.Camera;
        var w = cam.ScreenToWorld(x, y);
        inside = bg.Contains(w);
        // Handle sizes are in screen pixels and are converted to world units, so their hit area
        // stays constant on screen. For example, at 0.5 world units per pixel a size of N pixels
        // covers N/2 units.
        return bg.HitHandle(w, GlMapRenderer.GizmoHandlePx * cam.WorldPerPixel, GlMapRenderer.GizmoRotateOffsetPx * cam.WorldPerPixel);
    }

    /// <summary>
    /// Starts a drag when the press is on a handle or inside the image. It returns false otherwise,
    /// so the press falls through to the view-model.
    /// </summary>
    private bool BeginBackgroundDrag(int x, int y)
    {
        _bgHandle = HitBackground(x, y, out bool inside);
        if (_bgHandle == GizmoHandle.None && !inside) return false;
        _bgDragging = true;
        _bgLast = _vm.Camera.ScreenToWorld(x, y);
        return true;
    }

    private void DragBackground(Vector2 world)
    {
        var bg = _vm.Background;
        // Ends the drag if the background disappeared mid-drag.
        if (bg == null) { _bgDragging = false; return; }
        // Rotation receives the previous and current points. Body moves receive their difference.
        if (_bgHandle == GizmoHandle.Rotate) _vm.RotateBackground(_bgLast, world);
        else if (_bgHandle == GizmoHandle.None) _vm.MoveBackground(world - _bgLast);
        else
        {
            // Cạnh đối diện nút kéo đứng yên: kích thước mới tính trong hệ toạ độ của ảnh.
            var (sx, sy) = Rendering.BackgroundImage.HandleDir(_bgHandle);
            var local = bg.WorldToLocal(world);
            // With local coordinates centred on the image, sx and sy give the dragged side's
            // direction, and zero leaves that axis alone. Example: width 100 and right handle (sx
            // = 1) with the cursor at local X 60 gives w = 110. The centre then shifts by (110 −
            // 100) × 0.5 = 5, so the left edge stays at −50. Size never drops below 1.
            float w = sx != 0 ? MathF.Max(1f, sx * local.X + bg.Width * 0.5f) : bg.Width;
            float h = sy != 0 ? MathF.Max(1f, sy * local.Y + bg.Height * 0.5f) : bg.Height;
            var center = bg.LocalToWorld(new Vector2(sx * (w - bg.Width) * 0.5f, sy * (h - bg.Height) * 0.5f));
            _vm.SetBackgroundTransform(center, w, h, bg.Rotation);
        }
        // Updated on every move, so move and rotate apply small incremental steps.
        _bgLast = world;
    }

    /// <summary>
    /// Hand over the rotate handle, SizeNWSE over any resize handle and SizeAll inside the image.
    /// Null lets the tool's cursor apply.
    /// </summary>
    private Cursor? BackgroundCursor(int x, int y)
    {
        var h = HitBackground(x, y, out bool inside);
        if (h == GizmoHandle.Rotate) return Cursors.Hand;
        if (h != GizmoHandle.None) return Cursors.SizeNWSE;
        return inside ? Cursors.SizeAll : null;
    }

    // ───────────────────────── Phím ─────────────────────────

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Keys are treated as typing while a text or numeric box has focus.
        bool typing = ActiveControl is TextBoxBase or NumericUpDown;
        if (!typing)
        {
            // Space is swallowed and only sets the pan flag, which OnKeyUp clears.
            if (keyData == Keys.Space) { _space = true; return true; }
            // While background editing is on, arrows and +/- go to the image before any shortcut
            // lookup.
            if (_vm.IsEditingBackground && BackgroundKey(keyData)) return true;
            // R khi đang kéo LED: xoay 90°
            if (keyData == Keys.R && _vm.IsMovingPixels) { _vm.SendKey(ToolKey.RotateQuarter); return true; }
        }
        // While typing, only Ctrl combinations run shortcuts. Plain keys such as Delete reach the
        // text box, but Ctrl+Z still undoes.
        if (_keys.TryGetValue(keyData, out var action) && !(typing && (keyData & Keys.Control) == 0))
        {
            action();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Releasing Space stops new pans, but a pan already started continues until the left
        // button is released.
        if (e.KeyCode == Keys.Space) _space = false;
        base.OnKeyUp(e);
    }

    /// <summary>Chế độ chỉnh ảnh: mũi tên dời ảnh (Shift: bước lớn), +/- co giãn.</summary>
    private bool BackgroundKey(Keys keyData)
    {
        // The step is given in screen pixels and converted to world units: 2 px, or 20 px with
        // Shift. At 0.5 world units per pixel that is 1 or 10 units.
        float step = _vm.Camera.WorldPerPixel * ((keyData & Keys.Shift) != 0 ? 20f : 2f);
        // Masking with KeyCode strips modifiers, so Shift+arrow still matches.
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Left: _vm.MoveBackground(new Vector2(-step, 0)); return true;
            case Keys.Right: _vm.MoveBackground(new Vector2(step, 0)); return true;
            case Keys.Up: _vm.MoveBackground(new Vector2(0, step)); return true;
            case Keys.Down: _vm.MoveBackground(new Vector2(0, -step)); return true;
            // The when guard applies to both keys. With Ctrl held the method returns false, so
            // Ctrl+plus or Ctrl+minus zooms through the shortcut table instead.
            case Keys.Add or Keys.Oemplus when (keyData & Keys.Control) == 0: _vm.ScaleBackground(1.05f); return true;
            case Keys.Subtract or Keys.OemMinus when (keyData & Keys.Control) == 0: _vm.ScaleBackground(1f / 1.05f); return true;
        }
        return false;
    }

    /// <summary>
    /// Modifiers are read live from ModifierKeys rather than from the event arguments.
    /// </summary>
    private static bool Shift => (ModifierKeys & Keys.Shift) != 0;
    private static bool Ctrl => (ModifierKeys & Keys.Control) != 0;
    private static bool Alt => (ModifierKeys & Keys.Alt) != 0;

    /// <summary>
    /// When several buttons are down, Left wins over Right and Right over Middle. Extra mouse
    /// buttons map to None.
    /// </summary>
    private static PointerButton MapButton(MouseButtons b) =>
        (b & MouseButtons.Left) != 0 ? PointerButton.Left
        : (b & MouseButtons.Right) != 0 ? PointerButton.Right
        : (b & MouseButtons.Middle) != 0 ? PointerButton.Middle
        : PointerButton.None;

    // ───────────────────────── Tệp ─────────────────────────

    private string Filter => $"MAP (*.{_vm.DefaultExtension})|*.{_vm.DefaultExtension}";

    /// <summary>Hỏi lưu khi MAP có thay đổi chưa lưu; false nếu người dùng huỷ.</summary>
    private bool ConfirmSave()
    {
        // An unmodified project passes straight through without a prompt.
        if (!_vm.Project.IsDirty) return true;
        var r = MessageBox.Show(this, $"Lưu thay đổi của \"{_vm.Project.Name}\"?", AppTitle, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // No discards the changes. Yes continues only if the save succeeds, and a cancelled dialog
        // or a thrown error counts as failure. Cancel returns false.
        return r == DialogResult.No || (r == DialogResult.Yes && SaveMap());
    }

    private void NewMap()
    {
        if (ConfirmSave()) _vm.NewProject();
    }

    private void OpenMap()
    {
        // Asks to save first. The file dialog opens only if the user did not cancel.
        if (!ConfirmSave()) return;
        using var dlg = new OpenFileDialog { Filter = Filter, Title = "Mở MAP" };
        if (dlg.ShowDialog(this) == DialogResult.OK) OpenFile(dlg.FileName);
    }

    /// <summary>Nạp tệp .mqmap (không hỏi lưu).</summary>
    public void OpenFile(string path)
    {
        try
        {
            // FitAll runs only after a successful load. Any exception from either call is reported
            // in a message box.
            _vm.Load(path);
            _vm.FitAll();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Không mở được MAP: " + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Saves straight to the known path, or falls back to Save As. The result feeds ConfirmSave.
    /// </summary>
    private bool SaveMap() => _vm.HasPath ? SaveFile(_vm.CurrentPath!) : SaveMapAs();

    private bool SaveMapAs()
    {
        // The suggested file name is the project name, and DefaultExt adds the extension when the
        // user omits it.
        using var dlg = new SaveFileDialog { Filter = Filter, Title = "Lưu MAP", DefaultExt = _vm.DefaultExtension, FileName = _vm.Project.Name };
        return dlg.ShowDialog(this) == DialogResult.OK && SaveFile(dlg.FileName);
    }

    /// <summary>Ghi MAP (kèm ảnh nền) ra <paramref name="path"/>.</summary>
    public bool SaveFile(string path)
    {
        // Returns false after reporting any exception, so callers such as ConfirmSave stop.
        try
        {
            _vm.Save(path);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Không lưu được MAP: " + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    private void ImportDxf()
    {
        using var dlg = new OpenFileDialog { Filter = "DXF (*.dxf)|*.dxf", Title = "Nhập DXF" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // An import that finds no LEDs shows an informational message. Read errors show an
            // error message.
            if (_vm.BeginImportPlacement(dlg.FileName).PixelCount == 0)
                MessageBox.Show(this, "Tệp DXF không có điểm LED nào.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Không đọc được DXF: " + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ImportBackground()
    {
        using var dlg = new OpenFileDialog { Filter = "Ảnh (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif", Title = "Nhập ảnh nền" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Image read errors are reported, and the view-model is called only after the dialog
        // returns OK.
        try { _vm.ImportBackground(dlg.FileName); }
        catch (Exception ex) { MessageBox.Show(this, "Không đọc được ảnh: " + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void ExportPng()
    {
        using var dlg = new SaveFileDialog { Filter = "PNG (*.png)|*.png", DefaultExt = "png", FileName = _vm.Project.Name, Title = "Xuất sơ đồ đi dây" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The bitmap is disposed by using once it has been written as PNG.
            using var bmp = DiagramImageExporter.Render(_vm.Map, AppSettings.RoundLeds, _vm.Settings.PixelDiameter);
            bmp.Save(dlg.FileName, ImageFormat.Png);
        }
        catch (Exception ex) { MessageBox.Show(this, "Không xuất được ảnh: " + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void ExportPdf()
    {
        using var dlg = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", DefaultExt = "pdf", FileName = _vm.Project.Name, Title = "Xuất sơ đồ PDF" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The PDF exporter writes the file itself, with the same round-LED flag and diameter as
        // the PNG export.
        try { DiagramPdfExporter.Save(_vm.Map, dlg.FileName, AppSettings.RoundLeds, _vm.Settings.PixelDiameter); }
        catch (Exception ex) { MessageBox.Show(this, "Không xuất được PDF: " + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void ShowHelp() => frmHelp.Show(this, "Hướng dẫn — Trình biên tập MAP", HelpContent.Map);

    // ───────────────────────── Cổng & thông số ─────────────────────────

    private void EditSelectedPort()
    {
        if (SelectedPort() is { } p) EditPort(p.PortId);
    }

    /// <summary>Sửa số cổng, loại LED, thứ tự màu qua PortEditorForm (một bước hoàn tác).</summary>
    private void EditPort(int portId)
    {
        // A port that no longer exists makes this a no-op.
        var port = _vm.Map.GetPort(portId);
        if (port == null) return;
        using var dlg = new PortEditorForm(port.Number, port.LedType, port.ColorOrder);
        // The old Id and the dialog's values are sent together only on OK. Cancel leaves the port
        // untouched.
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _vm.EditPort(port.Id, dlg.PortId, dlg.LedType, dlg.ColorOrder);
    }

    /// <summary>Hộp thoại thông số MAP: khoảng lưới, khoảng cách LED (bước vẽ), đường kính LED.</summary>
    private void EditSettings()
    {
        var s = _vm.Settings;
        using var dlg = new Form
        {
            Text = "Thông số MAP", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent, ClientSize = Dpi.DpSize(this, 300, 150), BackColor = ControlTheme.PanelBackColor, ForeColor = ControlTheme.TextColor,
        };
        // Local helper that adds a label and a numeric box at row y. The initial value is raised
        // to the 0.5 minimum, because a lower Value would throw. For example, 0 shows as 0.5.
        DarkNumericBox Row(string label, float value, int y)
        {
            dlg.Controls.Add(new Label { Text = label, Bounds = Dpi.DpRect(this, 12, y + 2, 150, 22) });
            var n = new DarkNumericBox { Bounds = Dpi.DpRect(this, 170, y, 110, 24), DecimalPlaces = 1, Minimum = 0.5m, Maximum = 10000, Value = (decimal)Math.Max(0.5f, value) };
            dlg.Controls.Add(n);
            return n;
        }
        var grid = Row("Khoảng lưới", s.GridSpacing, 12);
        var pitch = Row("Khoảng cách LED", s.DefaultPixelSpacing, 42);
        var dia = Row("Đường kính LED", s.PixelDiameter, 72);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = Dpi.DpRect(this, 118, 112, 78, 28), FlatStyle = FlatStyle.Flat, BackColor = ControlTheme.AccentColor, ForeColor = Color.White };
        var cancel = new Button { Text = "Huỷ", DialogResult = DialogResult.Cancel, Bounds = Dpi.DpRect(this, 202, 112, 78, 28), FlatStyle = FlatStyle.Flat };
        dlg.Controls.AddRange(new Control[] { ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        // Cancel leaves every setting as it was.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Settings are written directly rather than through a command.
        s.GridSpacing = (float)grid.Value;
        s.DefaultPixelSpacing = (float)pitch.Value;
        s.PixelDiameter = (float)dia.Value;
        // The dirty flag is therefore set by hand so that ConfirmSave notices the change.
        _vm.Project.IsDirty = true;
        SyncState();
        // Requests a repaint so GlPaint picks up the new diameter and grid spacing.
        _vm.RequestRedraw();
    }
}
