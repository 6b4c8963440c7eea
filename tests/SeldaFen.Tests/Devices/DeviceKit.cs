using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using SeldaFen.App.Services.Usb;
using SeldaFen.Stubs;

// Các test chạy nối tiếp trên một luồng (kể cả khi chạy không có -parallel none): Mono chuyển mọi Post của
// WindowsFormsSynchronizationContext về luồng UI đầu tiên, form tạo trên luồng khác không nhận được.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldaFen.Tests.Devices;

/// <summary>Đồ nghề chung: mạch USB mô phỏng, cổng trống, chạy các chương trình thay thế (python) có giới hạn thời gian.</summary>
internal static class DeviceKit
{
    /// <summary>
    /// USB ids given to every Open, including reopens after switching to and from the bootloader.
    /// </summary>
    public const int Vid = 0xCCCC, Pid = 0xAA55;

    /// <summary>Cổng của máy chủ cập nhật thay thế; SELDAFEN_OTA_URL đặt trước khi FirmwareUpdateClient được dùng.</summary>
    public static readonly int OtaPort = FreeTcpPort();

    /// <summary>
    /// Field initializers run before this body, so OtaPort already holds the chosen port when the
    /// URL is built.
    /// </summary>
    static DeviceKit() => Environment.SetEnvironmentVariable("SELDAFEN_OTA_URL", $"http://127.0.0.1:{OtaPort}");

    /// <summary>
    /// CallerFilePath is filled in at compile time with this file's path; three levels up from
    /// Devices gives the stubs folder, so the sources must still be there at run time.
    /// </summary>
    public static string Stubs([CallerFilePath] string self = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self)!, "..", "..", "..", "stubs"));

    /// <summary>Cắm một mạch mô phỏng mới (trạng thái xuất xưởng).</summary>
    public static SimulatedBoard Plug() => SimulatedBoard.Current = new SimulatedBoard();

    /// <summary>Hiện form; Dispose đóng rồi huỷ nó kể cả khi test hỏng giữa chừng (chỉ Dispose thì không có
    /// FormClosed: watcher USB của form chạy tiếp và giành mạch mô phỏng của các test sau).</summary>
    public static IDisposable Showing(Form form)
    {
        form.Show();
        return new Closer(form);
    }

    private sealed class Closer(Form form) : IDisposable
    {
        /// <summary>
        /// Close only a live form so FormClosed fires; Dispose runs either way.
        /// </summary>
        public void Dispose() { if (!form.IsDisposed) form.Close(); form.Dispose(); }
    }

    public static SeldaFenUsbLink Open()
    {
        var link = new SeldaFenUsbLink();
        link.Open(Vid, Pid);
        return link;
    }

    public static int FreeTcpPort()
    {
        // Port 0 lets the OS pick a free port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        // Stopping releases the port for the server process; another process could take it in
        // between.
        l.Stop();
        return port;
    }

    /// <summary>Ngoại lệ mà <paramref name="a"/> ném ra (null = không ném).</summary>
    public static Exception? Fails(Action a)
    {
        // Returns the exception so the caller can check its type and message.
        try { a(); }
        catch (Exception ex) { return ex; }
        return null;
    }

    public static bool Until(Func<bool> done, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        // A condition that already holds returns at once without pumping messages.
        while (!done())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            // Pumps this thread's message queue so form and watcher callbacks posted to it can run
            // while waiting.
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>Một chương trình python trong stubs/ (tự dừng sau --seconds; Dispose giết nó).</summary>
    public sealed class Py : IDisposable
    {
        private readonly Process _p;
        private readonly StringBuilder _out = new();

        public Py(string script, string args)
        {
            _p = new Process
            {
                StartInfo = new ProcessStartInfo("python3", $"-u \"{Path.Combine(Stubs(), script)}\" {args}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                },
            };
            // These handlers run on other threads, hence the lock; at end of stream Data is null
            // and adds an empty line.
            _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _p.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _p.Start();
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        public string Output { get { lock (_out) return _out.ToString(); } }

        public bool WaitFor(string text, int timeoutMs) => Until(() => Output.Contains(text), timeoutMs);

        public void Dispose()
        {
            // The process can exit between HasExited and Kill, so Kill may throw.
            try { if (!_p.HasExited) _p.Kill(); } catch { /* đã dừng */ }
            _p.WaitForExit(3000);
            _p.Dispose();
        }
    }
}
