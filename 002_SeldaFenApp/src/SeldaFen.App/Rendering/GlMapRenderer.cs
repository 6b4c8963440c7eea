/*
 * Draws the editor's 2D canvas with OpenGL through one shader program: every vertex carries a
 * world position, an RGBA color and a world-space size, and the fragment shader's uRound/uOutline
 * switches turn points into discs or squares, filled or hollow. Render clears the frame and draws
 * the background image first. It then draws the grid, the scene or effect preview, the border LEDs
 * and the pick overlays, then the cached map lines, pixels and group rings, then gizmos and the
 * per-frame overlays, and text last. Map geometry is rebuilt only when the map reference, its
 * Version or PixelDiameter changes. The scene preview keeps its own cache, and every other overlay
 * shares the _dynamicVerts scratch array and the _dynamic mesh, uploading and drawing at once. The
 * uniforms persist between draws, so most draws set what they need and many restore uRound 1 and
 * uOutline 0 afterwards. Initialize must run before Render or either capture method, and Dispose
 * releases the GPU objects.
 */
using System.Drawing;
using System.Numerics;
using SeldaFen.App.Controls;
using SeldaFen.Core.Models;
using SeldaFen.Core.Tools;
using SeldaFen.Core.Utils;
using OpenTK.Graphics.OpenGL4;
using PixelMap = SeldaFen.Core.Models.PixelMap;

namespace SeldaFen.App.Rendering;

/// <summary>
/// Draws the live pixel map each frame. The pixel sprites and connection lines only change on edit,
/// so they are cached in vertex buffers and redrawn in a single point/line call. The selection gizmo
/// and grid are cheap and rebuilt per frame. World↔screen conversion happens on the GPU via the
/// orthographic projection.
/// </summary>
public sealed class GlMapRenderer : IRenderer, IDisposable
{
    /// <summary>
    /// Screen-pixel distances, multiplied by camera.WorldPerPixel before use to turn them into
    /// world units for the gizmo rotate arm and handle dots.
    /// </summary>
    public const float GizmoRotateOffsetPx = 26f;
    public const float GizmoHandlePx = 9f;

    /// <summary>
    /// AppendPoint writes seven floats per vertex (x, y, r, g, b, a, size), and every vertex count
    /// here is the float count divided by this constant, so the two must agree.
    /// </summary>
    private const int PointVertexFloats = DynamicMesh.FloatsPerVertex;

    /// <summary>
    /// Sizes arrive in world units and are scaled by uPixelsPerWorld (the camera zoom) into a pixel
    /// diameter, floored at 1. For example, size 12 at zoom 0.5 gives a 6 px point, and at zoom
    /// 0.05 gives 0.6, which becomes 1 px. Lines pass size 0, which only matters for points.
    /// </summary>
    private const string VertexSource =
        "#version 330 core\r\n" +
        "layout(location = 0) in vec2 aPos;\r\n" +
        "layout(location = 1) in vec4 aColor;\r\n" +
        "layout(location = 2) in float aSize;\r\n" +
        "uniform mat4 uProjection;\r\n" +
        "uniform float uPixelsPerWorld;\r\n" +
        "out vec4 vColor;\r\n" +
        "out float vPx; // this point's on-screen diameter in pixels (for constant-width outlines)\r\n" +
        "void main()\r\n" +
        "{\r\n" +
        "    gl_Position = uProjection * vec4(aPos, 0.0, 1.0);\r\n" +
        "    float px = max(1.0, aSize * uPixelsPerWorld);\r\n" +
        "    gl_PointSize = px;\r\n" +
        "    vPx = px;\r\n" +
        "    vColor = aColor;\r\n" +
        "}";

    /// <summary>
    /// gl_PointCoord is remapped to −1..1, and inner is the normalized radius where the stroke
    /// begins. With vPx 24 and uOutlinePx 1, inner = 1 − 2/24 ≈ 0.917, so the kept band is 1 px of
    /// the 12 px radius. With vPx 2, inner clamps to 0 and nothing is discarded, leaving a solid
    /// dot. Line draws set uRound 0 so the circle test is skipped for them.
    /// </summary>
    private const string FragmentSource =
        "#version 330 core\r\n" +
        "in vec4 vColor;\r\n" +
        "in float vPx;\r\n" +
        "out vec4 FragColor;\r\n" +
        "uniform int uRound;\r\n" +
        "uniform int uOutline;\r\n" +
        "uniform float uOutlinePx; // desired outline stroke width in screen pixels\r\n" +
        "void main()\r\n" +
        "{\r\n" +
        "    vec2 c = gl_PointCoord * 2.0 - 1.0;\r\n" +
        "    // normalized inner edge so the stroke band is exactly uOutlinePx wide on screen,\r\n" +
        "    // regardless of zoom (vPx is the point's on-screen diameter). Clamp so tiny points\r\n" +
        "    // (zoomed far out) just fall back to a solid dot instead of a broken/empty ring.\r\n" +
        "    float inner = clamp(1.0 - (2.0 * uOutlinePx) / max(vPx, 1.0), 0.0, 1.0);\r\n" +
        "    if (uRound == 1)\r\n" +
        "    {\r\n" +
        "        float d = length(c);\r\n" +
        "        if (d > 1.0) discard;                       // circle\r\n" +
        "        if (uOutline == 1 && d < inner) discard;    // hollow centre = constant-width ring\r\n" +
        "    }\r\n" +
        "    else if (uOutline == 1)\r\n" +
        "    {\r\n" +
        "        if (max(abs(c.x), abs(c.y)) < inner) discard; // square outline, constant width\r\n" +
        "    }\r\n" +
        "    FragColor = vColor;\r\n" +
        "}";

    /// <summary>
    /// Every GL-backed field below is created in Initialize and is null until then.
    /// </summary>
    private ShaderProgram _program = null!;
    /// <summary>
    /// _pixels, _lines and _groups hold the cached map geometry, _dynamic is re-uploaded before
    /// each overlay draw, and _scenePixels holds the scene preview cache.
    /// </summary>
    private DynamicMesh _pixels = null!;
    private DynamicMesh _lines = null!;
    private DynamicMesh _groups = null!;
    private DynamicMesh _dynamic = null!;
    private DynamicMesh _scenePixels = null!;
    private GlTextRenderer _text = null!;
    private GlImageLayer _image = null!;
    private GlEffectCompositor _compositor = null!;

