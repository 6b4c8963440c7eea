using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SeldaFen.App.Services;
using OpenTK.Graphics.OpenGL4;

namespace SeldaFen.App.Rendering
{
    /// <summary>
    /// GPU effect compositor. Per LED: base "off" colour, then each layer in order — sample its decoded
    /// video frame at the layer's quad-local UV, tint, apply black-key transparency, blend. Overlapping
    /// layers compose (additive glow / stacking).
    /// </summary>
    public sealed class GlEffectCompositor : IDisposable
    {
        /// <summary>
        /// Half is a half-extent in world units. LedMask is indexed by LED position in the list
        /// given to SetLeds.
        /// </summary>
        public readonly record struct Layer(
            Vector2 Center,
            Vector2 Half,
            float Rotation,                     // degrees
            EffectFrame Frame,
            float Brightness,
            Vector3 Tint,
            bool Additive,
            bool BlackKeyOn,
            float Threshold,                    // 0..1
            float Softness,                     // 0..1
            int TileX,                          // repeat count in X
            int TileY,                          // repeat count in Y
            bool MirrorX,                       // mirror alternate tiled columns
            bool MirrorY,                       // mirror alternate tiled rows
            bool FlipX,                         // flip whole image horizontally
            bool FlipY,                         // flip whole image vertically
            bool KeepAspect = false,            // COVER: fill the quad, crop overflow
            float Opacity = 1f,                 // 0..1 whole-layer alpha
            bool[] LedMask = null);             // null = light every LED in rect; else each LED's own pick flag

        private ShaderProgram _program;
        private int _vao;
        private int _positionVbo;            // centre + size per LED — uploaded when the layout changes
        private float _ledSize = -1f;
        private float[] _posData = Array.Empty<float>();
        private int _ledCount;
        private IReadOnlyList<Vector2> _ledsRef;
        private bool _initialized;

        // ---- Offscreen "LED-readback" framebuffer. Gets a frame for the controller without ReadPixels on the window ----
        private int _fbo;
        private int _readTex;
        private int _fboW, _fboH;
        private byte[] _readbackBuf = Array.Empty<byte>();

        // ---- Per-layer selection masks: a tiny R8 texture per layer, one texel per LED, read in the shader ----
        private readonly List<int> _frameTex = new();       // per-layer frame texture id (cached; reused while the slot matches)
        private readonly List<int> _maskTex = new();        // per-layer mask texture id (cached)
        private readonly List<bool[]> _maskSrc = new();     // mask array each cached texture was built from
        private readonly List<int> _maskCount = new();      // LED count each cached texture was built for
        private byte[] _maskGpu = Array.Empty<byte>();      // bool[] -> R8 staging

        public void Initialize()
        {
            _program = new ShaderProgram(Vertex, Fragment);
            _vao = GL.GenVertexArray();
            _positionVbo = GL.GenBuffer();

            GL.BindVertexArray(_vao);

            // location 0: the LED centre, re-uploaded only when the layout changes.
            GL.BindBuffer(BufferTarget.ArrayBuffer, _positionVbo);
            GL.EnableVertexAttribArray(0);
            // offset 0 within position; use a 12-byte stride (x, y, size) so aSize stays readable.
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 12, 0);
            GL.EnableVertexAttribArray(1);
            // aSize is the third float of each 12-byte record, at byte offset 8.
            GL.VertexAttribPointer(1, 1, VertexAttribPointerType.Float, false, 12, 8);

            GL.BindVertexArray(0);
            _initialized = true;
        }

