// Thay thế gói OpenTK.GLControl (không có ở đây): GLControl dựng trên OpenTK 2.0.0, tạo ngữ cảnh GL thật
// trên handle X11 của control (WinForms của Mono), chỉ với các thành viên frmViewport gọi.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OpenTK.Graphics;
using OpenTK.Platform;

namespace OpenTK.GLControl;

public class GLControl : UserControl
{
    private GraphicsContext? _context;
    private IWindowInfo? _window;
    private static bool _toolkitReady;

    public GLControl()
    {
        // GL tự vẽ toàn bộ vùng: WinForms không xoá nền, không đệm đôi (sẽ che mất khung GL).
        SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.DoubleBuffer, false);
    }

    /// <summary>Gắn ngữ cảnh GL của control vào luồng hiện tại.</summary>
    public void MakeCurrent()
    {
        EnsureContext();
        _context!.MakeCurrent(_window);
    }

    public void SwapBuffers()
    {
        EnsureContext();
        _context!.SwapBuffers();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        EnsureContext();
        base.OnHandleCreated(e);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        base.OnHandleDestroyed(e);
        _context?.Dispose();
        _context = null;
        _window = null;
    }

    protected override void OnResize(EventArgs e)
    {
        _context?.Update(_window);
        base.OnResize(e);
    }

    // Không tô nền: khung GL đã phủ kín.
    protected override void OnPaintBackground(PaintEventArgs e) { }

    private void EnsureContext()
    {
        if (_context != null) return;
        if (!_toolkitReady)
        {
            // Dùng thẳng X11/GLX, không qua SDL2.
            Toolkit.Init(new ToolkitOptions { Backend = PlatformBackend.PreferNative });
            _toolkitReady = true;
        }
        Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11", true)!;
        const BindingFlags F = BindingFlags.Static | BindingFlags.NonPublic;
        var display = (IntPtr)x11.GetField("DisplayHandle", F)!.GetValue(null)!;
        var screen = (int)x11.GetField("ScreenNo", F)!.GetValue(null)!;
        var root = (IntPtr)x11.GetField("RootWindow", F)!.GetValue(null)!;

        // GLX_RGBA, GLX_DOUBLEBUFFER, đỏ/lục/lam 8 bit, độ sâu 24, stencil 8.
        int[] attrs = [4, 5, 8, 8, 9, 8, 10, 8, 12, 24, 13, 8, 0];
        IntPtr visual = glXChooseVisual(display, screen, attrs);
        if (visual == IntPtr.Zero) throw new InvalidOperationException("glXChooseVisual: không có visual phù hợp");

        _window = Utilities.CreateX11WindowInfo(display, screen, Handle, root, visual);
        // This stub always creates a 3.3 forward-compatible context with a fixed mode, whereas
        // OpenTK's parameterless GLControl requests GraphicsMode.Default, version 1.0, default
        // flags.
        _context = new GraphicsContext(new GraphicsMode(new ColorFormat(32), 24, 8), _window, 3, 3, GraphicsContextFlags.ForwardCompatible);
        _context.MakeCurrent(_window);
        _context.LoadAll();
    }

    [DllImport("libGL.so.1")]
    private static extern IntPtr glXChooseVisual(IntPtr display, int screen, int[] attribList);
}