    /// <summary>
    /// Cache key for the map buffers. The null map together with version −1 forces a rebuild on the
    /// first Render.
    /// </summary>
    private PixelMap? _cachedMap;
    private long _cachedVersion = -1;
    private float _cachedPixelDiameter;
    /// <summary>
    /// Vertex counts of the cached buffers, derived from the floats actually written rather than
    /// from the reserved capacity.
    /// </summary>
    private int _pixelVertexCount;
    private int _lineVertexCount;
    private int _groupVertexCount;
    /// <summary>
    /// CPU staging arrays, grown by EnsureCapacity and never shrunk. _dynamicVerts starts at 1024
    /// floats, which is why the fixed two- and four-vertex overlays write into it without a
    /// capacity check.
    /// </summary>
    private float[] _mapPixelVerts = Array.Empty<float>();
    private float[] _mapLineVerts = Array.Empty<float>();
    private float[] _groupVerts = Array.Empty<float>();
    private float[] _dynamicVerts = new float[1024];
    private float[] _sceneVerts = Array.Empty<float>();
    /// <summary>
    /// Scene preview cache keys. _sceneCached keys outline mode, while _sceneColorsCache with
    /// _sceneColorsPositions keys color mode. Both modes share _sceneVerts and _scenePixels, so
    /// rebuilding one mode nulls the other's key to force a rebuild when switching back.
    /// </summary>
    private IReadOnlyList<Vector2>? _sceneCached;
    private IReadOnlyList<Vector4>? _sceneColorsCache;
    private Vector4 _sceneCachedOutline;
    private float _sceneCachedDiameter;
    private IReadOnlyList<Vector2>? _sceneColorsPositions;
    private int _sceneVertexCount;

    /// <summary>
    /// Color of the measure text and of the selection-count badge.
    /// </summary>
    private static readonly Vector4 LabelColor = new(0.55f, 1f, 0.15f, 1f);
    /// <summary>
    /// Black base passed to the effect compositor for both the on-screen draw and the LED readback.
    /// </summary>
    private static readonly Vector3 EffectBackground = Vector3.Zero;

    private float _pixelDiameter = 12f;
    private float _sceneDiameter = 12f;
    private Vector4 _sceneOutline = PixelPalette.SceneOutline;

    /// <summary>Rendered size of each simulated pixel, in world cells. Default 12.</summary>
    public float PixelDiameter { get => _pixelDiameter; set => _pixelDiameter = value; }

    /// <summary>World-space spacing of the background grid, in cells (e.g. 50 = a 50×50 cell).</summary>
    public float GridSpacing { get; set; } = 50f;

    /// <summary>Whether the background grid is drawn at all.</summary>
    public bool ShowGrid { get; set; } = true;

    /// <summary>Render LED pixels as solid discs/squares; off draws them as outlines only.</summary>
    public bool FillPixels { get; set; } = true;

    /// <summary>Render LED pixels round (discs) rather than squares (on by default).</summary>
    public bool RoundPixels { get; set; } = true;

    /// <summary>Outline / border line thickness in screen pixels (LED outlines & wiring lines).</summary>
    public float OutlineThicknessPx { get; set; } = 1f;

    // ---- Background image layer ------------------------------------------------------------

    /// <summary>The orientation image drawn under everything (set by the screen from document state).</summary>
    public BackgroundImage? Background { get; set; }

    /// <summary>True while the background gizmo is active; the outline + handles show then.</summary>
    public bool BackgroundEditing { get; set; }

    // ---- Scene LED preview -------------------------------------------------------------------

    /// <summary>Every LED in Scene space, or null when there is no scene preview.</summary>
    public IReadOnlyList<Vector2>? ScenePreview { get; set; }
    /// <summary>Diameter of a scene LED.</summary>
    public float ScenePreviewDiameter { get => _sceneDiameter; set => _sceneDiameter = value; }
    /// <summary>Outline color for the scene LEDs.</summary>
    public Vector4 ScenePreviewOutline { get => _sceneOutline; set => _sceneOutline = value; }
    /// <summary>Per-LED solid fill colors (viewer preview), or null to use the outline look.</summary>
    public IReadOnlyList<Vector4>? ScenePreviewColors { get; set; }

    // ---- Effects preview -----------------------------------------------------------------

    /// <summary>Effect layers (bounds + tint), drawn as outlines, plus handles and a rotate arm on the
    /// selected one.</summary>
    public IReadOnlyList<LayerQuad>? EffectLayers { get; set; }

    /// <summary>Index of the selected effect layer (shows its handles), or −1.</summary>
    public int SelectedEffectLayer { get; set; } = -1;

    /// <summary>Effect layers composited over the scene LEDs, or null to draw the plain scene preview.</summary>
    public IReadOnlyList<GlEffectCompositor.Layer>? EffectLedLayers { get; set; }

    // ---- Board grouping -------------------------------------------------------------------

    /// <summary>Color-coded border LEDs (scene LED index + color).</summary>
    public IReadOnlyList<(int Index, Vector4 Color)>? BorderLeds { get; set; }

    /// <summary>Capture/selection pick trail (Scene-space LED indices).</summary>
    public IReadOnlyList<int>? PickPath { get; set; }

    /// <summary>Live capture pick line.</summary>
    public (Vector2 A, Vector2 B)? PickLine { get; set; }

    /// <summary>Live capture pick rectangle (two opposite corners and its color).</summary>
    public (Vector2 A, Vector2 B, Vector4 Color)? PickRect { get; set; }

    /// <summary>Per-LED R,G,B (0–255, scene order) for driving hardware; null until captured.</summary>
    public byte[]? LedRgb { get; private set; }

    /// <summary>
    /// Needs a current GL context because it compiles shaders and creates buffers.
    /// </summary>
    public void Initialize()
    {
        _program = new ShaderProgram(VertexSource, FragmentSource);
        _pixels = new DynamicMesh();
        _lines = new DynamicMesh();
        _groups = new DynamicMesh();
        _dynamic = new DynamicMesh();
        _scenePixels = new DynamicMesh();
        _text = new GlTextRenderer(15f);
        _image = new GlImageLayer();
        _image.Initialize();
        _compositor = new GlEffectCompositor();
        _compositor.Initialize();

        // ProgramPointSize lets the vertex shader's gl_PointSize take effect. The alpha blend
        // setup makes translucent colors, such as the 0.55-alpha split hints, mix with what is
        // already drawn.
        GL.Enable(EnableCap.ProgramPointSize);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
    }

