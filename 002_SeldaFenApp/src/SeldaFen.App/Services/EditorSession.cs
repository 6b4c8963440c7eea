using System.Drawing;
using System.Numerics;
using SeldaFen.App.Controls;
using SeldaFen.App.Rendering;
using SeldaFen.App.Services.Export;
using SeldaFen.App.ViewModels;
using SeldaFen.Core.Models;
using SeldaFen.Core.Services;

namespace SeldaFen.App.Services;

/// <summary>
/// Trạng thái phiên editor dùng chung giữa các panel MapEditor (VS2015 docking):
/// ViewModel bản đồ, preview LED và thông tin bản đồ đang mở, render options,
/// đồng bộ selection / trim. MapEditor giữ vai trò shell và sự kiện (clip chọn,
/// bắt đầu drag, tạo hiệu ứng từ Media).
/// </summary>
public sealed class EditorSession
{
    public MapEditorViewModel ViewModel { get; } = new(null);

    // ===== Tuỳ chọn render: lưới / tô liền / khử răng =====
    private bool _showGrid;
    public bool ShowGrid
    {
        get => _showGrid;
        set
        {
            if (_showGrid == value) return;
            _showGrid = value;
            RenderOptionsChanged?.Invoke();
        }
    }

    private bool _fillPixels = true;
    /// <summary>Tô liền từng LED để không thấy đốm màu sắc.</summary>
    public bool FillPixels
    {
        get => _fillPixels;
        set
        {
            if (_fillPixels == value) return;
            _fillPixels = value;
            RenderOptionsChanged?.Invoke();
        }
    }

    // preview của LED với hiệu ứng
    private readonly IProjectService _projectService = new JsonProjectService();
    private bool _roundPixels = true;
    /// <summary>Khử răng rìa.</summary>
    public bool RoundPixels
    {
        get => _roundPixels;
        set
        {
            if (_roundPixels == value) return;
            _roundPixels = value;
            RenderOptionsChanged?.Invoke();
        }
    }

    /// <summary>Tọa độ LED của bản đồ đang mở (null nếu chưa mở file).</summary>
    public IReadOnlyList<Vector2>? ScenePreview { get; private set; }
    /// <summary>Đường kính chấm LED của bản đồ đang mở (world px).</summary>
    public float ScenePreviewDiameter { get; private set; } = 12f;
    /// <summary>Thông tin bản đồ đang mở (null nếu chưa mở).</summary>
    public MapInfo? CurrentMapInfo { get; private set; }
    public event Action? ScenePreviewChanged;

    /// <summary>Mở file vị trí LED .json để hiện preview LED.</summary>
    public void LoadScenePreview(string path)
    {
        var project = _projectService.Load(path);
        var points = LedExporter.ResolveMapPorts(project.Map)
            .SelectMany(p => p.Positions).ToList();
        ScenePreview = points;
        ScenePreviewDiameter = project.Settings.PixelDiameter;

        float w = 0, h = 0;
        if (points.Count > 0)
        {
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            foreach (var p in points)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
            w = maxX - minX;
            h = maxY - minY;
        }
        var types = project.Map.Ports.Select(p => p.LedType).Distinct()
            .Select(LedTypeNames.Display).ToArray();
        CurrentMapInfo = new MapInfo(project.Map.PixelCount, project.Map.Ports.Count,
            w, h, types.Length == 0 ? "(chưa có)" : string.Join(", ", types));
        LoadSceneBackground(project, path); // hình nền của bản đồ

        ScenePreviewChanged?.Invoke();
    }

    // ===== Hình nền bản đồ (read-only, lấy từ .json đã mở) =====
    /// <summary>Hình nền của bản đồ đang preview (null nếu không có).</summary>
    public BackgroundImage? SceneBackground { get; private set; }
    /// <summary>Độ mờ gốc của hình nền (từ .json) trước khi scene override.</summary>
    public float SceneBackgroundMapAlpha { get; private set; } = 1f;

    /// <summary>SceneBackground nếu scene này cho phép hiện map's image; null nếu đang bị ẩn.</summary>
    public BackgroundImage? VisibleSceneBackground
    {
        get { var sc = CurrentScene; return sc != null 
            ? (sc.ShowMapImage ? SceneBackground : null) 
                : SceneBackground; }
    }

    /// <summary>Dựng hình nền từ file .json đã mở.</summary>
    private void LoadSceneBackground(MapProject project, string mapPath)
    {
        SceneBackground = BackgroundImage.FromModel(project.Background, mapPath);
        SceneBackgroundMapAlpha = SceneBackground?.Alpha ?? 1f;
        ApplyEffectiveBackgroundAlpha();
    }

