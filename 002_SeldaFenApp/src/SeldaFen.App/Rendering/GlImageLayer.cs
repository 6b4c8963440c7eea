/*
 * Draws map background images as textured quads with adjustable opacity. Initialize must run on a
 * current GL context before any Draw. Draw loads each path's texture on first use and caches it,
 * including failures, which are stored as 0 and never retried. It then writes six vertices into
 * one shared buffer and draws them. Dispose frees the cached textures, the buffer, the vertex
 * array and the shader.
 */
using System.Drawing.Imaging;
using System.Numerics;
using OpenTK.Graphics.OpenGL4;
using PixelFormat = OpenTK.Graphics.OpenGL4.PixelFormat;

namespace SeldaFen.App.Rendering;

/// <summary>Ảnh nền của map: mỗi đường dẫn ảnh một texture, vẽ thành tứ giác trên 4 góc thế giới với độ mờ.</summary>
public sealed class GlImageLayer : IDisposable
{
    /// <summary>
    /// The vertex shader maps world positions through uProjection and passes the UV through
    /// unchanged.
    /// </summary>
    private const string VertexSource =
        "#version 330 core\n" +
        "layout(location = 0) in vec2 aPos;\n" +
        "layout(location = 1) in vec2 aUv;\n" +
        "uniform mat4 uProjection;\n" +
        "out vec2 vUv;\n" +
        "void main() { gl_Position = uProjection * vec4(aPos, 0.0, 1.0); vUv = aUv; }";

    /// <summary>
    /// The fragment shader multiplies the texture's own alpha by uAlpha, so transparent areas of
    /// the image stay transparent at any opacity.
    /// </summary>
    private const string FragmentSource =
        "#version 330 core\n" +
        "in vec2 vUv;\n" +
        "out vec4 FragColor;\n" +
        "uniform sampler2D uTex;\n" +
        "uniform float uAlpha;\n" +
        "void main() { vec4 c = texture(uTex, vUv); FragColor = vec4(c.rgb, c.a * uAlpha); }";

    private ShaderProgram _program = null!;
    private int _vao, _vbo;
    /// <summary>
    /// 24 floats hold 6 vertices of 4 floats each (x, y, u, v), which make two triangles.
    /// </summary>
    private readonly float[] _verts = new float[24];
    // 0 = ảnh không đọc được (không thử lại mỗi frame).
    private readonly Dictionary<string, int> _textures = new();

    /// <summary>
    /// Each vertex is 16 bytes (4 floats): attribute 0 is the position at offset 0 and attribute 1
    /// is the UV at offset 8. This matches the layout Draw writes.
    /// </summary>
    public void Initialize()
    {
        _program = new ShaderProgram(VertexSource, FragmentSource);
        _vao = GL.GenVertexArray();
        _vbo = GL.GenBuffer();
        GL.BindVertexArray(_vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 16, 0);
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 16, 8);
        GL.BindVertexArray(0);
    }

    /// <summary>corners: trên-trái, trên-phải, dưới-phải, dưới-trái (như BackgroundImage.Corners).</summary>
    public void Draw(string path, Vector2[] corners, float alpha, float[] projection)
    {
        // Missing corners or an empty path draw nothing and do not create a cache entry.
        if (corners.Length < 4 || string.IsNullOrEmpty(path)) return;
        int tex = Texture(path);
        // A path that failed to load returns 0 from the cache, so it is skipped without trying to
        // read the file again.
        if (tex == 0) return;

        int n = 0;
        // The quad is split into triangles 0-1-2 and 0-2-3. The UVs come out as corner 0 = (0,0),
        // 1 = (1,0), 2 = (1,1) and 3 = (0,1). The bitmap's first row is uploaded as v = 0, so the
        // image's top edge lands on corners 0 and 1.
        foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
        {
            _verts[n++] = corners[i].X; _verts[n++] = corners[i].Y;
            _verts[n++] = i == 1 || i == 2 ? 1 : 0; _verts[n++] = i >= 2 ? 1 : 0;
        }
        _program.Use();
        _program.SetMatrix4("uProjection", projection);
        _program.SetFloat("uAlpha", Math.Clamp(alpha, 0f, 1f));
        _program.SetInt("uTex", 0);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, tex);
        GL.BindVertexArray(_vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        // All 96 bytes are uploaded again on every call, because the corners can change from frame
        // to frame.
        GL.BufferData(BufferTarget.ArrayBuffer, _verts.Length * 4, _verts, BufferUsageHint.DynamicDraw);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
        GL.BindVertexArray(0);
        GL.BindTexture(TextureTarget.Texture2D, 0);
    }

    private int Texture(string path)
    {
        // A cache hit returns the stored handle, including 0 for a path that failed.
        if (_textures.TryGetValue(path, out int tex)) return tex;
        try
        {
            using var bmp = new Bitmap(path);
            // The image is locked as 32bpp ARGB. Its bytes sit in memory as B, G, R, A, which is
            // why the upload uses PixelFormat.Bgra.
            var bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            tex = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, tex);
            // Each pixel is 4 bytes, so every row is a multiple of 4 bytes and an alignment of 4
            // fits.
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, bmp.Width, bmp.Height, 0,
                          PixelFormat.Bgra, PixelType.UnsignedByte, bd.Scan0);
            // TexImage2D has already copied the pixels into GL, so the bits can be unlocked here.
            bmp.UnlockBits(bd);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }
        catch { tex = 0; }
        _textures[path] = tex;
        return tex;
    }

    public void Dispose()
    {
        // Zero entries mark failed loads and have no GL texture to delete.
        foreach (int t in _textures.Values) if (t != 0) GL.DeleteTexture(t);
        _textures.Clear();
        if (_vbo != 0) GL.DeleteBuffer(_vbo);
        if (_vao != 0) GL.DeleteVertexArray(_vao);
        _program?.Dispose();
    }
}