    /// <summary>
    /// Clamps to at least 1×1 so a zero-sized window never yields an empty viewport.
    /// </summary>
    public void Resize(int width, int height) => GL.Viewport(0, 0, Math.Max(1, width), Math.Max(1, height));

    public void Render(PixelMap map, Camera2D camera, RenderOverlay overlay)
    {
        var bg = PixelPalette.Background;
        GL.ClearColor(bg.X, bg.Y, bg.Z, 1f);
        GL.Clear(ClearBufferMask.ColorBufferBit);

        // The same projection array feeds the image layer, this program and the effect compositor,
        // so all of them agree on world coordinates.
        var proj = camera.BuildProjection();

        // Background image first, under the grid and the pixels.
        if (Background is { } bgImage && bgImage.Alpha > 0.001f)
            _image.Draw(bgImage.Path, bgImage.Corners(), bgImage.Alpha, proj);

        // The program is bound and its uniforms set after the background image, so this program is
        // the active one for all the draws below. uPixelsPerWorld is the zoom, which lets sizes
        // stay in world units.
        _program.Use();
        _program.SetMatrix4("uProjection", proj);
        _program.SetFloat("uPixelsPerWorld", camera.Zoom);
        _program.SetFloat("uOutlinePx", OutlineThicknessPx);

        // These layers are drawn before the map pixels, so they lie beneath them.
        // DrawEffectPreview may switch to the compositor's program and rebinds this one
        // afterwards.
        if (ShowGrid) DrawGrid(camera); // background grid (batched to the visible area)
        DrawEffectPreview(proj, camera);
        DrawBorderLeds(); // color-coded border LEDs, on top
        DrawPickPath(); // capture / selection pick trail (Scene-space LEDs)
        DrawPickGeometry(); // live capture pick line + rectangle

        // Rebuild the pixel/line geometry only when the map or the pixel diameter actually changed.
        if (!ReferenceEquals(map, _cachedMap) || map.Version != _cachedVersion || PixelDiameter != _cachedPixelDiameter)
        {
            RebuildPixels(map);
            RebuildLines(map);
            RebuildGroups(map);
            _cachedMap = map;
            _cachedVersion = map.Version;
            _cachedPixelDiameter = PixelDiameter;
        }

        // Wiring lines go first so the pixel dots cover the line ends. uRound 0 keeps the
        // point-only circle test out of line fragments.
        _program.SetInt("uRound", 0);
        _lines.Draw(PrimitiveType.Lines, _lineVertexCount);

        // FillPixels off switches the shader to the hollow outline of OutlineThicknessPx screen
        // pixels.
        _program.SetInt("uRound", RoundPixels ? 1 : 0);
        _program.SetInt("uOutline", FillPixels ? 0 : 1);
        _pixels.Draw(PrimitiveType.Points, _pixelVertexCount);
        // Restores uRound 1 and uOutline 0 as the defaults the following draws start from.
        _program.SetInt("uRound", 1);
        _program.SetInt("uOutline", 0);

        // Group rings, gizmos and live overlays come after the pixels so they stay visible on top
        // of them.
        DrawGroups();
        DrawGizmo(map, camera, overlay);
        DrawBackgroundGizmo(camera);
        DrawDynamicOverlay(overlay); // preview, wire hint, marquee
        DrawWirePreview(overlay);
        DrawSplitHints(overlay);
        DrawMirrorAxis(camera, overlay);
        DrawSelectionRect(overlay);
        DrawLayerGuides(camera);

        // Text is drawn last so no geometry covers it.
        DrawOverlayLabels(map, camera, overlay); // text last, on top of everything
        DrawZoomLabel(camera);
    }

    /// <summary>
    /// Zoom is pixels per world unit, so zoom 1 reads "100%" and zoom 0.456 reads "46%". The label
    /// is placed 8 px inside the viewport's far corner using its measured size.
    /// </summary>
    private void DrawZoomLabel(Camera2D camera)
    {
        var label = $"{(int)Math.Round(camera.Zoom * 100f)}%";
        var (w, h) = _text.Measure(label);
        _text.Draw(label, camera.ViewportWidth - w - 8f, camera.ViewportHeight - h - 8f,
            camera.ViewportWidth, camera.ViewportHeight, new Vector4(0.78f, 0.78f, 0.84f, 0.90f));
    }

    /// <summary>
    /// One point per pixel, colored by the palette and brightened by 0.55 when selected. The array
    /// is sized from map.PixelCount before the loop writes from index 0.
    /// </summary>
    private void RebuildPixels(PixelMap map)
    {
        EnsureCapacity(ref _mapPixelVerts, map.PixelCount * PointVertexFloats);
        var p = 0;
        foreach (var pixel in map.Pixels)
        {
            var c = PixelPalette.ColorFor(pixel, map);
            if (pixel.IsSelected) c = PixelPalette.Highlight(c, 0.55f);
            AppendPoint(_mapPixelVerts, ref p, pixel.X, pixel.Y, c, PixelDiameter);
        }
        _pixelVertexCount = p / PointVertexFloats;
        _pixels.Upload(_mapPixelVerts, p);
    }

    /// <summary>Connection lines between consecutive pixels of each port — the hardware wiring path.</summary>
    private void RebuildLines(PixelMap map)
    {
        // A port with n pixels has n − 1 segments, and the floor at 0 keeps empty ports from
        // subtracting. For example, a 5-pixel port gives 4 segments, or 8 line vertices.
        var portSegments = map.Ports.Sum(port => Math.Max(0, port.PixelCount - 1));
        EnsureCapacity(ref _mapLineVerts, portSegments * 2 * PointVertexFloats);
        var l = 0;
        foreach (var port in map.Ports)
            for (int i = 0; i + 1 < port.PixelIds.Count; i++)
            {
                // A segment whose pixel id does not resolve is skipped, so fewer vertices may be
                // written than were reserved. The count is taken from l for that reason.
                var a = map.GetPixel(port.PixelIds[i]);
                var b = map.GetPixel(port.PixelIds[i + 1]);
                if (a is null || b is null) continue;
                AppendPoint(_mapLineVerts, ref l, a.X, a.Y, PixelPalette.Connection, 0f);
                AppendPoint(_mapLineVerts, ref l, b.X, b.Y, PixelPalette.Connection, 0f);
            }
        _lineVertexCount = l / PointVertexFloats;
        _lines.Upload(_mapLineVerts, l);
    }

