using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using SeldaFen.App.Rendering;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Importers;
using SeldaFen.Core.Models;
using SeldaFen.Core.Services;
using SeldaFen.Core.Tools;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.App.ViewModels;

/// <summary>
/// Framework-agnostic editor state consumed by <c>frmMap</c> and the docked panels (<c>frmViewport</c> and others).
/// Holds the project, command manager, active tool, pointer input plumbing and rendering overlay.
/// No WinForms/OpenGL types appear here.
/// </summary>
public sealed class MapEditorViewModel : IToolContext
{
    // ------------------------------------------------------------------
    // fields
    // ------------------------------------------------------------------

    private readonly IProjectService _projectService;

    private readonly RenderOverlay _overlay = new();

    private readonly Dictionary<ToolType, ITool> _tools;
    private readonly PlacePixelsTool _pasteTool = new();
    private MapProject _project;
    private CommandManager _commands;
    private ITool _activeTool;
    private ClipboardSelection? _clipboard;
    private bool _isRightPanning;   // right-drag panning
    private bool _isMiddlePanning;  // middle-drag palm pan
    private bool _middleMoved;      // middle-drag actually moved
    private Vector2 _lastDragScreen; // last drag screen pos
    private Vector2 _middleStart;    // middle-drag start
    private const float DragThreshold = 4f;

    private static readonly HashSet<ToolType> SnapTools = new()
    {
        ToolType.DrawLine, ToolType.DrawRectangle, ToolType.DrawCircle, ToolType.RadialBurst,
        ToolType.FillRectH, ToolType.FillRectV, ToolType.RasterH, ToolType.RasterV,
        ToolType.AddPoint, ToolType.Paste
    };

    private bool _snapToGrid = false;

    public bool SnapToGrid { get => _snapToGrid; set => _snapToGrid = value; }

    public Camera2D Camera { get; } = new();

    // ------------------------------------------------------------------
    // events (subscribed by the GL view and the panels)
    // ------------------------------------------------------------------

    /// <summary>The scene changed and needs repainting.</summary>
    public event Action? RedrawRequested;

    /// <summary>Selection/tool/title/history changed – panels should refresh.</summary>
    public event Action? StateChanged;

    /// <summary>The port list changed.</summary>
    public event Action? PortsChanged;

    /// <summary>The background reference image changed (added/removed/transform/alpha).</summary>
    public event Action? BackgroundChanged;

    // ------------------------------------------------------------------
    // construction
    // ------------------------------------------------------------------

    public MapEditorViewModel(IProjectService? projectService = null)
    {
        _projectService = projectService ?? new JsonProjectService();

        _tools = new()
        {
            [ToolType.Select] = new SelectTool(),
            [ToolType.Move] = new MoveTool(),
            [ToolType.DrawLine] = new DrawLineTool(),
            [ToolType.DrawRectangle] = new DrawRectangleTool(),
            [ToolType.DrawCircle] = new DrawCircleTool(),
            [ToolType.RadialBurst] = new RadialBurstTool(),
            [ToolType.FillRectH] = new FillRectangleTool(ToolType.FillRectH, FillWiring.SnakeHorizontal, "Fill Snake H"),
            [ToolType.FillRectV] = new FillRectangleTool(ToolType.FillRectV, FillWiring.SnakeVertical, "Fill Snake V"),
            [ToolType.RasterH] = new FillRectangleTool(ToolType.RasterH, FillWiring.RasterHorizontal, "Fill Raster H"),
            [ToolType.RasterV] = new FillRectangleTool(ToolType.RasterV, FillWiring.RasterVertical, "Fill Raster V"),
            [ToolType.AddPoint] = new AddPointTool(),
            [ToolType.ConnectPorts] = new ConnectPortsTool(),
            [ToolType.SplitPort] = new SplitPortTool(),
            [ToolType.AutoWire] = new AutoWireTool(),
            [ToolType.ReversePort] = new ReversePortTool(),
            [ToolType.MirrorH] = new MirrorTool(ToolType.MirrorH, true),
            [ToolType.MirrorV] = new MirrorTool(ToolType.MirrorV, false),
            [ToolType.Paste] = _pasteTool,
        };

        _activeTool = _tools[ToolType.Select];
        _project = new MapProject();
        _commands = new CommandManager(_project.Map);
        Subscribe();
    }

