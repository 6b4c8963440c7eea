/*
 * Compiles a vertex and a fragment shader, links them into one GL program, and sets uniforms by
 * name. Both shader objects are deleted once linking has been attempted. A compile or link failure
 * throws with GL's info log. Uniform locations are looked up once per name and cached. Every
 * setter writes to the program that is current, so Use has to come first.
 */
using System.Numerics;
using OpenTK.Graphics.OpenGL4;

namespace SeldaFen.App.Rendering;

/// <summary>Một cặp shader GLSL (vertex + fragment) đã biên dịch và liên kết; đặt uniform theo tên.</summary>
public sealed class ShaderProgram : IDisposable
{
    private readonly int _handle;
    private readonly Dictionary<string, int> _locations = new();

    public ShaderProgram(string vertexSrc, string fragmentSrc)
    {
        int vs = Compile(ShaderType.VertexShader, vertexSrc);
        int fs = Compile(ShaderType.FragmentShader, fragmentSrc);
        _handle = GL.CreateProgram();
        GL.AttachShader(_handle, vs);
        GL.AttachShader(_handle, fs);
        GL.LinkProgram(_handle);
        // After linking, the program keeps its linked code, so the shader objects can be detached
        // and deleted whatever the result.
        GL.GetProgram(_handle, GetProgramParameterName.LinkStatus, out int ok);
        GL.DetachShader(_handle, vs); GL.DetachShader(_handle, fs);
        GL.DeleteShader(vs); GL.DeleteShader(fs);
        if (ok == 0)
        {
            // The log is read before the program is deleted, because it cannot be read from a
            // deleted handle.
            string log = GL.GetProgramInfoLog(_handle);
            GL.DeleteProgram(_handle);
            throw new InvalidOperationException("Liên kết shader lỗi: " + log);
        }
    }

    private static int Compile(ShaderType type, string src)
    {
        int s = GL.CreateShader(type);
        GL.ShaderSource(s, src);
        GL.CompileShader(s);
        GL.GetShader(s, ShaderParameter.CompileStatus, out int ok);
        // A compile error deletes the shader and puts GL's log in the exception message.
        if (ok != 0) return s;
        string log = GL.GetShaderInfoLog(s);
        GL.DeleteShader(s);
        throw new InvalidOperationException($"Biên dịch {type} lỗi: {log}");
    }

    /// <summary>
    /// GL.Uniform* calls apply to whichever program is current, so call Use before any Set* call,
    /// as GlImageLayer.Draw does.
    /// </summary>
    public void Use() => GL.UseProgram(_handle);

    // Uniform không có (bị trình biên dịch GLSL bỏ) cho vị trí -1: GL bỏ qua lệnh gán.
    private int Loc(string name)
    {
        // A location of -1 is cached as well, so a missing name is looked up only once.
        if (!_locations.TryGetValue(name, out int loc))
            _locations[name] = loc = GL.GetUniformLocation(_handle, name);
        return loc;
    }

    /// <summary>Ma trận 4x4 lưu theo cột (16 số).</summary>
    public void SetMatrix4(string name, float[] m) => GL.UniformMatrix4(Loc(name), 1, false, m);
    public void SetFloat(string name, float v) => GL.Uniform1(Loc(name), v);
    public void SetInt(string name, int v) => GL.Uniform1(Loc(name), v);
    public void SetVector2(string name, Vector2 v) => GL.Uniform2(Loc(name), v.X, v.Y);
    public void SetVector3(string name, Vector3 v) => GL.Uniform3(Loc(name), v.X, v.Y, v.Z);
    public void SetVector4(string name, Vector4 v) => GL.Uniform4(Loc(name), v.X, v.Y, v.Z, v.W);

    /// <summary>
    /// The program handle is deleted here; the shaders were already deleted in the constructor.
    /// </summary>
    public void Dispose() => GL.DeleteProgram(_handle);
}