    /// <summary>Enlarged rings around the pixels of each LED group, in the group's color.</summary>
    private void RebuildGroups(PixelMap map)
    {
        // Capacity is reserved for every group membership, so a pixel in several groups gets one
        // ring per group.
        var total = 0;
        foreach (var group in map.Groups) total += group.PixelCount;
        EnsureCapacity(ref _groupVerts, total * PointVertexFloats);
        var p = 0;
        // Rings are 1.6× the pixel diameter, so with the default 12 they are 19.2 world units wide
        // and drawn around the dots.
        var size = PixelDiameter * 1.6f;
        foreach (var group in map.Groups)
            foreach (var id in group.PixelIds)
            {
                var pixel = map.GetPixel(id);
                if (pixel is null) continue;
                AppendPoint(_groupVerts, ref p, pixel.X, pixel.Y, group.Color, size);
            }
        _groupVertexCount = p / PointVertexFloats;
        _groups.Upload(_groupVerts, p);
    }

    /// <summary>
    /// Draws the cached group rings as hollow points with a fixed 3 px stroke. It returns early
    /// when no group produced a vertex.
    /// </summary>
    private void DrawGroups()
    {
        if (_groupVertexCount == 0) return;
        // The 3 px stroke is temporary, and OutlineThicknessPx is restored at the end because
        // uniforms persist into later draws.
        _program.SetFloat("uOutlinePx", 3f);
        _program.SetInt("uRound", RoundPixels ? 1 : 0);
        _program.SetInt("uOutline", 1);
        _groups.Draw(PrimitiveType.Points, _groupVertexCount);
        _program.SetInt("uRound", 1);
        _program.SetInt("uOutline", 0);
        _program.SetFloat("uOutlinePx", OutlineThicknessPx);
    }

    /// <summary>Scene LEDs through the effect compositor when effect layers are set; otherwise the plain
    /// scene preview.</summary>
    private void DrawEffectPreview(float[] proj, Camera2D camera)
    {
        var positions = ScenePreview;
        var layers = EffectLedLayers;
        // The compositor is used only when there are both LEDs and effect layers. With either
        // missing, the plain scene preview is drawn instead.
        if (positions is { Count: > 0 } && layers is { Count: > 0 })
        {
            _compositor.SetLeds(positions, ScenePreviewDiameter);
            _compositor.DrawBase(proj, camera.Zoom, RoundPixels, EffectBackground);
            _compositor.DrawLayers(proj, camera.Zoom, RoundPixels, layers);

            // The compositor uses its own program; restore ours for the rest of the frame.
            _program.Use();
            // Rebinds this program and resets the uniforms the rest of the frame relies on.
            _program.SetMatrix4("uProjection", proj);
            _program.SetFloat("uPixelsPerWorld", camera.Zoom);
            _program.SetFloat("uOutlinePx", OutlineThicknessPx);
            // The compositor path never touches _scenePixels. Nulling both scene keys makes the
            // next plain-preview frame rebuild its buffer instead of reusing stale geometry.
            _sceneCached = null;
            _sceneColorsCache = null;
            return;
        }
        DrawScenePreview();
    }

    /// <summary>
    /// Reads back one frame of LED colors for the given positions and layers without changing
    /// LedRgb. An empty position list returns null, and a null layer list is treated as empty.
    /// </summary>
    public byte[]? CaptureFrame(IReadOnlyList<Vector2> positions, IReadOnlyList<GlEffectCompositor.Layer> layers)
    {
        if (positions.Count == 0) return null;
        _compositor.SetLeds(positions, ScenePreviewDiameter);
        return _compositor.ReadbackLeds(EffectBackground, layers ?? Array.Empty<GlEffectCompositor.Layer>());
    }

    /// <summary>Captures the per-LED RGB feeding hardware: read back from the effect compositor when
    /// effect layers are set, otherwise taken from the preview colors.</summary>
    public void CaptureLedRgb()
    {
        var positions = ScenePreview;
        if (positions is null || positions.Count == 0) { LedRgb = null; return; }

        if (EffectLedLayers is { Count: > 0 } effLayers)
        {
            _compositor.SetLeds(positions, ScenePreviewDiameter);
            var bytes = _compositor.ReadbackLeds(EffectBackground, effLayers);
            if (bytes is not null) LedRgb = bytes;
            return;
        }

        var colors = ScenePreviewColors;
        // A new byte array starts zeroed, so when the colors are missing or their count differs
        // from the positions, every LED captures as black. For example, 100 LEDs give 300 bytes.
        var bytes2 = new byte[positions.Count * 3];
        if (colors is not null && colors.Count == positions.Count)
        {
            for (int i = 0; i < positions.Count; i++)
            {
                var c = colors[i];
                bytes2[i * 3] = ToByte(c.X); bytes2[i * 3 + 1] = ToByte(c.Y); bytes2[i * 3 + 2] = ToByte(c.Z);
            }
        }
        LedRgb = bytes2;
    }

    /// <summary>
    /// Scales to 0–255, rounds half up and clamps. So 0.5 gives 128 (127.5 + 0.5), 1.2 clamps to
    /// 255, and negative values give 0.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Clamp(v * 255f + 0.5f, 0f, 255f);

