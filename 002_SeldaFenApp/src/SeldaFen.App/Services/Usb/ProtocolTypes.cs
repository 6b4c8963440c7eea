/*
 * Describes one board by combining USB descriptor values with firmware-reported fields, and
 * derives capability flags and display text from them. A Mode of 1 turns off level adjustment and
 * the MCU playlist header. Without a firmware version, Version is shown as high byte dot low byte,
 * so 0x0102 reads "1.2".
 */
namespace SeldaFen.App.Services.Usb;

/// <summary>
/// 板子身份：USB 描述符信息加上固件上报的版本、日期和功能标志。
/// </summary>
public readonly record struct DeviceInfo(
    ushort Version,     // bcdDevice
    ushort Vid,         // USB VID
    ushort Pid,         // USB PID
    ushort MaxPacket,
    int Ports,          // 端口数
    int MaxLedPerPort,  // 每端口最大灯珠数
    string Name,
    // ——下面这些全部带默认值——
    byte Mode = 0,      // 1=引导程序
    int FwMajor = 0, int FwMinor = 0, uint FwBuild = 0, string HwCode = "", uint FwDate = 0,
    bool SupportsUsbData = true,
    bool SupportsLevels = false,       // 支持亮度/速度调节
    bool SupportsMcuHeader = false)
{
    public bool IsBootloader => Mode == 1;

    /// <summary>支持亮度 / 速度调节且不在引导程序中。</summary>
    public bool CanAdjustLevels => SupportsLevels && !IsBootloader;

    /// <summary>
    /// Reads the flag alone, without the bootloader check that the other two capabilities apply; it
    /// is true by default.
    /// </summary>
    public bool CanDownloadOverUsb => SupportsUsbData;

    /// <summary>播放列表带 MCU 头，且不在引导程序中。</summary>
    public bool HasMcuPlaylistHeader => SupportsMcuHeader && !IsBootloader;

    /// <summary>固件是否上报了版本号。</summary>
    public bool HasFwVersion => FwMajor != 0 || FwMinor != 0 || FwBuild != 0;

    // 没有固件版本时退回 bcdDevice
    public string FwVersionText => HasFwVersion
        ? $"V{FwMajor}.{FwMinor} + {FwBuild}"
        : $"{Version >> 8}.{Version & 0xFF}";

    /// <summary>YYYYMMDD → DD/MM/YYYY</summary>
    public string FwDateText =>
        FwDate == 0 ? "" : $"{FwDate % 100:D2}/{(FwDate / 100) % 100:D2}/{FwDate / 10000:D4}";
}