    // ------------------------------------------------------------------
    // state accessors
    // ------------------------------------------------------------------

    public MapProject Project => _project;
    public PixelMap Map => _project.Map;
    public ProjectSettings Settings => _project.Settings;
    public CommandManager Commands => _commands;
    public RenderOverlay Overlay => _overlay;
    public ToolType ActiveToolType => _activeTool.Type;

    /// <summary>Window title text (without the chrome).</summary>
    public string Title => (_project.IsDirty ? "*" : "") + _project.Name + (_project.IsSavedToDisk ? "" : " (unsaved)");

    /// <summary>
    /// Id breaks ties between equal port numbers, so the list order is stable.
    /// </summary>
    public IEnumerable<PortListItem> PortItems() =>
        Map.Ports.OrderBy(static p => p.Number).ThenBy(static p => p.Id).Select(PortListItem.From);

    // ------------------------------------------------------------------
    // document lifecycle
    // ------------------------------------------------------------------

    private void Subscribe()
    {
        _commands.StateChanged += OnCommandStateChanged;
        _project.Map.Changed += OnMapChanged;
    }

    public void NewProject()
    {
        _project = new MapProject();
        // Same order as Load: new history for the new map, then subscribe.
        _commands = new CommandManager(_project.Map);
        Subscribe();
        Camera.FitTo(Bounds.Empty);
        SetLoadedBackground(null);
        OnDocumentReplaced();
    }

    public void Load(string path)
    {
        _project = _projectService.Load(path);
        // A fresh CommandManager is bound to the loaded map, so undo history never crosses
        // documents. Subscribe must follow so the handlers attach to the new map and manager.
        _commands = new CommandManager(_project.Map);
        Subscribe();
        Camera.FitTo(Map.ContentBounds());
        SetLoadedBackground(BackgroundImage.FromModel(_project.Background, path));
        OnDocumentReplaced();
    }

    public void Save(string path)
    {
        // The current background transform is copied into the model before saving, so the file
        // matches what is on screen.
        _project.Background = Background?.ToModel();
        _projectService.Save(_project, path);
        StateChanged?.Invoke();
    }

    public bool HasPath => _project.IsSavedToDisk;
    public string? CurrentPath => _project.FilePath;
    public string DefaultExtension => _projectService.Extension;

    public void SetActiveTool(ToolType type)
    {
        // Unregistered tool types leave the active tool as it is.
        if (!_tools.TryGetValue(type, out var newTool)) return;
        // The old tool is deactivated before the switch. The cursor is reset before Activate so
        // the new tool can set its own. Unknown types are ignored.
        _activeTool.Deactivate(this);
        _activeTool = newTool;
        CursorHint = ToolCursor.Arrow;
        _activeTool.Activate(this);
        StateChanged?.Invoke();
        RequestRedraw();
    }

    public void DeleteSelected()
    {
        var ids = Map.SelectedIds.ToArray();
        if (ids.Length == 0) return;
        ExecuteCommand(new DeletePixelsCommand(ids));
    }

    public void Align(AlignMode mode)
    {
        var ids = Map.SelectedIds.ToArray();
        // Aligning needs at least two pixels. Fewer is a no-op with no undo entry.
        if (ids.Length < 2) return;
        ExecuteCommand(new AlignPixelsCommand(ids, mode));
    }

    public void DeletePort(int portId)
    {
        // Unknown port ids are ignored, so no undo entry is recorded.
        if (Map.GetPort(portId) is null) return;
        ExecuteCommand(new DeletePortCommand(portId));
    }

