using System.Collections.Concurrent;
using System.Diagnostics;
using SeldaFen.App.Services.Diagnostics;
using SeldaFen.App.Services.Export;
using SeldaFen.Core.Models;

namespace SeldaFen.App.Services.Usb;

/// <summary>
/// Stream trực tiếp: mỗi frame được tính như Export rồi gửi lên mạch qua USB.
///
/// Luồng: khi đang phát, thread nền gửi frame theo nhịp FrameDelay và bám theo
/// playhead của phiên; khi PAUSE thì chỉ gửi lại đúng 1 frame mỗi lần playback đổi.
/// Lệnh đến từ UI thread qua hàng đợi <see cref="Post"/> chạy nối tiếp trên chính
/// thread stream, giữa các frame.
/// </summary>
public sealed class LedStreamController : IDisposable
{
    /// <summary>
    /// Set by Start. Cleared by Stop and by the stream thread when it exits.
    /// </summary>
    public bool IsStreaming { get; private set; }

    /// <summary>Báo stream đã dừng (kèm lỗi nếu có); gọi qua context của lúc Start.</summary>
    public event Action<string?>? Stopped;

    /// <summary>
    /// Used when the device reports 0. Validate requires strictly fewer LEDs than this per port.
    /// </summary>
    public const int DefaultMaxLedPerPort = 1500;
    private readonly ILedTransport link;
    private readonly object sync = new();
    private Thread? thread;
    /// <summary>
    /// Starts true, so Post refuses work before the first Start. It is volatile because the UI
    /// thread writes it and the stream loop reads it.
    /// </summary>
    private volatile bool stop = true;
    private SynchronizationContext? uiContext;
    private EditorSession? live;
    /// <summary>
    /// Filled from the UI and emptied only on the stream thread, between frames.
    /// </summary>
    private readonly ConcurrentQueue<Action<ILedTransport>> ops = new();

    public LedStreamController(ILedTransport link)
    {
        this.link = link;
    }

    /// <summary>Chuẩn bị hoạt cảnh, khai báo kích cỡ port, rồi mở thread gửi.</summary>
    public void Start(EditorSession session, DeviceInfo info)
    {
        // Stopping first joins any previous thread and sends STOP before the new config. That way
        // two threads never share the link.
        this.Stop();
        // An invalid scene throws here, before anything is sent to the device.
        ExportScene scene = PrepareScene(session.CurrentScene, info);

        // Đầu phiên: khai báo số LED của từng port cho mạch.
        this.link.SendStreamConfig(scene.Ports.Select(p => p.Positions.Count).ToList(), 2000);
        ExportOptions options = new()
        {
            FrameDelayMs = AppSettings.ExportDelayMs,
            PerPortColorOrder = AppSettings.ExportPerPortOrder,
            UniformColorOrder = (ColorOrder)AppSettings.ExportUniformOrder,
        };

        // When called off a UI thread this is null, and Stopped is then raised on the stream
        // thread.
        this.uiContext = SynchronizationContext.Current; // UI thread khi gọi từ UI
        this.live = session;
        session.LiveLedFrame = null;
        session.LiveCaptureEnabled = false;

        // Cleared before the thread starts, so Post accepts operations right away.
        this.stop = false;
        this.IsStreaming = true;
        // As a background thread it does not keep the process alive on exit.
        this.thread = new Thread(() => this.Run(scene, options))
        {
            IsBackground = true,
            Name = "LedUsbStream",
        };
        this.thread.Start();
    }

    /// <summary>
    /// Đẩy một thao tác lên làn stream. Mỗi thao tác chạy trọn vẹn trên thread stream,
    /// nối tiếp giữa các frame, không chen ngang frame.
    /// Chỉ gọi khi <see cref="IsStreaming"/> (UI thread). Trả false nếu stream đã dừng.
    /// </summary>
    public bool Post(Action<ILedTransport> op)
    {
        if (!this.stop)               // false = chưa chạy hoặc đã Stop
        {
            this.ops.Enqueue(op);
            return true;
        }
        return false;
    }

