/*
 * Renders a whole string as one textured quad in OpenGL. GDI+ draws the text in white onto a
 * padded bitmap, the pixels are uploaded as a texture, and a small shader tints that texture's
 * alpha with the requested color. The constructor needs a current GL context because it compiles
 * the shader and sets up the vertex layout. Draw and Measure both go through GetGlyph, which
 * caches one texture per distinct string. Draw refills one shared 24-float array and uploads it,
 * so calls must not overlap. Dispose releases the textures, buffers, shader and GDI+ objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Numerics;
using OpenTK.Graphics.OpenGL4;
using static OpenTK.Graphics.OpenGL4.GL;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using SysFont = System.Drawing.Font;

namespace SeldaFen.App.Rendering;

public sealed class GlTextRenderer : IDisposable
{
    private readonly ShaderProgram shader;

    private readonly int vertexArray;

    private readonly int vertexBuffer;

    private readonly SysFont font;

    private readonly StringFormat format;

    /// <summary>
    /// Keyed by the full text rather than by character, so each distinct label gets its own
    /// texture; GetGlyph empties it once it holds more than 48 entries.
    /// </summary>
    private readonly Dictionary<string, Glyph> glyphCache = new Dictionary<string, Glyph>();

    /// <summary>
    /// Six vertices of four floats each (x, y, u, v), enough for the two triangles of one quad.
    /// </summary>
    private readonly float[] vertices = new float[24];

    private const string VertexShaderSource = "#version 330 core\nlayout(location = 0) in vec2 aPos;\nlayout(location = 1) in vec2 aUv;\nuniform mat4 uProj;\nout vec2 vUv;\nvoid main() { gl_Position = uProj * vec4(aPos, 0.0, 1.0); vUv = aUv; }";

    /// <summary>
    /// Only the texture's alpha is used because glyphs are drawn in white; fragments with coverage
    /// below 0.01 are discarded, and the rest take uColor's rgb with its alpha scaled by coverage.
    /// </summary>
    private const string FragmentShaderSource = "#version 330 core\nin vec2 vUv;\nout vec4 FragColor;\nuniform sampler2D uTex;\nuniform vec4 uColor;\nvoid main()\n{\n    float a = texture(uTex, vUv).a;\n    if (a < 0.01) discard;\n    FragColor = vec4(uColor.rgb, uColor.a * a);\n}";


    public GlTextRenderer(float fontSizePx = 15f)
    {
        shader = new ShaderProgram(VertexShaderSource, FragmentShaderSource);
        vertexArray = GL.GenVertexArray();
        vertexBuffer = GL.GenBuffer();
        GL.BindVertexArray(vertexArray);
        GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);
        GL.EnableVertexAttribArray(0);
        // A stride of 16 bytes is four floats per vertex, and the position is the first two.
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 16, 0);
        GL.EnableVertexAttribArray(1);
        // UV starts 8 bytes in, after the two position floats.
        GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 16, 8);
        GL.BindVertexArray(0);
        font = new SysFont("Segoe UI", fontSizePx, FontStyle.Bold, GraphicsUnit.Pixel);
        // The typographic format is cloned so that adding NoClip doesn't change the shared
        // GenericTypographic instance; the clone is disposed in Dispose.
        format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoClip;
    }

    public float LineHeight => font.GetHeight();

    /// <summary>
    /// Returns the padded texture size in pixels, so it creates and caches the texture just as Draw
    /// would; null or empty text gives (0, 0) without touching GL.
    /// </summary>
    public (int Width, int Height) Measure(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return (0, 0);
        }
        Glyph glyph = GetGlyph(text);
        return (glyph.Width, glyph.Height);
    }

    public void Draw(string text, float x, float y, int screenWidth, int screenHeight, Vector4 color)
    {
        // Skipping a zero-size screen also keeps BuildProjection from dividing by zero.
        if (string.IsNullOrEmpty(text) || screenWidth <= 0 || screenHeight <= 0)
        {
            return;
        }
        Glyph glyph = GetGlyph(text);
        float left = x;
        float top = y;
        float right = x + glyph.Width;
        float bottom = y + glyph.Height;
        // PutVertex advances this counter, so after the six calls it is 24 and the upload below
        // sends 96 bytes.
        int floatCount = 0;
        // The quad is two triangles, top-left/top-right/bottom-right and
        // top-left/bottom-right/bottom-left; v runs from 0 at the top to 1 at the bottom, matching
        // the bitmap rows uploaded from the top down.
        PutVertex(left, top, 0f, 0f);
        PutVertex(right, top, 1f, 0f);
        PutVertex(right, bottom, 1f, 1f);
        PutVertex(left, top, 0f, 0f);
        PutVertex(right, bottom, 1f, 1f);
        PutVertex(left, bottom, 0f, 1f);
        shader.Use();
        shader.SetMatrix4("uProj", BuildProjection(screenWidth, screenHeight));
        shader.SetVector4("uColor", color);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, glyph.Texture);
        shader.SetInt("uTex", 0);
        GL.BindVertexArray(vertexArray);
        GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);
        GL.BufferData(BufferTarget.ArrayBuffer, floatCount * 4, vertices, BufferUsageHint.DynamicDraw);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
        GL.BindVertexArray(0);

        void PutVertex(float px, float py, float u, float v)
        {
            vertices[floatCount++] = px;
            vertices[floatCount++] = py;
            vertices[floatCount++] = u;
            vertices[floatCount++] = v;
        }
    }

    private Glyph GetGlyph(string c)
    {
        if (glyphCache.TryGetValue(c, out var value))
        {
            return value;
        }
        // Eviction is all-or-nothing. When the cache already holds more than 48 strings, every
        // texture is deleted and the cache starts over, so a string cached earlier is rebuilt on
        // its next use.
        if (glyphCache.Count > 48)
        {
            foreach (Glyph cached in glyphCache.Values)
            {
                GL.DeleteTexture(cached.Texture);
            }
            glyphCache.Clear();
        }
        return glyphCache[c] = CreateGlyph(c);
    }

    private Glyph CreateGlyph(string c)
    {
        int w;
        int h;
        using (Bitmap measureBitmap = new Bitmap(1, 1))
        {
            using (Graphics measureGraphics = Graphics.FromImage(measureBitmap))
            {
                measureGraphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                SizeF size = measureGraphics.MeasureString(c, font, int.MaxValue, format);
                // This adds one pixel of padding on each side, and the text is drawn at (1, 1)
                // below so antialiased edges aren't cut off; a measured width of 40.3 becomes 41 +
                // 2 = 43.
                w = (int)MathF.Ceiling(size.Width) + 2;
                h = (int)MathF.Ceiling(size.Height) + 2;
            }
        }
        using Bitmap bitmap = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using SolidBrush brush = new SolidBrush(Color.White);
            graphics.DrawString(c, font, brush, 1f, 1f, format);
        }
        int texture = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, texture);
        BitmapData bitmapdata = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        // The 32bpp PArgb bitmap stores each pixel as B, G, R, A bytes in memory, which is why the
        // upload uses Bgra with unsigned bytes.
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, w, h, 0, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, PixelType.UnsignedByte, bitmapdata.Scan0);
        bitmap.UnlockBits(bitmapdata);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        // ClampToEdge keeps linear filtering from sampling the opposite edge of the texture at the
        // quad's borders.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        return new Glyph(texture, w, h);
    }

    /// <summary>
    /// Maps pixel coordinates, with y pointing down, to clip space. Read column by column, x
    /// becomes 2x/width − 1 and y becomes 1 − 2y/height. On an 800×600 screen, pixel (400, 300)
    /// lands at the center (0, 0), and pixel (0, 0) lands at the top-left corner (−1, 1).
    /// </summary>
    private static float[] BuildProjection(int width, int height)
    {
        return new float[16]
        {
            2f / width, 0f, 0f, 0f, 0f, -2f / height, 0f, 0f, 0f, 0f,
            -1f, 0f, -1f, 1f, 0f, 1f
        };
    }

    public void Dispose()
    {
        foreach (Glyph value in glyphCache.Values)
        {
            GL.DeleteTexture(value.Texture);
        }
        glyphCache.Clear();
        GL.DeleteBuffer(vertexBuffer);
        GL.DeleteVertexArray(vertexArray);
        shader.Dispose();
        font.Dispose();
        format.Dispose();
    }

    /// <summary>
    /// Holds the texture name plus the padded bitmap size in pixels.
    /// </summary>
    private readonly record struct Glyph(int Texture, int Width, int Height);
}
