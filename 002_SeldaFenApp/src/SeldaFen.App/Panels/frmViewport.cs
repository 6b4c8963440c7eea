/*
 * Hosts the main editing canvas: an OpenTK GL control inside a document-only dock panel that draws
 * the map, the scene LEDs and the effect layers, and turns mouse and keyboard input into edits.
 * Bind must run before anything else, because it creates the GL control, builds the pick toolbar,
 * sets Session and wires every Session event that refreshes the cached layer composites and
 * requests a redraw. Input runs through three modes, checked in order: layer-LED pick, border-LED
 * pick, then normal layer move/resize/rotate, which falls back to the view model. OnGlPaint copies
 * the state of whichever mode is active into the shared GlMapRenderer, which is also set up lazily
 * by the capture path. _initialized marks when that renderer is ready on the current GL context.
 */
using SeldaFen.App.Controls;
using SeldaFen.App.Rendering;
using SeldaFen.App.Services;
using SeldaFen.Core.Tools;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Windows.Forms;
using SeldaFen.Core.Utils;
using SeldaFen.App.ViewModels;
using OpenTK.GLControl;
using WeifenLuo.WinFormsUI.Docking;

namespace SeldaFen.App.Panels
{
    /// <summary>
    /// Main editing viewport. Hosts an OpenTK.GLControl for hardware-accelerated rendering.
    /// </summary>
    public sealed class frmViewport : ToolWindow
    {
        private System.ComponentModel.IContainer? components;
        /// <summary>
        /// Created in Bind and null until then. Paint, resize and the mouse handlers are wired only
        /// after it exists, so they can rely on it.
        /// </summary>
        private OpenTK.GLControl.GLControl? _glControl;
        /// <summary>
        /// Replaced with a fresh instance when the GL handle is destroyed, because its GL objects
        /// belong to the old context. Each renderer is initialized lazily by OnGlPaint or
        /// renderCaptureFrames.
        /// </summary>
        private GlMapRenderer _renderer = new();
        /// <summary>
        /// Set once Initialize and applyViewport have run on the current context. It is cleared on
        /// HandleDestroyed, and DisposeGl and OnGlResize check it first.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Starts true so the first paint with a client area wider and taller than 1 px fits the
        /// camera to the scene. OnScenePreviewChanged sets it again when the control is not yet
        /// sized.
        /// </summary>
        private bool _needFit = true;
        // The provided effect-layer frame, sampled to LED colors
        // (null when none / no preview background).
        private Vector4[]? _effectLayerColors;

        // Cached GL composite of the selected effect layer for the current preview frame.
        private List<GlEffectCompositor.Layer>? _effectLayerComposite;
        // Composite of the effect-layer stack at the playhead —
        // refreshed on every playhead change.
        private List<GlEffectCompositor.Layer>? _effectLayers;
        /// <summary>
        /// Keeps the exact delegate instance handed to Session. On dispose the session hook is
        /// compared by reference and cleared only if it still points here.
        /// </summary>
        private Func<IReadOnlyList<Vector2>, IReadOnlyList<EffectLayer>, int, int, byte[][], bool>? _liveCaptureChunk;

        // Layer-LED pick: a marquee drag selects every LED whose center lies in the rectangle.
        private bool _pickDragging;
        /// <summary>
        /// Stays false until the pointer moves DragThreshold pixels from the mouse-down point. A
        /// release before that counts as a click on the nearest LED.
        /// </summary>
        private bool _pickDidDrag;
        /// <summary>
        /// The screen point is only used for the drag threshold. The two world points are the
        /// marquee corners.
        /// </summary>
        private Point _pickDownScreen;
        private Vector2 _pickDownWorld;
        private Vector2 _pickCurWorld;
        /// <summary>
        /// Compared as a squared distance: dx²+dy² ≥ 9. A move of (2,2) gives 8 and is still a
        /// click, while (3,0) gives 9 and becomes a drag.
        /// </summary>
        private const int DragThreshold = 3; // screen px before a mouse-down counts as a drag

        // Border-LED pick: rubber-band or line-trace a stored border-LED path (Shift at mouse-down = line).
        private bool _ledPickDragging;
        /// <summary>
        /// Same click-or-drag rule as the layer pick, with a 4 px threshold, so dx²+dy² must reach
        /// 16.
        /// </summary>
        private bool _ledPickDidDrag;
        /// <summary>
        /// Captured from Shift at mouse-down, so changing Shift mid-drag never turns a line into a
        /// box. For a box, Shift at release decides add or remove instead.
        /// </summary>
        private bool _ledPickLineMode;
        private Point _ledPickDownScreen;
        private Vector2 _ledPickDownWorld;
        /// <summary>
        /// Second endpoint of the line or the opposite box corner, updated on every move while
        /// dragging.
        /// </summary>
        private Vector2 _ledPickEndWorld;
        private const int LedDragThreshold = 4;

        // Layers
        private int _selectedLayer = -1;
        /// <summary>
        /// Drag state is captured at mouse-down. Move and resize work from the original bounds plus
        /// the pointer position, so repeated moves don't build up rounding error.
        /// </summary>
        private DragMode _layerDrag = DragMode.None;
        private int _dragLayerIndex = -1;
        private int _dragHandleIndex = -1;
        private RectangleF _dragLayerBounds;
        private RectangleF _handleDragBounds;
        /// <summary>
        /// World point of the mouse-down; layerMove subtracts it from the current world point to
        /// get the offset.
        /// </summary>
        private Vector2 _dragWorldStart;
        private float _dragLayerRotation;
        /// <summary>
        /// Screen-space angle from the layer center to the mouse at mouse-down, in radians.
        /// layerRotate measures the turn against it.
        /// </summary>
        private float _dragStartAngle;
        /// <summary>
        /// Converted to world units through Camera.WorldPerPixel, so the rotate knob stays the same
        /// number of screen pixels from the layer at any zoom.
        /// </summary>
        private const float RotateKnobGapPx = 26f;
        /// <summary>
        /// Half-size of the square hit box around a handle or knob: 7 px gives a 15×15 px target.
        /// </summary>
        private const int HandlePickPx = 7;
        /// <summary>
        /// True only while trySelectLayer writes Session.SelectedEffectLayer, so the
        /// selection-changed event this raises does not clear _selectedLayer.
        /// </summary>
        private bool _selectSyncing;

        private enum DragMode { None, Resize, Rotate, Move }

        /// <summary>
        /// Border-path LEDs that are in Session.LedPickSelection are drawn with this color by
        /// buildPickHighlight.
        /// </summary>
        private static readonly Vector4 _pickedColor = new(1.00f, 0.82f, 0.12f, 1f);
        // Gray outline for LEDs during border-path selection.
        private static readonly Vector4 _dimColor = new(0.47f, 0.47f, 0.52f, 1f);
        // Layer-LED selection colors.
        private static readonly Vector4 _layerPickedColor = new(0f, 0.88f, 0.92f, 1f);
        /// <summary>
        /// Color for scene LEDs that are not in the layer pick mask.
        /// </summary>
        private static readonly Vector4 _layerUnpickedColor = new(0.13f, 0.13f, 0.15f, 1f);
        /// <summary>
        /// Marquee tint when adding; the remove tint below is used while Shift is held.
        /// </summary>
        private static readonly Vector4 _pickBoxAddColor = new(0f, 0.88f, 0.92f, 0.95f);
        private static readonly Vector4 _pickBoxRemoveColor = new(1.00f, 0.42f, 0.42f, 0.95f);

        // Quick-access toolbar pinned over the viewport's bottom edge while a pick mode is active.
        private LedPickToolbar? _pathBar;
        /// <summary>
        /// Kept so SyncPathBar can hide the reverse button in layer-LED mode, where it does not
        /// apply.
        /// </summary>
        private LedPickToolbar.Item? _pathReverseItem;