    /// <summary>Scene LEDs as filled dots (per-LED preview colors) or as hollow outlined dots.</summary>
    private void DrawScenePreview()
    {
        var positions = ScenePreview;
        if (positions is null || positions.Count == 0)
        {
            _sceneVertexCount = 0;
            _sceneCached = null;
            _sceneColorsCache = null;
            return;
        }
        // Per-LED fill colors (viewer preview) — draw as filled dots, bypassing the solid-color cache.
        var colors = ScenePreviewColors;
        if (colors is not null && colors.Count == positions.Count)
        {
            // Rebuilds when the color list, the position list or the diameter changes by reference
            // or value. Modifying a list in place without replacing it is not detected.
            if (!ReferenceEquals(colors, _sceneColorsCache) || !ReferenceEquals(positions, _sceneColorsPositions)
                || ScenePreviewDiameter != _sceneCachedDiameter)
            {
                EnsureCapacity(ref _sceneVerts, positions.Count * PointVertexFloats);
                var q = 0;
                for (int i = 0; i < positions.Count; i++)
                    AppendPoint(_sceneVerts, ref q, positions[i].X, positions[i].Y, colors[i], ScenePreviewDiameter);
                _sceneVertexCount = q / PointVertexFloats;
                _scenePixels.Upload(_sceneVerts, q);
                _sceneColorsCache = colors;
                _sceneColorsPositions = positions;
                _sceneCachedDiameter = ScenePreviewDiameter;
                // Clears the outline-mode key because the shared buffer now holds color-mode
                // vertices.
                _sceneCached = null;
            }
            _program.SetInt("uRound", RoundPixels ? 1 : 0);
            _program.SetInt("uOutline", 0);
            _scenePixels.Draw(PrimitiveType.Points, _sceneVertexCount);
            _program.SetInt("uRound", 1);
            return;
        }
        // The outline mode is keyed on the positions reference, the outline color and the
        // diameter.
        if (!ReferenceEquals(positions, _sceneCached) || ScenePreviewOutline != _sceneCachedOutline
            || ScenePreviewDiameter != _sceneCachedDiameter)
        {
            // Points in the scene outline color.
            EnsureCapacity(ref _sceneVerts, positions.Count * PointVertexFloats);
            var p = 0;
            foreach (var pos in positions)
                AppendPoint(_sceneVerts, ref p, pos.X, pos.Y, ScenePreviewOutline, ScenePreviewDiameter);
            _sceneVertexCount = p / PointVertexFloats;
            _scenePixels.Upload(_sceneVerts, p);
            _sceneCached = positions;
            _sceneCachedOutline = ScenePreviewOutline;
            _sceneCachedDiameter = ScenePreviewDiameter;
            // Clears the color-mode key because the shared buffer now holds outline vertices.
            _sceneColorsCache = null;
        }
        _program.SetInt("uRound", RoundPixels ? 1 : 0);
        _program.SetInt("uOutline", 1); // scene LEDs render as hollow outlined dots
        _scenePixels.Draw(PrimitiveType.Points, _sceneVertexCount);
        _program.SetInt("uRound", 1);
        _program.SetInt("uOutline", 0);
    }

    /// <summary>Border LEDs drawn in their color groups, on top of the preview.</summary>
    private void DrawBorderLeds()
    {
        var border = BorderLeds;
        var positions = ScenePreview;
        if (border is null || border.Count == 0 || positions is null || positions.Count == 0) return;
        EnsureCapacity(ref _dynamicVerts, border.Count * PointVertexFloats);
        var p = 0;
        foreach (var (index, color) in border)
            if (index >= 0 && index < positions.Count)
                AppendPoint(_dynamicVerts, ref p, positions[index].X, positions[index].Y, color, ScenePreviewDiameter);
        // Nothing is uploaded or drawn when every index was out of range.
        if (p == 0) return;
        _dynamic.Upload(_dynamicVerts, p);
        _program.SetInt("uRound", RoundPixels ? 1 : 0);
        _program.SetInt("uOutline", 0);
        _dynamic.Draw(PrimitiveType.Points, p / PointVertexFloats);
        _program.SetInt("uRound", 1);
    }

    /// <summary>The capture / panel-selection pick trail as a cyan connected line, plus a solid green
    /// first-LED marker — Scene space.</summary>
    private void DrawPickPath()
    {
        var path = PickPath;
        var positions = ScenePreview;
        if (path is null || path.Count == 0 || positions is null || positions.Count == 0) return;
        var cyan = new Vector4(0.2f, 0.85f, 1f, 0.95f);
        EnsureCapacity(ref _dynamicVerts, path.Count * PointVertexFloats);
        var p = 0;
        int firstIdx = -1;
        foreach (var index in path)
            if (index >= 0 && index < positions.Count)
            {
                if (firstIdx < 0) firstIdx = index;
                var pos = positions[index];
                AppendPoint(_dynamicVerts, ref p, pos.X, pos.Y, cyan, 0f);
            }
        if (p == 0) return;
        // This holds the vertex count of the strip.
        var segments = p / PointVertexFloats;
        _program.SetInt("uRound", 0);
        _program.SetInt("uOutline", 0);
        // A line strip needs at least two vertices, so a single valid LED shows only the marker.
        if (segments >= 2)
        {
            _dynamic.Upload(_dynamicVerts, p);
            _dynamic.Draw(PrimitiveType.LineStrip, segments);
        }
        // The strip has already been drawn, so the scratch array is reused from index 0 for the
        // one marker vertex.
        p = 0;
        var first = positions[firstIdx];
        AppendPoint(_dynamicVerts, ref p, first.X, first.Y, new Vector4(0.2f, 0.9f, 0.35f, 1f), ScenePreviewDiameter);
        _dynamic.Upload(_dynamicVerts, p);
        _program.SetInt("uRound", RoundPixels ? 1 : 0);
        _dynamic.Draw(PrimitiveType.Points, 1);
        _program.SetInt("uRound", 1);
    }

    /// <summary>The live capture line + rectangle outline (Scene space).</summary>
    private void DrawPickGeometry()
    {
        if (PickLine is { } line)
        {
            var yellow = new Vector4(1f, 0.95f, 0.4f, 0.95f);
            var p = 0;
            AppendPoint(_dynamicVerts, ref p, line.A.X, line.A.Y, yellow, 0f);
            AppendPoint(_dynamicVerts, ref p, line.B.X, line.B.Y, yellow, 0f);
            _dynamic.Upload(_dynamicVerts, p);
            _program.SetInt("uRound", 0);
            _program.SetInt("uOutline", 0);
            _dynamic.Draw(PrimitiveType.Lines, 2);
        }
        if (PickRect is { } rect)
        {
            var color = rect.Color;
            var p = 0;
            // The corners go A, (B.x, A.y), B, (A.x, B.y), which closes a correct loop for any
            // pair of opposite corners in any order.
            AppendPoint(_dynamicVerts, ref p, rect.A.X, rect.A.Y, color, 0f);
            AppendPoint(_dynamicVerts, ref p, rect.B.X, rect.A.Y, color, 0f);
            AppendPoint(_dynamicVerts, ref p, rect.B.X, rect.B.Y, color, 0f);
            AppendPoint(_dynamicVerts, ref p, rect.A.X, rect.B.Y, color, 0f);
            _dynamic.Upload(_dynamicVerts, p);
            _program.SetInt("uRound", 0);
            _program.SetInt("uOutline", 0);
            _dynamic.Draw(PrimitiveType.LineLoop, 4);
        }
    }

