/*
 * Renders an editable timeline: each layer is a row with a name column, and each clip is a block
 * placed by its Start and Length in frames. Mouse presses on the ruler move the playhead, and
 * presses on clips start move or edge-resize drags that write directly into the clip objects. On
 * release, a clip that overlaps another is rolled back to its remembered layer, start and length.
 * A WinForms timer advances playback one frame per tick. Edits change the list passed to SetLayers
 * in place and are reported through events such as LayersChanged and ClipSelected.
 */
using System.Drawing.Drawing2D;
using SeldaFen.App.Forms;
using SeldaFen.App.Services;

namespace SeldaFen.App.Controls;

/// <summary>
/// Timeline của hoạt cảnh: mỗi layer hiệu ứng một hàng (cột tên bên trái), các clip là khối theo frame.
/// Thước trên cùng đặt/kéo playhead; khi phát, playhead chạy theo nhịp frame của cấu hình xuất.
/// Kéo clip dọc thời gian và sang layer khác, kéo hai mép để đổi độ dài, bắt dính mép clip khác
/// (<see cref="SnapEnabled"/>); Ctrl+lăn chuột để phóng to/thu nhỏ.
/// </summary>
public sealed class TimelineView : Control
{
    /// <summary>
    /// Layout sizes in dp, converted through Dp: the name column width, ruler height, row height,
    /// grab width of a clip edge and snap distance.
    /// </summary>
    private const int HeaderDp = 110, RulerDp = 22, RowDp = 28, EdgeDp = 5, SnapDp = 8;
    /// <summary>Độ dài mặc định (frame) của clip mới khi không biết độ dài file.</summary>
    public const int DefaultClipLength = 120;

    /// <summary>
    /// The current mouse gesture. It is set in OnMouseDown and cleared in OnMouseUp or when Locked
    /// is set.
    /// </summary>
    private enum Drag { None, Scrub, Move, ResizeLeft, ResizeRight }

    /// <summary>
    /// The playback clock: its Enabled state is IsPlaying, and each Tick advances one frame through
    /// Step.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new();
    /// <summary>
    /// Holds the caller's list from SetLayers, which add, remove, reorder and drag operations edit
    /// in place.
    /// </summary>
    private List<EffectLayer> layers = new();
    private EffectClip? selectedClip;
    /// <summary>
    /// currentFrame is the playhead, scrollFrame is the frame at the left edge of the clip area,
    /// and pxPerFrame is the zoom, which Ctrl+wheel keeps between 0.05 and 40.
    /// </summary>
    private double currentFrame, scrollFrame, pxPerFrame = 4;
    /// <summary>
    /// scrollY is the vertical pixel offset of the rows; selectedLayer is -1 when no layer is
    /// selected.
    /// </summary>
    private int scrollY, selectedLayer = -1;
    private bool locked;
    private EffectLayer? pickingLayer;

    // trạng thái kéo
    private Drag drag;
    /// <summary>
    /// Mouse position at button down, used for the 3 px threshold before a drag counts as a move.
    /// </summary>
    private Point dragFrom;
    private bool dragMoved;
    /// <summary>
    /// grabOffset is how many frames into the clip the mouse grabbed it, so a move keeps that point
    /// under the cursor. origStart, origLength and origLayer let OnMouseUp put the clip back if it
    /// ends up overlapping another.
    /// </summary>
    private double grabOffset, origStart, origLength;
    private EffectLayer? origLayer;

    public event Action<double>? FrameChanged;
    public event Action? ZoomChanged;
    public event Action? PlayStateChanged;
    public event Action? LayersChanged;
    public event Action<EffectClip>? ClipSelected;
    public event Action<int>? LayerSelected;
    public event Action<EffectLayer>? LayerClicked;
    public event Action<EffectLayer>? LayerTitleDoubleClicked;

