/*
 * A docked tool window that lists the session's scenes in a four-column table (row number, name,
 * map, repeat count) and keeps the rows in step with the EditorSession's Scenes collection. Every
 * edit changes the list rows and Session.Scenes at the same index, because a row's index is passed
 * straight to SwitchScene as the scene index. Four toolbar buttons, with icons drawn at runtime,
 * add, delete and move scenes, and double-clicking a row picks and validates a map file for that
 * scene. The suppress flag is raised while rows are rebuilt or moved, so intermediate selection
 * events do not reach the session. All handlers do nothing until Bind has supplied a Session.
 */
using SeldaFen.App.Controls;
using SeldaFen.App.Services;
using SeldaFen.Core.Services;

namespace SeldaFen.App.Panels;

public sealed class frmScene : ToolWindow
{
    ///<summary>Nút trên thanh công cụ Hoạt cảnh — thêm / xoá / lên / xuống.</summary>
    private enum ButtonKind
    {
        Add = 0,
        Delete = 1,
        MoveUp = 2,
        MoveDown = 3,
    }

    /// <summary>
    /// While true, ApplySelection and List_MouseDown ignore events, so the selection changes raised
    /// by Clear, RemoveAt or Insert do not switch the session to a stale index.
    /// </summary>
    private bool suppress;
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.TableLayoutPanel bar;
    private System.Windows.Forms.Button btnAdd;
    private System.Windows.Forms.Button btnDelete;
    private System.Windows.Forms.Button btnUp;
    private System.Windows.Forms.Button btnDown;
    private SeldaFen.App.Controls.PortListView list;
    private SeldaFen.App.Controls.MacScrollBar scroll;
    private readonly System.Windows.Forms.ToolTip toolTip = new();

    public frmScene()
    {
        InitializeComponent();
        SeldaFen.App.Services.Dpi.ScaleDesigned(this);

        // Bảng hoạt cảnh: ID / Scene / Map / Lặp.
        global::Icons.ControlTheme.ApplyControlTheme<SeldaFen.App.Controls.PortListView>(list);
        list.Columns.Add("ID", SeldaFen.App.Services.Dpi.Dp(this, 34));
        list.Columns.Add("Scene", SeldaFen.App.Services.Dpi.Dp(this, 92));
        list.Columns.Add("Map", SeldaFen.App.Services.Dpi.Dp(this, 140));
        list.Columns.Add("Lặp", SeldaFen.App.Services.Dpi.Dp(this, 40));
        list.Columns[3].TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        global::Icons.ControlTheme.EnableOwnerDraw(list);
        list.DoubleClick += List_DoubleClick;
        list.MouseDown += List_MouseDown;

        list.SelectedIndexChanged += List_SelectedIndexChanged;
        list.ClientSizeChanged += List_ClientSizeChanged;
        // Runs now and again on every client resize, and replaces the starting widths set on the
        // lines above.
        FitColumns();
        scroll.BackColor = global::Icons.ControlTheme.PanelBackColor;
        scroll.Attach(list);
        // Each button gets an icon drawn at 20 dp, a tooltip and a click handler that calls the
        // given action.
        SetupButton(btnAdd, ButtonKind.Add, "Thêm hoạt cảnh", AddScene);
        SetupButton(btnDelete, ButtonKind.Delete, "Xoá hoạt cảnh", DeleteScene);
        SetupButton(btnUp, ButtonKind.MoveUp, "Lên", MoveSelectedUp);
        SetupButton(btnDown, ButtonKind.MoveDown, "Xuống", MoveSelectedDown);
    }

    public override void Bind(EditorSession session)
    {
        base.Bind(session);
        // Keeps the Lặp column current when a scene's Repeat value is changed elsewhere in the
        // session.
        session.SceneMetaChanged += RefreshRepeatColumn;
        // With seedDefaults set, a session that has no scenes gets a Scene 1 straight away.
        ReloadFromSession(seedDefaults: true);
    }

    ///<summary>Cập nhật cột <c>Lặp</c> theo giá trị thật của từng scene.</summary>
    private void RefreshRepeatColumn()
    {
        // Only the displayed text is clamped to 1..30, so a Repeat of 0 shows as 1 and 45 shows as
        // 30; the Scene itself is not changed.
        foreach (System.Windows.Forms.ListViewItem it in list.Items)
            if (it.Tag is Scene sc && it.SubItems.Count > 3)
                it.SubItems[3].Text = Math.Clamp(sc.Repeat, 1, 30).ToString();
    }