    /// <summary>Every effect layer's rotated outline, plus handles and the rotate arm on the selected one.</summary>
    private void DrawLayerGuides(Camera2D camera)
    {
        var layers = EffectLayers;
        if (layers is null || layers.Count == 0) return;
        _program.SetInt("uRound", 0);
        _program.SetInt("uOutline", 0);
        // Every layer's actual rotated quad, in its tint.
        foreach (var q in layers)
        {
            var rect = new RectangleF(q.X, q.Y, q.W, q.H);
            var v = 0;
            for (var i = 0; i < 4; i++)
            {
                var c = LayerGeometry.Corner(rect, q.RotDeg, i);
                AppendPoint(_dynamicVerts, ref v, c.X, c.Y, q.Color, 0f);
            }
            _dynamic.Upload(_dynamicVerts, v);
            _dynamic.Draw(PrimitiveType.LineLoop, 4);
        }
        // An out-of-range selection, including the −1 of no selection, draws only the outlines.
        if (SelectedEffectLayer < 0 || SelectedEffectLayer >= layers.Count) return;
        var o = layers[SelectedEffectLayer];
        var r = new RectangleF(o.X, o.Y, o.W, o.H);
        // Converts the pixel constants into world units through camera.WorldPerPixel, because
        // point sizes and positions here are world-space.
        var dot = camera.WorldPerPixel * GizmoHandlePx;
        var rotOff = camera.WorldPerPixel * GizmoRotateOffsetPx;

        var mid = LayerGeometry.TopCenter(r, o.RotDeg);
        var knob = LayerGeometry.RotateKnob(r, o.RotDeg, rotOff);
        var n = 0;
        AppendPoint(_dynamicVerts, ref n, mid.X, mid.Y, o.Color, 0f);
        AppendPoint(_dynamicVerts, ref n, knob.X, knob.Y, o.Color, 0f);
        // The arm runs from the rotated top-centre to the rotate knob.
        _dynamic.Upload(_dynamicVerts, n); _dynamic.Draw(PrimitiveType.Lines, 2);

        // Solid round handles (the rotate one drawn last so it reads on top)
        n = 0;
        // One dot per entry of LayerHandles.Norm, each placed by LayerGeometry.Handle on the
        // rotated rectangle.
        for (int h = 0; h < LayerHandles.Norm.Length; h++) {
            var p = LayerGeometry.Handle(r, o.RotDeg, h);
            AppendPoint(_dynamicVerts, ref n, p.X, p.Y, o.Color, dot);
        }
        _program.SetInt("uRound", 1); // solid discs for the corner/edge handles
        _dynamic.Upload(_dynamicVerts, n); _dynamic.Draw(PrimitiveType.Points, n / PointVertexFloats);
        n = 0;
        // The knob gets its own draw after the other handles so it sits on top where they overlap.
        AppendPoint(_dynamicVerts, ref n, knob.X, knob.Y, o.Color, dot);
        _dynamic.Upload(_dynamicVerts, n); _dynamic.Draw(PrimitiveType.Points, 1);
        _program.SetInt("uRound", 0);
    }

    /// <summary>Background grid over the visible area.</summary>
    private void DrawGrid(Camera2D camera)
    {
        var step = GridSpacing;
        // A non-positive spacing or zoom draws no grid.
        if (step <= 0f || camera.Zoom <= 0f) return;
        // keep lines at least ~6 screen px apart when zoomed out
        for (var k = 0; step * camera.Zoom < 6f && k < 64; k++) step *= 2f;
        if (step * camera.Zoom < 6f) return;

        var v = 0;
        // Flooring to a multiple of step keeps grid lines on world multiples of the spacing while
        // panning. The +2 on cols and rows covers partial cells at both edges.
        var left = MathF.Floor(camera.Left / step) * step;
        var bottom = MathF.Floor(camera.Bottom / step) * step;
        var cols = (int)((camera.Right - left) / step) + 2;
        var rows = (int)((camera.Top - bottom) / step) + 2;
        EnsureCapacity(ref _dynamicVerts, (cols + rows) * 2 * PointVertexFloats);

        for (var x = left; x <= camera.Right; x += step)
        {
            // Since lines fall on multiples of step, only the line nearest world 0 passes the
            // half-step test and gets the axis color.
            var c = MathF.Abs(x) < step * 0.5f ? PixelPalette.GridAxis : PixelPalette.Grid;
            AppendPoint(_dynamicVerts, ref v, x, camera.Bottom, c, 0f);
            AppendPoint(_dynamicVerts, ref v, x, camera.Top, c, 0f);
        }
        for (var y = bottom; y <= camera.Top; y += step)
        {
            var c = MathF.Abs(y) < step * 0.5f ? PixelPalette.GridAxis : PixelPalette.Grid;
            AppendPoint(_dynamicVerts, ref v, camera.Left, y, c, 0f);
            AppendPoint(_dynamicVerts, ref v, camera.Right, y, c, 0f);
        }

        _program.SetInt("uRound", 0);
        _dynamic.Upload(_dynamicVerts, v);
        _dynamic.Draw(PrimitiveType.Lines, v / PointVertexFloats);
    }