    /// <summary>Dựng hoạt cảnh export từ scene rồi kiểm giới hạn port/LED của mạch.</summary>
    public static ExportScene PrepareScene(Scene? scene, DeviceInfo info)
    {
        if (scene == null)
        {
            throw new UsbLinkException("Chưa chọn hoạt cảnh (Hoạt cảnh) để stream.");
        }
        ExportScene es;
        try
        {
            // Any build failure surfaces as UsbLinkException with the same message.
            es = LedExporter.BuildScene(scene, null);
        }
        catch (Exception ex)
        {
            throw new UsbLinkException(ex.Message, ex);
        }
        if (es == null)
        {
            throw new UsbLinkException("Hoạt cảnh hiện tại chưa có MAP hợp lệ (LED đã đi dây) để stream.");
        }
        Validate(es, info);
        return es;
    }

    public static void Validate(ExportScene scene, DeviceInfo info)
    {
        // A device reporting 0 ports skips the port-count check, because the scene's own count is
        // used as the limit.
        int ports = info.Ports > 0 ? info.Ports : scene.Ports.Count;
        if (scene.Ports.Count > ports)
        {
            throw new UsbLinkException($"Số port của hoạt cảnh ({scene.Ports.Count}) vượt quá số port mạch hỗ trợ ({ports}).");
        }
        int maxPerPort = info.MaxLedPerPort > 0 ? info.MaxLedPerPort : DefaultMaxLedPerPort;
        foreach (ExportPort port in scene.Ports)
        {
            // Example: with a limit of 1500, 1499 LEDs pass and 1500 are rejected.
            if (port.Positions.Count >= maxPerPort)
            {
                throw new UsbLinkException($"Port {port.Id} có {port.Positions.Count} LED — chế độ stream yêu cầu < {maxPerPort} LED/port.");
            }
        }
    }

