/*
 * Wraps one OpenGL vertex array and buffer pair for interleaved vertices of 7 floats each. Upload
 * copies vertex data into the buffer, and Draw renders that data as the requested primitive type.
 * Both the constructor and Dispose need a current GL context.
 */
using OpenTK.Graphics.OpenGL4;

namespace SeldaFen.App.Rendering;

/// <summary>
/// Dynamic vertex buffer for screen-space primitives.
/// Vertex layout: position (vec2), colour (vec4), point size (float).
/// GPU memory grows when needed and is reused between frames.
/// </summary>
public sealed class DynamicMesh : IDisposable
{
    public const int FloatsPerVertex = 7;
    private const int Stride = FloatsPerVertex * sizeof(float);

    private readonly int _vao;
    private readonly int _vbo;
    private int _gpuFloats;

    public DynamicMesh()
    {
        _vao = GL.GenVertexArray();
        _vbo = GL.GenBuffer();

        GL.BindVertexArray(_vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);

        GL.EnableVertexAttribArray(0);
        // Attribute locations 0, 1 and 2 must match the shader inputs; their byte offsets in the
        // 28-byte stride are 0, 8 and 24.
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, Stride, 0);

        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 4, VertexAttribPointerType.Float, false, Stride, 2 * sizeof(float));

        GL.EnableVertexAttribArray(2);
        GL.VertexAttribPointer(2, 1, VertexAttribPointerType.Float, false, Stride, 6 * sizeof(float));

        GL.BindVertexArray(0);
    }

    public void Upload(float[] data, int floatCount)
    {
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        // The buffer is reallocated only when the upload is larger than any before. Otherwise the
        // start is overwritten, the storage never shrinks, and stale data may remain past
        // floatCount.
        if (floatCount > _gpuFloats)
        {
            GL.BufferData(BufferTarget.ArrayBuffer, floatCount * sizeof(float), data, BufferUsageHint.DynamicDraw);
            _gpuFloats = floatCount;
        }
        else
        {
            GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, floatCount * sizeof(float), data);
        }
    }

    /// <summary>
    /// vertexCount must not exceed the last uploaded float count divided by 7.
    /// </summary>
    public void Draw(PrimitiveType type, int vertexCount)
    {
        if (vertexCount <= 0) return;
        GL.BindVertexArray(_vao);
        GL.DrawArrays(type, 0, vertexCount);
        GL.BindVertexArray(0);
    }

    public void Dispose()
    {
        GL.DeleteBuffer(_vbo);
        GL.DeleteVertexArray(_vao);
    }
}