        /// <summary>
        /// Builds the floating toolbar hidden, with a reverse item, a clear item and a done item.
        /// It is added after the fill-docked GL control and brought to front so it draws above it,
        /// and it re-pins itself on every resize.
        /// </summary>
        private void BuildPathBar()
        {
            // Canvas background color, so the bar blends with the viewport.
            var bg = PixelPalette.Background;
            // PixelPalette.Background holds 0..1 channels, scaled and truncated to bytes here: 0.5
            // becomes 127.
            _pathBar = new LedPickToolbar
            {
                BackColor = Color.FromArgb((int)(bg.X * 255), (int)(bg.Y * 255), (int)(bg.Z * 255)),
                Anchor = AnchorStyles.Bottom,
                Visible = false,
            };

            _pathReverseItem = _pathBar.Add(new LedPickToolbar.Item
            {
                Text = "Đảo chiều", Glyph = LedPickToolbar.Icon.Reverse,
                Accent = Color.FromArgb(64, 206, 240), Tooltip = "Đảo ngược thứ tự chuỗi LED đã chọn",
            });
            // Focus goes back to the GL control after the click so Esc and Shift keep reaching
            // OnGlKeyDown and OnGlKeyUp.
            _pathReverseItem.Click += () => { Session?.LedPickReverse(); _glControl?.Focus(); };

            var clearItem = _pathBar.Add(new LedPickToolbar.Item
            {
                Text = "Xoá chọn", Glyph = LedPickToolbar.Icon.Clear,
                Accent = Color.FromArgb(240, 110, 110), Tooltip = "Bỏ hết LED đã chọn để chọn lại từ đầu",
            });
            // Layer-LED mode is checked first and clears the whole mask. Otherwise it empties the
            // border path. With neither mode active, it only refocuses.
            clearItem.Click += () => { if (Session != null) { if (Session.LayerLedPickActive) Session.LayerLedPickSetAll(false); else if (Session.LedPickActive) Session.LedPickClear(); } _glControl?.Focus(); };

            var done = _pathBar.Add(new LedPickToolbar.Item
            {
                Text = "Xong", Glyph = LedPickToolbar.Icon.Check,
                Accent = Color.FromArgb(34, 168, 84), Primary = true, Tooltip = "Chọn xong (Esc)",
            });
            // Ends whichever pick mode is active, layer mode first. The mode-changed event that
            // follows hides the bar through SyncPathBar.
            done.Click += () =>
            {
                if (Session == null) return;
                if (Session.LayerLedPickActive) Session.EndLayerLedPick();
                else if (Session.LedPickActive) Session.EndLedPick();
            };

            Controls.Add(_pathBar);
            _pathBar.BringToFront();
            // Placed once now; later the Resize hook below and SyncPathBar keep it in place.
            PositionPathBar();
            Resize += (_, _) => PositionPathBar();
        }

        private void PositionPathBar()
        {
            if (_pathBar == null) return;
            // Padding is 12 device-independent pixels scaled for the form's DPI. Math.Max keeps
            // the bar from going above the top edge when the viewport is shorter than the bar plus
            // padding.
            int pad = SeldaFen.App.Services.Dpi.Dp(this, 12);
            _pathBar.Location = new Point(pad, Math.Max(0, ClientSize.Height - _pathBar.Height - pad));
        }

        // Shows the toolbar while either pick mode is active; reversing only applies to a border path.
        private void SyncPathBar()
        {
            // Returns early before Bind has built the bar or set a session.
            if (_pathBar == null || _pathReverseItem == null || Session == null) return;
            bool active = Session.LayerLedPickActive || Session.LedPickActive;
            _pathReverseItem.Visible = Session.LedPickActive;
            // Relayout runs after the reverse item's visibility changes, so the bar's size matches
            // the visible items before it is positioned.
            _pathBar.Relayout();
            _pathBar.Visible = active;
            if (active)
            {
                PositionPathBar();
                _pathBar.BringToFront();
            }
        }