    /// <summary>
    /// Stage the selection (relative positions + port wiring) as a paste payload.
    /// </summary>
    public void CopySelected()
    {
        // Capture in port/wiring order so the connection order survives.
        var pixels = Map.SelectedIds
            .Select(Map.GetPixel)
            .OfType<Pixel>()
            .OrderBy(static p => p.PortId == -1 ? int.MaxValue : p.PortId)
            .ThenBy(static p => p.PortId != -1 ? p.Index : p.Id)
            .ThenBy(static p => p.Id)
            .ToArray();
        if (pixels.Length == 0) return;

        // Anchor the payload on its centroid so it lands exactly under the cursor.
        var centroid = BoundsOf(pixels.Select(static p => p.Position)).Center;
        var remap = new Dictionary<int, int>();
        var copyPositions = new Vector2[pixels.Length];
        for (var itemIndex = 0; itemIndex < pixels.Length; itemIndex++)
        {
            // remap takes a map pixel Id to its slot in copyPositions. The port specs below refer
            // to pixels only by these slots.
            remap[pixels[itemIndex].Id] = itemIndex;
            copyPositions[itemIndex] = pixels[itemIndex].Position - centroid;
        }

        var selectedIds = pixels.Select(static p => p.Id).ToHashSet();
        var portSpecs = new List<PastePixelsCommand.PortSpec>();
        foreach (var port in Map.Ports.OrderBy(static p => p.Number).ThenBy(static p => p.Id))
        {
            // Keeps the port's own wiring order, minus the unselected pixels. For a port [7,3,9]
            // with 3 and 9 selected, this gives [remap[3], remap[9]].
            var indexesInSelectionOrder = port.PixelIds
                .Where(selectedIds.Contains)
                .Select(id => remap[id])
                .ToArray();
            if (indexesInSelectionOrder.Length == 0) continue;
            portSpecs.Add(new PastePixelsCommand.PortSpec(
                port.Name,
                port.Number,
                port.LedType,
                port.ColorOrder,
                indexesInSelectionOrder));
        }

        _clipboard = new ClipboardSelection([.. copyPositions], [.. portSpecs]);
    }

    /// <summary>Enter the paste tool to move/rotate a staged selection into place.</summary>
    public void PasteClipboardPreview()
    {
        if (_clipboard is not { RelativePositions.Length: > 0 } selection) return;

        // ToArray gives the paste tool and every command its own arrays, so repeated pastes share
        // nothing mutable with _clipboard.
        var relative = selection.RelativePositions.ToArray();
        var specs = selection.Ports
            .Select(static p => new PastePixelsCommand.PortSpec(p.Name, p.Number, p.LedType, p.ColorOrder, p.PixelIndexes.ToArray()))
            .ToArray();
        // The factory ignores its second argument and always builds the command from the captured
        // relative positions plus the tool's delta.
        _pasteTool.Load(relative, (delta, rel) => new PastePixelsCommand(relative, specs, delta),
            PointerButton.Left, placeAtAnchor: specs.Length > 0);
        SetActiveTool(ToolType.Paste);
        RequestRedraw();
    }

    // ------------------------------------------------------------------
    // import placement helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Import a DXF and drop it into a Paste-style ghost at the cursor (positioned on
    /// the next click), exactly like interactive paste. Returns the import result.
    /// </summary>
    public DxfImportResult BeginImportPlacement(string path)
    {
        var result = DxfImporter.CreateDefault().Import(path);
        // An empty import leaves the current tool active. The caller still gets the result, for
        // example to report the count.
        if (result.PixelCount > 0)
        {
            _pasteTool.Load(AnchorOnCentroid(result.Positions));
            SetActiveTool(ToolType.Paste);
        }
        return result;
    }