        /// <summary>
        /// Upload the per-LED centres and size. Skipped when the same list, diameter and LED count were uploaded last.
        /// </summary>
        public void SetLeds(IReadOnlyList<Vector2> pts, float diameter)
        {
            // The cache check uses reference equality, so editing the same list in place without
            // changing its count or the diameter does not re-upload. Pass a new list to force an
            // upload.
            if (ReferenceEquals(pts, _ledsRef) && diameter == _ledSize && _ledCount == pts.Count) return;
            _ledsRef = pts; _ledSize = diameter;
            // The staging array only grows, and only the first i floats are uploaded, so a stale
            // tail is never sent.
            if (_posData.Length < pts.Count * 3) _posData = new float[pts.Count * 3];
            int i = 0;
            foreach (var p in pts) { _posData[i++] = p.X; _posData[i++] = p.Y; _posData[i++] = diameter; }
            _ledCount = pts.Count;
            GL.BindVertexArray(_vao);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _positionVbo);
            GL.BufferData(BufferTarget.ArrayBuffer, i * sizeof(float), _posData, BufferUsageHint.DynamicDraw);
            GL.BindVertexArray(0);
        }

        /// <summary>Solid-off LED circles only. The caller must have set the GL viewport already.</summary>
        public void DrawBase(float[] projection, float zoom, bool round, Vector3 offColor)
        {
            // Nothing is drawn until Initialize has run and SetLeds has uploaded at least one LED.
            if (!_initialized || _ledCount == 0) return;
            _program.Use();
            _program.SetMatrix4("uProjection", projection);
            _program.SetFloat("uPixelsPerWorld", zoom);
            _program.SetInt("uIndexMode", 0);
            _program.SetInt("uRound", round ? 1 : 0);
            _program.SetInt("uMode", 0);
            _program.SetInt("uMaskOn", 0);
            _program.SetVector3("uOffColor", offColor);
            _program.SetVector2("uCenter", Vector2.Zero);
            _program.SetVector2("uHalf", Vector2.One);
            _program.SetFloat("uRot", 0f);
            // One/Zero overwrites whatever is under each LED, so this pass must come before
            // DrawLayers.
            GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.Zero);

            GL.BindVertexArray(_vao);
            GL.DrawArrays(PrimitiveType.Points, 0, _ledCount);
            GL.BindVertexArray(0);
        }

        /// <summary>
        /// Textured layer pass, drawn over the bound target WITHOUT touching the viewport or the framebuffer binding,
        /// so it composites over whatever the caller already drew.
        /// </summary>
        public void DrawLayers(float[] projection, float zoom, bool round, IReadOnlyList<Layer> layers)
        {
            if (!_initialized || _ledCount == 0 || layers.Count == 0) return;
            _program.Use();
            _program.SetMatrix4("uProjection", projection);
            _program.SetFloat("uPixelsPerWorld", zoom);
            _program.SetInt("uIndexMode", 0);
            _program.SetInt("uRound", round ? 1 : 0);
            _program.SetInt("uMode", 1);
            _program.SetInt("uTex", 0);
            _program.SetInt("uMask", 1);

            GL.BindVertexArray(_vao);
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                int tex = UploadFrame(i, layer.Frame);
                // A skipped layer sets no uniforms and draws nothing, and the following layers
                // still run.
                if (tex < 0) continue;                          // no decoded frame for this slot yet
                // This sets uMaskOn for this layer, so it must run before the draw. Otherwise the
                // previous layer's mask state would carry over.
                UploadMask(i, layer.LedMask);

                // UploadMask leaves unit 1 active, so unit 0 must be selected again before the
                // frame texture is bound for uTex.
                GL.ActiveTexture(TextureUnit.Texture0);
                GL.BindTexture(TextureTarget.Texture2D, tex);

                _program.SetVector2("uCenter", layer.Center);
                // A floor of 0.001 avoids division by zero in the shader, both for local / uHalf
                // and for the aspect ratio uHalf.x / uHalf.y.
                _program.SetVector2("uHalf", new Vector2(MathF.Max(0.001f, layer.Half.X), MathF.Max(0.001f, layer.Half.Y)));
                _program.SetFloat("uRot", layer.Rotation);
                _program.SetFloat("uBrightness", layer.Brightness);
                _program.SetFloat("uOpacity", layer.Opacity);
                _program.SetVector3("uTint", layer.Tint);
                _program.SetInt("uBlackKeyOn", layer.BlackKeyOn ? 1 : 0);
                _program.SetFloat("uThreshold", layer.Threshold);
                _program.SetFloat("uSoftness", layer.Softness);
                // A tile count of at least 1 keeps uv * tile from collapsing to a single texel
                // when TileX or TileY is 0 or negative.
                _program.SetFloat("uTileX", MathF.Max(1, layer.TileX));
                _program.SetFloat("uTileY", MathF.Max(1, layer.TileY));
                _program.SetInt("uMirrorX", layer.MirrorX ? 1 : 0);
                _program.SetInt("uMirrorY", layer.MirrorY ? 1 : 0);
                _program.SetInt("uFlipX", layer.FlipX ? 1 : 0);
                _program.SetInt("uFlipY", layer.FlipY ? 1 : 0);
                _program.SetInt("uKeepAspect", layer.KeepAspect ? 1 : 0);
                // Keeps the texture aspect uTexW / uTexH finite.
                _program.SetFloat("uTexW", MathF.Max(1f, layer.Frame.Width));
                _program.SetFloat("uTexH", MathF.Max(1f, layer.Frame.Height));
                // Additive layers add src * alpha onto what is already drawn; other layers use the
                // usual "over" blend.
                GL.BlendFunc(BlendingFactorSrc.SrcAlpha, layer.Additive ? BlendingFactorDest.One : BlendingFactorDest.OneMinusSrcAlpha);
                GL.DrawArrays(PrimitiveType.Points, 0, _ledCount);
            }
            GL.BindVertexArray(0);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            BindMaskUnit();
            // Restores the standard alpha blend for whatever the caller draws next.
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
        }

        /// <summary>
        /// Offscreen LED-readback: render this frame into an FBO at one pixel PER LED (LED i -> pixel i), read it back,
        /// and return the pixels packed RGB in LED-index order (count*3). Composites "base off colour + layers" via the
        /// shader's index mode, with no camera and no window ReadPixels. Returns null if nothing is ready.
        /// </summary>
        public byte[] ReadbackLeds(Vector3 offColor, IReadOnlyList<Layer> layers)
        {
            if (!_initialized || _ledCount == 0) return null;
            int count = _ledCount;
            // One pixel per LED, at most 1024 per row; further LEDs wrap onto more rows, as the shader does.
            int fboW = Math.Min(count, 1024);
            int fboH = (count + fboW - 1) / fboW;
            EnsureFbo(fboW, fboH);

            // Framebuffer, viewport and scissor state are saved here and restored after the read,
            // so the caller's window pass is left as it was.
            int prevFbo = GL.GetInteger(GetPName.FramebufferBinding);
            int[] vp = new int[4]; GL.GetInteger(GetPName.Viewport, vp);
            bool scissored = GL.IsEnabled(EnableCap.ScissorTest);

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
            GL.Viewport(0, 0, fboW, fboH);
            // The whole target must be cleared, or a reused texture leaks last frame's tail into pixels >= count.
            GL.Disable(EnableCap.ScissorTest);
            GL.ClearColor(0f, 0f, 0f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit);
            GL.Enable(EnableCap.Blend);

            _program.Use();
            // In index mode uProjection and uPixelsPerWorld are ignored; positions come from
            // gl_VertexID, and UVs still come from the world position.
            _program.SetInt("uIndexMode", 1);
            _program.SetFloat("uFboW", fboW);
            _program.SetFloat("uFboH", fboH);
            _program.SetInt("uRound", 0);                       // a square pixel per LED
            GL.BindVertexArray(_vao);

            // base "off" pass — solid colour under every LED
            _program.SetInt("uMode", 0);
            _program.SetInt("uMaskOn", 0);
            _program.SetVector3("uOffColor", offColor);
            // One/Zero makes the off colour replace the cleared pixel rather than blend with it.
            GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.Zero);
            GL.DrawArrays(PrimitiveType.Points, 0, count);

            if (layers.Count > 0)
            {
                _program.SetInt("uMode", 1);
                _program.SetInt("uTex", 0);
                _program.SetInt("uMask", 1);
                for (int i = 0; i < layers.Count; i++)
                {
                    var layer = layers[i];
                    int tex = UploadFrame(i, layer.Frame);
                    if (tex < 0) continue;
                    UploadMask(i, layer.LedMask);

                    GL.ActiveTexture(TextureUnit.Texture0);
                    GL.BindTexture(TextureTarget.Texture2D, tex);

                    _program.SetVector2("uCenter", layer.Center);
                    _program.SetVector2("uHalf", new Vector2(MathF.Max(0.001f, layer.Half.X), MathF.Max(0.001f, layer.Half.Y)));
                    _program.SetFloat("uRot", layer.Rotation);
                    _program.SetFloat("uBrightness", layer.Brightness);
                    _program.SetFloat("uOpacity", layer.Opacity);
                    _program.SetVector3("uTint", layer.Tint);
                    _program.SetInt("uBlackKeyOn", layer.BlackKeyOn ? 1 : 0);
                    _program.SetFloat("uThreshold", layer.Threshold);
                    _program.SetFloat("uSoftness", layer.Softness);
                    _program.SetFloat("uTileX", MathF.Max(1, layer.TileX));
                    _program.SetFloat("uTileY", MathF.Max(1, layer.TileY));
                    _program.SetInt("uMirrorX", layer.MirrorX ? 1 : 0);
                    _program.SetInt("uMirrorY", layer.MirrorY ? 1 : 0);
                    _program.SetInt("uFlipX", layer.FlipX ? 1 : 0);
                    _program.SetInt("uFlipY", layer.FlipY ? 1 : 0);
                    _program.SetInt("uKeepAspect", layer.KeepAspect ? 1 : 0);
                    _program.SetFloat("uTexW", MathF.Max(1f, layer.Frame.Width));
                    _program.SetFloat("uTexH", MathF.Max(1f, layer.Frame.Height));
                    GL.BlendFunc(BlendingFactorSrc.SrcAlpha, layer.Additive ? BlendingFactorDest.One : BlendingFactorDest.OneMinusSrcAlpha);
                    GL.DrawArrays(PrimitiveType.Points, 0, count);
                }
                GL.BindTexture(TextureTarget.Texture2D, 0);
                BindMaskUnit();
            }

            GL.BindVertexArray(0);

            // One read for the whole target.
            if (_readbackBuf.Length < fboW * fboH * 3) _readbackBuf = new byte[fboW * fboH * 3];
            // RGB rows are fboW*3 bytes, which need not be a multiple of 4. With the default
            // alignment of 4, a 5-pixel row (15 bytes) would be padded to 16 and shift every later
            // row.
            GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
            // ReadPixels returns rows bottom-first, and the vertex shader puts row 0 at the bottom
            // of clip space, so LED i lands at byte i*3 of the buffer with no reordering.
            GL.ReadPixels(0, 0, fboW, fboH, PixelFormat.Rgb, PixelType.UnsignedByte, _readbackBuf);

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
            GL.Viewport(vp[0], vp[1], vp[2], vp[3]);
            if (scissored) GL.Enable(EnableCap.ScissorTest);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);

            // Only count*3 bytes are copied, which drops the padding pixels. A fresh array is
            // returned because _readbackBuf is reused on the next call.
            var frame = new byte[count * 3];
            Array.Copy(_readbackBuf, frame, count * 3);
            return frame;
        }

        // -------------------- internals --------------------

        /// <summary>
        /// (Re)build the readback colour texture (RGBA8, 1 pixel per LED) + FBO when its size changes; reused
        /// across frames otherwise.
        /// </summary>
        private void EnsureFbo(int w, int h)
        {
            // The texture and FBO are rebuilt only when the LED-count-derived size changes;
            // otherwise they are reused.
            if (_fbo != 0 && _fboW == w && _fboH == h) return;
            if (_readTex != 0) GL.DeleteTexture(_readTex);
            if (_fbo != 0) GL.DeleteFramebuffer(_fbo);

            _readTex = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, _readTex);
            // The storage is RGBA8, but it is read back as RGB, and ReadPixels drops alpha in the
            // conversion.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, w, h, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);

            _fbo = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _readTex, 0);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            _fboW = w; _fboH = h;
        }

        /// <summary>
        /// (Re)build one layer's 1-texel-per-LED selection mask. Cached across frames; rebuilt only when the layer's
        /// mask array or the LED count change. The shader fetches uMaskW texels per row.
        /// </summary>
        private void UploadMask(int idx, bool[] mask)
        {
            // With no mask, every LED inside the layer's quad is lit.
            if (mask == null || _ledCount == 0) { _program.SetInt("uMaskOn", 0); return; }

            // The lists grow in parallel per slot. A count of -1 and a null source force the first
            // upload.
            while (_maskTex.Count <= idx) { _maskTex.Add(0); _maskSrc.Add(null); _maskCount.Add(-1); }
            // Uses the same 1024 cap as the readback width. The shader finds a row as id / uMaskW,
            // so uMaskW must match the width used for this texture.
            int w = MaskAtlasWidth(_ledCount);
            int rows = (_ledCount + w - 1) / w;
            if (_maskTex[idx] == 0) _maskTex[idx] = GL.GenTexture();
            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, _maskTex[idx]);

            // 1 texel per LED. Re-upload when the array reference or the LED count it was built for changes.
            // LEDs beyond the end of the array are lit.
            if (!ReferenceEquals(_maskSrc[idx], mask) || _maskCount[idx] != _ledCount)
            {
                if (_maskGpu.Length < w * rows) _maskGpu = new byte[w * rows];
                else System.Array.Clear(_maskGpu, 0, w * rows);
                // Example: a 10-entry mask with 12 LEDs sets LEDs 10 and 11 to 255 (lit).
                for (int i = 0; i < _ledCount; i++) _maskGpu[i] = (byte)((i >= mask.Length || mask[i]) ? 255 : 0);
                // R8 rows are w bytes, which need not be a multiple of 4, so byte alignment keeps
                // rows from being misread.
                GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R8, w, rows, 0,
                              PixelFormat.Red, PixelType.UnsignedByte, _maskGpu);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
                _maskSrc[idx] = mask;
                _maskCount[idx] = _ledCount;
            }

            _program.SetInt("uMaskOn", 1);
            _program.SetFloat("uMaskW", w);
        }

        private void BindMaskUnit()
        {
            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.ActiveTexture(TextureUnit.Texture0);
        }

        /// <summary>
        /// Mask texture width: the LED count capped at 1024 (at least 1).
        /// </summary>
        private static int MaskAtlasWidth(int n) => Math.Max(1, Math.Min(n, 1024));

        /// <summary>
        /// Upload one layer's current decoded BGRA frame into its texture. Lazily creates one texture per
        /// slot index and re-uploads on every call, with clamp wrap + linear filtering.
        /// </summary>
        private int UploadFrame(int idx, EffectFrame f)
        {
            // A missing or short buffer (fewer than W*H*4 bytes) returns -1, and the caller skips
            // that layer for this frame.
            if (f.Width <= 0 || f.Height <= 0 || f.Bgra.Length < f.Width * f.Height * 4) return -1;
            while (_frameTex.Count <= idx) _frameTex.Add(GL.GenTexture());
            int tex = _frameTex[idx];
            GL.BindTexture(TextureTarget.Texture2D, tex);
            // The frame is re-uploaded on every call, even when it has not changed since the last
            // one.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, f.Width, f.Height, 0,
                          PixelFormat.Bgra, PixelType.UnsignedByte, f.Bgra);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            return tex;
        }

        public void Dispose()
        {
            foreach (int t in _frameTex) GL.DeleteTexture(t);   // per-layer frame textures
            _frameTex.Clear();
            foreach (int t in _maskTex) if (t != 0) GL.DeleteTexture(t);  // per-layer mask textures
            _maskTex.Clear(); _maskSrc.Clear(); _maskCount.Clear();
            if (_readTex != 0) GL.DeleteTexture(_readTex);      // readback FBO target
            if (_fbo != 0) GL.DeleteFramebuffer(_fbo);
            if (_positionVbo != 0) GL.DeleteBuffer(_positionVbo);
            if (_vao != 0) GL.DeleteVertexArray(_vao);
            _program?.Dispose();
        }

        /// <summary>
        /// gl_VertexID is used as the LED index for both the mask lookup and the readback pixel, so
        /// every draw must start at vertex 0 in SetLeds order. Example UV: an unrotated LED at
        /// uCenter + (uHalf.x, 0) gives local.x = uHalf.x, so vUV = (1.0, 0.5).
        /// </summary>
        private const string Vertex = @"#version 330 core
