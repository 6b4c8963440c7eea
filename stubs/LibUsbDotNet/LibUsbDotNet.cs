// Thay thế cho gói LibUsbDotNet (không có ở đây): thiết bị, endpoint và transfer mà app gọi.
// Thiết bị mở được duy nhất là mạch mô phỏng (SimulatedBoard) khi SELDAFEN_SIM_BOARD=1.
using LibUsbDotNet.Main;
using SeldaFen.Stubs;

namespace LibUsbDotNet;

/// <summary>Thiết bị nguyên khối: cấu hình và interface.</summary>
public interface IUsbDevice
{
    bool SetConfiguration(byte config);
    bool ClaimInterface(int interfaceID);
    bool ReleaseInterface(int interfaceID);
}

/// <summary>Handle tới một lần cắm của mạch; mạch khởi động lại (bootloader/app) thì handle cũ hết dùng được.</summary>
public sealed class UsbDevice : IUsbDevice
{
    private readonly SimulatedBoard _board;
    private readonly int _session;
    private readonly Queue<byte> _in = new(); // byte mạch đã gửi lên Bulk IN, chờ host đọc

    private UsbDevice(SimulatedBoard board)
    {
        _board = board;
        _session = board.Session;
    }

    public static UsbRegDeviceList AllDevices => new();

    public static UsbDevice? OpenUsbDevice(UsbDeviceFinder finder)
        => SimulatedBoard.Present is { } b && finder.Matches(b.Vid, b.Pid) ? new UsbDevice(b) : null;

    public static void Exit() { }

    public bool IsOpen { get; private set; } = true;

    public bool Close()
    {
        IsOpen = false;
        return true;
    }

    public bool SetConfiguration(byte config) => config == 1;
    public bool ClaimInterface(int interfaceID) => interfaceID == 0;
    public bool ReleaseInterface(int interfaceID) => interfaceID == 0;

    public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID id) => new(this);
    public UsbEndpointReader OpenEndpointReader(ReadEndpointID id) => new(this);

    private bool Alive => IsOpen && _board.IsAttached(_session);

    internal ErrorCode Write(byte[] buffer, int offset, int length, out int sent)
    {
        sent = 0;
        if (!Alive) return ErrorCode.DeviceNotFound;
        var reply = _board.Receive(buffer, offset, length);
        if (reply != null)
            lock (_in) foreach (var b in reply) _in.Enqueue(b);
        sent = length;
        return ErrorCode.Success;
    }

    internal ErrorCode Read(byte[] buffer, int offset, int count, int timeout, out int got)
    {
        got = 0;
        lock (_in)
            while (got < count && _in.Count > 0) buffer[offset + got++] = _in.Dequeue();
        if (got > 0) return ErrorCode.Success;
        if (!Alive) return ErrorCode.DeviceNotFound;
        Thread.Sleep(timeout); // mạch không gửi gì: hết thời gian chờ
        return ErrorCode.IoTimedOut;
    }
}

/// <summary>Endpoint Bulk OUT.</summary>
public sealed class UsbEndpointWriter
{
    private readonly UsbDevice _device;
    internal UsbEndpointWriter(UsbDevice device) => _device = device;

    public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        => _device.Write(buffer, 0, buffer.Length, out transferLength);

    /// <summary>Mạch mô phỏng nhận ngay lúc submit; transfer trả về đã xong.</summary>
    public ErrorCode SubmitAsyncTransfer(object buffer, int offset, int length, int timeout, out UsbTransfer transferContext)
    {
        var ec = _device.Write((byte[])buffer, offset, length, out int sent);
        transferContext = new UsbTransfer(ec, sent);
        return ErrorCode.Success;
    }
}

/// <summary>Endpoint Bulk IN.</summary>
public sealed class UsbEndpointReader
{
    private readonly UsbDevice _device;
    internal UsbEndpointReader(UsbDevice device) => _device = device;

    public ErrorCode Read(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        => _device.Read(buffer, offset, count, timeout, out transferLength);
}

/// <summary>Transfer bất đồng bộ (đã hoàn tất khi tạo).</summary>
public sealed class UsbTransfer : IDisposable
{
    private readonly ErrorCode _result;
    private readonly int _count;
    internal UsbTransfer(ErrorCode result, int count) { _result = result; _count = count; }

    public ErrorCode Wait(out int transferredCount)
    {
        transferredCount = _count;
        return _result;
    }

    public ErrorCode Cancel() => ErrorCode.Success;

    public void Dispose() { }
}
