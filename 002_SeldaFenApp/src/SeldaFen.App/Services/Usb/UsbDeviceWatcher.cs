/*
 * Uses a WinForms timer to check whether LibUsbDotNet lists a device with the given VID/PID, and
 * raises PresenceChanged only when the result differs from the last one. Start, Resume and
 * SetTarget probe at once instead of waiting a full interval.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace SeldaFen.App.Services.Usb;

/// <summary>
/// 用 UI 定时器轮询指定 VID/PID 的设备是否存在，状态变化时触发 <see cref="PresenceChanged"/>。
/// </summary>
public sealed class UsbDeviceWatcher : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer;
    private int _vid, _pid;
    /// <summary>
    /// Starts false, so the first probe raises the event only if the device is already attached.
    /// </summary>
    private bool _present;

    public bool IsPresent
    {
        get => _present;
        private set => _present = value;
    }

    public event Action<bool>? PresenceChanged;

    public UsbDeviceWatcher(int vid, int pid, int pollMs = 1000)
    {
        _vid = vid;
        _pid = pid;
        // Intervals below 250 ms are raised to 250.
        _timer = new System.Windows.Forms.Timer { Interval = Math.Max(250, pollMs) };
        _timer.Tick += (_, _) => OnTimerTick();
    }

    /// <summary>更改要跟随的设备而不重启定时器。</summary>
    public void SetTarget(int vid, int pid)
    {
        _vid = vid;
        _pid = pid;
        OnTimerTick();
    }

    public void Start()
    {
        _timer.Start();
        OnTimerTick();          // 立即检测一次
    }

    public void Stop() => _timer.Stop();

    /// <summary>暂停轮询。</summary>
    public void Pause() => _timer.Stop();

    public void Resume()
    {
        _timer.Start();
        OnTimerTick();          // 立即检测一次
    }

    private void OnTimerTick()
    {
        bool now = ProbePresence();
        if (now == _present) return;

        _present = now;
        PresenceChanged?.Invoke(now);
    }

    private bool ProbePresence()
    {
        try
        {
            return UsbDevice.AllDevices.Find(new UsbDeviceFinder(_vid, _pid)) != null;
        }
        catch
        {
            // Any enumeration error counts as absent, which reports a disconnect if the device was
            // present.
            return false;
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }
}