layout(location = 0) in vec2 aPos;
layout(location = 1) in float aSize;
uniform mat4 uProjection;
uniform float uPixelsPerWorld;
uniform vec2 uCenter;  // layer quad centre (world)
uniform vec2 uHalf;    // layer quad half-size (world)
uniform float uRot;    // layer rotation (degrees)
uniform int uIndexMode; // 1 = offscreen readback: place each LED at its index pixel
uniform float uFboW;    // readback target width (pixels)
uniform float uFboH;    // readback target height (pixels)
uniform sampler2D uMask; // this layer's per-LED selection mask (R8, uMaskW texels per row)
uniform int uMaskOn;     // 1 = the layer only lights the LEDs picked for it
uniform float uMaskW;    // mask texels per row
out vec2 vUV;
out float vInside;
out float vPicked;
void main()
{
    vPicked = 1.0;
    if (uMaskOn == 1)
    {
        int mw = int(uMaskW);
        int id = gl_VertexID;
        vPicked = texelFetch(uMask, ivec2(id - (id / mw) * mw, id / mw), 0).r;
    }
    if (uIndexMode == 1)
    {
        // one pixel per LED: vertex i -> pixel (i%W, i/W), no camera. vUV below still uses the
        // world position, so each LED composites exactly as it does on screen.
        float idx = float(gl_VertexID);
        float col = mod(idx, uFboW);
        float row = floor(idx / uFboW);
        gl_Position = vec4(((col + 0.5) / uFboW) * 2.0 - 1.0,
                           ((row + 0.5) / uFboH) * 2.0 - 1.0, 0.0, 1.0);
        gl_PointSize = 1.0;
    }
    else
    {
        gl_Position = uProjection * vec4(aPos, 0.0, 1.0);
        gl_PointSize = max(1.0, aSize * uPixelsPerWorld);
    }
    float r = radians(-uRot);
    float cs = cos(r), sn = sin(r);
    vec2 d = aPos - uCenter;
    vec2 local = vec2(d.x * cs - d.y * sn, d.x * sn + d.y * cs); // into the quad's local frame
    vUV = vec2((local.x / uHalf.x) * 0.5 + 0.5, 0.5 - (local.y / uHalf.y) * 0.5); // world Y up -> tex Y down
    vInside = (abs(local.x) <= uHalf.x && abs(local.y) <= uHalf.y) ? 1.0 : 0.0;
}";

        /// <summary>
        /// Keep-aspect example: half (2,1) gives Aq = 2, and a 1920x1080 frame gives At ≈ 1.78. Aq
        /// &gt; At, so uv.y is scaled by about 0.89 and only the middle rows are sampled. Black-key
        /// example: threshold 0.2 and softness 0.1 with bright 0.25 give alpha 0.5.
        /// </summary>
        private const string Fragment = @"#version 330 core