    /// <summary>Áp độ mờ hiệu lực của scene: scene override → map alpha.</summary>
    private void ApplyEffectiveBackgroundAlpha()
    {
        if (SceneBackground == null) return;
        int overrideAlpha = CurrentScene?.MapImageAlpha ?? -1;
        SceneBackground.Alpha = overrideAlpha >= 0
            ? Math.Clamp(overrideAlpha, 0, 100) / 100f
            : SceneBackgroundMapAlpha;
    }

    /// <summary>Gọi khi scene stack thay đổi (đổi scene / sửa MapImageAlpha / ShowMapImage).</summary>
    public void RaiseSceneBackgroundChanged()
    {
        ApplyEffectiveBackgroundAlpha();
        RenderOptionsChanged?.Invoke();
    }

    /// <summary>Nạp lại .json đã mở để cập nhật Background (hình nền) — gọi khi sửa
    /// bố trí map. Zoom/pan của preview được giữ nguyên.</summary>
    public void ReloadSceneBackground()
    {
        try
        {
            var path = CurrentScene?.MapPath;
            if (path != null && path.Length > 0 && ScenePreview != null)
                LoadSceneBackground(_projectService.Load(path), path);
            else SceneBackground = null;
        }
        catch { SceneBackground = null; }
        RenderOptionsChanged?.Invoke();
    }

    public void ClearScenePreview()
    {
        CurrentMapInfo = null;
        SceneBackground = null;
        if (ScenePreview == null) return;
        ScenePreview = null;
        ScenePreviewChanged?.Invoke();
    }

    /// <summary>World-rect ôm tất cả chấm LED của bản đồ đang mở (hoặc null).</summary>
    public RectangleF? SceneLedBounds()
    {
        var points = ScenePreview;
        if (points == null || points.Count == 0) return null;
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        foreach (var p in points)
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        float r = ScenePreviewDiameter;
        return RectangleF.FromLTRB(minX - r, minY - r, maxX + r, maxY + r);
    }

    /// <summary>Đặt vùng giới hạn layer đang chọn = hình chữ nhật ôm toàn bộ bản đồ
    /// (Fit). False nếu không có layer/map.</summary>
    public bool FitSelectedLayerToLeds()
    {
        var layers = EffectLayers;
        int li = SelectedEffectLayer;
        if (li < 0 || li >= layers.Count) return false;
        var b = SceneLedBounds();
        if (b == null || b.Value.Width <= 0 || b.Value.Height <= 0) return false;
        layers[li].Bounds = b.Value;
        RaiseEffectLayersChanged();
        return true;
    }

    /// <summary>Các cảnh của phiên editor.</summary>
    public List<Scene> Scenes { get; } = new();

    /// <summary>Index cảnh đang chọn.</summary>
    public int CurrentSceneIndex { get; private set; } = -1; // -1 = chưa chọn scene nào

    /// <summary>Scene đang chọn (hoặc null nếu chưa có cảnh nào).</summary>
    public Scene? CurrentScene =>
        CurrentSceneIndex is >= 0 and var i && i < Scenes.Count ? Scenes[i] : null;

    private static readonly List<EffectLayer> s_emptyLayers = new();
    /// <summary>Layer hiệu ứng của cảnh đang chọn (rỗng nếu chưa chọn cảnh).</summary>
    public List<EffectLayer> EffectLayers => CurrentScene?.Layers ?? s_emptyLayers;

    // đồng bộ panel Layer properties.
    public int SelectedEffectLayer
    {
        get => CurrentScene?.SelectedLayer ?? -1;
        set
        {
            var s = CurrentScene; if (s == null || s.SelectedLayer == value) return;
            s.SelectedLayer = value;
            EffectLayerSelectionChanged?.Invoke(value);
        }
    }

    /// <summary>Chuyển sang cảnh theo index (-1 = chưa chọn scene nào).
    /// Mỗi cảnh lưu map riêng, nạp preview LED tương ứng.</summary>
    public void SwitchScene(int index)
    {
        if (index < -1 || index >= Scenes.Count) index = -1;
        CurrentSceneIndex = index;
        var path = CurrentScene?.MapPath;
        if (path != null && path.Length > 0)
        {
            try { LoadScenePreview(path); }
            catch { ClearScenePreview(); }
        }
        else ClearScenePreview();
        // đóng chế độ chọn LED của clip / layer cũ — đã chuyển sang cảnh khác
        EndLedPick();
        EndLayerLedPick();
        VideoStreamCache.DisposeAll();
        SceneChanged?.Invoke();
        EffectLayersChanged?.Invoke();
        EffectLayerSelectionChanged?.Invoke(SelectedEffectLayer);
    }