        /// <summary>
        /// DisposeGl needs the GL control alive to make its context current, so it runs before
        /// base.Dispose, which disposes child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                DisposeGl();
            }
            base.Dispose(disposing);
        }

        public frmViewport()
        {
            InitializeComponent();
            // DPI scaling of the designed layout comes after InitializeComponent has set the base
            // sizes.
            SeldaFen.App.Services.Dpi.ScaleDesigned(this);
            // A workspace panel, not a dockable tool window: no drag, no title, no close X.
            DockAreas = DockAreas.Document;
            AllowEndUserDocking = false;
            CloseButton = false;
            CloseButtonVisible = false;
        }

        /// <summary>
        /// AutoScaleMode is None because Dpi.ScaleDesigned in the constructor handles the scaling.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(30, 30, 30);
            ClientSize = new Size(800, 600);
            Name = "frmViewport";
            Text = "Viewport";
            ResumeLayout(false);
        }

        /// <summary>
        /// base.Bind must come first because everything below uses Session. The GL control is added
        /// before the toolbar so the toolbar can sit on top. Every handler subscribed here has a
        /// matching unsubscribe in the Disposed handler, so the session does not keep calling into
        /// a disposed panel.
        /// </summary>
        public override void Bind(EditorSession session)
        {
            base.Bind(session);
            _glControl = new OpenTK.GLControl.GLControl { Dock = DockStyle.Fill };
            Controls.Add(_glControl);
            BuildPathBar();
            wireGlEvents();
            // Several unrelated session events share OnRedrawRequested, which only invalidates the
            // control. The actual rendering state is read again at paint time.
            Session.ViewModel.RedrawRequested += OnRedrawRequested;
            Session.RenderOptionsChanged += OnRedrawRequested;
            // Redraw on a fresh scene preview, and refit once the canvas has a real size.
            Session.ScenePreviewChanged += OnScenePreviewChanged;
            Session.EffectLayersChanged += OnEffectLayersChanged;
            Session.EffectLayerSelectionChanged += OnEffectLayerSelectionChanged;
            Session.LayerPropertiesRequested += OnLayerPropertiesRequested;
            // Rebuild the color background whenever the preview frame changes.
            Session.Preview.FrameChanged += OnPreviewFrameChanged;
            // The handler receives the new playhead and rebuilds the effect-layer stack at it.
            Session.PlayheadChanged += OnPlayheadChanged;
            Session.LedPickModeChanged += OnRedrawRequested;
            Session.LedPickSelectionChanged += OnRedrawRequested;
            Session.LayerLedPickModeChanged += OnRedrawRequested;
            Session.LayerLedPickSelectionChanged += OnRedrawRequested;
            // Entering/leaving a pick mode shows or hides the toolbar.
            Session.LayerLedPickModeChanged += SyncPathBar;
            Session.LedPickModeChanged += SyncPathBar;
            // Brings the bar in line with whatever pick mode is already active at bind time.
            SyncPathBar();
            // Hand the capture renderer to the session so it can sample LED frames off this GL context.
            _liveCaptureChunk = renderCaptureFrames;
            // From here on the session can call renderCaptureFrames to render LED frames through
            // this viewport's GL context.
            Session.CaptureLedFramesChunk = _liveCaptureChunk;

            // A recreated handle needs a fresh context: start over with a new renderer.
            _glControl.HandleDestroyed += (_, _) =>
            {
                _initialized = false;
                // The old renderer is dropped without Dispose, since its context is gone. The next
                // paint or capture initializes the new one.
                _renderer = new GlMapRenderer();
            };
            Disposed += (_, _) =>
            {
                Session.ViewModel.RedrawRequested -= OnRedrawRequested;
                Session.RenderOptionsChanged -= OnRedrawRequested;
                Session.ScenePreviewChanged -= OnScenePreviewChanged;
                Session.EffectLayersChanged -= OnEffectLayersChanged;
                Session.EffectLayerSelectionChanged -= OnEffectLayerSelectionChanged;
                Session.LayerPropertiesRequested -= OnLayerPropertiesRequested;
                Session.Preview.FrameChanged -= OnPreviewFrameChanged;
                Session.PlayheadChanged -= OnPlayheadChanged;
                Session.LedPickModeChanged -= OnRedrawRequested;
                Session.LedPickSelectionChanged -= OnRedrawRequested;
                Session.LayerLedPickModeChanged -= OnRedrawRequested;
                Session.LayerLedPickSelectionChanged -= OnRedrawRequested;
                Session.LayerLedPickModeChanged -= SyncPathBar;
                Session.LedPickModeChanged -= SyncPathBar;
                // Clears the hook only if the session still holds this viewport's delegate,
                // leaving any other assignment in place.
                if (ReferenceEquals(Session.CaptureLedFramesChunk, _liveCaptureChunk))
                    Session.CaptureLedFramesChunk = null;
            };
        }

        /// <summary>
        /// Evaluates <paramref name="count"/> consecutive frames starting at <paramref name="firstFrame"/> on
        /// this viewport's GL context and writes each frame's LED RGB into
        /// <paramref name="ledRgbFrames"/>[firstFrame + i]. Returns false if the control has no context.
        /// </summary>
        private bool renderCaptureFrames(IReadOnlyList<Vector2> ledPositions, IReadOnlyList<EffectLayer> layers, int firstFrame, int count, byte[][] ledRgbFrames)
        {
            // Returns false when there is no usable handle, so the caller can tell that nothing
            // was rendered.
            GLControl? gl = _glControl;
            if (gl == null || gl.IsDisposed || !gl.IsHandleCreated) return false; // control never shown — no GL context to use
            // The GL work must run on the control's UI thread. The call is marshalled there and
            // re-enters this method, which repeats the checks above.
            if (gl.InvokeRequired)
                return (bool)gl.Invoke(new Func<bool>(() => renderCaptureFrames(ledPositions, layers, firstFrame, count, ledRgbFrames)));

            // Lazily create the GL resources on the first real render.
            gl.MakeCurrent();
            // The same lazy setup as OnGlPaint. MakeCurrent above must come first so Initialize
            // creates its resources on this control's context.
            if (!_initialized)
            {
                _renderer.Initialize();
                applyViewport();
                _initialized = true;
            }

            // Three bytes per LED. With 500 LEDs, a frame CaptureFrame cannot produce becomes a
            // 1500-byte all-zero array.
            int bpf = ledPositions.Count * 3;
            for (int i = 0; i < count; i++)
            {
                // ledRgbFrames is indexed by absolute frame, so it needs at least firstFrame +
                // count slots. With firstFrame 40 and count 10, entries 40..49 are written.
                int frame = firstFrame + i;
                // Per-frame after-effects via the same backend the panel preview uses.
                var adjusted = SeldaFen.App.Rendering.PlaybackLayerBuilder.Build(layers, frame);
                ledRgbFrames[frame] = _renderer.CaptureFrame(ledPositions, adjusted) ?? new byte[bpf];
            }
            return true;
        }

        /// <summary>
        /// Public entry point for refitting the camera, using the same path as a scene change.
        /// </summary>
        public void FitView()
        {
            fitScene();
        }

        private void OnScenePreviewChanged()
        {
            // Fits right away only when the renderer exists and the control is wider than 1 px.
            // Otherwise _needFit defers the fit to the first paint with a real size.
            if (_initialized && (_glControl?.ClientSize.Width ?? 0) > 1) fitScene();
            else _needFit = true; // refit once the control is sized
            OnRedrawRequested();
        }

        // Fit the view to the scene preview and the effect layers.
        private void fitScene()
        {
            // Gathers every point that must be in view: the scene LEDs plus four rotated corners
            // per effect layer.
            var pts = new List<Vector2>();

            // Scene bounds.
            IReadOnlyList<Vector2>? scene = Session.ScenePreview;
            if (scene != null && scene.Count > 0) pts.AddRange(scene);

            // Effect-layer canvas bounds — include these too so they're in frame.
            foreach (EffectLayer lr in Session.EffectLayers)
                for (int i = 0; i < 4; i++)
                    pts.Add(LayerGeometry.Corner(lr.Bounds, lr.Rotation, i));

            // With no scene and no layers the camera is left unchanged.
            if (pts.Count == 0) return;
            // The 0.1 passed to FitTo is the margin around the combined bounds.
            Session.ViewModel.Camera.FitTo(Geometry.BoundsOf(pts), 0.1f);
            OnRedrawRequested();
        }

        private void OnRedrawRequested()
        {
            // Only invalidates, so several requests before the next paint lead to a single
            // OnGlPaint. Before the handle exists this does nothing.
            if (_glControl != null && _glControl.IsHandleCreated)
                _glControl.Invalidate();
        }

        // Moving the playhead changes the preview frame; rebuild the color background sampled from
        // that frame.
        private void OnPreviewFrameChanged()
        {
            // A null current frame clears both cached backgrounds.
            var frame = Session.Preview.Current;
            // GL takes the selected layer's composite; CpuBackground builds the LED sampling
            // background only when GL has no layer to serve.
            _effectLayerComposite = frame != null ? buildEffectLayerComposite(frame) : null;
            // The CPU colors are built only when there is a frame, no GL composite, and at least
            // one scene LED. When GL has a composite, _effectLayerColors is null.
            _effectLayerColors = (frame != null && _effectLayerComposite == null
                && Session.ScenePreview is { Count: > 0 } p)
                ? CpuBackground(p, frame) : null;
            OnRedrawRequested();
        }

        /// <summary>
        /// One GL layer showing the current preview frame inside the selected effect layer's
        /// rotated bounds, or null when no layer is selected or its bounds are empty.
        /// </summary>
        private List<GlEffectCompositor.Layer>? buildEffectLayerComposite(EffectFrame frame)
        {
            // Returns null when no layer is selected or the index is stale; OnPreviewFrameChanged
            // then falls back to CpuBackground.
            var layers = Session.EffectLayers;
            int idx = Session.SelectedEffectLayer;
            if (idx < 0 || idx >= layers.Count) return null;
            var layer = layers[idx];
            // The GL layer takes the center and half extents: a 200×100 bound gives a half size of
            // (100,50). Black-key threshold and softness are scaled from 0..255 to 0..1, and Alpha
            // from percent, so 75 becomes 0.75.
            var b = layer.Bounds;
            // Zero or negative size yields no composite, which also sends the caller to the CPU
            // fallback.
            if (b.Width <= 0f || b.Height <= 0f) return null;

            // One layer = the whole image: the canvas bounds rotated about their own center.
            return new List<GlEffectCompositor.Layer>
            {
                new(LayerGeometry.Center(b), new Vector2(b.Width / 2f, b.Height / 2f),
                    layer.Rotation, frame, 1f, Vector3.One, false, layer.BlackKeyEnabled,
                    layer.BlackKeyThreshold / 255f, layer.BlackKeySoftness / 255f, 1, 1,
                    false, false, false, false, false, layer.Alpha / 100f, null),
            };
        }

        /// <summary>
        /// Rebuilds the effect-layer stack at the new playhead and redraws.
        /// </summary>
        private void OnPlayheadChanged(double f)
        {
            // With no scene LEDs, the stack is dropped rather than built, whatever the playhead.
            IReadOnlyList<Vector2>? scene = Session.ScenePreview;
            // The stack is stored for OnGlPaint, which uses it only when there is no
            // selected-layer composite.
            _effectLayers = scene != null && scene.Count > 0 ? buildLayers(f) : null;
            OnRedrawRequested();
        }

        // A layer moved, resized, rotated or changed its clips: rebuild the stack at the same playhead.
        private void OnEffectLayersChanged() => OnPlayheadChanged(Session.PlayheadFrame);

        /// <summary>
        /// Composites the effect-layer stack at <paramref name="t"/> into the GL stack used for frame
        /// playback. Delegates to the shared <see cref="SeldaFen.App.Rendering.PlaybackLayerBuilder"/>.
        /// </summary>
        private List<GlEffectCompositor.Layer>? buildLayers(double t)
            => SeldaFen.App.Rendering.PlaybackLayerBuilder.Build(Session.EffectLayers, t);

        /// <summary>
        /// CPU fallback: the per-LED background sampled from one effect-layer
        /// frame, stretched over the bounds of the LEDs. Used only
        /// when the GL composite can't be served.
        /// </summary>
        private static Vector4[] CpuBackground(IReadOnlyList<Vector2> leds, EffectFrame frame)
        {
            // Bounds of the LED cloud.
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            // Axis-aligned bounds of all LEDs. With an empty list the loop never runs and the
            // color array is empty.
            foreach (Vector2 v in leds)
            {
                if (v.X < minX) minX = v.X;
                if (v.X > maxX) maxX = v.X;
                if (v.Y < minY) minY = v.Y;
                if (v.Y > maxY) maxY = v.Y;
            }
            // A zero span, from a single LED or LEDs on one vertical or horizontal line, is
            // replaced by 1 so the division is safe. Every LED then maps to the first column or
            // row.
            float dw = maxX - minX <= 0 ? 1 : maxX - minX;
            float dh = maxY - minY <= 0 ? 1 : maxY - minY;

            int w = frame.Width, h = frame.Height;
            var colors = new Vector4[leds.Count];
            for (int i = 0; i < leds.Count; i++)
            {
                // X maps left to right. Y is flipped, so the LED with the largest Y samples row 0.
                // With minX 0, maxX 10 and an 11-px-wide frame, an LED at x 5 gives nx 0.5 and px
                // 5.
                float nx = (leds[i].X - minX) / dw, ny = 1f - (leds[i].Y - minY) / dh;
                int px = Math.Clamp((int)MathF.Round(nx * (w - 1)), 0, Math.Max(0, w - 1));
                int py = Math.Clamp((int)MathF.Round(ny * (h - 1)), 0, Math.Max(0, h - 1));
                // Four bytes per pixel in B, G, R, A order. The frame's alpha is ignored and the
                // LED color is opaque.
                int idx = (py * w + px) * 4;
                byte bb = frame.Bgra[idx], g = frame.Bgra[idx + 1], r = frame.Bgra[idx + 2];
                colors[i] = new Vector4(r / 255f, g / 255f, bb / 255f, 1f);
            }
            return colors;
        }

        // ── Border-LED pick: selected LED positions (highlighted yellow) ──

        /// The selected canvas indices that still have LEDs, in
        /// order, for the GL selection highlight.
        private List<(int idx, Vector4 color)> buildPickHighlight()
        {
            // Only indices below the current scene count are kept, so entries left over from a
            // larger scene are skipped. Selection order is preserved.
            int n = Session.ScenePreview?.Count ?? 0;
            var list = new List<(int, Vector4)>(Session.LedPickSelection.Count);
            foreach (int idx in Session.LedPickSelection)
                if (idx >= 0 && idx < n) list.Add((idx, _pickedColor));
            return list;
        }

        // ── Border-LED effect: per-LED colors of the active border clips at the playhead ──

        private List<(int idx, Vector4 color)>? buildBorderLedHighlight(double playhead)
        {
            // Returns null rather than an empty list when there are no scene LEDs or no active
            // border clip produced colors.
            IReadOnlyList<Vector2>? leds = Session.ScenePreview;
            if (leds == null || leds.Count == 0) return null;
            Dictionary<int, Vector4>? ledColors = null;

            // Every layer and clip is scanned. A later clip writing the same LED index overwrites
            // an earlier one's color.
            foreach (EffectLayer layer in Session.EffectLayers)
            foreach (EffectClip clip in layer.Clips)
                if (clip.FxKind == MagicFxKind.Border && clip.Enabled
                    && playhead >= clip.Start && playhead < clip.End)
                {
                    List<int> store = BorderLedFx.StoredLeds(clip.FxParams);
                    if (store.Count == 0) continue;
                    // Speed is a percent, and zero or negative counts as 100%. At playhead 130,
                    // Start 100 and Speed 50, the position is 15, or -15 when the direction is
                    // Reverse.
                    double speed = clip.Speed <= 0 ? 1.0 : clip.Speed / 100.0;
                    double position = (playhead - clip.Start) * speed;
                    if (clip.Direction == EffectDirection.Reverse) position = -position;
                    // Brightness is passed as a 0..1 fraction of its percent value.
                    var levels = BorderLedFx.Evaluate(store, clip.FxParams, clip.PaletteFor,
                        position, clip.Brightness / 100.0);
                    if (levels.Count == 0) continue;
                    // Created lazily, so no dictionary is allocated when nothing is lit.
                    ledColors ??= new Dictionary<int, Vector4>();
                    foreach (var kv in levels)
                        ledColors[kv.Key] = new Vector4(kv.Value.R / 255f, kv.Value.G / 255f, kv.Value.B / 255f, 1f);
                }
            if (ledColors == null) return null;
            var list = new List<(int, Vector4)>(ledColors.Count);
            foreach (var kv in ledColors) list.Add((kv.Key, kv.Value));
            return list;
        }

        // ── Layer-LED pick: marquee over the scene LEDs ──

        // Selected LEDs cyan, the rest dark.
        private Vector4[] buildLayerPickColors()
        {
            // One color per scene LED. LEDs past the end of the mask stay in the unpicked color.
            int n = Session.ScenePreview?.Count ?? 0;
            IReadOnlyList<bool> mask = Session.LayerLedPickMask;
            var colors = new Vector4[n];
            for (int i = 0; i < n; i++)
                colors[i] = i < mask.Count && mask[i] ? _layerPickedColor : _layerUnpickedColor;
            return colors;
        }

        // The marquee rectangle in world space while a drag is in progress.
        private (Vector2 min, Vector2 max)? layerPickBox()
        {
            // No box until the drag threshold is crossed, so a plain click never draws a marquee.
            if (!_pickDragging || !_pickDidDrag) return null;
            Vector2 a = _pickDownWorld, b = _pickCurWorld;
            return (new Vector2(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y)),
                    new Vector2(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y)));
        }

        /// <summary>
        /// Non-left buttons are ignored here; OnGlMouseDown sends them to the view model for
        /// panning.
        /// </summary>
        private void layerPickDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _pickDragging = true;
            _pickDidDrag = false;
            _pickDownScreen = new Point(e.X, e.Y);
            // Both corners start at the down point, so the first box has zero size.
            _pickDownWorld = _pickCurWorld = Session.ViewModel.Camera.ScreenToWorld(e.X, e.Y);
            // Paired with LayerLedPickEndDrag in layerPickUp. Every LayerLedPickPreviewBox call
            // during the drag falls between the two.
            Session.LayerLedPickBeginDrag();
        }

        private void layerPickMove(MouseEventArgs e)
        {
            // Move events report every held button as flags, so Left is tested with a mask.
            // Without a drag in progress, moves are ignored.
            if (!_pickDragging || (e.Button & MouseButtons.Left) == 0) return;
            _pickCurWorld = Session.ViewModel.Camera.ScreenToWorld(e.X, e.Y);
            if (!_pickDidDrag)
            {
                int dx = e.X - _pickDownScreen.X, dy = e.Y - _pickDownScreen.Y;
                if (dx * dx + dy * dy >= DragThreshold * DragThreshold) _pickDidDrag = true;
            }
            // Below the threshold only the current corner is tracked; nothing is previewed or
            // redrawn.
            if (!_pickDidDrag) return;
            layerPickPreview();
            OnRedrawRequested();
        }

        // Shift while dragging deselects instead of selecting.
        private void layerPickPreview()
        {
            // Shift is read on every call, so the key handlers can re-run this to flip a drag
            // between selecting and deselecting without moving the mouse.
            if (layerPickBox() is { } box)
                Session.LayerLedPickPreviewBox(ledsInBox(box.min, box.max), !Shift);
        }

        private void layerPickUp(MouseEventArgs e)
        {
            // A click sets or, with Shift, clears the single nearest LED. A drag commits the final
            // box preview before the drag ends.
            if (!_pickDragging) return;
            if (_pickDidDrag) layerPickPreview();
            else
            {
                int idx = nearestLed(e.X, e.Y);
                if (idx >= 0) Session.LayerLedPickSet(idx, !Shift);
            }
            Session.LayerLedPickEndDrag();
            // Drag flags are reset only after the session has been told the drag ended.
            _pickDragging = false;
            _pickDidDrag = false;
            OnRedrawRequested();
        }

        /// <summary>
        /// Inclusive on every edge, and returned in LED index order. An LED exactly on the box
        /// border is a hit.
        /// </summary>
        private List<int> ledsInBox(Vector2 min, Vector2 max)
        {
            var hits = new List<int>();
            IReadOnlyList<Vector2>? leds = Session.ScenePreview;
            if (leds == null) return hits;
            for (int i = 0; i < leds.Count; i++)
            {
                Vector2 p = leds[i];
                if (p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y) hits.Add(i);
            }
            return hits;
        }

        // Closest LED within one LED diameter of a screen point, or -1.
        private int nearestLed(int x, int y)
        {
            // The search radius is Session.ScenePreviewDiameter, at least 1 world unit. Ties keep
            // the lower index because the test is strictly less.
            IReadOnlyList<Vector2>? leds = Session.ScenePreview;
            if (leds == null || leds.Count == 0) return -1;
            Vector2 world = Session.ViewModel.Camera.ScreenToWorld(x, y);
            float radius = MathF.Max(1f, Session.ScenePreviewDiameter);
            // Starts at radius². With diameter 10 the limit is 100, so an LED 6 units away (36) is
            // found, but one exactly 10 away is not.
            float best = radius * radius;
            int found = -1;
            for (int i = 0; i < leds.Count; i++)
            {
                float dx = leds[i].X - world.X;
                float dy = leds[i].Y - world.Y;
                float d2 = dx * dx + dy * dy;
                if (d2 < best)
                {
                    best = d2;
                    found = i;
                }
            }
            return found;
        }

        // ── Border-LED pick: click, box, Shift-line or Ctrl-trace ──

        private void ledPickDown(MouseEventArgs e)
        {
            // Holding Ctrl at mouse-down picks the LED under the cursor at once and starts no
            // drag, so the later mouse-up is ignored.
            if (e.Button != MouseButtons.Left) return;
            if (Ctrl) { traceLed(e.X, e.Y); return; }
            _ledPickDragging = true;
            _ledPickDidDrag = false;
            _ledPickLineMode = Shift;
            _ledPickDownScreen = new Point(e.X, e.Y);
            _ledPickDownWorld = _ledPickEndWorld = Session.ViewModel.Camera.ScreenToWorld(e.X, e.Y);
        }

        private void ledPickMove(MouseEventArgs e)
        {
            // Ctrl is checked before the drag state, so with Ctrl held every move event adds (or
            // with Shift removes) the LED under the cursor, even with no button pressed.
            if (Ctrl) { traceLed(e.X, e.Y); return; }
            if (!_ledPickDragging || (e.Button & MouseButtons.Left) == 0) return;
            _ledPickEndWorld = Session.ViewModel.Camera.ScreenToWorld(e.X, e.Y);
            if (!_ledPickDidDrag)
            {
                int dx = e.X - _ledPickDownScreen.X, dy = e.Y - _ledPickDownScreen.Y;
                if (dx * dx + dy * dy >= LedDragThreshold * LedDragThreshold) _ledPickDidDrag = true;
            }
            // Redraws only after the threshold, since before that nothing visible has changed.
            if (_ledPickDidDrag) OnRedrawRequested();
        }

        /// <summary>
        /// The selection is an ordered path, so the order of the Add calls matters: along the line
        /// for line mode, nearest-to-start first for a box. A click only ever adds the nearest LED.
        /// </summary>
        private void ledPickUp(MouseEventArgs e)
        {
            if (!_ledPickDragging) return;
            _ledPickDragging = false;
            if (_ledPickDidDrag)
            {
                if (_ledPickLineMode)
                {
                    foreach (int i in ledsAlongLine(_ledPickDownWorld, _ledPickEndWorld))
                        Session.LedPickAdd(i);
                }
                else if (Shift)
                {
                    foreach (int i in ledsInLedPickBox())
                        Session.LedPickRemove(i);
                }
                else
                {
                    foreach (int i in ledsInLedPickBox())
                        Session.LedPickAdd(i);
                }
            }
            else
            {
                int idx = nearestLed(e.X, e.Y);
                if (idx >= 0) Session.LedPickAdd(idx);
            }
            _ledPickDidDrag = false;
            OnRedrawRequested();
        }

        /// <summary>
        /// Component-wise min and max of the two corners, so dragging in any direction gives a
        /// valid box.
        /// </summary>
        private (Vector2 min, Vector2 max) ledPickBox()
            => (Vector2.Min(_ledPickDownWorld, _ledPickEndWorld), Vector2.Max(_ledPickDownWorld, _ledPickEndWorld));

        // LEDs in the rubber band, ordered by distance from where the drag started.
        private List<int> ledsInLedPickBox()
        {
            // Sorting by squared distance from the mouse-down point makes a box dragged from one
            // end of a strip add its LEDs starting at that end.
            var (min, max) = ledPickBox();
            List<int> hits = ledsInBox(min, max);
            IReadOnlyList<Vector2>? leds = Session.ScenePreview;
            if (leds == null) return hits;
            Vector2 origin = _ledPickDownWorld;
            hits.Sort((a, b) => Vector2.DistanceSquared(leds[a], origin).CompareTo(Vector2.DistanceSquared(leds[b], origin)));
            return hits;
        }

        // Ctrl-trace: add the LED under the cursor (Shift removes it).
        private void traceLed(int x, int y)
        {
            // Uses the same one-diameter reach as a click. Nothing under the cursor does nothing.
            int idx = nearestLed(x, y);
            if (idx < 0) return;
            if (Shift)
            {
                Session.LedPickRemove(idx);
                return;
            }
            Session.LedPickAdd(idx);
        }

        // LEDs within 3/4 of a diameter of the segment, ordered along it.
        private List<int> ledsAlongLine(Vector2 from, Vector2 to)
        {
            // Each LED is projected onto the segment with t clamped to 0..1 and kept if it lies
            // within reach of the closest point. Hits are then ordered by t from start to end.
            var result = new List<int>();
            IReadOnlyList<Vector2>? leds = Session.ScenePreview;
            if (leds == null || leds.Count == 0) return result;
            Vector2 dir = to - from;
            float len2 = dir.LengthSquared();
            // Reach is three quarters of the LED diameter, at least 1. With diameter 4 the reach
            // is 3, and reach² is 9.
            float reach = MathF.Max(1f, Session.ScenePreviewDiameter * 0.75f);
            float reach2 = reach * reach;
            var hits = new List<(float t, int idx)>();
            for (int i = 0; i < leds.Count; i++)
            {
                Vector2 rel = leds[i] - from;
                // For a zero-length segment, t is always 0 and the test becomes the distance from
                // the start point. From (0,0) to (10,0), an LED at (4,2) gets t 0.4, closest
                // (4,0), distance² 4 ≤ 9, so it is a hit.
                float t = len2 > 1e-6f ? Math.Clamp(Vector2.Dot(rel, dir) / len2, 0f, 1f) : 0f;
                Vector2 closest = from + dir * t;
                float dx = leds[i].X - closest.X;
                float dy = leds[i].Y - closest.Y;
                if (dx * dx + dy * dy <= reach2) hits.Add((t, i));
            }
            // List.Sort is not stable, so LEDs with equal t have no guaranteed order between them.
            hits.Sort((a, b) => a.t.CompareTo(b.t));
            foreach (var hit in hits) result.Add(hit.idx);
            return result;
        }

        // ── GL control wiring ──

        private void wireGlEvents()
        {
            if (_glControl == null) return;
            _glControl.Paint += OnGlPaint;
            _glControl.Resize += OnGlResize;
            _glControl.MouseDown += OnGlMouseDown;
            _glControl.MouseMove += OnGlMouseMove;
            _glControl.MouseUp += OnGlMouseUp;
            _glControl.MouseWheel += OnGlMouseWheel;
            // Marks every key as an input key, so arrows, Tab and similar reach KeyDown instead of
            // moving focus.
            _glControl.PreviewKeyDown += (_, e) => e.IsInputKey = true;
            _glControl.KeyUp += OnGlKeyUp;
            _glControl.KeyDown += OnGlKeyDown;
        }

        /// <summary>
        /// The renderer and the view model get the same pixel size, so drawing and ScreenToWorld
        /// agree.
        /// </summary>
        private void applyViewport()
        {
            if (_glControl == null) return;
            _renderer.Resize(_glControl.ClientSize.Width, _glControl.ClientSize.Height);
            Session.ViewModel.SetViewport(_glControl.ClientSize.Width, _glControl.ClientSize.Height);
        }

        // A selection change from elsewhere drops the viewport's own layer selection.
        private void OnEffectLayerSelectionChanged(int index)
        {
            // Only a change made elsewhere clears the local selection. trySelectLayer's own change
            // is shielded by _selectSyncing.
            if (!_selectSyncing) _selectedLayer = -1;
            OnRedrawRequested();
        }

        private void OnLayerPropertiesRequested(EffectLayer? layer)
        {
            // IndexOf gives -1 for a layer not in the list, which leaves nothing selected.
            _selectedLayer = layer == null ? -1 : Session.EffectLayers.IndexOf(layer);
            OnRedrawRequested();
        }

        // ── Indexed layers ──

        private List<GlMapRenderer.LayerQuad> buildLayerQuads()
        {
            // One outline quad per layer, colored by its index through LayerPalette, so a layer
            // keeps its color while the list order is stable.
            var layers = Session.EffectLayers;
            var quads = new List<GlMapRenderer.LayerQuad>(layers.Count);
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                var pal = LayerPalette.For(i);
                quads.Add(new GlMapRenderer.LayerQuad(
                    layer.Bounds.X, layer.Bounds.Y, layer.Bounds.Width, layer.Bounds.Height,
                    layer.Rotation, new Vector4(pal.R / 255f, pal.G / 255f, pal.B / 255f, 1f)));
            }
            return quads;
        }

        // Grab the selected layer's rotate knob or a resize handle; false when the pointer is on
        // neither, so the caller can try a layer body or hand the mouse to the base tool.
        private bool tryBeginLayerDrag(int x, int y)
        {
            // Only the selected layer exposes a knob and handles.
            int idx = _selectedLayer;
            if (idx < 0 || idx >= Session.EffectLayers.Count) return false;
            var layer = Session.EffectLayers[idx];
            RectangleF b = layer.Bounds;
            float rot = layer.Rotation;
            var cam = Session.ViewModel.Camera;

            // Rotate knob (wins over a corner handle nearby).
            Vector2 knobScreen = cam.WorldToScreen(LayerGeometry.RotateKnob(b, rot, cam.WorldPerPixel * RotateKnobGapPx));
            // The knob is tested before the handles, so it wins when it overlaps a corner handle.
            if (Math.Abs(knobScreen.X - x) <= HandlePickPx && Math.Abs(knobScreen.Y - y) <= HandlePickPx)
            {
                Vector2 center = cam.WorldToScreen(LayerGeometry.Center(b));
                _layerDrag = DragMode.Rotate;
                _dragLayerIndex = idx; _dragLayerRotation = layer.Rotation;
                // The start angle is measured in screen space around the projected center, the
                // same space layerRotate uses.
                _dragStartAngle = MathF.Atan2(y - center.Y, x - center.X);
                return true;
            }

            int handle = pickHandle(b, rot, cam, x, y);
            if (handle >= 0)
            {
                _layerDrag = DragMode.Resize;
                // The original bounds and rotation are frozen so every resize step works from the
                // shape at mouse-down.
                _dragLayerIndex = idx; _dragHandleIndex = handle; _handleDragBounds = b; _dragLayerRotation = rot;
                return true;
            }
            return false;
        }

        // Closest handle within HandlePickPx of a screen point, or -1.
        private static int pickHandle(RectangleF bounds, float rotation, Camera2D cam, int x, int y)
        {
            // A handle must pass the square box test first. Among those that pass, the smallest
            // Euclidean distance wins.
            int best = -1;
            float bestD2 = float.MaxValue;
            for (int i = 0; i < LayerHandles.Norm.Length; i++)
            {
                Vector2 s = cam.WorldToScreen(LayerGeometry.Handle(bounds, rotation, i));
                if (Math.Abs(s.X - x) > HandlePickPx || Math.Abs(s.Y - y) > HandlePickPx) continue;
                float d2 = (s.X - x) * (s.X - x) + (s.Y - y) * (s.Y - y);
                if (d2 < bestD2)
                {
                    bestD2 = d2;
                    best = i;
                }
            }
            return best;
        }

        // Select the topmost layer under the pointer (the later layers draw over the earlier ones)
        // and start moving it.
        private bool trySelectLayer(int x, int y)
        {
            Vector2 world = Session.ViewModel.Camera.ScreenToWorld(x, y);
            var layers = Session.EffectLayers;
            // Iterates from the end because later layers draw on top, so the topmost hit is
            // selected.
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                if (!LayerGeometry.Contains(layers[i].Bounds, layers[i].Rotation, world)) continue;

                _selectedLayer = i;
                _selectSyncing = true;
                // The finally block clears the shield even if a selection handler throws.
                try { Session.SelectedEffectLayer = i; }
                finally { _selectSyncing = false; }
                // Also opens the layer's properties and starts a move drag from this point.
                Session.ShowLayerProperties(layers[i]);

                _layerDrag = DragMode.Move;
                _dragLayerIndex = i;
                _dragLayerBounds = layers[i].Bounds;
                _dragWorldStart = world;
                OnRedrawRequested();
                return true;
            }
            return false;
        }

        // Move the grabbed layer by the world delta since the mouse-down (rotation-safe).
        private void layerMove(int x, int y)
        {
            // If the layer list changed under the drag and the index is gone, the drag stops
            // silently.
            if (_dragLayerIndex < 0 || _dragLayerIndex >= Session.EffectLayers.Count)
            {
                _layerDrag = DragMode.None;
                return;
            }
            // Offset from the mouse-down point applied to the frozen bounds. Size and rotation are
            // unchanged, so the move works the same for a rotated layer.
            Vector2 delta = Session.ViewModel.Camera.ScreenToWorld(x, y) - _dragWorldStart;
            Session.EffectLayers[_dragLayerIndex].Bounds = new RectangleF(
                _dragLayerBounds.X + delta.X,
                _dragLayerBounds.Y + delta.Y,
                _dragLayerBounds.Width, _dragLayerBounds.Height);
            // Raising the change rebuilds the layer stack through OnEffectLayersChanged.
            Session.RaiseEffectLayersChanged();
            OnRedrawRequested();
        }

        // Handle drag: the dragged corner follows the mouse; the opposite one (in the layer's
        // rotated frame) stays fixed; size is clamped to a minimum.
        private void layerResize(int x, int y)
        {
            if (_dragLayerIndex < 0 || _dragLayerIndex >= Session.EffectLayers.Count)
            {
                _layerDrag = DragMode.None;
                return;
            }
            Vector2 world = Session.ViewModel.Camera.ScreenToWorld(x, y);
            Vector2 center = LayerGeometry.Center(_handleDragBounds);
            // Cursor into the layer's local frame (un-rotate around the fixed center).
            Vector2 local = LayerGeometry.Rotate(world.X - center.X, world.Y - center.Y, -_dragLayerRotation);
            float hw = _handleDragBounds.Width / 2f, hh = _handleDragBounds.Height / 2f;
            // Norm holds 0..1 handle coordinates, with 0.5 meaning the handle sits mid-side and
            // does not control that axis.
            var (nx, ny) = LayerHandles.Norm[_dragHandleIndex];

            // Extent along each axis the handle controls: along an axis a side handle doesn't
            // control, the full original span is kept; otherwise the span runs from the cursor to
            // the opposite fixed edge.
            float left, right, top, bottom;
            // The fixed edge is opposite the handle. For a 100×50 layer centered at (50,25), with
            // handle (1,0.5) and the cursor at local x 70, left stays -50, right becomes 70 and
            // the width is 120.
            if (nx == 0.5f) { left = -hw; right = hw; }
            else { float fixedX = -(nx - 0.5f) * 2f * hw; left = MathF.Min(local.X, fixedX); right = MathF.Max(local.X, fixedX); }
            if (ny == 0.5f) { top = -hh; bottom = hh; }
            else { float fixedY = -(ny - 0.5f) * 2f * hh; top = MathF.Min(local.Y, fixedY); bottom = MathF.Max(local.Y, fixedY); }

            // Minimum 4 units across, then re-center in world space since the local center is no
            // longer the middle.
            float w = MathF.Max(4f, right - left), h = MathF.Max(4f, bottom - top);
            var localCenter = new Vector2((left + right) / 2f, (top + bottom) / 2f);
            // The local center shift is rotated back into world space. In the example, localCenter
            // (10,0) gives world center (60,25) and a new X of 0.
            Vector2 worldCenter = center + LayerGeometry.Rotate(localCenter.X, localCenter.Y, _dragLayerRotation);

            Session.EffectLayers[_dragLayerIndex].Bounds = new RectangleF(worldCenter.X - w / 2f, worldCenter.Y - h / 2f, w, h);
            Session.RaiseEffectLayersChanged();
            OnRedrawRequested();
        }

        // Rotate knob: angle the mouse makes around the layer center, applied to the layer's start angle.
        private void layerRotate(int x, int y)
        {
            if (_dragLayerIndex < 0 || _dragLayerIndex >= Session.EffectLayers.Count)
            {
                _layerDrag = DragMode.None;
                return;
            }
            // The center is taken from the current bounds on each move, and the angle is measured
            // in screen space like _dragStartAngle.
            Vector2 center = Session.ViewModel.Camera.WorldToScreen(LayerGeometry.Center(Session.EffectLayers[_dragLayerIndex].Bounds));
            float angle = MathF.Atan2(y - center.Y, x - center.X);
            // The screen-angle change in degrees is subtracted from the rotation at mouse-down.
            // Turning the mouse from 0 to +90 screen degrees lowers Rotation by 90.
            Session.EffectLayers[_dragLayerIndex].Rotation = _dragLayerRotation - (angle - _dragStartAngle) * 180f / MathF.PI;
            Session.RaiseEffectLayersChanged();
            OnRedrawRequested();
        }

        // Cursor feedback: over a rotate knob → hand; over a handle → that resize direction; over
        // the layer body → move; else default.
        private void updateLayerCursor(int x, int y)
        {
            // Uses the same priority as tryBeginLayerDrag, so the cursor shows what a click would
            // grab.
            if (_glControl == null) return;
            int idx = _selectedLayer;
            if (idx < 0 || idx >= Session.EffectLayers.Count) { _glControl.Cursor = Cursors.Default; return; }
            var layer = Session.EffectLayers[idx];
            RectangleF b = layer.Bounds;
            float rot = layer.Rotation;
            var cam = Session.ViewModel.Camera;
            Vector2 knobScreen = cam.WorldToScreen(LayerGeometry.RotateKnob(b, rot, cam.WorldPerPixel * RotateKnobGapPx));
            if (Math.Abs(knobScreen.X - x) <= HandlePickPx && Math.Abs(knobScreen.Y - y) <= HandlePickPx)
            { _glControl.Cursor = Cursors.Hand; return; }
            int handle = pickHandle(b, rot, cam, x, y);
            if (handle >= 0) { _glControl.Cursor = cursorForHandle(handle, rot); return; }
            if (LayerGeometry.Contains(b, rot, cam.ScreenToWorld(x, y))) { _glControl.Cursor = Cursors.SizeAll; return; }
            _glControl.Cursor = Cursors.Default;
        }

        // Pick axis-aligned resize cursor for a corner handle, accounting for the layer's rotation.
        private static Cursor cursorForHandle(int handle, float layerRotation)
        {
            // The handle's offset from the center is rotated by the layer angle, then its
            // screen-facing direction is folded into 0..180 and split into four 45° bands.
            var (nx, ny) = LayerHandles.Norm[handle];
            // Handle offset from the layer center, rotated into the canvas frame.
            Vector2 d = LayerGeometry.Rotate(nx - 0.5f, ny - 0.5f, layerRotation);
            // Y is negated before atan2. With no rotation, Norm (1,0.5) gives d (0.5,0), angle 0
            // and SizeWE, while (1,1) gives -45, which folds to 135 and SizeNESW.
            float ang = MathF.Atan2(-d.Y, d.X) * 180f / MathF.PI; // -180..180, 0 = right
            ang = ((ang % 180f) + 180f) % 180f;                   // 0..180 (axis is symmetric)
            if (ang < 22.5f || ang >= 157.5f) return Cursors.SizeWE;
            if (ang < 67.5f) return Cursors.SizeNWSE;
            if (ang < 112.5f) return Cursors.SizeNS;
            return Cursors.SizeNESW;
        }

        private void DisposeGl()
        {
            // Only a renderer that was initialized owns GL resources. The context must be current
            // before they are released.
            if (_initialized && _glControl != null)
            {
                try
                {
                    _glControl.MakeCurrent();
                    _renderer.Dispose();
                }
                catch { /* context tear-down at shutdown can throw if already gone */ }
            }
        }

        // ── GL events ──

        private void OnGlPaint(object? sender, PaintEventArgs e)
        {
            // Non-null here because Paint is wired only after Bind has created the control.
            GLControl gl = _glControl!;
            gl.MakeCurrent();
            if (!_initialized)
            {
                _renderer.Initialize();
                applyViewport();
                _initialized = true;
            }
            // A deferred fit runs only once the control has a real size in both directions.
            if (_needFit && gl.ClientSize.Width > 1 && gl.ClientSize.Height > 1)
            {
                _needFit = false;
                fitScene();
            }

            MapEditorViewModel vm = Session.ViewModel;
            // Map pixels and scene LEDs are both drawn at 1.5 times their configured diameters.
            _renderer.PixelDiameter = vm.Settings.PixelDiameter * 1.5f;
            _renderer.GridSpacing = vm.Settings.GridSpacing;
            _renderer.ShowGrid = Session.ShowGrid;
            _renderer.FillPixels = Session.FillPixels;
            _renderer.RoundPixels = Session.RoundPixels;
            _renderer.Background = Session.VisibleSceneBackground;
            _renderer.ScenePreview = Session.ScenePreview;
            _renderer.ScenePreviewDiameter = Session.ScenePreviewDiameter * 1.5f;
            _renderer.ScenePreviewOutline = PixelPalette.SceneOutline;

            // Layer-LED mode hides the effect overlays and the border path and colors LEDs by the
            // pick mask. The marquee tint follows Shift live.
            if (Session.LayerLedPickActive)
            {
                _renderer.ScenePreviewColors = buildLayerPickColors();
                _renderer.EffectLedLayers = null;
                _renderer.EffectLayers = null;
                _renderer.SelectedEffectLayer = -1;
                _renderer.BorderLeds = null;
                _renderer.PickPath = null;
                _renderer.PickLine = null;
                _renderer.PickRect = layerPickBox() is { } box ? (box.min, box.max, Shift ? _pickBoxRemoveColor : _pickBoxAddColor) : null;
            }
            else if (Session.LedPickActive)
            {
                _renderer.ScenePreviewColors = null;
                // Overrides the scene outline set above with the dim gray while a border path is
                // being picked.
                _renderer.ScenePreviewOutline = _dimColor;
                _renderer.EffectLedLayers = null;
                _renderer.EffectLayers = null;
                _renderer.SelectedEffectLayer = -1;
                _renderer.BorderLeds = buildPickHighlight();
                _renderer.PickPath = Session.LedPickSelection;
                bool dragging = _ledPickDragging && _ledPickDidDrag;
                // The line preview and the box preview are exclusive, chosen by the mode captured
                // at mouse-down, and shown only after the threshold.
                _renderer.PickLine = dragging && _ledPickLineMode ? (_ledPickDownWorld, _ledPickEndWorld) : null;
                _renderer.PickRect = dragging && !_ledPickLineMode
                    ? (ledPickBox().min, ledPickBox().max, Shift ? _pickBoxRemoveColor : _pickBoxAddColor) : null;
            }
            else
            {
                _renderer.ScenePreviewColors = _effectLayerColors;
                // The selected layer's composite for the preview frame takes precedence over the
                // playhead stack.
                _renderer.EffectLedLayers = _effectLayerComposite ?? _effectLayers;
                _renderer.EffectLayers = buildLayerQuads();
                _renderer.SelectedEffectLayer = _selectedLayer;
                _renderer.BorderLeds = buildBorderLedHighlight(Session.PlayheadFrame);
                _renderer.PickPath = null;
                _renderer.PickLine = null;
                _renderer.PickRect = null;
            }

            _renderer.Render(vm.Map, vm.Camera, vm.Overlay);
            // LED colors are read back after rendering and before SwapBuffers, so they match the
            // frame just drawn.
            if (Session.LiveCaptureEnabled)
            {
                _renderer.CaptureLedRgb();
                Session.LiveLedFrame = _renderer.LedRgb;
            }
            gl.SwapBuffers();
        }

        private void OnGlResize(object? sender, EventArgs e)
        {
            // Before the first paint there is no renderer to resize. The first paint applies the
            // size itself.
            if (!_initialized) return;
            _glControl!.MakeCurrent();
            applyViewport();
            _glControl.Invalidate();
        }

        private void OnGlMouseDown(object? sender, MouseEventArgs e)
        {
            // Focus is taken on any click so keyboard shortcuts reach this control.
            _glControl?.Focus();
            // In either pick mode, only the left button picks. Other buttons go to the view model,
            // which keeps panning working.
            if (Session.LayerLedPickActive)
            {
                if (e.Button == MouseButtons.Left) { layerPickDown(e); return; }
                Session.ViewModel.PointerDown(e.X, e.Y, MapButton(e.Button), Shift, Ctrl, Alt);
                return;
            }
            if (Session.LedPickActive)
            {
                if (e.Button == MouseButtons.Left) { ledPickDown(e); return; }
                Session.ViewModel.PointerDown(e.X, e.Y, MapButton(e.Button), Shift, Ctrl, Alt);
                return;
            }
            if (e.Button == MouseButtons.Left)
            {
                // Knob and handles take priority, then a layer body. A left click on empty space
                // clears the local selection and still reaches the view model.
                if (tryBeginLayerDrag(e.X, e.Y)) return;
                if (trySelectLayer(e.X, e.Y)) return;
                if (_selectedLayer != -1)
                {
                    _selectedLayer = -1;
                    OnRedrawRequested();
                }
            }
            Session.ViewModel.PointerDown(e.X, e.Y, MapButton(e.Button), Shift, Ctrl, Alt);
        }

        private void OnGlMouseMove(object? sender, MouseEventArgs e)
        {
            // Pick modes skip updateLayerCursor, so the cursor is reset in case a resize or move
            // cursor was left showing.
            if (Session.LayerLedPickActive || Session.LedPickActive)
                _glControl!.Cursor = Cursors.Default;
            if (Session.LayerLedPickActive)
            {
                // Middle/right drag still pans the view.
                if ((e.Button & (MouseButtons.Middle | MouseButtons.Right)) != 0)
                {
                    Session.ViewModel.PointerMove(e.X, e.Y, MapButton(e.Button), Shift, Ctrl, Alt);
                    return;
                }
                layerPickMove(e);
                return;
            }
            if (Session.LedPickActive)
            {
                if ((e.Button & (MouseButtons.Middle | MouseButtons.Right)) != 0)
                {
                    Session.ViewModel.PointerMove(e.X, e.Y, MapButton(e.Button), Shift, Ctrl, Alt);
                    return;
                }
                ledPickMove(e);
                return;
            }
            // An active layer drag consumes the move, and the view model gets no PointerMove for
            // it.
            if (_layerDrag == DragMode.Resize) { layerResize(e.X, e.Y); return; }
            if (_layerDrag == DragMode.Rotate) { layerRotate(e.X, e.Y); return; }
            if (_layerDrag == DragMode.Move) { layerMove(e.X, e.Y); return; }
            updateLayerCursor(e.X, e.Y);
            Session.ViewModel.PointerMove(e.X, e.Y, MapButton(e.Button), Shift, Ctrl, Alt);
        }

        private void OnGlMouseUp(object? sender, MouseEventArgs e)
        {
            if (Session.LayerLedPickActive)
            {
                if (e.Button == MouseButtons.Left) { layerPickUp(e); return; }
                Session.ViewModel.PointerUp(e.X, e.Y, MapButton(e.Button), Shift, Ctrl, Alt);
                return;
            }
            if (Session.LedPickActive)
            {
                if (e.Button == MouseButtons.Left) { ledPickUp(e); return; }
                Session.ViewModel.PointerUp(e.X, e.Y, MapButton(e.Button), Shift, Ctrl, Alt);
                return;
            }
            // Ends a layer drag without telling the view model, which never received the matching
            // PointerDown.
            if (_layerDrag != DragMode.None)
            {
                _layerDrag = DragMode.None;
                return;
            }
            Session.ViewModel.PointerUp(e.X, e.Y, MapButton(e.Button), Shift, Ctrl, Alt);
        }

        private void OnGlMouseWheel(object? sender, MouseEventArgs e)
        {
            // Ctrl is passed through with the wheel delta for the view model to interpret.
            Session.ViewModel.Wheel(e.X, e.Y, e.Delta, Ctrl);
        }

        // Releasing Shift mid-drag flips between select and deselect.
        private void OnGlKeyUp(object? sender, KeyEventArgs e)
        {
            // In layer mode the box preview is recomputed, since releasing Shift changes its
            // add/remove meaning. In border mode only a redraw is needed, because Shift is read at
            // paint and at release.
            if (Session.LayerLedPickActive && e.KeyCode == Keys.ShiftKey && _pickDidDrag)
            {
                layerPickPreview();
                OnRedrawRequested();
            }
            if (Session.LedPickActive && e.KeyCode == Keys.ShiftKey && _ledPickDidDrag)
                OnRedrawRequested();
        }

        private void OnGlKeyDown(object? sender, KeyEventArgs e)
        {
            // Layer-LED mode consumes every key, so Delete, copy, paste and undo cannot reach the
            // view model while it is active.
            if (Session.LayerLedPickActive)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Session.EndLayerLedPick();
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.Control && e.KeyCode == Keys.A)
                {
                    // Ctrl+A selects every LED, and Ctrl+Shift+A clears them all.
                    Session.LayerLedPickSetAll(!e.Shift);
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.ShiftKey && _pickDidDrag)
                {
                    layerPickPreview();
                    OnRedrawRequested();
                }
                return;
            }
            // Border-LED mode handles only Escape and Shift here. Every other key falls through to
            // the normal shortcuts below.
            if (Session.LedPickActive && e.KeyCode == Keys.Escape)
            {
                Session.EndLedPick();
                e.SuppressKeyPress = true;
                return;
            }
            if (Session.LedPickActive && e.KeyCode == Keys.ShiftKey && _ledPickDidDrag)
                OnRedrawRequested();

            if (e.KeyCode == Keys.Escape)
            {
                // Outside the pick modes, Escape returns the view model to its select state and
                // repaints.
                Session.ViewModel.EscapeToSelect();
                _glControl?.Invalidate();
                return;
            }
            if (e.KeyCode == Keys.F6)
            {
                Session.FitSelectedLayerToLeds();
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Delete)
            {
                Session.ViewModel.DeleteSelected();
                e.SuppressKeyPress = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.C)
            {
                Session.ViewModel.CopySelected();
                e.SuppressKeyPress = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.V)
            {
                Session.ViewModel.PasteClipboardPreview();
                e.SuppressKeyPress = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.Z)
            {
                Session.ViewModel.Undo();
                e.SuppressKeyPress = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.Y)
            {
                Session.ViewModel.Redo();
                e.SuppressKeyPress = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.X)
            {
                // Ctrl+X calls ExplodeSelectionToPorts, not a clipboard cut.
                Session.ViewModel.ExplodeSelectionToPorts();
                e.SuppressKeyPress = true;
            }
        }

        // ── Viewport input accessors ──

        private static bool Shift => (Control.ModifierKeys & Keys.Shift) != 0;
        /// <summary>
        /// Modifiers are read live from the keyboard state at the moment they are used, not from
        /// the event that triggered the handler.
        /// </summary>
        private static bool Ctrl => (Control.ModifierKeys & Keys.Control) != 0;
        private static bool Alt => (Control.ModifierKeys & Keys.Alt) != 0;

        /// <summary>
        /// The switch matches exact values, so combined buttons such as Left|Right map to None.
        /// </summary>
        private static PointerButton MapButton(MouseButtons button) => button switch
        {
            MouseButtons.Left => PointerButton.Left,
            MouseButtons.Middle => PointerButton.Middle,
            MouseButtons.Right => PointerButton.Right,
            _ => PointerButton.None
        };
    }
}