    private static IReadOnlyList<Vector2> AnchorOnCentroid(IReadOnlyList<Vector2> positions)
    {
        // The anchor is the centre of the bounding box, not the mean. For (0,0), (10,0), (2,4) the
        // centre is (5,2), giving (-5,-2), (5,-2), (-3,2).
        var centroid = BoundsOf(positions).Center;
        var relative = new Vector2[positions.Count];
        for (var i = 0; i < relative.Length; i++) relative[i] = positions[i] - centroid;
        return relative;
    }

    public void CreatePortFromSelection()
    {
        var ids = Map.SelectedIds.ToArray();
        if (ids.Length == 0) return;
        ExecuteCommand(new CreatePortCommand(NextPortName(), ids));
    }

    public void ExplodeSelectionToPorts()
    {
        var ids = Map.SelectedIds.ToArray();
        if (ids.Length == 0) return;
        ExecuteCommand(new ExplodePixelsCommand(ids));
    }

    public void GroupSelected()
    {
        var ids = Map.SelectedIds.ToArray();
        // Grouping needs at least two pixels. The group colour is picked by the current group
        // count.
        if (ids.Length < 2) return;
        ExecuteCommand(new GroupPixelsCommand(ids, PixelPalette.GroupColor(Map.Groups.Count)));
    }

    public void UngroupSelected()
    {
        // Collects each distinct group touched by the selection. Ungrouped pixels contribute
        // nothing.
        var ids = Map.SelectedIds
            .Select(Map.GetPixel)
            .OfType<Pixel>()
            .Where(static p => p.HasGroup)
            .Select(static p => p.GroupId)
            .Distinct()
            .ToArray();
        if (ids.Length == 0) return;
        ExecuteCommand(new UngroupCommand(ids));
    }

    /// <summary>Replace the selection with all pixels of <paramref name="portId"/> (used by the port list).</summary>
    public void SelectPortPixels(int portId)
    {
        var port = Map.GetPort(portId);
        if (port is null) return;
        Map.Select(port.PixelIds);
        RequestRedraw();
    }

    /// <summary>Set number, led type and color order for a port (one undo entry; also used by the port hover selector).</summary>
    public void EditPort(int portId, int newNumber, LedTypes ledType, ColorOrder colorOrder)
    {
        if (Map.GetPort(portId) is null) return;
        ExecuteCommand(new EditPortCommand(portId, newNumber, ledType, colorOrder));
    }

    public void Undo() => _commands.Undo();
    public void Redo() => _commands.Redo();

    /// <summary>The pixel under a screen point (null when none) – used by the glow hover.</summary>
    public Pixel? HitPixel(float sx, float sy) => Map.HitTest(Camera.ScreenToWorld(sx, sy), ((IToolContext)this).HitRadiusWorld);

    /// <summary>True while the Select tool is dragging/draw-displacing pixels (port hover defers).</summary>
    public bool IsMovingPixels => _activeTool is SelectTool { IsMoving: true };

    // ------------------------------------------------------------------
    // viewport / camera
    // ------------------------------------------------------------------

    public void SetViewport(int w, int h)
    {
        Camera.SetViewport(w, h);
        RequestRedraw();
    }

    public void ZoomIn() { Camera.ZoomAtScreen(Camera.ViewportWidth / 2f, Camera.ViewportHeight / 2f, 1.2f); RequestRedraw(); }
    public void ZoomOut() { Camera.ZoomAtScreen(Camera.ViewportWidth / 2f, Camera.ViewportHeight / 2f, 1.0f / 1.2f); RequestRedraw(); }

    public void FitAll() { Camera.FitTo(Map.ContentBounds()); RequestRedraw(); }

    // ------------------------------------------------------------------
    // pointer input (screen coordinates + modifiers), from frmMap / frmViewport
    // ------------------------------------------------------------------

