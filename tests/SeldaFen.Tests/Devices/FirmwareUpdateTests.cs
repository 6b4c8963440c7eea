using System.Text;
using SeldaFen.App.Services.Update;
using SeldaFen.App.Services.Usb;

namespace SeldaFen.Tests.Devices;

/// <summary>Cập nhật firmware qua USB (từ file và từ máy chủ thay thế): mã HW, bootloader, ghi + kiểm tra, chạy lại.</summary>
[Collection("SimBoard")]
public class FirmwareUpdateTests
{
    /// <summary>Ảnh APP chưa mã hoá: lệnh khởi động, khối "HWDI" + mã HW (null = không nhúng).</summary>
    internal static byte[] PlainApp(string? hw, int size = 1000)
    {
        // The filler varies per byte, so a shifted or dropped byte shows up in comparisons.
        var b = Enumerable.Range(0, size).Select(i => (byte)(i * 13 + 5)).ToArray();
        new byte[] { 0x00, 0x50, 0x00, 0x20 }.CopyTo(b, 0);
        // At 0x80: "HWDI", one length char, then the code; "MQ-M5" takes 4 + 1 + 5 = 10 bytes. An
        // empty code still writes "HWDI" plus a zero length.
        if (hw != null) Encoding.ASCII.GetBytes("HWDI" + (char)hw.Length + hw).CopyTo(b, 0x80);
        return b;
    }

    /// <summary>File .bin phát hành: byte thứ i XOR (0x5A + 0x9D × i).</summary>
    internal static byte[] Encrypt(byte[] plain)
        => plain.Select((v, i) => (byte)(v ^ (byte)(SeldaFenUsbLink.FwEncKeyA + SeldaFenUsbLink.FwEncKeyB * i))).ToArray();