    /// <summary>Đặt scene hiện tại (khôi phục trạng thái đã lưu) mà KHÔNG nạp
    /// map / xoá preview (khác <see cref="SwitchScene"/>).</summary>
    public void InitCurrentScene(int index)
    {
        if (index < -1 || index >= Scenes.Count) index = -1;
        CurrentSceneIndex = index;
    }

    public event Action? SceneChanged;

    public event Action? SceneMetaChanged;
    public void RaiseSceneMetaChanged() => SceneMetaChanged?.Invoke();

    public event Action? EffectLayersChanged;
    public event Action<int>? EffectLayerSelectionChanged;
    public void RaiseEffectLayersChanged() => EffectLayersChanged?.Invoke();

    // ===== Tạo hiệu ứng từ Media / thư viện hiệu ứng =====
    public event Action<string>? EffectRequested;
    public void RequestEffect(string mediaPath) => EffectRequested?.Invoke(mediaPath);

    public event Action<MagicFxKind, string>? MagicEffectRequested;
    public void RequestMagicEffect(MagicFxKind kind, string name) => MagicEffectRequested?.Invoke(kind, name);

    // ===== export dialog + record to file / export từ panel export =====

    public volatile bool LiveCaptureEnabled;

    private volatile byte[]? _liveLedFrame;
    /// <summary>Snapshot LED mới nhất (một frame đã render) để panel export đọc.</summary>
    public byte[]? LiveLedFrame
    {
        get => _liveLedFrame;
        set => _liveLedFrame = value;
    }

    /// <summary>Capture LED nguồn của toàn bộ script clip, render theo range/step.</summary>
    public Func<IReadOnlyList<Vector2>, IReadOnlyList<EffectLayer>, int, int, byte[][], bool>?
        CaptureLedFramesChunk { get; set; }

    public event Action<EffectClip>? EffectClipSelected;
    public void SelectEffectClip(EffectClip clip) => EffectClipSelected?.Invoke(clip);

    // ===== Layer properties =====
    /// <summary>Yêu cầu hiện panel "Layer properties" — phát từ timeline,
    /// xử lý ở MapEditor. Nhận tham số luôn (không dựa vào SelectedEffectLayer).</summary>
    public event Action<EffectLayer>? LayerPropertiesRequested;
    public void ShowLayerProperties(EffectLayer layer) => LayerPropertiesRequested?.Invoke(layer);

    // ===== Phát/dừng preview =====
    public event Action? PlaybackToggleRequested;
    public void TogglePlayback() => PlaybackToggleRequested?.Invoke();

    // ===== Scene properties =====
    /// <summary>Yêu cầu hiện panel properties cho một cảnh.</summary>
    public event Action<Scene?>? ScenePropertiesRequested;
    public void ShowSceneProperties(Scene? scene) => ScenePropertiesRequested?.Invoke(scene);

    /// <summary>Đổi tuỳ chọn render (lưới / tô liền / khử răng) hoặc hình nền của scene.</summary>
    public event Action? RenderOptionsChanged;
    public void RaiseRenderOptionsChanged() => RenderOptionsChanged?.Invoke();

    // ===== Chọn LED cho hiệu ứng border (fx_border) =====
    // Khi chế độ này bật: click/kéo chấm LED ở preview ViewMap cũng viết
    // "leds" vào tham số (BorderLedFx.FormatLeds). Giữ thứ tự.

    /// <summary>Clip đang ở chế độ chọn LED (null = tắt).</summary>
    public EffectClip? LedPickClip { get; private set; }

    public bool LedPickActive => LedPickClip != null;
    private readonly List<int> _ledPick = new();
    /// <summary>Chỉ số LED hiện có trong chế độ chọn (theo thứ tự chọn).</summary>
    public IReadOnlyList<int> LedPickSelection => _ledPick;

    public event Action? LedPickModeChanged;
    public event Action? LedPickSelectionChanged;

    /// <summary>Bắt đầu chế độ chọn LED cho <paramref name="clip"/> — nạp
    /// danh sách đã lưu (FxParams["leds"]).</summary>
    public void BeginLedPick(EffectClip clip)
    {
        EndLayerLedPick(); // hai chế độ chọn LED loại trừ nhau
        LedPickClip = clip;
        _ledPick.Clear();
        _ledPick.AddRange(BorderLedFx.StoredLeds(clip.FxParams));
        LedPickModeChanged?.Invoke();
    }