    public void PointerDown(float sx, float sy, PointerButton button, bool shift, bool ctrl, bool alt)
    {
        // The middle button goes to the paste tool while it asks for it.
        if (button == PointerButton.Middle && ReferenceEquals(_activeTool, _pasteTool) && _pasteTool.WantsRightClick)
        {
            _activeTool.PointerDown(this, ToolPointer(sx, sy, button, shift, ctrl, alt));
            return;
        }
        if (button == PointerButton.Right)
        {
            _isRightPanning = true;                // right-drag pans
            _lastDragScreen = new Vector2(sx, sy);
            return;
        }
        if (button == PointerButton.Middle)
        {
            _isMiddlePanning = true; _middleMoved = false; _middleStart = new Vector2(sx, sy); _lastDragScreen = _middleStart;
            return;
        }
        _activeTool.PointerDown(this, ToolPointer(sx, sy, button, shift, ctrl, alt));
    }

    public void PointerMove(float sx, float sy, PointerButton button, bool shift, bool ctrl, bool alt)
    {
        if (_isRightPanning)
        {
            Camera.PanByScreen(sx - _lastDragScreen.X, sy - _lastDragScreen.Y);
            _lastDragScreen = new Vector2(sx, sy);
            RequestRedraw();
            return;
        }
        if (_isMiddlePanning)
        {
            // The pan starts only once the pointer is more than 4 screen pixels from the press
            // point, and stays on after that. _lastDragScreen still holds the start, so the first
            // pan includes the whole distance: from (100,100), (103,102) is about 3.6 and does not
            // pan, while (104,103) is 5 and pans by (4,3).
            if (!_middleMoved && Vector2.Distance(new Vector2(sx, sy), _middleStart) > DragThreshold) _middleMoved = true;   // drag threshold before panning
            if (_middleMoved)
            {
                Camera.PanByScreen(sx - _lastDragScreen.X, sy - _lastDragScreen.Y);
                _lastDragScreen = new Vector2(sx, sy);
                RequestRedraw();
            }
            return;
        }
        _activeTool.PointerMove(this, ToolPointer(sx, sy, button, shift, ctrl, alt));
    }

    public void PointerUp(float sx, float sy, PointerButton button, bool shift, bool ctrl, bool alt)
    {
        // Releasing a different button while panning is not consumed here and falls through to the
        // active tool.
        if (_isRightPanning && button == PointerButton.Right)
        {
            _isRightPanning = false;   // nothing else to finalize
            return;
        }
        if (_isMiddlePanning && button == PointerButton.Middle)
        {
            _isMiddlePanning = false;
            // A press and release with no drag acts as a click. A drag ends the pan only and keeps
            // the current tool.
            if (!_middleMoved) ReturnToSelect();   // middle-click (no drag) returns to Select
            return;
        }
        _activeTool.PointerUp(this, ToolPointer(sx, sy, button, shift, ctrl, alt));
    }

    public void ReturnToSelect() => SetActiveTool(ToolType.Select);

    public void Wheel(float sx, float sy, float delta, bool ctrl = false)
    {
        // Ctrl+wheel goes to the active tool first (e.g. rotating the paste ghost); plain wheel zooms.
        if (ctrl)
        {
            var p = ToolPointer(sx, sy, PointerButton.None, shift: false, ctrl: true, alt: false);
            // The delta is truncated to int for the tool. If the tool declines, the wheel falls
            // through to zoom.
            if (_activeTool.Wheel(this, p, (int)delta)) { RequestRedraw(); return; }
        }
        // Only the sign of delta matters, one 1.15 step per event. A delta of zero zooms out.
        Camera.ZoomAtScreen(sx, sy, delta > 0 ? 1.15f : 1.0f / 1.15f);
        RequestRedraw();
    }

    // ------------------------------------------------------------------
    // background reference image (non-destructive, passes through to DXF export)
    // ------------------------------------------------------------------

    /// <summary>Currently loaded reference image, null when none.</summary>
    public BackgroundImage? Background { get; private set; }

