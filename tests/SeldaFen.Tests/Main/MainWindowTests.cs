/*
 * Runs the real main window and drives it through buttons, keys, dialogs and the session, the same
 * way a user would. The constructor moves aside the autosaved session, the layout file and its
 * .dpi companion so each test starts from defaults, and Dispose puts them back along with the
 * changed AppSettings. Reflection helpers read private fields up the type chain and call protected
 * handlers such as ProcessCmdKey and mouse events. Pump and Until run the message loop so timers,
 * async loads and docking can settle. OnDialog arms a timer before the click that opens a modal
 * dialog, because that click does not return until the dialog closes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SeldaFen.App.Controls;
using SeldaFen.App.Forms;
using SeldaFen.App.Panels;
using SeldaFen.App.Rendering;
using SeldaFen.App.Services;
using SeldaFen.Core.Models;
using SeldaFen.Core.Services;
using SeldaFen.Stubs;
using SeldaFen.Tests.Devices;
using WeifenLuo.WinFormsUI.Docking;

namespace SeldaFen.Tests.Main;

/// <summary>
/// Cửa sổ chính dựng dưới Xvfb và được điều khiển qua nút, phím và phiên như người dùng.
/// Tệp phiên tự lưu, tệp bố cục và các cài đặt của máy được cất đi rồi trả lại sau mỗi test.
/// </summary>
[Collection("SimBoard")] // cắm mạch mô phỏng, đổi AppSettings và nghe UDP 3233 như các test Devices/Export
public sealed class MainWindowTests : IDisposable
{
    /// <summary>
    /// A unique temp folder for the .mqmap, project and library files created by these tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "seldafen-main-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds the original bytes of each machine file, or null if it did not exist, so Dispose can
    /// restore it or delete what a test created.
    /// </summary>
    private readonly Dictionary<string, byte[]?> _files = new();
    /// <summary>
    /// A field initializer, so these values are captured before the constructor clears LibraryRoot.
    /// </summary>
    private readonly (bool Round, int Delay, string? Root) _settings = (AppSettings.RoundLeds, AppSettings.ExportDelayMs, AppSettings.LibraryRoot);
    private readonly List<Form> _open = new();

    public MainWindowTests()
    {
        Directory.CreateDirectory(_dir);
        // Deleting these files makes frmMain start with the default layout and a fresh session
        // instead of whatever the machine last saved.
        foreach (var f in new[] { SessionPersistence.TempPath, WorkspaceLayout.DefaultPath, WorkspaceLayout.DefaultPath + ".dpi" })
        {
            _files[f] = File.Exists(f) ? File.ReadAllBytes(f) : null;
            File.Delete(f);
        }
        AppSettings.LibraryRoot = null;
    }

    public void Dispose()
    {
        foreach (var f in _open) if (!f.IsDisposed) { f.Close(); f.Dispose(); }
        // Unplugs any simulated board a test connected, so later tests in the collection start
        // without one.
        SimulatedBoard.Current = null;
        foreach (var kv in _files)
        {
            if (kv.Value == null) File.Delete(kv.Key);
            else File.WriteAllBytes(kv.Key, kv.Value);
        }
        (AppSettings.RoundLeds, AppSettings.ExportDelayMs, AppSettings.LibraryRoot) = _settings;
        try { Directory.Delete(_dir, true); } catch { }
    }

    // ---- Đồ nghề ------------------------------------------------------------

    private static T Get<T>(object o, string name)
    {
        // GetField does not return private fields declared on base types, so the search walks
        // BaseType until it finds the name; if no type has it, it throws.
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null) return (T)f.GetValue(o)!;
        }
        throw new MissingFieldException(o.GetType().Name, name);
    }

    private static object? Call(object o, string name, params object?[] args) =>
        o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(o, args);

    /// <summary>
    /// Runs at least one DoEvents pass, then keeps pumping until the given milliseconds have
    /// passed.
    /// </summary>
    private static void Pump(int ms = 50)
    {
        var sw = Stopwatch.StartNew();
        do { Application.DoEvents(); Thread.Sleep(5); } while (sw.ElapsedMilliseconds < ms);
    }

    /// <summary>
    /// Polls on the UI thread, pumping messages between checks, and returns false once the timeout
    /// is exceeded instead of throwing, so the caller asserts on it.
    /// </summary>
    private static bool Until(Func<bool> done, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!done()) { if (sw.ElapsedMilliseconds > ms) return false; Application.DoEvents(); Thread.Sleep(10); }
        return true;
    }

    private frmMain Open()
    {
        var main = new frmMain();
        _open.Add(main);
        main.Show();
        // 300 ms lets docking, the first render and the deferred startup work finish before the
        // test inspects the window.
        Pump(300);
        return main;
    }

    /// <summary>
    /// Closing runs the window's exit path, which writes the autosaved session and the layout that
    /// the next Open reads.
    /// </summary>
    private static void Close(frmMain main)
    {
        main.Close();
        main.Dispose();
        Pump();
    }

    private static EditorSession Session(frmMain m) => Get<EditorSession>(m, "_session");

    /// <summary>Khi hộp thoại <typeparamref name="T"/> (modal) mở ra thì chạy <paramref name="act"/> trên nó.</summary>
    private static void OnDialog<T>(Action<T> act) where T : Form
    {
        // A WinForms timer keeps ticking while a modal dialog's own message loop runs, so the
        // action fires on the dialog after the blocking call has started.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Only a visible instance counts. The timer stops and disposes itself before running
            // the action, so the action runs once.
            var dlg = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
            if (dlg == null) return;
            timer.Stop();
            timer.Dispose();
            act(dlg);
        };
        timer.Start();
    }

    private static bool Key(frmMain m, Keys keys)
    {
        // Sends a WM_KEYDOWN carrying the key code, with the modifiers passed separately, straight
        // to ProcessCmdKey; the result tells whether a shortcut handled it.
        var msg = Message.Create(m.Handle, 0x100, (IntPtr)(int)(keys & Keys.KeyCode), IntPtr.Zero);
        return (bool)Call(m, "ProcessCmdKey", msg, keys)!;
    }

    /// <summary>Bản đồ .mqmap: <paramref name="ports"/> cổng, mỗi cổng một hàng LED.</summary>
    private string MapFile(string name, int ports, int perPort, Action<PixelMap>? edit = null)
    {
        var map = new PixelMap();
        for (int p = 0; p < ports; p++)
        {
            var port = map.CreatePort($"P{p + 1}");
            // Port p is row y = 20·p, with LEDs at x = 0, 20, 40…; 2 ports × 10 LEDs gives the 20
            // preview LEDs checked later.
            var ids = Enumerable.Range(0, perPort).Select(i => map.CreatePixel(new Vector2(i * 20f, p * 20f)).Id).ToArray();
            map.AssignToPort(port.Id, ids);
        }
        edit?.Invoke(map);
        var path = Path.Combine(_dir, name + ".mqmap");
        new JsonProjectService().Save(new MapProject(map), path);
        return path;
    }

    /// <summary>Cảnh đang chọn dùng bản đồ <paramref name="path"/> (như chọn MAP trong panel Hoạt cảnh).</summary>
    private static void UseMap(frmMain m, string path)
    {
        var s = Session(m);
        s.CurrentScene!.MapPath = path;
        s.CurrentScene.MapName = Path.GetFileNameWithoutExtension(path);
        // Switching to the same index forces the scene to reload the map it now points to.
        s.SwitchScene(s.CurrentSceneIndex);
        Pump();
    }

    // ---- 1. Khởi động --------------------------------------------------------

    [Fact]
    public void Start_DocksPanelsAsDefaultLayout_WithToolbarAndOneScene()
    {
        var m = Open();
        Assert.Equal(DockState.Document, Get<frmViewport>(m, "_view").DockState);
        var scene = Get<frmScene>(m, "_scene");
        Assert.Equal(DockState.DockLeft, scene.DockState);
        var library = Get<frmLibrary>(m, "_library");
        Assert.Equal(DockState.DockLeft, library.DockState);
        Assert.NotSame(scene.Pane, library.Pane);                       // thư viện nằm dưới, pane riêng
        Assert.True(library.Pane!.Top > scene.Pane!.Top);
        Assert.Equal(DockState.DockRight, Get<frmProperties>(m, "_props").DockState);
        Assert.Same(Get<frmProperties>(m, "_props").Pane, Get<frmMagicFX>(m, "_magicFx").Pane);
        Assert.Equal(DockState.DockBottom, Get<frmTimeline>(m, "_timeline").DockState);
        Assert.True(Get<frmMask>(m, "_mask").IsHidden);
        Assert.True(Get<frmEffect>(m, "_effect").IsHidden);
        Assert.True(Get<ToolStrip>(m, "_toolBar").Items.Count >= 15);
        Assert.Equal("Scene 1", Assert.Single(Session(m).Scenes).Name);
    }

    // ---- 2. Dự án: mới / mở / lưu, tự lưu khi thoát ---------------------------

    [Fact]
    public void Project_SaveOpenNew_AndAutosaveRestoredAtNextStart()
    {
        var m = Open();
        var s = Session(m);
        s.Scenes[0].Name = "Sân khấu";
        s.Scenes[0].Repeat = 7;
        var path = Path.Combine(_dir, "show.fxprj");
        // SaveTo is what Save As calls after the file picker, and it makes this path the current
        // project file.
        Call(m, "SaveTo", path);                                         // như Lưu thành… sau khi chọn tệp
        s.Scenes[0].Repeat = 8;
        // Repeat is changed to 8 after saving; reading back 8 further down proves Ctrl+S rewrote
        // the same file.
        Assert.True(Key(m, Keys.Control | Keys.S));                     // Ctrl+S ghi lại đúng tệp đó

        Assert.True(Key(m, Keys.Control | Keys.N));                     // Ctrl+N = Dự án mới
        Assert.Equal("Scene 1", Assert.Single(s.Scenes).Name);

        // Loads the file into the existing session. The scene panel must then be refreshed by
        // hand, as the open command does.
        SessionPersistence.Load(s, path);                               // như OnOpen sau khi chọn tệp
        Get<frmScene>(m, "_scene").ReloadFromSession(seedDefaults: false);
        Assert.Equal(("Sân khấu", 8), (s.Scenes[0].Name, s.Scenes[0].Repeat));

        s.Scenes.Add(new Scene { Name = "Thêm" });
        // Closing autosaves the session, including the scene added after the last save, and the
        // next start restores it.
        Close(m);                                                        // tự lưu phiên
        var again = Open();
        Assert.Equal(new[] { "Sân khấu", "Thêm" }, Session(again).Scenes.Select(x => x.Name));
    }

    // ---- 3. Nút panel, đặt lại bố cục, bố cục lưu khi thoát --------------------

    [Fact]
    public void PanelButtons_HideShow_ResetLayout_AndLayoutKeptAcrossRuns()
    {
        var m = Open();
        var library = Get<frmLibrary>(m, "_library");
        var button = Get<Dictionary<DockContent, ToolStripButton>>(m, "_panelButtons")[library];
        button.PerformClick();
        Assert.True(library.IsHidden);
        button.PerformClick();
        Assert.False(library.IsHidden);

        var timeline = Get<frmTimeline>(m, "_timeline");
        // Docking the timeline into the scene panel's pane moves it to the left side, and the
        // restart then checks that this layout survived.
        timeline.Show(Get<frmScene>(m, "_scene").Pane!, null);          // kéo Timeline sang cạnh Hoạt cảnh
        Close(m);
        m = Open();
        timeline = Get<frmTimeline>(m, "_timeline");
        Assert.Equal(DockState.DockLeft, timeline.DockState);

        // Resetting the layout restores the default docking, deletes the saved layout file and
        // shows every panel again.
        Get<ToolStripButton>(m, "_btnResetLayout").PerformClick();
        Assert.Equal(DockState.DockBottom, timeline.DockState);
        Assert.False(File.Exists(WorkspaceLayout.DefaultPath));
        Assert.All(Get<Dictionary<DockContent, ToolStripButton>>(m, "_panelButtons").Values, b => Assert.True(b.Checked));
    }

    // ---- 4. Cài đặt ------------------------------------------------------------

    [Fact]
    public void Settings_SquareLeds_OkSaves_CancelLeaves()
    {
        // Starts from round LEDs so that choosing square is an actual change.
        AppSettings.RoundLeds = true;
        var m = Open();
        var settings = Get<ToolStripButton>(m, "_btnSettings");
        // Cancel must leave both the LED shape and the export delay as they were, even though the
        // controls were changed.
        OnDialog<frmSettings>(d => { Get<RadioButton>(d, "_rbSquare").Checked = true; Get<NumericUpDown>(d, "_numDelay").Value = 50; Get<Button>(d, "_btnCancel").PerformClick(); });
        settings.PerformClick();
        Assert.True(Session(m).RoundPixels);
        Assert.Equal(_settings.Delay, AppSettings.ExportDelayMs);

        // The same edits with OK are saved to AppSettings and also applied to the open session.
        OnDialog<frmSettings>(d => { Get<RadioButton>(d, "_rbSquare").Checked = true; Get<NumericUpDown>(d, "_numDelay").Value = 50; Get<Button>(d, "_btnOk").PerformClick(); });
        settings.PerformClick();
        Assert.False(AppSettings.RoundLeds);
        Assert.False(Session(m).RoundPixels);                          // viewport vẽ LED vuông
        Assert.Equal(50, AppSettings.ExportDelayMs);
    }

    // ---- 5. Panel Hoạt cảnh ------------------------------------------------------

    [Fact]
    public void Scenes_AddDeleteMove_AndSelectingShowsLedsAndSceneProperties()
    {
        var m = Open();
        var s = Session(m);
        var panel = Get<frmScene>(m, "_scene");
        // 2 ports × 10 LEDs.
        UseMap(m, MapFile("a", 2, 10));
        Get<Button>(panel, "btnAdd").PerformClick();
        Get<Button>(panel, "btnAdd").PerformClick();
        Assert.Equal(new[] { "Scene 1", "Scene 2", "Scene 3" }, s.Scenes.Select(x => x.Name));
        Assert.Equal("a", s.Scenes[2].MapName);                         // cảnh mới dùng MAP của cảnh trước
        // The last added scene is the selected one, so Up moves Scene 3 above Scene 2, and Delete
        // then removes it.
        Get<Button>(panel, "btnUp").PerformClick();
        Assert.Equal(new[] { "Scene 1", "Scene 3", "Scene 2" }, s.Scenes.Select(x => x.Name));
        Get<Button>(panel, "btnDelete").PerformClick();
        Assert.Equal(new[] { "Scene 1", "Scene 2" }, s.Scenes.Select(x => x.Name));
        Assert.Same(s.Scenes[1], Get<Scene>(Get<frmProperties>(m, "_props"), "sceneTarget")); // Properties sang cảnh còn lại

        var list = Get<ListView>(panel, "list");
        list.Items[0].Selected = true;
        Pump();
        Assert.Equal(0, s.CurrentSceneIndex);
        // Selecting a scene loads its map's 20 LEDs into the viewport preview and points
        // Properties at the scene.
        Assert.Equal(20, s.ScenePreview!.Count);                        // LED của MAP hiện trong viewport
        Assert.Equal("Scene", PanelTargetOf(m));

        s.SelectedEffectLayer = 0;
        s.RequestMagicEffect(MagicFxKind.Border, "Viền");              // chọn LED viền rồi đổi cảnh
        var clip = s.EffectLayers[0].Clips.Single();
        // An LED pick is started on the clip with LED 3 added. Switching scenes must end the pick
        // but keep what was already picked.
        s.BeginLedPick(clip);
        s.LedPickAdd(3);
        list.Items[1].Selected = true;
        Pump();
        Assert.False(s.LedPickActive);                                  // LED của MAP cảnh mới không vào clip cũ
        Assert.Equal("3", clip.FxParams["leds"]);
    }

    private static string PanelTargetOf(frmMain m) => Get<object>(Get<frmProperties>(m, "_props"), "mode").ToString()!;

    [Fact]
    public void SceneMap_Validation_RefusesTooManyLeds_BadAndRepeatedPorts()
    {
        Exception? Check(string name, int ports, int perPort, Action<PixelMap>? edit = null)
        {
            // The validator's rejection surfaces as an exception, so Check returns it instead of
            // letting it throw; null means the map is accepted.
            try { MapUsageValidator.ValidateForMain(new JsonProjectService().Load(MapFile(name, ports, perPort, edit)).Map); return null; }
            catch (Exception ex) { return ex; }
        }
        Assert.Null(Check("ok", 3, 5));
        Assert.IsType<InvalidDataException>(Check("big", 1, MapUsageValidator.MaxLedPerPort + 1));
        // Port number 0 is refused.
        Assert.IsType<InvalidDataException>(Check("zero", 2, 3, map => map.Ports.First().Number = 0));
        // Setting the last port's number to 1 repeats the first port's number.
        Assert.IsType<InvalidDataException>(Check("twice", 2, 3, map => map.Ports.Last().Number = 1));
    }

    // ---- 6. Thư viện ---------------------------------------------------------------

    [Fact]
    public void Library_BrowsesRootFolder_PreviewsItem_DoubleClickAddsClip()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "lib", "Hoa")).FullName;
        using (var bmp = new Bitmap(8, 8)) { using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Red); bmp.Save(Path.Combine(folder, "red.png")); }
        AppSettings.LibraryRoot = Path.Combine(_dir, "lib");
        var m = Open();
        var s = Session(m);
        var library = Get<frmLibrary>(m, "_library");
        var list = Get<ListView>(library, "list");
        // The library lists folders asynchronously, so the test waits for the one image to appear.
        Assert.True(Until(() => list.Items.Count == 1));
        list.Items[0].Selected = true;
        list.FocusedItem = list.Items[0];
        Assert.True(Until(() => s.Preview.Current?.Width > 0));           // xem trước mục đang chọn
        s.SelectedEffectLayer = 0;
        // LoadFocused is what a double-click runs: it adds the focused file as a clip on the
        // selected layer.
        Call(library, "LoadFocused");                                      // nháy đúp
        var clip = Assert.Single(s.EffectLayers[0].Clips);
        Assert.Equal(Path.Combine(folder, "red.png"), clip.SourcePath);
    }

    // ---- 7. Magic FX -------------------------------------------------------------------

    [Fact]
    public void MagicFx_ItemAddsMagicClipToSelectedLayer_AndItPlays()
    {
        var m = Open();
        var s = Session(m);
        UseMap(m, MapFile("fx", 1, 30));
        s.SelectedEffectLayer = 0;
        // The layer has to cover the map's LEDs before the effect can light them.
        Assert.True(s.FitSelectedLayerToLeds());
        var list = Get<MagicEffectList>(Get<frmMagicFX>(m, "_magicFx"), "list");
        list.Size = new Size(252, 600);                                     // 3 cột ô 84×76
        // At 252 px wide the cells are 84×76 in 3 columns. The point (126, 182) is column 1, row
        // 2, so the index is 2·3 + 1 = 7, the eighth cell.
        Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 84 + 42, 2 * 76 + 30, 0)); // ô thứ 8: Plasma
        var clip = Assert.Single(s.EffectLayers[0].Clips);
        Assert.Equal((MagicFxKind.Plasma, EffectType.MagicFx), (clip.FxKind, clip.Type));
        Assert.True(s.IsPlaying);
        double at = s.PlayheadFrame;
        // Adding a magic clip starts playback, and the playhead must move on its own.
        Assert.True(Until(() => s.PlayheadFrame != at));
        Assert.Equal("Clip", PanelTargetOf(m));                          // Properties hiện trang hiệu ứng
    }

    // ---- 8. Timeline -----------------------------------------------------------------

    [Fact]
    public void Timeline_SpacePlaysAndPauses_LayerButtons_TitleDoubleClickStartsPick()
    {
        var m = Open();
        var s = Session(m);
        var panel = Get<frmTimeline>(m, "_timeline");
        var transport = Get<ToolStrip>(panel, "transport");
        bool playing = s.IsPlaying;
        Assert.True(Key(m, Keys.Space));
        Assert.Equal(!playing, s.IsPlaying);
        Assert.True(Key(m, Keys.Space));
        Assert.Equal(playing, s.IsPlaying);

        int layers = s.EffectLayers.Count;
        // A new layer is appended at index "layers" and becomes the selected one.
        transport.Items.OfType<ToolStripButton>().First(b => b.ToolTipText == "Thêm layer").PerformClick();
        Assert.Equal(layers + 1, s.EffectLayers.Count);
        // Move up shifts the selected layer one step toward index 0.
        Assert.Equal(layers, s.SelectedEffectLayer);
        var added = s.EffectLayers[layers];
        transport.Items.OfType<ToolStripButton>().First(b => b.ToolTipText == "Đưa layer đang chọn lên trên").PerformClick();
        Assert.Same(added, s.EffectLayers[layers - 1]);
        transport.Items.OfType<ToolStripButton>().First(b => b.ToolTipText == "Xoá layer đang chọn").PerformClick();
        Assert.False(s.EffectLayers.Contains(added));

        UseMap(m, MapFile("pick", 1, 12));
        var tv = Get<TimelineView>(panel, "tv");
        // RowTop is private, so it is called by reflection; 10 px below the first row's top and 10
        // px from the left lands on that row's title.
        var y = (int)tv.GetType().GetMethod("RowTop", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tv, new object[] { 0 })! + 10;
        Call(tv, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 10, y, 0));
        Assert.True(s.LayerLedPickActive);
        // While LEDs are being picked the transport is disabled, and Escape ends the pick.
        Assert.False(transport.Enabled);                                  // timeline khoá khi đang chọn LED
        Assert.True(Key(m, Keys.Escape));                                 // Esc kết thúc
        Assert.False(s.LayerLedPickActive);
    }

    // ---- 9. Properties ---------------------------------------------------------------

    [Fact]
    public void Properties_ClipPage_EditsClip_AndEmptyForNull()
    {
        var m = Open();
        var s = Session(m);
        s.SelectedEffectLayer = 0;
        s.RequestMagicEffect(MagicFxKind.Plasma, "Plasma");
        var clip = s.EffectLayers[0].Clips.Single();
        var props = Get<frmProperties>(m, "_props");
        Assert.Equal("Clip", PanelTargetOf(m));
        var speed = Get<DarkSlider>(props, "speedSlider");
        int version = s.PlaybackVersion;
        // Moving the slider writes straight to the clip and bumps PlaybackVersion, which the
        // viewport watches to redraw.
        speed.Value = 250;
        Assert.Equal(250, clip.Speed);
        // Plasma adds its own parameter rows on top of the common ones, so the page holds more
        // than 10 controls.
        Assert.NotEqual(version, s.PlaybackVersion);                        // viewport vẽ lại
        var root = Get<FlowLayoutPanel>(props, "root");
        Assert.True(root.Controls.Count > 10);                            // tham số riêng của Plasma

        s.ShowLayerProperties(s.EffectLayers[0]);
        Assert.Equal("Layer", PanelTargetOf(m));
        Get<DarkSlider>(props, "layerRotationSlider").Value = 30;
        Assert.Equal(30f, s.EffectLayers[0].Rotation);

        // Selecting no clip switches Properties to None and clears all of its rows.
        s.SelectEffectClip(null!);
        Assert.Equal("None", PanelTargetOf(m));
        Assert.Empty(root.Controls);
    }

    [Fact]
    public void Properties_ColourRows_ReopenWithColourJustChosen()
    {
        var m = Open();
        var s = Session(m);
        s.SelectedEffectLayer = 0;
        s.RequestMagicEffect(MagicFxKind.Border, "Viền");
        var root = Get<FlowLayoutPanel>(Get<frmProperties>(m, "_props"), "root");
        // The colour previews are plain Panels with a hand cursor inside each row; the Border clip
        // has two of them.
        var previews = root.Controls.Cast<Control>().SelectMany(r => r.Controls.Cast<Control>())
            .Where(c => c.GetType() == typeof(Panel) && c.Cursor == Cursors.Hand).ToList();
        Assert.Equal(2, previews.Count);                                   // Màu LED, Màu đầu
        foreach (var preview in previews)
        {
            // The first dialog picks the "mBtn" entry and accepts it.
            OnDialog<ColorPaletteForm>(d => { Get<Button>(d, "mBtn").PerformClick(); d.DialogResult = DialogResult.OK; });
            Call(preview, "OnClick", EventArgs.Empty);
            string? seen = null;
            // The second dialog only records the choice it opens with and cancels, so the value
            // seen is the one saved by the first pick.
            OnDialog<ColorPaletteForm>(d => { seen = d.Choice.ToString(); d.DialogResult = DialogResult.Cancel; });
            Call(preview, "OnClick", EventArgs.Empty);
            Assert.Equal("M0", seen);                                      // mở lại từ màu vừa chọn
        }
    }

    // ---- 10. Viewport ---------------------------------------------------------------

    [Fact]
    public void Viewport_F6FitsLayer_DragMovesLayer_F4FitsView()
    {
        var m = Open();
        var s = Session(m);
        UseMap(m, MapFile("vp", 2, 20));
        s.SelectedEffectLayer = 0;
        Assert.True(Key(m, Keys.F6));
        var layer = s.EffectLayers[0];
        // F6 fits the selected layer to the bounds of the scene's LEDs.
        Assert.Equal(s.SceneLedBounds()!.Value, layer.Bounds);

        layer.Clips.Add(new EffectClip { Type = EffectType.MagicFx, FxKind = MagicFxKind.Fill, Start = 0, Length = 100 });
        s.IsPlaying = false;
        // Playback is stopped on frame 1, so anything redrawn after the drag comes from the layer
        // move, not from time advancing.
        s.SetPlayhead(1);

        var view = Get<frmViewport>(m, "_view");
        Assert.True(Key(m, Keys.F4));
        var cam = s.ViewModel.Camera;
        var c = cam.WorldToScreen(new Vector2(layer.Bounds.X + layer.Bounds.Width / 2, layer.Bounds.Y + layer.Bounds.Height / 2));
        var before = layer.Bounds;
        // The drag starts at the layer's centre, converted to screen space after F4 fits the view,
        // and moves 40 px right with no vertical change.
        Call(view, "OnGlMouseDown", null, new MouseEventArgs(MouseButtons.Left, 1, (int)c.X, (int)c.Y, 0));
        Call(view, "OnGlMouseMove", null, new MouseEventArgs(MouseButtons.Left, 0, (int)c.X + 40, (int)c.Y, 0));
        Call(view, "OnGlMouseUp", null, new MouseEventArgs(MouseButtons.Left, 1, (int)c.X + 40, (int)c.Y, 0));
        Assert.True(layer.Bounds.X > before.X);
        // Y may differ only by rounding, to 3 decimal places.
        Assert.Equal(before.Y, layer.Bounds.Y, 3);
        // Playhead đứng yên: bản xem LED vẫn dựng lại theo chỗ mới của layer.
        Assert.Equal(LayerGeometry.Center(layer.Bounds), Get<List<GlEffectCompositor.Layer>>(view, "_effectLayers")[0].Center);
    }

    // ---- 11/12. Phím tắt và thanh công cụ --------------------------------------------

    [Fact]
    public void Toolbar_OpensMapEditorAndExport_AndBoardButtonsAppearWithBoard()
    {
        var m = Open();
        // Help is not modal, so it is found among the open forms right away and closed without
        // OnDialog.
        Assert.True(Key(m, Keys.F1));                                     // F1: trang hướng dẫn (không modal)
        var help = Assert.Single(Application.OpenForms.OfType<frmHelp>());
        help.Close();
        Form? opened = null;
        // The map editor is modal, so its handler is armed before the button is clicked.
        OnDialog<frmMap>(d => { opened = d; d.Close(); });
        Get<ToolStripButton>(m, "_btnOpenMap").PerformClick();
        Assert.IsType<frmMap>(opened);

        UseMap(m, MapFile("exp", 1, 10));
        OnDialog<frmExport>(d => { opened = d; d.Close(); });
        // Export needs a scene with a map, so one is assigned first.
        Assert.True(Key(m, Keys.Control | Keys.E));
        Assert.IsType<frmExport>(opened);

        // Plugging the simulated board makes the board buttons appear after device detection, so
        // both are awaited.
        DeviceKit.Plug();
        Assert.True(Until(() => Get<ToolStripButton>(m, "_btnFlashInfo").Visible, 5000));
        Assert.True(Until(() => Get<ToolStripButton>(m, "_btnOnline").Visible, 5000));
        Get<ToolStripButton>(m, "_btnOnline").PerformClick();
        // The Online button toggles streaming on, and a second click turns it off.
        Assert.True(Get<bool>(m, "_streaming"));
        Get<ToolStripButton>(m, "_btnOnline").PerformClick();
        Assert.False(Get<bool>(m, "_streaming"));
    }
}