    public TimelineView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        BackColor = Color.FromArgb(30, 30, 32);
        ForeColor = Color.Gainsboro;
        // Each timer tick advances playback by one frame.
        timer.Tick += (_, _) => Step();
    }

    public bool SnapEnabled { get; set; } = true;
    /// <summary>Khi phát: lặp trong clip đang chọn thay vì cả hoạt cảnh.</summary>
    public bool RepeatSelected { get; set; }
    public bool IsPlaying => timer.Enabled;
    /// <summary>Vùng mặc định của layer mới (null = vùng mặc định của <see cref="EffectLayer"/>).</summary>
    public Func<RectangleF?>? DefaultLayerBounds { get; set; }

    /// <summary>Frame cuối của hoạt cảnh (điểm kết thúc muộn nhất của các clip).</summary>
    public double MaxFrame => layers.SelectMany(l => l.Clips).Select(c => c.End).DefaultIfEmpty(0).Max();

    public double CurrentFrame
    {
        get => currentFrame;
        set
        {
            // Negative frames are clamped to 0. An unchanged value returns early, so FrameChanged
            // fires only on real changes.
            value = Math.Max(0, value);
            if (value == currentFrame) return;
            currentFrame = value;
            Invalidate();
            FrameChanged?.Invoke(value);
        }
    }

    public int SelectedLayerIndex
    {
        get => selectedLayer;
        set { selectedLayer = value; Invalidate(); }
    }

    /// <summary>Layer đang chọn LED (được đánh dấu trên cột tên).</summary>
    public EffectLayer? PickingLayer
    {
        get => pickingLayer;
        set { pickingLayer = value; Invalidate(); }
    }

    /// <summary>Khoá khi đang chọn LED: dừng phát, không sửa được (chỉ còn nhấp đúp tên layer).</summary>
    public bool Locked
    {
        get => locked;
        set
        {
            locked = value;
            // Locking cancels any drag in progress and stops playback.
            if (value) { drag = Drag.None; Pause(); }
            Invalidate();
        }
    }

    public void Play()
    {
        if (locked || IsPlaying) return;
        // The tick interval is derived from the export delay and speed settings and is kept at 1
        // ms or more.
        timer.Interval = Math.Max(1, frmExportSettings.EffectiveDelayMs(AppSettings.ExportDelayMs, AppSettings.ExportSpeed));
        timer.Start();
        PlayStateChanged?.Invoke();
    }

    public void Pause()
    {
        if (!IsPlaying) return;
        timer.Stop();
        PlayStateChanged?.Invoke();
    }

    /// <summary>Một nhịp phát: tiến 1 frame, hết thì quay về đầu (hoặc đầu clip đang chọn khi lặp clip).</summary>
    private void Step()
    {
        // Floor snaps a fractional playhead to a whole frame before stepping; for example, 41.6
        // becomes 42.
        double next = Math.Floor(currentFrame) + 1;
        // Looping inside the selected clip applies only while that clip still belongs to a layer.
        var rep = RepeatSelected && selectedClip != null && LayerOf(selectedClip) != null ? selectedClip : null;
        // Outside the clip or at its end, the playhead jumps to the clip's Start; for example, a
        // clip at 100 with length 20 plays 100 to 119, then returns to 100. Without looping,
        // reaching MaxFrame wraps to 0, so with no clips the playhead stays at 0.
        if (rep != null) { if (next < rep.Start || next >= rep.End) next = rep.Start; }
        else if (next >= MaxFrame) next = 0;
        CurrentFrame = next;
        int x = FrameToX(next);
        // If the playhead leaves the visible clip area, the view scrolls so the playhead sits 20
        // dp right of the name column.
        if (x > Width - Dp(20) || x < HeaderW) { scrollFrame = Math.Max(0, next - Dp(20) / pxPerFrame); Invalidate(); }
    }

    public void SetLayers(List<EffectLayer> list)
    {
        // Stores the reference, so later edits change the caller's list.
        layers = list;
        // The selected clip and vertical scroll are reset because the old clip may not be in the
        // new list; selectedLayer is left unchanged.
        selectedClip = null;
        scrollY = 0;
        Invalidate();
    }

    public void ClearClipSelectionVisual()
    {
        selectedClip = null;
        Invalidate();
    }

    // ===== Layer =====

    public void AddLayer()
    {
        // Takes the first free name from Count+1 upward. For example, with "Layer 1" and "Layer
        // 3", n starts at 3, finds that name taken and uses "Layer 4".
        int n = layers.Count + 1;
        while (layers.Any(l => l.Name == $"Layer {n}")) n++;
        var layer = new EffectLayer { Name = $"Layer {n}" };
        // Only a non-null result from DefaultLayerBounds replaces the layer's own default bounds.
        if (DefaultLayerBounds?.Invoke() is RectangleF b) layer.Bounds = b;
        layers.Add(layer);
        SelectLayer(layers.Count - 1);
        LayersChanged?.Invoke();
    }

    public void RemoveSelectedLayer()
    {
        if (selectedLayer < 0 || selectedLayer >= layers.Count) return;
        // Drops the clip selection if that clip lives on the layer being removed.
        if (selectedClip != null && layers[selectedLayer].Clips.Contains(selectedClip)) selectedClip = null;
        layers.RemoveAt(selectedLayer);
        // Keeps the same index, so the next layer moves into the selection. Removing the last
        // layer selects the new last one, and an empty list gives -1.
        SelectLayer(Math.Min(selectedLayer, layers.Count - 1));
        LayersChanged?.Invoke();
    }

    /// <summary>Đổi chỗ layer đang chọn với layer kề (-1 = lên trên, +1 = xuống dưới).</summary>
    public void MoveSelectedLayer(int delta)
    {
        // Index of the neighbour to swap with. An invalid selection or an out-of-range target
        // makes the call a no-op.
        int to = selectedLayer + delta;
        if (selectedLayer < 0 || selectedLayer >= layers.Count || to < 0 || to >= layers.Count) return;
        (layers[selectedLayer], layers[to]) = (layers[to], layers[selectedLayer]);
        SelectLayer(to);
        LayersChanged?.Invoke();
    }

    private void SelectLayer(int index)
    {
        selectedLayer = index;
        Invalidate();
        // LayerSelected is raised even when the index is unchanged or -1.
        LayerSelected?.Invoke(index);
    }

    // ===== Clip =====

    /// <summary>Thêm clip media (file ảnh/GIF/video/efx; rỗng = chọn file sau) dài bằng file vào layer đang chọn, tại playhead.</summary>
    public bool AddEffectToSelectedLayer(string path)
    {
        if (selectedLayer < 0 || selectedLayer >= layers.Count) return false;
        // An empty path gives the name "Media", an empty SourcePath and the default length.
        var clip = new EffectClip
        {
            Name = string.IsNullOrEmpty(path) ? "Media" : Path.GetFileNameWithoutExtension(path),
            SourcePath = path ?? "",
            Type = EffectType.Media,
            Length = MediaLength(path),
        };
        InsertClip(layers[selectedLayer], clip);
        return true;
    }

    /// <summary>Thêm clip Magic FX <paramref name="kind"/> vào layer đang chọn, tại playhead.</summary>
    public bool AddMagicEffectToSelectedLayer(MagicFxKind kind, string name)
    {
        if (selectedLayer < 0 || selectedLayer >= layers.Count) return false;
        InsertClip(layers[selectedLayer], new EffectClip { Name = name, Type = EffectType.MagicFx, FxKind = kind, Length = DefaultClipLength });
        return true;
    }

    private static double MediaLength(string path)
    {
        if (string.IsNullOrEmpty(path)) return DefaultClipLength;
        // Uses the decoder's frame count first. A video reporting 0 frames is opened to read its
        // count, and a count of 0 or 1 falls back to DefaultClipLength.
        long n = EffectDecoder.FrameCount(path);
        if (n == 0 && EffectDecoder.IsVideoFile(path))
            using (var d = VideoFrameDecoder.TryOpen(path)) n = d?.FrameCount ?? 0;
        return n > 1 ? n : DefaultClipLength; // ảnh tĩnh: độ dài mặc định
    }

    /// <summary>Đặt clip vào chỗ trống đầu tiên từ playhead trở đi, chọn nó.</summary>
    private void InsertClip(EffectLayer layer, EffectClip clip)
    {
        // The playhead is rounded to a whole frame, then pushed right past any clip it would
        // collide with.
        clip.Start = FreeStart(layer, Math.Round(currentFrame), clip.Length, null);
        layer.Clips.Add(clip);
        SelectClip(clip);
        LayersChanged?.Invoke();
    }

    private static double FreeStart(EffectLayer layer, double start, double length, EffectClip? except)
    {
        // Repeats until a full pass moves nothing, because jumping past one clip's end can land
        // inside another. For example, with clips 0–50 and 50–80, a start of 10 and length 20
        // moves to 50, then to 80.
        for (bool moved = true; moved;)
        {
            moved = false;
            foreach (var c in layer.Clips)
                if (c != except && start < c.End && c.Start < start + length) { start = c.End; moved = true; }
        }
        return start;
    }

    /// <summary>
    /// Intervals are half-open, so clips that only touch end to start do not count as overlapping.
    /// </summary>
    private static bool Overlaps(EffectLayer layer, EffectClip clip) =>
        layer.Clips.Any(c => c != clip && clip.Start < c.End && c.Start < clip.End);

    private void SelectClip(EffectClip clip)
    {
        selectedClip = clip;
        var layer = LayerOf(clip);
        // Selecting a clip also selects its layer, but raises LayerSelected only when the layer
        // actually changes.
        if (layer != null && layers.IndexOf(layer) != selectedLayer) SelectLayer(layers.IndexOf(layer));
        Invalidate();
        ClipSelected?.Invoke(clip);
    }

    /// <summary>
    /// Searches all layers and returns null once the clip has been removed from every layer.
    /// </summary>
    private EffectLayer? LayerOf(EffectClip clip) => layers.FirstOrDefault(l => l.Clips.Contains(clip));

    /// <summary>Dồn các clip sang trái, sát nhau từ frame 0 (layer đang chọn; không chọn layer nào thì mọi layer).</summary>
    public void CloseGaps()
    {
        // With a valid selected layer only that layer is packed; otherwise every layer is packed.
        var targets = selectedLayer >= 0 && selectedLayer < layers.Count ? new[] { layers[selectedLayer] } : layers.ToArray();
        foreach (var layer in targets)
        {
            double t = 0;
            // Clips are ordered by Start, then laid back to back from frame 0. For example, clips
            // at 10 (length 5) and 40 (length 20) become 0–5 and 5–25.
            foreach (var c in layer.Clips.OrderBy(c => c.Start).ToList()) { c.Start = t; t = c.End; }
            layer.Clips.Sort((a, b) => a.Start.CompareTo(b.Start));
        }
        Invalidate();
        LayersChanged?.Invoke();
    }

    // ===== Hình học =====

    private int Dp(int v) => Dpi.Dp(this, v);
    private int HeaderW => Dp(HeaderDp);
    private int RulerH => Dp(RulerDp);
    private int RowH => Dp(RowDp);

    /// <summary>
    /// For example, with HeaderW 110, scrollFrame 10 and 4 px per frame, frame 25 maps to x = 110 +
    /// 60 = 170. XToFrame is the inverse without rounding.
    /// </summary>
    private int FrameToX(double frame) => HeaderW + (int)Math.Round((frame - scrollFrame) * pxPerFrame);
    private double XToFrame(int x) => scrollFrame + (x - HeaderW) / pxPerFrame;
    /// <summary>
    /// Rows start below the ruler and shift up by scrollY.
    /// </summary>
    private int RowTop(int row) => RulerH + row * RowH - scrollY;

    private int RowAt(int y)
    {
        if (y < RulerH) return -1;
        // Returns -1 above the ruler and below the last row.
        int r = (y - RulerH + scrollY) / RowH;
        return r < layers.Count ? r : -1;
    }

    private Rectangle ClipRect(int row, EffectClip c)
    {
        int x0 = FrameToX(c.Start), x1 = FrameToX(c.End);
        // A clip is at least 4 dp wide so very short clips can still be hit, and it has a 3 dp
        // margin above and below inside its row.
        return new Rectangle(x0, RowTop(row) + Dp(3), Math.Max(Dp(4), x1 - x0), RowH - Dp(6));
    }

    // ===== Chuột / phím =====

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes keyboard focus on any press, even while locked.
        Focus();
        if (locked || (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right)) return;
        dragFrom = e.Location;
        dragMoved = false;
        // In the ruler right of the name column, only the left button starts scrubbing, moving the
        // playhead to the rounded frame under the mouse.
        if (e.Y < RulerH && e.X >= HeaderW)
        {
            if (e.Button != MouseButtons.Left) return;
            drag = Drag.Scrub;
            CurrentFrame = Math.Round(XToFrame(e.X));
            return;
        }
        int row = RowAt(e.Y);
        if (row < 0) return;
        var layer = layers[row];
        // Presses in the name column never hit a clip. Where clips overlap, LastOrDefault picks
        // the one drawn last, which is on top.
        var clip = e.X < HeaderW ? null : layer.Clips.LastOrDefault(c => ClipRect(row, c).Contains(e.Location));
        if (clip == null)
        {
            // Empty row space or the name column selects the layer. selectedClip is cleared
            // directly, so ClipSelected is not raised.
            selectedClip = null;
            SelectLayer(row);
            LayerClicked?.Invoke(layer);
            return;
        }
        SelectClip(clip);
        var r = ClipRect(row, clip);
        int edge = Dp(EdgeDp);
        // Within EdgeDp of either side resizes that side; otherwise the clip moves. On clips
        // narrower than two edge widths, the left edge wins.
        drag = e.X <= r.Left + edge ? Drag.ResizeLeft : e.X >= r.Right - edge ? Drag.ResizeRight : Drag.Move;
        // Captures the starting state that OnMouseUp restores if the gesture ends in an overlap.
        grabOffset = XToFrame(e.X) - clip.Start;
        origStart = clip.Start;
        origLength = clip.Length;
        origLayer = layer;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (drag == Drag.None)
        {
            // While no gesture is active, shows the resize cursor over a clip edge.
            Cursor = !locked && EdgeAt(e.Location) ? Cursors.SizeWE : Cursors.Default;
            return;
        }
        if (drag == Drag.Scrub) { CurrentFrame = Math.Round(XToFrame(e.X)); return; }
        var clip = selectedClip;
        if (clip == null) return;
        // Ignores movement under 3 px so a plain click selects without moving. Once the threshold
        // is passed, dragMoved stays true until the next press.
        if (!dragMoved && Math.Abs(e.X - dragFrom.X) < 3 && Math.Abs(e.Y - dragFrom.Y) < 3) return;
        dragMoved = true;
        double f = XToFrame(e.X);
        if (drag == Drag.Move)
        {
            // Keeps the grabbed point under the cursor and clamps the start to frame 0.
            double start = Math.Max(0, Math.Round(f - grabOffset));
            if (SnapEnabled)
            {
                // a and b are how far snapping would shift the start and end edges, where 0 means
                // no shift. The smaller non-zero shift wins; for example, a = 3 and b = -1 moves
                // the clip 1 frame left.
                double a = SnapTo(start, clip) - start, b = SnapTo(start + clip.Length, clip) - (start + clip.Length);
                start += a == 0 ? b : b == 0 ? a : Math.Abs(a) <= Math.Abs(b) ? a : b; // mép nào bắt được thì theo mép đó
            }
            clip.Start = Math.Max(0, start);
            // Clamping y to the ruler bottom maps a drag above the rows onto the topmost visible
            // row.
            int row = RowAt(Math.Max(RulerH, e.Y));
            var cur = LayerOf(clip);
            // Dropping onto another row moves the clip object between the layers' lists
            // immediately, but overlap on the new layer is checked only on release.
            if (row >= 0 && cur != null && layers[row] != cur) // kéo sang layer khác
            {
                cur.Clips.Remove(clip);
                layers[row].Clips.Add(clip);
                selectedLayer = row;
            }
        }
        else
        {
            // Resizing rounds the mouse frame and optionally snaps it.
            double edgeF = Math.Round(f);
            if (SnapEnabled) edgeF = SnapTo(edgeF, clip);
            // Right edge: Start 100 with the edge at 130 gives Length 30, and an edge at or before
            // Start gives Length 1.
            if (drag == Drag.ResizeRight) clip.Length = Math.Max(1, edgeF - clip.Start);
            else
            {
                // The left edge keeps End fixed; Start is held between 0 and End - 1, so the
                // length stays at least 1.
                double end = clip.End;
                clip.Start = Math.Max(0, Math.Min(edgeF, end - 1));
                clip.Length = end - clip.Start;
            }
        }
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // drag is reset before any early return, so the next press starts clean.
        var d = drag;
        drag = Drag.None;
        // Only a real move or resize of a still-selected clip is validated; scrubs and plain
        // clicks stop here.
        if (d is Drag.None or Drag.Scrub || !dragMoved || selectedClip is not { } clip) return;
        var layer = LayerOf(clip);
        // Any overlap on the landing layer undoes the whole gesture, returning the clip to
        // origLayer with its old start and length.
        if (layer != null && Overlaps(layer, clip)) // chồng lên clip khác: trả về chỗ cũ
        {
            layer.Clips.Remove(clip);
            origLayer!.Clips.Add(clip);
            clip.Start = origStart;
            clip.Length = origLength;
            if (layers.IndexOf(origLayer) != selectedLayer) SelectLayer(layers.IndexOf(origLayer));
        }
        else if (layers.IndexOf(layer!) is var i && i != layers.IndexOf(origLayer!)) LayerSelected?.Invoke(i);
        // LayersChanged and ClipSelected fire after every moved gesture, whether it was kept or
        // rolled back.
        Invalidate();
        LayersChanged?.Invoke();
        ClipSelected?.Invoke(clip);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        int row = RowAt(e.Y);
        // OnMouseDoubleClick has no lock check, so a double-click on a layer's name works while
        // Locked.
        if (e.Button == MouseButtons.Left && e.X < HeaderW && row >= 0) LayerTitleDoubleClicked?.Invoke(layers[row]);
    }

    private bool EdgeAt(Point p)
    {
        int row = RowAt(p.Y);
        if (row < 0 || p.X < HeaderW) return false;
        int edge = Dp(EdgeDp);
        // Uses the same edge width as OnMouseDown, so the cursor matches what a press would do.
        return layers[row].Clips.Any(c => ClipRect(row, c) is var r && r.Top <= p.Y && p.Y < r.Bottom
            && (Math.Abs(p.X - r.Left) <= edge || Math.Abs(p.X - r.Right) <= edge));
    }

    /// <summary>Frame <paramref name="f"/> bắt dính vào mép clip khác / frame 0 / playhead gần nhất (trong vài px).</summary>
    private double SnapTo(double f, EffectClip self)
    {
        // The tolerance is SnapDp pixels converted to frames, so it covers fewer frames as zoom
        // rises; for example, 8 px at 4 px per frame is 2 frames.
        double tol = Dp(SnapDp) / pxPerFrame, best = f, bestD = tol;
        // Candidates are both edges of every other clip on all layers, frame 0 and the playhead;
        // the nearest one strictly within tolerance wins.
        var edges = layers.SelectMany(l => l.Clips).Where(c => c != self).SelectMany(c => new[] { c.Start, c.End }).Append(0).Append(currentFrame);
        foreach (var edge in edges)
            if (Math.Abs(edge - f) < bestD) { bestD = Math.Abs(edge - f); best = edge; }
        return best;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // The frame under the cursor is read before the zoom changes, then scrollFrame is
            // solved so that frame stays at the same x. Each notch scales the zoom by 1.25 or 0.8.
            double at = XToFrame(e.X);
            pxPerFrame = Math.Clamp(pxPerFrame * (e.Delta > 0 ? 1.25 : 0.8), 0.05, 40);
            scrollFrame = Math.Max(0, at - (e.X - HeaderW) / pxPerFrame); // giữ frame dưới chuột
            Invalidate();
            ZoomChanged?.Invoke();
            return;
        }
        // maxY is how far the rows overflow the area below the ruler, or 0 when they all fit.
        int maxY = Math.Max(0, layers.Count * RowH - (Height - RulerH));
        // A plain wheel scrolls rows, one row per 120-unit notch, when they overflow. Shift, or
        // rows that all fit, scrolls time instead by 60 dp per notch.
        if ((ModifierKeys & Keys.Shift) == 0 && maxY > 0)
            scrollY = Math.Clamp(scrollY - e.Delta * RowH / 120, 0, maxY);
        else
            scrollFrame = Math.Max(0, scrollFrame - e.Delta / 120.0 * Dp(60) / pxPerFrame);
        Invalidate();
    }

    // ===== Vẽ =====

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        int hw = HeaderW, rh = RulerH;
        using var sep = new Pen(Color.FromArgb(63, 63, 70));
        using var small = new Font(Font.FontFamily, Math.Max(6f, Font.Size - 1));
        var accent = Color.FromArgb(0, 122, 204);

        for (int i = 0; i < layers.Count; i++)
        {
            int top = RowTop(i);
            // Skips rows lying wholly above the ruler or below the bottom edge.
            if (top + RowH < rh || top > Height) continue;
            var layer = layers[i];
            // The row background and name column are clipped to the area below the ruler.
            g.SetClip(new Rectangle(0, rh, Width, Height - rh));
            using (var rowBg = new SolidBrush(i == selectedLayer ? Color.FromArgb(44, 44, 50) : Color.FromArgb(34, 34, 37))) g.FillRectangle(rowBg, 0, top, Width, RowH);
            g.DrawLine(sep, 0, top + RowH - 1, Width, top + RowH - 1);
            // cột tên
            using (var chip = new SolidBrush(LayerPalette.For(i))) g.FillRectangle(chip, Dp(4), top + Dp(6), Dp(4), RowH - Dp(12));
            // The picking layer gets a dot prefix and a cyan name; otherwise the selected layer's
            // name is white.
            bool picking = ReferenceEquals(layer, pickingLayer);
            TextRenderer.DrawText(g, picking ? "● " + layer.Name : layer.Name, Font, new Rectangle(Dp(12), top, hw - Dp(14), RowH),
                picking ? Color.FromArgb(64, 206, 240) : i == selectedLayer ? Color.White : ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            // clip
            g.SetClip(new Rectangle(hw, rh, Width - hw, Height - rh));
            foreach (var c in layer.Clips)
            {
                var r = ClipRect(i, c);
                // Skips clips lying wholly outside the visible clip area.
                if (r.Right < hw || r.Left > Width) continue;
                var col = EffectTypePalette.For(c.Type);
                // Disabled clips use their type colour at alpha 90.
                if (!c.Enabled) col = Color.FromArgb(90, col);
                using (var b = new SolidBrush(col)) g.FillRectangle(b, r);
                if (c == selectedClip) using (var p = new Pen(Color.White, 2)) g.DrawRectangle(p, r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
                TextRenderer.DrawText(g, c.Name, small, Rectangle.Inflate(r, -Dp(4), 0), Color.White,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
            g.ResetClip();
        }
        g.DrawLine(sep, hw - 1, rh, hw - 1, Height);

        // thước frame
        using (var rb = new SolidBrush(Color.FromArgb(45, 45, 48))) g.FillRectangle(rb, 0, 0, Width, rh);
        g.DrawLine(sep, 0, rh - 1, Width, rh - 1);
        // The tick step is the first value whose spacing reaches 60 dp. For example, at 4 px per
        // frame, 10 frames give only 40 px while 25 give 100, so the step is 25. If no value
        // reaches 60 dp, the step falls back to 25000.
        int step = new[] { 1, 2, 5, 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000 }.FirstOrDefault(s => s * pxPerFrame >= Dp(60));
        if (step == 0) step = 25000;
        g.SetClip(new Rectangle(hw, 0, Width - hw, rh));
        // Starts at the last multiple of step at or before scrollFrame, so labels land on round
        // frame numbers.
        for (long f = (long)(scrollFrame / step) * step; FrameToX(f) < Width; f += step)
        {
            int x = FrameToX(f);
            g.DrawLine(sep, x, rh - Dp(8), x, rh);
            TextRenderer.DrawText(g, f.ToString(), small, new Point(x + 2, Dp(2)), Color.FromArgb(160, 160, 166), TextFormatFlags.NoPadding);
        }
        // playhead
        int px = FrameToX(currentFrame);
        // The playhead line and triangle are clipped to the right of the name column.
        g.SetClip(new Rectangle(hw, 0, Width - hw, Height));
        using (var ph = new Pen(Color.FromArgb(230, 70, 70), Math.Max(1, Dp(2)))) g.DrawLine(ph, px, 0, px, Height);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var tri = new SolidBrush(Color.FromArgb(230, 70, 70)))
            g.FillPolygon(tri, new[] { new Point(px - Dp(6), 0), new Point(px + Dp(6), 0), new Point(px, Dp(8)) });
        g.ResetClip();
        // When Locked, a translucent veil darkens the clip area.
        if (locked)
            using (var veil = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillRectangle(veil, hw, rh, Width - hw, Height - rh);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is the only disposable this control creates itself.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