    /// <summary>True while in background-move/scale mode (keys/wheel drive the image).</summary>
    public bool IsEditingBackground { get; private set; }

    /// <summary>Whether a background image is loaded.</summary>
    public bool HasBackground => Background != null;

    /// <summary>Opacity of the background image (0..1), for the slider.</summary>
    public float BackgroundAlpha
    {
        // Reads 1 when no image is loaded. Writes are ignored then, and otherwise clamped to 0..1.
        get => Background?.Alpha ?? 1f;
        set { if (Background != null) { Background.Alpha = Math.Clamp(value, 0f, 1f); BackgroundEdited(); } }
    }

    /// <summary>Load an image (PNG/SVG/...) as a floating background reference, fit to the current view width.</summary>
    public void ImportBackground(string path)
    {
        int iw, ih;
        // The bitmap is opened only to read its size and is disposed right away.
        using (var bmp = new System.Drawing.Bitmap(path)) { iw = bmp.Width; ih = bmp.Height; }
        // Fit the image to ~60% of the visible world width, preserving aspect ratio.
        var viewWidth = Camera.Right - Camera.Left;
        // With a degenerate view, the image's pixel width is used as the world width. Example: a
        // view 50 wide and an 800×600 image give 30 × 22.5.
        var spanW = viewWidth > 0.001f ? viewWidth * 0.6f : iw;
        var spanH = spanW * ((float)ih / iw);
        Background = new BackgroundImage(path, iw, ih)
        {
            Center = Camera.Target,
            Width = spanW,
            Height = spanH,
            Alpha = 1f
        };
        IsEditingBackground = true; // start in move mode so keyboard works immediately
        BackgroundChanged?.Invoke();
        BackgroundEdited();
    }

    /// <summary>Replace the background when a document is created or loaded, without touching the project dirty state.</summary>
    private void SetLoadedBackground(BackgroundImage? bg)
    {
        // Does not touch IsDirty, so loading or creating a project with a background still opens
        // clean.
        Background = bg;
        IsEditingBackground = false;
        BackgroundChanged?.Invoke();
    }

    /// <summary>A saved background property changed: mark the project dirty (title '*', save prompt) and redraw.
    /// State is announced only when it turns dirty: gizmo drags and the opacity slider call this on every move.</summary>
    private void BackgroundEdited()
    {
        // StateChanged fires only on the clean-to-dirty transition. Later drags just redraw.
        if (!_project.IsDirty) { _project.IsDirty = true; StateChanged?.Invoke(); }
        RequestRedraw();
    }

    public void ClearBackground()
    {
        // Marks the project dirty only if there was an image to remove. It never clears an
        // existing dirty flag.
        _project.IsDirty |= Background != null;
        Background = null;
        IsEditingBackground = false;
        BackgroundChanged?.Invoke();
        RequestRedraw();
    }

    /// <summary>Enter/leave background edit mode (panel toggle or Esc).</summary>
    public void SetBackgroundEdit(bool editing)
    {
        // Without an image, edit mode can only be turned off. No event fires when the mode does
        // not change.
        if (Background == null) editing = false;
        if (IsEditingBackground == editing) return;
        IsEditingBackground = editing;
        BackgroundChanged?.Invoke();
        RequestRedraw();
    }

    /// <summary>Move the background by an arrow-key step (world meters, caller-computed).</summary>
    public void MoveBackground(Vector2 worldDelta)
    {
        if (Background == null) return;
        Background.Center += worldDelta;
        BackgroundEdited();
    }

    /// <summary>Uniform scale about center (wheel or +/- keys). factor only (e.g. 1.05f or 1/1.05f).</summary>
    public void ScaleBackground(float factor)
    {
        if (Background == null) return;
        // Each side is clamped to at least 1 world unit on its own, so the aspect ratio changes
        // once one side hits the floor.
        Background.Width = Math.Max(Background.Width * factor, 1f);
        Background.Height = Math.Max(Background.Height * factor, 1f);
        BackgroundEdited();
    }