    private void Run(ExportScene scene, ExportOptions options)
    {
        string? error = null;
        try
        {
            LedFrameCompositor compositor = new(scene.Layers);
            // Three bytes per pixel. The buffer is reused and cleared before every fill.
            byte[] frame = new byte[scene.PixelsPerFrame * 3];
            // A FrameCount of 0 is treated as 1, so Mod and % never divide by zero.
            int n = Math.Max(1, scene.FrameCount);
            int delayMs = Math.Max(0, options.FrameDelayMs);
            Stopwatch clock = Stopwatch.StartNew();
            ushort seq = 0;
            int lastFrame = 0;        // index frame đã gửi online ([0, n))
            // -1 forces a send on the first paused pass and again after every resume.
            int lastVersion = -1;     // đổi thủ công -> giao liền, ghim tiếp
            while (!this.stop)
            {
                // Operations run before the frame starts. A throwing operation is dropped and the
                // stream keeps going.
                while (this.ops.TryDequeue(out Action<ILedTransport>? op))
                {
                    try { op(this.link); } catch { /* 1 thao tác lỗi không giết stream */ }
                }

                // The deadline starts before the frame is built and sent. Example: with a 40 ms
                // delay and 15 ms of work, the wait is 25 ms. Work over 40 ms means no wait.
                long deadline = clock.ElapsedMilliseconds + delayMs;
                EditorSession? session = this.live;
                if (session != null && !session.IsPlaying)
                {
                    // PAUSE -> ghim hoạt cảnh:
                    int version = session.PlaybackVersion;
                    // While paused, a frame is sent only when PlaybackVersion changes. Otherwise
                    // the loop polls every 10 ms.
                    if (version != lastVersion)
                    {
                        lastVersion = version;
                        lastFrame = Mod(session.PlayheadFrame, n);

                        compositor.Prepare(lastFrame);
                        Array.Clear(frame);
                        LedExporter.FillFrame(scene, compositor, options, frame);
                        LedFrameDebugBus.Publish("Online", scene, options, lastFrame, n, frame);
                        this.link.StreamFrame(seq++, frame, 2000);
                    }
                    Thread.Sleep(10);
                    continue;
                }
                // Resets the version so the next pause sends its frame again.
                lastVersion = -1;

                // Bám theo playhead: lệch xa thì tăng bước hoặc đứng lại.
                int step = 1;
                session = this.live;
                if (session != null)
                {
                    // Example: with n = 100, playhead 98 and lastFrame 2, (98 - 2) % 100 = 96 is
                    // more than 50, so diff becomes -4.
                    int diff = ((int)Math.Round(session.PlayheadFrame) - lastFrame) % n;
                    if (diff < 0)
                    {
                        diff += n;
                    }
                    if (diff > n / 2)
                    {
                        diff -= n;            // chọn hướng ngắn hơn
                    }
                    const int MaxStep = 2;
                    // Example: n = 100 gives bound 25. So diff 3..25 steps by 2, diff -25..-3
                    // holds the frame, and any other diff keeps step 1.
                    int bound = Math.Max(MaxStep + 1, n / 4);
                    if (diff > MaxStep && diff <= bound)
                    {
                        step = 2;
                    }
                    else if (diff < -MaxStep && diff >= -bound)
                    {
                        step = 0;
                    }
                    // Lệch nhỏ: giữ nhịp đều frameDelayMs; 0 = ghim im.
                }
                compositor.Prepare(lastFrame);
                Array.Clear(frame);
                LedExporter.FillFrame(scene, compositor, options, frame);
                LedFrameDebugBus.Publish("Online", scene, options, lastFrame, n, frame);
                this.link.StreamFrame(seq++, frame, 2000);
                // A step of 0 resends the same frame. A step of 2 skips one.
                lastFrame += step;
                while (lastFrame >= n)
                {
                    lastFrame -= n;
                }

                // Giữ nhịp FrameDelay y như Export (ngắt nhạy khi Dispose).
                while (!this.stop && clock.ElapsedMilliseconds < deadline)
                {
                    // Sleeping 1 ms at a time lets Stop end the wait almost at once.
                    Thread.Sleep(1);
                }
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            // This runs on both a normal stop and an error. error is null when the stop was clean.
            this.IsStreaming = false;
            // A local copy so the handler cannot become null between the check and the call.
            Action<string?>? ended = this.Stopped;
            if (ended != null)
            {
                if (this.uiContext != null)
                {
                    // Posts asynchronously. The closure carries error over to the UI thread.
                    this.uiContext.Post(_ => ended(error), null);
                }
                else
                {
                    ended(error);
                }
            }
        }
    }

    private static int Mod(double v, int m)
    {
        // Rounds, then wraps negatives. Example: v = -1.4 and m = 10 gives -1, then 9.
        int r = (int)Math.Round(v) % m;
        return r < 0 ? r + m : r;
    }

    /// <summary>Dừng stream: thoát vòng lặp nhạy, đợi thread xong, gửi lệnh STOP.</summary>
    public void Stop()
    {
        if (this.live != null)
        {
            this.live.LiveCaptureEnabled = false;
            this.live.LiveLedFrame = null;
        }
        bool wasRunning = false;
        // The lock makes sure only one caller takes the thread and joins it.
        lock (this.sync)
        {
            if (this.thread == null)
            {
                return;
            }
            // A thread that already ended on its own error is still held in this.thread, so a
            // later Stop still sends STOP.
            wasRunning = true;
            this.stop = true;
            Thread? old = this.thread;
            this.thread = null;
            // Skip the join when Stop runs on the stream thread itself, for example from an
            // operation or from a Stopped handler with no UI context. Joining there would wait
            // forever.
            if (old!.IsAlive && old != Thread.CurrentThread)
            {
                try { old.Join(); } catch { /* bỏ qua */ } // đợi hẳn: frame đang gửi có timeout 2 s, không để lệnh STOP chen vào
            }
            this.IsStreaming = false;
        }
        if (wasRunning)
        {
            // Sent outside the lock and only after the join, so it cannot interleave with a frame.
            try { this.link.SendStreamStop(2000); } catch { /* mạch có thể đã ngắt */ }
        }
    }

    public void Dispose()
    {
        this.Stop();
    }
}