    public void EndLedPick()
    {
        if (LedPickClip != null)
        {
            LedPickClip.FxParams[BorderLedFx.LedsKey] = BorderLedFx.FormatLeds(_ledPick);
            LedPickClip = null;
            LedPickModeChanged?.Invoke();
            RefreshPlayback(); // cập nhật preview theo tham số mới
        }
    }

    /// <summary>Thêm LED vào cuối danh sách (bỏ qua nếu đã có/chỉ số âm).</summary>
    public void LedPickAdd(int index)
    {
        if (!LedPickActive || index < 0 || _ledPick.Contains(index)) return;
        _ledPick.Add(index);
        LedPickSelectionChanged?.Invoke();
    }

    public void LedPickClear()
    {
        if (!LedPickActive || _ledPick.Count == 0) return;
        _ledPick.Clear();
        LedPickSelectionChanged?.Invoke();
    }

    /// <summary>Đảo thứ tự danh sách (hướng chạy vòng quanh khung ngược lại).</summary>
    public void LedPickReverse()
    {
        if (!LedPickActive || _ledPick.Count < 2) return;
        _ledPick.Reverse();
        LedPickSelectionChanged?.Invoke();
    }

    /// <summary>Bỏ một LED khỏi danh sách (bỏ qua nếu không có).</summary>
    public void LedPickRemove(int index)
    {
        if (!LedPickActive) return;
        if (_ledPick.Remove(index)) LedPickSelectionChanged?.Invoke();
    }

    // ===== Chọn LED theo layer (layer-level) =====
    // Mỗi layer có thể giới hạn hiệu ứng của nó trên một tập LED. Mask được
    // đặt trên EffectLayer (chia sẻ qua mọi clip cùng layer); phần đang soạn
    // là trạng thái TẠM, chỉ commit vào layer.LedMask khi kết thúc chế độ.

    /// <summary>Layer đang chọn LED (null = không ở chế độ này).</summary>
    public EffectLayer? LayerLedPickLayer => _layerLedPickLayer;

    public bool LayerLedPickActive => _layerLedPickLayer != null;
    private EffectLayer? _layerLedPickLayer;
    private bool[] _layerLedPickMask = Array.Empty<bool>();
    /// <summary>Mask đang soạn (mỗi phần tử 1 LED, theo thứ tự map).</summary>
    public IReadOnlyList<bool> LayerLedPickMask => _layerLedPickMask;

    /// <summary>Bản chụp mask lúc bắt đầu kéo (null = không kéo).</summary>
    private bool[]? _layerLedPickInitialMask;

    public int LayerLedPickCount
    {
        get
        {
            int c = 0;
            foreach (var b in _layerLedPickMask) if (b) c++;
            return c;
        }
    }

    public event Action? LayerLedPickModeChanged;
    public event Action? LayerLedPickSelectionChanged;

    /// <summary>Bắt đầu chọn LED cho <paramref name="layer"/> (mọi clip dùng layer
    /// này): nạp LED đang được chọn. Phải có map đang mở (biết LED).
    /// Gọi lại với cùng layer thì tắt chế độ.</summary>
    public bool BeginLayerLedPick(EffectLayer layer)
    {
        int n = ScenePreview?.Count ?? 0;
        if (n == 0) return false;
        if (LedPickActive) EndLedPick(); // loại trừ với chọn LED cũ
        if (LayerLedPickActive)
        {
            bool wasSame = ReferenceEquals(_layerLedPickLayer, layer);
            EndLayerLedPick(); // đang chọn layer khác
            if (wasSame) return true; // toggle tắt
        }
        _layerLedPickMask = new bool[n];
        for (int i = 0; i < n; i++) _layerLedPickMask[i] = layer.LedSelected(i);
        _layerLedPickInitialMask = null;
        _layerLedPickLayer = layer;
        LayerLedPickModeChanged?.Invoke();
        return true;
    }

    /// <summary>Kết thúc chế độ: commit mask vào layer (tương tự <see cref="EndLedPick"/>).
    /// Nếu mọi LED được chọn, mask thành "không giới hạn" (null).</summary>
    public void EndLayerLedPick()
    {
        var layer = _layerLedPickLayer;
        if (layer == null) return;
        bool all = true;
        foreach (var b in _layerLedPickMask) { if (!b) { all = false; break; } }
        layer.LedMask = all ? null : (bool[])_layerLedPickMask.Clone();
        _layerLedPickLayer = null;
        _layerLedPickMask = Array.Empty<bool>();
        _layerLedPickInitialMask = null;
        LayerLedPickModeChanged?.Invoke();
        RefreshPlayback(); // cập nhật preview theo mask mới
    }