    ///<summary>Đọc lại danh sách hoạt cảnh từ project vừa mở. <paramref name="seedDefaults"/> chỉ dành cho
    ///session mới: tạo sẵn Scene 1 khi danh sách rỗng; project cũ rỗng thì vẫn giữ rỗng.</summary>
    public void ReloadFromSession(bool seedDefaults = false)
    {
        if (Session is null) return;
        // When seeding, the rows are cleared under suppress so the clear does not call
        // ShowSceneProperties(null), and AddScene then creates the first scene. An empty project
        // that is not seeded instead resets the session to scene -1 with no properties shown.
        if (Session.Scenes.Count == 0 && seedDefaults)
        {
            suppress = true;
            list.Items.Clear();
            suppress = false;
            SeedFirstScene();
        }
        else
        {
            PopulateList();
            if (Session.Scenes.Count == 0)
            {
                Session.SwitchScene(-1);
                Session.ShowSceneProperties(null);
            }
        }
    }
    /// <summary>Chia lại độ rộng các cột theo khung danh sách.</summary>
    private void FitColumns()
    {
        if (list.Columns.Count < 4) return;
        int W = list.ClientSize.Width;
        // Narrower than 80 dp is skipped. Example, assuming Dp returns its input: W=300 gives
        // rest=300-36-40=224, sceneW=(int)(224*0.42)=94 and mapW=max(40,130)=130.
        if (W < Dpi.Dp(this, 80)) return;
        int idW = Dpi.Dp(this, 36), repeatW = Dpi.Dp(this, 40);
        int rest = W - idW - repeatW;
        int sceneW = (int)(rest * 0.42);
        int mapW = Math.Max(Dpi.Dp(this, 40), rest - sceneW);
        list.Columns[0].Width = idW;
        list.Columns[1].Width = sceneW;
        list.Columns[2].Width = mapW;
        list.Columns[3].Width = repeatW;
    }

    ///<summary>Khởi tạo lần đầu cho session mới: tạo Scene 1 và chọn hàng đầu.</summary>
    private void SeedFirstScene()
    {
        AddScene();
        // The list was just cleared, so the new scene is row 0.
        if (list.Items.Count > 0) list.Items[0].Selected = true;
    }
    private void PopulateList()
    {
        if (Session is null) return;
        // Rows are built under suppress. Each row's Tag holds the Scene reference, and its ID is
        // the 1-based position.
        suppress = true;
        list.Items.Clear();
        for (int i = 0; i < Session.Scenes.Count; i++)
        {
            var sc = Session.Scenes[i];
            var it = new System.Windows.Forms.ListViewItem((i + 1).ToString());
            it.SubItems.Add(sc.Name);
            it.SubItems.Add(sc.MapName);                   // hiện map đang dùng
            it.SubItems.Add(Math.Clamp(sc.Repeat, 1, 30).ToString()); // số lần lặp lại
            it.Tag = sc;
            list.Items.Add(it);
        }
        suppress = false;

        // Chọn scene đang dùng; chưa có thì chọn hàng đầu.
        int sel = Session.CurrentSceneIndex;
        if (sel < 0 && list.Items.Count > 0) sel = 0;
        if (sel >= 0 && sel < list.Items.Count)
        {
            list.Items[sel].Selected = true;
            list.Items[sel].EnsureVisible();
        }
    }

    private void ApplySelection()
    {
        // MultiSelect is off, so SelectedItems holds at most one row, and that row's index is used
        // directly as the scene index.
        if (suppress || Session is null) return;
        if (list.SelectedItems.Count == 0)
        {
            Session.ShowSceneProperties(null);
            return;
        }
        var it = list.SelectedItems[0];
        Session.SwitchScene(it.Index);
        if (it.Tag is Scene sc) Session.ShowSceneProperties(sc);
    }

    /// <summary>
    /// Clicking a row that is already selected raises no SelectedIndexChanged. This handler
    /// re-syncs the session's scene and the property panel in that case only, for left clicks on a
    /// selected row.
    /// </summary>
    private void List_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (suppress || Session is null || e.Button != System.Windows.Forms.MouseButtons.Left) return;
        var hit = list.HitTest(e.Location).Item;
        if (hit is null || !hit.Selected) return;
        if (Session.CurrentSceneIndex != hit.Index) Session.SwitchScene(hit.Index);