    /// <summary>
    /// Draws the preview segments, then an optional connecting strip through the preview pixels,
    /// then the preview dots, each as its own upload and draw.
    /// </summary>
    private void DrawDynamicOverlay(RenderOverlay overlay)
    {
        // Preview connection lines — drawn first, beneath the pixel marks.
        if (overlay.PreviewSegments is { Count: > 0 } segs)
        {
            // Two vertices per segment.
            EnsureCapacity(ref _dynamicVerts, segs.Count * 2 * PointVertexFloats);
            var p = 0;
            foreach (var (a, b) in segs)
            {
                AppendPoint(_dynamicVerts, ref p, a.X, a.Y, PixelPalette.PreviewLine, 0f);
                AppendPoint(_dynamicVerts, ref p, b.X, b.Y, PixelPalette.PreviewLine, 0f);
            }
            _program.SetInt("uRound", 0);
            _dynamic.Upload(_dynamicVerts, p);
            _dynamic.Draw(PrimitiveType.Lines, p / PointVertexFloats);
        }

        if (overlay.PreviewPixels is not { Count: > 0 } preview) return;
        // One reservation covers both the strip and the dots, since each uses one vertex per
        // preview position.
        EnsureCapacity(ref _dynamicVerts, preview.Count * PointVertexFloats);
        // The strip is drawn only when the overlay asks for it and there are at least two points
        // to join.
        if (overlay.PreviewConnected && preview.Count >= 2)
        {
            var p = 0;
            foreach (var pos in preview)
                AppendPoint(_dynamicVerts, ref p, pos.X, pos.Y, PixelPalette.PreviewLine, 0f);
            _program.SetInt("uRound", 0);
            _dynamic.Upload(_dynamicVerts, p);
            _dynamic.Draw(PrimitiveType.LineStrip, p / PointVertexFloats);
        }
        var k = 0;
        foreach (var pos in preview)
            AppendPoint(_dynamicVerts, ref k, pos.X, pos.Y, PixelPalette.Preview, PixelDiameter);
        _program.SetInt("uRound", RoundPixels ? 1 : 0);
        _dynamic.Upload(_dynamicVerts, k);
        _dynamic.Draw(PrimitiveType.Points, k / PointVertexFloats);
        _program.SetInt("uRound", 1);
    }

