// Thay thế cho gói LibUsbDotNet (không có ở đây): các kiểu của LibUsbDotNet.Main mà app gọi.
// Danh sách thiết bị chỉ có mạch mô phỏng (SimulatedBoard) khi SELDAFEN_SIM_BOARD=1.
using SeldaFen.Stubs;

namespace LibUsbDotNet.Main;

/// <summary>Kết quả một thao tác USB.</summary>
public enum ErrorCode
{
    None = 0,
    Success = 0,
    IoTimedOut = -1,
    DeviceNotFound = -2,
}

public enum WriteEndpointID : byte { Ep01 = 0x01 }

public enum ReadEndpointID : byte { Ep02 = 0x82 }

/// <summary>Điều kiện tìm thiết bị theo VID/PID.</summary>
public sealed class UsbDeviceFinder(int vid, int pid)
{
    public int Vid { get; } = vid;
    public int Pid { get; } = pid;

    internal bool Matches(int vid, int pid) => vid == Vid && pid == Pid;
}

/// <summary>Một thiết bị đang có trong danh sách.</summary>
public sealed class UsbRegistry
{
    internal UsbRegistry(int vid, int pid) { Vid = vid; Pid = pid; }
    public int Vid { get; }
    public int Pid { get; }
}

/// <summary>Danh sách thiết bị đang cắm (chỉ mạch mô phỏng, nếu có).</summary>
public sealed class UsbRegDeviceList
{
    private readonly List<UsbRegistry> _items = new();

    internal UsbRegDeviceList()
    {
        if (SimulatedBoard.Present is { } b)
            _items.Add(new UsbRegistry(b.Vid, b.Pid));
    }

    public UsbRegistry? Find(UsbDeviceFinder finder) => _items.Find(r => finder.Matches(r.Vid, r.Pid));
}
