/*
 * Holds fixed USB identifiers, endpoint addresses and stream size limits for the board.
 */
namespace SeldaFen.App.Services.Usb;

public static class SeldaFenUsbDefaults
{
    public const int Vid = 0xCCCC;
    public const int Pid = 0xAA55;
    public const int FirmwareVersion = 0x0101;

    public const byte OutEndpoint = 0x01;
    /// <summary>
    /// In USB addressing, bit 7 marks direction IN, so 0x82 is IN endpoint 2 while 0x01 is OUT
    /// endpoint 1.
    /// </summary>
    public const byte InEndpoint = 0x82;
    public const int PacketSize = 64;

    public const int BoardPorts = 3;
    public const int StreamMaxLedPerPort = 1500;
}