    /// <summary>Live wire-jump line while a source pixel is held.</summary>
    private void DrawWirePreview(RenderOverlay overlay)
    {
        // Draws a single two-vertex line between the held source and its target.
        if (overlay.WirePreview is not { } wire) return;
        var (from, to) = wire;
        var p = 0;
        AppendPoint(_dynamicVerts, ref p, from.X, from.Y, PixelPalette.WirePreview, 0f);
        AppendPoint(_dynamicVerts, ref p, to.X, to.Y, PixelPalette.WirePreview, 0f);
        _program.SetInt("uRound", 0);
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.Lines, 2);
    }

    /// <summary>Live ghosts of the two pieces a split would leave (port start/end colors).</summary>
    private void DrawSplitHints(RenderOverlay overlay)
    {
        if (overlay.SplitHint is not { } hint) return;
        var (a, b) = hint;
        // Ghost dots are 1.9× the pixel diameter in the port start and end colors at 0.55 alpha.
        // They are always drawn round, whatever RoundPixels says.
        var dot = PixelDiameter * 1.9f;
        var toStart = new Vector4(PixelPalette.Start.X, PixelPalette.Start.Y, PixelPalette.Start.Z, 0.55f);
        var toEnd = new Vector4(PixelPalette.End.X, PixelPalette.End.Y, PixelPalette.End.Z, 0.55f);
        var p = 0;
        AppendPoint(_dynamicVerts, ref p, a.X, a.Y, toStart, dot);
        AppendPoint(_dynamicVerts, ref p, b.X, b.Y, toEnd, dot);
        _program.SetInt("uRound", 1);
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.Points, p / PointVertexFloats);
    }

    /// <summary>Full-view line for an armed mirror axis.</summary>
    private void DrawMirrorAxis(Camera2D camera, RenderOverlay overlay)
    {
        if (overlay.MirrorAxis is not { } axis) return;
        var (position, isHorizontalAxis) = axis;
        var p = 0;
        // With isHorizontalAxis true, the line is drawn at x = position from camera.Bottom to
        // camera.Top. Otherwise it is drawn at y = position from camera.Left to camera.Right.
        // Either way it spans the whole view.
        if (isHorizontalAxis)
        {
            AppendPoint(_dynamicVerts, ref p, position, camera.Bottom, PixelPalette.WirePreview, 0f);
            AppendPoint(_dynamicVerts, ref p, position, camera.Top, PixelPalette.WirePreview, 0f);
        }
        else
        {
            AppendPoint(_dynamicVerts, ref p, camera.Left, position, PixelPalette.WirePreview, 0f);
            AppendPoint(_dynamicVerts, ref p, camera.Right, position, PixelPalette.WirePreview, 0f);
        }
        _program.SetInt("uRound", 0);
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.Lines, 2);
    }

    private void DrawSelectionRect(RenderOverlay overlay)
    {
        // An absent or empty rectangle draws nothing. The crossing flag only picks the color.
        if (overlay.SelectionRect is not { } rect || rect.IsEmpty) return;
        var p = 0;
        var color = overlay.SelectionRectIsCrossing ? PixelPalette.CrossingBox : PixelPalette.SelectionBox;
        AppendPoint(_dynamicVerts, ref p, rect.Min.X, rect.Min.Y, color, 0f);
        AppendPoint(_dynamicVerts, ref p, rect.Max.X, rect.Min.Y, color, 0f);
        AppendPoint(_dynamicVerts, ref p, rect.Max.X, rect.Max.Y, color, 0f);
        AppendPoint(_dynamicVerts, ref p, rect.Min.X, rect.Max.Y, color, 0f);
        _program.SetInt("uRound", 0);
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.LineLoop, 4);
    }

    /// <summary>Measure text near the cursor + selection count badge.</summary>
    private void DrawOverlayLabels(PixelMap map, Camera2D camera, RenderOverlay overlay)
    {
        // The measure text is placed 14 px along both screen axes from the measured world point,
        // once converted with WorldToScreen.
        if (!string.IsNullOrEmpty(overlay.MeasureText))
        {
            var p = camera.WorldToScreen(overlay.MeasureWorld);
            _text.Draw(overlay.MeasureText, p.X + 14f, p.Y + 14f,
                camera.ViewportWidth, camera.ViewportHeight, LabelColor);
        }

        var selected = map.SelectedIds.Count;
        // The badge appears only for more than one selected LED while the gizmo is visible. For
        // example, 5 selected shows "5 LED".
        if (selected > 1 && !overlay.GizmoHidden)
        {
            var bounds = map.SelectionBounds();
            if (!bounds.IsEmpty)
            {
                // Expanding by half a diameter matches the gizmo frame, so the badge sits at the
                // frame's max corner rather than at the outermost pixel centre.
                var framed = bounds.Expanded(PixelDiameter * 0.5f);
                var corner = camera.WorldToScreen(new Vector2(framed.Max.X, framed.Max.Y));
                _text.Draw($"{selected} LED", corner.X + 10f, corner.Y - _text.LineHeight - 4f,
                    camera.ViewportWidth, camera.ViewportHeight, LabelColor);
            }
        }
    }

    /// <summary>Transform handles around the selection's bounding box.</summary>
    private void DrawGizmo(PixelMap map, Camera2D camera, RenderOverlay overlay)
    {
        // SelectTool.ShowGizmo decides whether these bounds get a gizmo at all. It is checked
        // after the hidden flag.
        if (overlay.GizmoHidden) return;
        var bounds = map.SelectionBounds();
        if (!SelectTool.ShowGizmo(bounds)) return;

        // Selection bounds cover pixel centres, so growing them by the radius frames the whole
        // dots.
        var framed = bounds.Expanded(PixelDiameter * 0.5f);
        var wpp = camera.WorldPerPixel;
        var rotateOffset = wpp * GizmoRotateOffsetPx;
        var handleSize = wpp * GizmoHandlePx;
        var topCenter = SelectionGizmo.Position(framed, GizmoHandle.TopCenter, rotateOffset);
        var knob = SelectionGizmo.Position(framed, GizmoHandle.Rotate, rotateOffset);

        var p = 0;
        var frame = PixelPalette.GizmoFrame;
        AppendPoint(_dynamicVerts, ref p, framed.Min.X, framed.Min.Y, frame, 0f);
        AppendPoint(_dynamicVerts, ref p, framed.Max.X, framed.Min.Y, frame, 0f);
        AppendPoint(_dynamicVerts, ref p, framed.Max.X, framed.Max.Y, frame, 0f);
        AppendPoint(_dynamicVerts, ref p, framed.Min.X, framed.Max.Y, frame, 0f);
        _program.SetInt("uRound", 0);
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.LineLoop, 4);

        // HasExtent false means the frame is drawn without the rotate arm or handles.
        if (!SelectTool.HasExtent(bounds)) return; // a single LED: frame only, no handles
        p = 0;
        AppendPoint(_dynamicVerts, ref p, topCenter.X, topCenter.Y, frame, 0f);
        AppendPoint(_dynamicVerts, ref p, knob.X, knob.Y, frame, 0f);
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.Lines, 2);

        p = 0;
        // One round dot for each entry in SelectionGizmo.ScaleHandles, positioned on the framed
        // box.
        foreach (var handle in SelectionGizmo.ScaleHandles)
        {
            var pos = SelectionGizmo.Position(framed, handle, rotateOffset);
            AppendPoint(_dynamicVerts, ref p, pos.X, pos.Y, PixelPalette.GizmoHandle, handleSize);
        }
        _program.SetInt("uRound", 1); // scale handles are round
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.Points, p / PointVertexFloats);

        // The rotate knob is drawn last, in its own color, so it stays on top.
        p = 0;
        AppendPoint(_dynamicVerts, ref p, knob.X, knob.Y, PixelPalette.GizmoRotate, handleSize);
        _program.SetInt("uRound", 1);
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.Points, 1);
    }

    /// <summary>Transform handles around the background image (when in background edit mode).</summary>
    private void DrawBackgroundGizmo(Camera2D camera)
    {
        // Draws only while the background is being edited and an image exists.
        if (!BackgroundEditing || Background is null) return;
        var bg = Background;
        var wpp = camera.WorldPerPixel;
        var rotateOffset = wpp * GizmoRotateOffsetPx;
        var handleSize = wpp * GizmoHandlePx;
        var corners = bg.Corners();

        var p = 0; var frame = PixelPalette.GizmoFrame;
        // The frame is a loop through the four corners as bg.Corners() orders them, which is also
        // how the image layer places the picture.
        foreach (var c in corners) AppendPoint(_dynamicVerts, ref p, c.X, c.Y, frame, 0f);
        _program.SetInt("uRound", 0); _program.SetInt("uOutline", 0);
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.LineLoop, 4);

        var topCenter = bg.HandlePosition(GizmoHandle.TopCenter, rotateOffset);
        var knob = bg.HandlePosition(GizmoHandle.Rotate, rotateOffset);

        p = 0;
        AppendPoint(_dynamicVerts, ref p, topCenter.X, topCenter.Y, frame, 0f);
        AppendPoint(_dynamicVerts, ref p, knob.X, knob.Y, frame, 0f);
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.Lines, 2);

        p = 0;
        foreach (var handle in SelectionGizmo.ScaleHandles)
        {
            var pos = bg.HandlePosition(handle, rotateOffset);
            AppendPoint(_dynamicVerts, ref p, pos.X, pos.Y, PixelPalette.GizmoHandle, handleSize);
        }
        // The knob is appended after the scale handles in the same batch, so one draw puts it on
        // top of them.
        AppendPoint(_dynamicVerts, ref p, knob.X, knob.Y, PixelPalette.GizmoRotate, handleSize);
        _program.SetInt("uRound", 1);
        _dynamic.Upload(_dynamicVerts, p);
        _dynamic.Draw(PrimitiveType.Points, p / PointVertexFloats);
    }

    /// <summary>
    /// Writes one vertex as x, y, r, g, b, a, size and advances i by seven. Callers must have
    /// reserved room first, since the array itself is the only bounds check.
    /// </summary>
    private static void AppendPoint(float[] v, ref int i, float x, float y, Vector4 c, float size)
    {
        v[i++] = x; v[i++] = y; v[i++] = c.X; v[i++] = c.Y; v[i++] = c.Z; v[i++] = c.W; v[i++] = size;
    }

    private static void EnsureCapacity(ref float[] v, int length)
    {
        // A non-positive request still reserves one vertex. Growth is at least double, so needing
        // 1500 floats from 1024 gives 2048, while needing 3000 gives 3000. The new array does not
        // keep the old contents, which is fine because callers refill from index 0 after calling.
        if (length <= 0) length = PointVertexFloats;
        if (v.Length < length) v = new float[Math.Max(length, v.Length * 2)];
    }

    public void Dispose()
    {
        // The null-conditional calls let Dispose run even when Initialize never did.
        _pixels?.Dispose();
        _lines?.Dispose();
        _groups?.Dispose();
        _dynamic?.Dispose();
        _scenePixels?.Dispose();
        _text?.Dispose();
        _image?.Dispose();
        _compositor?.Dispose();
        _program?.Dispose();
    }

    /// <summary>An effect layer's bounds, rotation and tint as drawn by the layer guides.</summary>
    public readonly record struct LayerQuad(float X, float Y, float W, float H, float RotDeg, Vector4 Color);
}