    /// <summary>Set the transform explicitly (DXF-precise placement dialog), e.g. from a live preview.</summary>
    public void SetBackgroundTransform(Vector2 center, float width, float height, float rotation)
    {
        if (Background == null) return;
        Background.Center = center;
        Background.Width = Math.Max(width, 1f);
        Background.Height = Math.Max(height, 1f);
        Background.Rotation = rotation;
        BackgroundEdited();
    }

    /// <summary>Fit background to map content, keeping aspect ratio.</summary>
    public void FitBackgroundToMap()
    {
        var bg = Background;
        if (bg == null) return;
        var b = Map.ContentBounds();
        if (b.IsEmpty) return; // nothing to fit to

        var size = b.Size;
        var spanW = MathF.Max(size.X, 1f);
        var spanH = MathF.Max(size.Y, 1f);

        // Image aspect (height per unit width)
        var imageAspect = bg.Height / MathF.Max(bg.Width, 0.001f);

        // Use the larger span so image covers the whole map (cover fit)
        var maxSpan = MathF.Max(spanW, spanH / MathF.Max(imageAspect, 0.001f));

        // Rotation is reset because the fit assumes an axis-aligned image.
        bg.Rotation = 0f;
        bg.Center = b.Center;
        bg.Width = maxSpan;
        bg.Height = maxSpan * imageAspect;

        BackgroundEdited();
    }

    /// <summary>Rotate by the angle between two world points about the center.</summary>
    public void RotateBackground(Vector2 fromWorld, Vector2 toWorld)
    {
        if (Background == null) return;
        var v0 = fromWorld - Background.Center;
        var v1 = toWorld - Background.Center;
        // Points within about 0.001 of the centre give no usable angle and are ignored.
        if (v0.LengthSquared() < 1e-6f || v1.LengthSquared() < 1e-6f) return;
        // The difference is in radians and is added without normalising, so Rotation can grow past
        // ±π.
        var delta = MathF.Atan2(v1.Y, v1.X) - MathF.Atan2(v0.Y, v0.X);
        Background.Rotation += delta;
        BackgroundEdited();
    }

    // ------------------------------------------------------------------
    // keyboard
    // ------------------------------------------------------------------

    public void CancelGesture() => _activeTool.Cancel(this);

    public void EscapeToSelect()
    {
        // With background edit on, the first Esc only leaves that mode and keeps the selection and
        // tool.
        if (IsEditingBackground) { SetBackgroundEdit(false); return; }
        Map.ClearSelection();
        SetActiveTool(ToolType.Select);
        RequestRedraw();
    }

    public void SendKey(ToolKey key) => _activeTool.KeyPress(this, key);

    // ------------------------------------------------------------------
    // IToolContext
    // ------------------------------------------------------------------

    private ToolPointer ToolPointer(float sx, float sy, PointerButton button, bool shift, bool ctrl, bool alt)
    {
        var world = Camera.ScreenToWorld(sx, sy);
        // Only the drawing and placement tools in SnapTools snap. Select, Move and the port tools
        // always get the raw world point.
        if (SnapToGrid && SnapTools.Contains(_activeTool.Type))
        {
            world = SnapWorld(world);
        }
        return new ToolPointer(world, button, shift, ctrl, alt);
    }

    private Vector2 SnapWorld(Vector2 world)
    {
        var grid = Settings.GridSpacing;
        // A zero or negative spacing disables snapping instead of dividing by zero.
        if (grid <= 0) return world;
        // Rounds to the nearest grid line: with spacing 5, (12.4,-7.6) becomes (10,-10).
        // MathF.Round rounds halves to even, so 12.5 gives 10.
        return new Vector2(
            MathF.Round(world.X / grid) * grid,
            MathF.Round(world.Y / grid) * grid);
    }
    /// <summary>
    /// Whichever is larger wins: 0.7 of a pixel diameter, or 7 screen pixels in world units. With
    /// diameter 10, zoomed in (0.5 per pixel) gives max(7, 3.5) = 7; zoomed out (2 per pixel) gives
    /// 14.
    /// </summary>
    float IToolContext.HitRadiusWorld => MathF.Max(Settings.PixelDiameter * 0.7f, Camera.WorldPerPixel * 7f);
    float IToolContext.WorldPerPixel => Camera.WorldPerPixel;

