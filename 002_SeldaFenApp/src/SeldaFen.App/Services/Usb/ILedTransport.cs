/*
 * Defines a disposable LED board connection that queries device info, sends per-port pixel counts,
 * streams numbered frames and stops; each query or send has a millisecond timeout defaulting to
 * 2000.
 */
namespace SeldaFen.App.Services.Usb;

public interface ILedTransport : IDisposable
{
    bool IsOpen { get; }
    DeviceInfo GetInfo(int timeoutMs = 2000);
    void SendStreamConfig(IReadOnlyList<int> pixelCounts, int timeoutMs = 2000);
    void StreamFrame(ushort seq, byte[] frame, int timeoutMs = 2000);
    void SendStreamStop(int timeoutMs = 2000);
    void Close();
}