    /// <summary>Bật/tắt 1 LED cho layer đang chỉnh (no-op nếu không ở chế độ).</summary>
    public void LayerLedPickSet(int index, bool selected)
    {
        if (!LayerLedPickActive || index < 0 || index >= _layerLedPickMask.Length) return;
        if (_layerLedPickMask[index] == selected) return;
        _layerLedPickMask[index] = selected;
        LayerLedPickSelectionChanged?.Invoke();
    }

    /// <summary>Bắt đầu kéo chọn theo vùng — chụp bản gốc mask
    /// để <see cref="LayerLedPickPreviewBox"/> luôn áp lên bản gốc.</summary>
    public void LayerLedPickBeginDrag()
    {
        if (!LayerLedPickActive) return;
        _layerLedPickInitialMask = (bool[])_layerLedPickMask.Clone();
    }

    /// <summary>Khôi phục mask về bản chụp lúc bắt đầu kéo rồi đặt
    /// <paramref name="indices"/> = <paramref name="selected"/>.</summary>
    public void LayerLedPickPreviewBox(IReadOnlyList<int> indices, bool selected)
    {
        if (!LayerLedPickActive || _layerLedPickInitialMask == null) return;
        bool any = false;
        // reset về đúng bản gốc trước khi áp vùng mới
        for (int n = Math.Min(_layerLedPickInitialMask.Length, _layerLedPickMask.Length), i = 0;
             i < n; i++)
        {
            if (_layerLedPickMask[i] != _layerLedPickInitialMask[i])
            {
                _layerLedPickMask[i] = _layerLedPickInitialMask[i];
                any = true;
            }
        }
        foreach (int i in indices)
        {
            if ((uint)i >= (uint)_layerLedPickMask.Length) continue;
            if (_layerLedPickMask[i] != selected)
            {
                _layerLedPickMask[i] = selected;
                any = true;
            }
        }
        if (any) LayerLedPickSelectionChanged?.Invoke();
    }

    /// <summary>Kết thúc kéo chọn theo vùng.</summary>
    public void LayerLedPickEndDrag()
    {
        _layerLedPickInitialMask = null;
    }

    /// <summary>Set cụm LED (box paint/erase của editor) cho layer đang chỉnh.</summary>
    public void LayerLedPickSetRange(IEnumerable<int> indices, bool selected)
    {
        if (!LayerLedPickActive) return;
        bool any = false;
        foreach (int i in indices)
        {
            if ((uint)i >= (uint)_layerLedPickMask.Length) continue;
            if (_layerLedPickMask[i] != selected)
            {
                _layerLedPickMask[i] = selected;
                any = true;
            }
        }
        if (any) LayerLedPickSelectionChanged?.Invoke();
    }

    /// <summary>Chọn (toàn bộ) / bỏ chọn (none) mọi LED cho layer đang chỉnh.</summary>
    public void LayerLedPickSetAll(bool selected)
    {
        if (!LayerLedPickActive) return;
        bool any = false;
        for (int i = 0; i < _layerLedPickMask.Length; i++)
        {
            if (_layerLedPickMask[i] != selected)
            {
                _layerLedPickMask[i] = selected;
                any = true;
            }
        }
        if (any) LayerLedPickSelectionChanged?.Invoke();
    }

    /// <summary>Frame hiện tại của playhead.</summary>
    public double PlayheadFrame { get; private set; }

    private volatile int _playbackVersion;
    /// <summary>Tăng mỗi lần playhead đổi hoặc cần render lại.</summary>
    public int PlaybackVersion => _playbackVersion;

    public event Action<double>? PlayheadChanged;

    public void SetPlayhead(double frame)
    {
        PlayheadFrame = frame;
        _playbackVersion++;
        PlayheadChanged?.Invoke(frame);
    }

    public void RefreshPlayback()
    {
        _playbackVersion++;
        PlayheadChanged?.Invoke(PlayheadFrame);
    }

    /// <summary>Preview controller dùng chung của phiên.</summary>
    public PreviewPlayer Preview { get; } = new();

    /// <summary>Flag Play/Pause dùng chung giữa các panel.</summary>
    public volatile bool IsPlaying = true;

    /// <summary>Tóm tắt bản đồ đang mở.</summary>
    public readonly record struct MapInfo(int LedCount, int PortCount, float Width, float Height, string LedTypes);
}