    void IToolContext.Execute(ICommand command) => ExecuteCommand(command);

    void IToolContext.SetPreviewPixels(IReadOnlyList<Vector2>? positions, bool connected)
    {
        _overlay.PreviewPixels = positions;
        _overlay.PreviewConnected = connected;
    }

    void IToolContext.SetPreviewSegments(IReadOnlyList<(Vector2 Start, Vector2 End)>? segments)
        => _overlay.PreviewSegments = segments?.Select(static s => (s.Start, s.End)).ToList();

    void IToolContext.ReturnToSelectTool() => ReturnToSelect();

    void IToolContext.SetWirePreview((Vector2 From, Vector2 To)? segment) => _overlay.WirePreview = segment;
    void IToolContext.SetSplitHint((Vector2 Anchor, Vector2 Endpoint)? hint) => _overlay.SplitHint = hint;
    void IToolContext.SetMirrorAxis((float Coord, bool Vertical)? axis) => _overlay.MirrorAxis = axis;
    void IToolContext.SetSelectionRect(Bounds? rect, bool isCrossing) { _overlay.SelectionRect = rect; _overlay.SelectionRectIsCrossing = isCrossing; }
    void IToolContext.SetMeasure(string? text, Vector2 anchorWorld) { _overlay.MeasureText = text; _overlay.MeasureWorld = anchorWorld; }
    void IToolContext.SetGizmoHidden(bool hidden) => _overlay.GizmoHidden = hidden;

    public ToolCursor CursorHint { get; private set; } = ToolCursor.Arrow;
    void IToolContext.SetCursor(ToolCursor cursor) => CursorHint = cursor;

    /// <summary>Port, which the next segment will be drawn into, or -1 for a new port.</summary>
    public int DrawTargetPort { get; private set; } = -1;
    void IToolContext.SetDrawTarget(int portId) => DrawTargetPort = portId;

    public void RequestRedraw() => RedrawRequested?.Invoke();

    /// <summary>Drop only the transient tool preview (used before a synthetic hover move so it can't
    /// replay a stale preview, e.g. an old segment whose flag lingers after a click).</summary>
    public void ClearHoverPreview()
    {
        // Redraws only when a preview was actually set. Other overlay parts are left as they are.
        if (_overlay.PreviewPixels == null && _overlay.WirePreview == null) return;
        _overlay.PreviewPixels = null;
        _overlay.WirePreview = null;
        RequestRedraw();
    }

    /// <summary>
    /// Numbered from the current port count: with 3 ports the result is "Port 4".
    /// </summary>
    public string NextPortName() => $"Port {Map.Ports.Count + 1}";

    // ------------------------------------------------------------------
    // internals
    // ------------------------------------------------------------------

    private void ExecuteCommand(ICommand command) => _commands.Execute(command);
    private void OnDocumentReplaced() { StateChanged?.Invoke(); PortsChanged?.Invoke(); RequestRedraw(); }
    /// <summary>
    /// History changes do not redraw here. Map changes redraw through OnMapChanged.
    /// </summary>
    private void OnCommandStateChanged() { StateChanged?.Invoke(); PortsChanged?.Invoke(); }
    private void OnMapChanged() { StateChanged?.Invoke(); RequestRedraw(); }
    private sealed record ClipboardSelection(Vector2[] RelativePositions, PastePixelsCommand.PortSpec[] Ports);
}