in vec2 vUV;
in float vInside;
in float vPicked;   // 0 = LED khong thuoc tap LED cua layer nay
out vec4 FragColor;
uniform int uMode;        // 0 = base 'off' colour, 1 = textured layer
uniform int uRound;       // 1 = circular LED, 0 = square
uniform sampler2D uTex;
uniform vec3 uOffColor;
uniform int uBlackKeyOn;
uniform float uThreshold; // 0..1 brightness fully transparent at/below
uniform float uSoftness;  // 0..1 feather above the threshold
uniform float uBrightness;
uniform float uOpacity;   // 0..1 layer/effect opacity (alpha)
uniform vec3 uTint;
uniform float uTileX;     // tile X (repeat count, >=1)
uniform float uTileY;     // tile Y
uniform int uMirrorX;     // alternate tiled columns mirrored
uniform int uMirrorY;
uniform int uFlipX;       // flip X (whole image)
uniform int uFlipY;
uniform int uKeepAspect;  // 1 = keep aspect (COVER: scale up to fill + crop)
uniform float uTexW;      // texture (frame) size, for aspect
uniform float uTexH;
uniform vec2 uHalf;       // quad half-size (world); layer aspect = uHalf.x/uHalf.y
void main()
{
    vec2 c = gl_PointCoord * 2.0 - 1.0;
    if (uRound == 1 && dot(c, c) > 1.0) discard; // round LED mask

    if (uMode == 0) { FragColor = vec4(uOffColor, 1.0); return; } // base off pass

    if (vInside < 0.5) discard;                  // LED outside this layer's quad
    if (vPicked < 0.5) discard;                  // LED not picked for this layer

    // ---- keep-aspect / tiling / mirror / flip -> sample UV -----------------------------
    vec2 uv = vUV;
    // Keep aspect (COVER): sample the CENTER region of the texture so it fills the quad while
    // preserving its aspect -> no black bars on any edge; the overflow is cropped. uv stays in [0,1].
    if (uKeepAspect == 1)
    {
        float Aq = uHalf.x / uHalf.y;   // layer aspect (w/h)
        float At = uTexW / uTexH;       // texture aspect
        if (Aq > At) uv.y = (uv.y - 0.5) * (At / Aq) + 0.5; // layer wider -> crop top/bottom
        else         uv.x = (uv.x - 0.5) * (Aq / At) + 0.5; // layer taller -> crop left/right
    }
    if (uFlipX == 1) uv.x = 1.0 - uv.x; // flip the whole image
    if (uFlipY == 1) uv.y = 1.0 - uv.y;

    float tx = uv.x * uTileX, ty = uv.y * uTileY;
    int ix = int(floor(tx)), iy = int(floor(ty));
    float fx = tx - float(ix), fy = ty - float(iy);          // position within the tile
    if (uMirrorX == 1 && (ix - 2 * (ix / 2)) == 1) fx = 1.0 - fx; // odd columns mirrored
    if (uMirrorY == 1 && (iy - 2 * (iy / 2)) == 1) fy = 1.0 - fy; // odd rows mirrored

    vec3 rgb = texture(uTex, vec2(fx, fy)).rgb;

    float alpha = 1.0;
    if (uBlackKeyOn == 1)
    {
        float bright = max(rgb.r, max(rgb.g, rgb.b));
        if (bright <= uThreshold) discard;                                   // transparent-black
        if (uSoftness > 0.0 && bright < uThreshold + uSoftness)
            alpha = clamp((bright - uThreshold) / uSoftness, 0.0, 1.0);       // feathered edge
    }

    FragColor = vec4(rgb * uBrightness * uTint, alpha * uOpacity);
}";
    }
}