    private static string WriteTemp(byte[] data, string ext = ".bin")
    {
        string path = Path.Combine(Path.GetTempPath(), $"seldafen-fw-{Guid.NewGuid():N}{ext}");
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>Các bước của frmHardwareInfo: vào bootloader (mở lại khi mạch cắm lại), ghi + kiểm tra, chạy APP.</summary>
    private static void FlashViaBootloader(SeldaFenUsbLink link, byte[] image)
    {
        // The board comes back as a new USB device after switching, so the link is closed and
        // reopened.
        link.EnterBootloader();
        link.Close();
        link.Open(DeviceKit.Vid, DeviceKit.Pid); // Open chờ mạch cắm lại
        Assert.True(link.GetInfo().IsBootloader);
        int done = 0;
        // The last progress value reported must equal the full image length.
        link.FlashFirmware(image, n => done = n);
        Assert.Equal(image.Length, done);
        link.RunApp();
        link.Close();
        link.Open(DeviceKit.Vid, DeviceKit.Pid);
        Assert.False(link.GetInfo().IsBootloader);
    }

    [Fact]
    public void UpdateFromFile_BootloaderWriteVerifyRun()
    {
        var board = DeviceKit.Plug();
        var plain = PlainApp("MQ-MINI3");
        var image = FirmwareImage.LoadAppImage(WriteTemp(Encrypt(plain)));
        // 1000 bytes round up to 4 × 256 = 1024.
        Assert.Equal(1024, image.Length); // đệm 0xFF lên bội 256

        using var link = DeviceKit.Open();
        // The code in the file must match the board's before flashing.
        Assert.Equal(link.GetInfo().HwCode, SeldaFenUsbLink.ExtractFirmwareHwCode(image));
        FlashViaBootloader(link, image);

        Assert.Equal(plain, board.App.Take(plain.Length)); // mạch giữ bản đã giải mã
    }

    // Chờ đồng bộ, không async: sau một await thật xunit chạy các test sau trên luồng khác, mà Mono gửi mọi
    // Post của WindowsFormsSynchronizationContext về luồng UI đầu tiên → các form ở test sau không nhận được.
    [Fact]
    public void UpdateFromServer_LatestIsNewer_DownloadedFileFlashes()
    {
        var board = DeviceKit.Plug();
        var enc = Encrypt(PlainApp("MQ-MINI3", 700));
        string root = Path.Combine(Path.GetTempPath(), $"seldafen-ota-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.Combine(root, "firmware", "MQ-MINI3"));
        // The file name is the version; 1.5.0 shows as "V1.5 + 0".
        File.WriteAllBytes(Path.Combine(root, "firmware", "MQ-MINI3", "1.5.0.bin"), enc);
        using var server = new DeviceKit.Py("update-server/update_server.py", $"--root \"{root}\" --port {DeviceKit.OtaPort} --seconds 60");
        Assert.True(server.WaitFor("SERVE", 10000), server.Output);

        using var link = DeviceKit.Open();
        var info = link.GetInfo();
        var latest = FirmwareUpdateClient.GetLatestAsync(info.HwCode, default).GetAwaiter().GetResult();
        Assert.NotNull(latest);
        Assert.Equal("V1.5 + 0", latest!.Display);
        Assert.True(FirmwareUpdateClient.IsNewer(latest, info)); // mạch đang V1.4 + 435
        // An unknown HW code gives null, not an exception.
        Assert.Null(FirmwareUpdateClient.GetLatestAsync("MQ-NONE", default).GetAwaiter().GetResult());

        // The download is byte-identical to the served file, still encrypted.
        string path = FirmwareUpdateClient.DownloadAsync(latest, null, default).GetAwaiter().GetResult();
        Assert.Equal(enc, File.ReadAllBytes(path));
        FlashViaBootloader(link, FirmwareImage.LoadAppImage(path));
        File.Delete(path);
        Assert.Equal(PlainApp("MQ-MINI3", 700), board.App.Take(700));
    }

    [Fact]
    public void HwCode_IsReadFromDecryptedFile()
    {
        Assert.Equal("MQ-M5", SeldaFenUsbLink.ExtractFirmwareHwCode(Encrypt(PlainApp("MQ-M5"))));
        Assert.Null(SeldaFenUsbLink.ExtractFirmwareHwCode(Encrypt(PlainApp(null))));
        // Without encryption, decrypting scrambles "HWDI", so no code is found.
        Assert.Null(SeldaFenUsbLink.ExtractFirmwareHwCode(PlainApp("MQ-M5"))); // file chưa mã hoá: không nhận
        // An embedded empty code gives "", which stays distinct from no block at all (null).
        Assert.Equal("", SeldaFenUsbLink.ExtractFirmwareHwCode(Encrypt(PlainApp(""))));
    }

    [Fact]
    public void FlashFirmware_NotInBootloader_FailsVerifyAndKeepsApp()
    {
        var board = DeviceKit.Plug();
        var before = board.App.ToArray();
        using var link = DeviceKit.Open();
        // Outside the bootloader the write fails at verify, and the board's APP must stay
        // untouched.
        var ex = Assert.IsType<UsbLinkException>(DeviceKit.Fails(() => link.FlashFirmware(Encrypt(PlainApp("MQ-MINI3", 512)))));
        Assert.StartsWith("Kiểm tra firmware lỗi", ex.Message);
        Assert.Equal(before, board.App);
    }

    [Fact]
    public void LoadAppImage_RejectsImageWithoutResetVector()
    {
        // 300 bytes of 0xFF lack the start bytes that PlainApp writes.
        var blank = Enumerable.Repeat((byte)0xFF, 300).ToArray();
        Assert.IsType<UsbLinkException>(DeviceKit.Fails(() => FirmwareImage.LoadAppImage(WriteTemp(blank))));
        // vượt vùng APP 24 KB
        Assert.IsType<UsbLinkException>(DeviceKit.Fails(() => FirmwareImage.LoadAppImage(WriteTemp(new byte[0x6001]))));
    }

    [Fact]
    public void LoadAppImage_HexWithDamagedOrCutRecord_FailsAsFirmwareError()
    {
        string Hex(params string[] lines) => WriteTemp(Encoding.ASCII.GetBytes(string.Join("\n", lines)), ".hex");
        // The record shown is 16 bytes at 0x4000 with a correct checksum; the data is not altered
        // elsewhere.
        const string rec = ":104000000050002005121F2C394653606D7A8794AA"; // 16 byte tại 0x4000, checksum đúng
        Assert.Equal(new byte[] { 0x00, 0x50, 0x00, 0x20 }, FirmwareImage.LoadAppImage(Hex(rec, ":00000001FF")).Take(4));
        // One data digit changes while the checksum stays the same.
        Assert.IsType<UsbLinkException>(DeviceKit.Fails(() => FirmwareImage.LoadAppImage(Hex(rec.Replace("0512", "0510"), ":00000001FF")))); // 1 byte lật
        // The second line is cut to 15 characters.
        Assert.IsType<UsbLinkException>(DeviceKit.Fails(() => FirmwareImage.LoadAppImage(Hex(rec, rec.Substring(0, 15))))); // dòng cụt
        Assert.IsType<UsbLinkException>(DeviceKit.Fails(() => FirmwareImage.LoadAppImage(Hex(rec, ":1040")))); // cụt dưới 11 ký tự
    }
}