        if (hit.Tag is Scene sc)
            Session.ShowSceneProperties(sc);
    }

    // ── thanh công cụ Hoạt cảnh ─────────────────────────────────────────
    private void SetupButton(System.Windows.Forms.Button button, ButtonKind kind, string tip, System.Action action)
    {
        button.Image = DrawIcon(kind, Dpi.Dp(this, 20));
        button.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
        button.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(66, 66, 70);
        toolTip.SetToolTip(button, tip);
        button.Click += (_, _) => action();
    }
    private void AddScene()
    {
        if (Session is null) return;
        // n is both the ID and the default name. Names are not checked for uniqueness: with three
        // scenes, deleting Scene 2 and then adding one gives a second "Scene 3".
        int n = list.Items.Count + 1;
        // The new scene takes the map of the lowest row that has one, or a null path if no row has
        // a map.
        var (map, mapName) = FindDefaultMap();

        var sc = new Scene
        {
            Name = $"Scene {n}",
            MapPath = map,
            MapName = mapName,
            Layers = EffectLayer.CreateSingle(),
        };
        // The scene is added to the session before its row, so that selecting the row at the end
        // can switch to index n-1.
        Session.Scenes.Add(sc);

        var it = new System.Windows.Forms.ListViewItem(n.ToString());
        it.SubItems.Add(sc.Name);
        it.SubItems.Add(sc.MapName);
        it.SubItems.Add(Math.Clamp(sc.Repeat, 1, 30).ToString());
        it.Tag = sc;
        list.Items.Add(it);
        RenumberRows();

        it.Selected = true;
        it.EnsureVisible();
        var bounds = Session.SceneLedBounds();
        // Layers are sized to the LED bounds only when those bounds have positive width and
        // height. Otherwise they keep the bounds given by CreateSingle.
        if (bounds is { Width: > 0, Height: > 0 })
        {
            foreach (var layer in sc.Layers)
                layer.Bounds = bounds.Value;
            Session.RaiseEffectLayersChanged();
        }

        if (sc.Layers.Count > 0) Session.SelectedEffectLayer = 0;
    }

    private (string? Map, string MapName) FindDefaultMap()
    {
        // Searches from the bottom row upward, so the most recently placed scene with a map wins.
        for (int i = list.Items.Count - 1; i >= 0; i--)
            if (list.Items[i].Tag is Scene sc && !string.IsNullOrEmpty(sc.MapPath))
                return (sc.MapPath, sc.MapName);
        return (null, "");
    }

    ///<summary>Đánh lại số thứ tự ở cột ID theo vị trí hàng.</summary>
    private void RenumberRows()
    {
        for (int i = 0; i < list.Items.Count; i++)
            list.Items[i].SubItems[0].Text = (i + 1).ToString();
    }

    private void DeleteScene()
    {
        if (list.SelectedItems.Count == 0 || Session is null) return;
        int idx = list.SelectedItems[0].Index;
        // Row and scene are removed at the same index under suppress, and the session is then
        // switched explicitly because the selection event was swallowed.
        suppress = true;
        list.Items.RemoveAt(idx);
        Session.Scenes.RemoveAt(idx);
        RenumberRows();
        // Deleting row 2 of 3 selects the new last row, 1. Deleting the only row gives -1, which
        // clears the session's scene and the properties.
        int next = Math.Min(idx, list.Items.Count - 1);
        if (next >= 0) list.Items[next].Selected = true;
        suppress = false;
        if (next >= 0)
        {
            Session.SwitchScene(next);
            Session.ShowSceneProperties(Session.Scenes[next]);
        }
        else
        {
            Session.SwitchScene(-1);
            Session.ShowSceneProperties(null);
        }
    }

    private void ChooseMapForSelected()
    {
        if (list.SelectedItems.Count == 0 || Session is null) return;
        var it = list.SelectedItems[0];
        if (it.Tag is not Scene sc) return;
        string ext = Session.ViewModel.DefaultExtension;

        using var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Chọn file Map",
            Filter = $"SeldaFen Map (*.{ext})|*.{ext}|Tất cả tệp (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;

        try
        {
            // The file is loaded as a project and its map is validated before any field changes.
            // Any exception from either step shows a warning and leaves the scene untouched.
            var project = new JsonProjectService().Load(dlg.FileName);
            MapUsageValidator.ValidateForMain(project.Map);
            sc.MapPath = dlg.FileName;
            sc.MapName = Path.GetFileNameWithoutExtension(dlg.FileName);
            // Column 2 is the Map column.
            it.SubItems[2].Text = sc.MapName;

            Session.LoadScenePreview(dlg.FileName);
            Session.ShowSceneProperties(sc);
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(this, "Không dùng được file MAP:\n" + ex.Message,
                "Full X", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// A dir of -1 moves the row up and +1 moves it down. Moves past either end are ignored, for
    /// example moving the top row up.
    /// </summary>
    private void MoveSelected(int dir)
    {
        if (list.SelectedItems.Count == 0 || Session is null) return;
        var it = list.SelectedItems[0];
        int i = it.Index, j = i + dir;
        if (j < 0 || j >= list.Items.Count) return;

        suppress = true;
        list.BeginUpdate();
        // The same ListViewItem object is reinserted, so its Tag and selection survive the move.
        // The scene is then moved identically so both lists keep the same order; for example,
        // moving row 1 down puts both the row and the scene at index 2.
        list.Items.RemoveAt(i);
        list.Items.Insert(j, it);
        it.Selected = true;

        var moved = Session.Scenes[i];
        Session.Scenes.RemoveAt(i);
        Session.Scenes.Insert(j, moved);
        RenumberRows();

        list.EndUpdate();
        suppress = false;
        it.EnsureVisible();
        // Called explicitly because the selection change happened under suppress.
        Session.SwitchScene(j);
    }

    /// <summary>
    /// Returns a new bitmap that the caller keeps as the button image. All coordinates are
    /// fractions of size; c and m are both the centre, and the pen is at least 1.7 px wide, or 10%
    /// of size if that is larger.
    /// </summary>
    private static System.Drawing.Image DrawIcon(ButtonKind kind, int size)
    {
        var bmp = new System.Drawing.Bitmap(size, size);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(System.Drawing.Color.Transparent);
        float o = size, c = o * 0.5f, m = o * 0.5f;
        using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(223, 223, 228), MathF.Max(1.7f, o * 0.1f))
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
        };
        switch (kind)
        {
            case ButtonKind.Add:
            {
                // Draws a plus sign whose arms reach 26% of size from the centre.
                float r = o * 0.26f;
                g.DrawLine(pen, c - r, m, c + r, m);
                g.DrawLine(pen, c, m - r, c, m + r);
                break;
            }
            case ButtonKind.Delete:
            {
                // Draws a bin: a body that tapers to the bottom, a lid line that is wider than the
                // body, and a handle above the lid.
                float l = o * 0.3f, r = o * 0.7f, t = o * 0.36f, b = o * 0.78f;
                g.DrawPolygon(pen, new[] { new System.Drawing.PointF(l, t), new System.Drawing.PointF(l + o * 0.05f, b), new System.Drawing.PointF(r - o * 0.05f, b), new System.Drawing.PointF(r, t) });
                g.DrawLine(pen, o * 0.24f, t, o * 0.76f, t);
                g.DrawLines(pen, new[] { new System.Drawing.PointF(o * 0.42f, t), new System.Drawing.PointF(o * 0.42f, o * 0.27f), new System.Drawing.PointF(o * 0.58f, o * 0.27f), new System.Drawing.PointF(o * 0.58f, t) });
                break;
            }
            case ButtonKind.MoveUp:
                // Draws an up arrow: a shaft with a chevron head near the top. The MoveDown case
                // mirrors it.
                g.DrawLine(pen, c, o * 0.74f, c, o * 0.30f);
                g.DrawLines(pen, new[] { new System.Drawing.PointF(c - o * 0.17f, o * 0.46f), new System.Drawing.PointF(c, o * 0.28f), new System.Drawing.PointF(c + o * 0.17f, o * 0.46f) });
                break;
            case ButtonKind.MoveDown:
                g.DrawLine(pen, c, o * 0.26f, c, o * 0.70f);
                g.DrawLines(pen, new[] { new System.Drawing.PointF(c - o * 0.17f, o * 0.54f), new System.Drawing.PointF(c, o * 0.72f), new System.Drawing.PointF(c + o * 0.17f, o * 0.54f) });
                break;
        }
        return bmp;
    }
    #region Thiết kế cửa sổ
    protected override void Dispose(bool disposing) { if (disposing && (components != null)) { components.Dispose(); } base.Dispose(disposing); }
    /// <summary>
    /// Builds the layout: the bar is docked at the top with four equal button columns, the list
    /// starts at y=40 and stretches with the window, and the thin scrollbar is docked on the right.
    /// </summary>
    private void InitializeComponent() {
        bar = new System.Windows.Forms.TableLayoutPanel();
        btnAdd = new System.Windows.Forms.Button();
        btnDelete = new System.Windows.Forms.Button();
        btnUp = new System.Windows.Forms.Button();
        btnDown = new System.Windows.Forms.Button();
        list = new SeldaFen.App.Controls.PortListView();
        scroll = new SeldaFen.App.Controls.MacScrollBar();
        bar.SuspendLayout();
        SuspendLayout();
        // bar
        bar.BackColor = System.Drawing.Color.FromArgb(45, 45, 48);
        bar.ColumnCount = 4;
        bar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
        bar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
        bar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
        bar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
        bar.Controls.Add(btnAdd, 0, 0);
        bar.Controls.Add(btnDelete, 1, 0);
        bar.Controls.Add(btnUp, 2, 0);
        bar.Controls.Add(btnDown, 3, 0);
        bar.Dock = System.Windows.Forms.DockStyle.Top;
        bar.Location = new System.Drawing.Point(0, 0);
        bar.Name = "bar";
        bar.Padding = new System.Windows.Forms.Padding(4);
        bar.RowCount = 1;
        bar.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        bar.Size = new System.Drawing.Size(280, 40);
        bar.TabIndex = 2;
        // btnAdd
        btnAdd.BackColor = System.Drawing.Color.FromArgb(55, 55, 58);
        btnAdd.Dock = System.Windows.Forms.DockStyle.Fill;
        btnAdd.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(70, 70, 76);
        btnAdd.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnAdd.Location = new System.Drawing.Point(7, 7);
        btnAdd.Name = "btnAdd";
        btnAdd.Size = new System.Drawing.Size(62, 26);
        btnAdd.TabIndex = 0;
        btnAdd.UseVisualStyleBackColor = false;
        // btnDelete
        btnDelete.BackColor = System.Drawing.Color.FromArgb(55, 55, 58);
        btnDelete.Dock = System.Windows.Forms.DockStyle.Fill;
        btnDelete.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(70, 70, 76);
        btnDelete.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnDelete.Location = new System.Drawing.Point(75, 7);
        btnDelete.Name = "btnDelete";
        btnDelete.Size = new System.Drawing.Size(62, 26);
        btnDelete.TabIndex = 1;
        btnDelete.UseVisualStyleBackColor = false;
        // btnUp
        btnUp.BackColor = System.Drawing.Color.FromArgb(55, 55, 58);
        btnUp.Dock = System.Windows.Forms.DockStyle.Fill;
        btnUp.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(70, 70, 76);
        btnUp.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnUp.Location = new System.Drawing.Point(143, 7);
        btnUp.Name = "btnUp";
        btnUp.Size = new System.Drawing.Size(62, 26);
        btnUp.TabIndex = 2;
        btnUp.UseVisualStyleBackColor = false;
        // btnDown
        btnDown.BackColor = System.Drawing.Color.FromArgb(55, 55, 58);
        btnDown.Dock = System.Windows.Forms.DockStyle.Fill;
        btnDown.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(70, 70, 76);
        btnDown.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        btnDown.Location = new System.Drawing.Point(211, 7);
        btnDown.Name = "btnDown";
        btnDown.Size = new System.Drawing.Size(62, 26);
        btnDown.TabIndex = 3;
        btnDown.UseVisualStyleBackColor = false;
        // list
        list.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        list.BorderStyle = System.Windows.Forms.BorderStyle.None;
        list.FullRowSelect = true;
        list.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
        list.Location = new System.Drawing.Point(0, 40);
        list.MultiSelect = false;
        list.Name = "list";
        list.Size = new System.Drawing.Size(280, 320);
        list.TabIndex = 0;
        list.UseCompatibleStateImageBehavior = false;
        list.View = System.Windows.Forms.View.Details;
        // scroll
        scroll.BackColor = System.Drawing.Color.FromArgb(246, 246, 248);
        scroll.Dock = System.Windows.Forms.DockStyle.Right;
        scroll.Location = new System.Drawing.Point(268, 40);
        scroll.Name = "scroll";
        scroll.Size = new System.Drawing.Size(12, 320);
        scroll.TabIndex = 1;
        // frmScene
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        BackColor = System.Drawing.Color.FromArgb(45, 45, 48);
        ClientSize = new System.Drawing.Size(280, 360);
        Controls.Add(scroll);
        Controls.Add(bar);
        Controls.Add(list);
        Name = "frmScene";
        Text = "Hoạt cảnh";
        bar.ResumeLayout(false);
        ResumeLayout(false);
    }

    /// <summary>
    /// Double-clicking a row opens the map picker for the selected scene.
    /// </summary>
    private void List_DoubleClick(object sender, System.EventArgs e) { ChooseMapForSelected(); }
    private void List_SelectedIndexChanged(object sender, System.EventArgs e) { ApplySelection(); }
    private void List_ClientSizeChanged(object sender, System.EventArgs e) { FitColumns(); }
    private void MoveSelectedUp() { MoveSelected(-1); }
    private void MoveSelectedDown() { MoveSelected(1); }
    #endregion
}
