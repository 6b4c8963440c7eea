using SeldaFen.App.Services.Usb;
using SeldaFen.Stubs;

namespace SeldaFen.Tests.Devices;

/// <summary>Mạch USB qua SeldaFenUsbLink / UsbDeviceWatcher với mạch mô phỏng: có mặt, thông tin mạch, stream.</summary>
[Collection("SimBoard")]
public class UsbBoardTests
{
    [Fact]
    public void Watcher_SeesBoardComeGoAndReenumerate()
    {
        // Clear any board left over from an earlier test in the collection, so the watcher starts
        // with nothing present.
        SimulatedBoard.Current = null;
        using var watcher = new UsbDeviceWatcher(DeviceKit.Vid, DeviceKit.Pid);
        var seen = new List<bool>();
        watcher.PresenceChanged += seen.Add;
        void Probe() => watcher.SetTarget(DeviceKit.Vid, DeviceKit.Pid); // thăm dò ngay, không chờ timer

        watcher.Start();
        Assert.False(watcher.IsPresent);
        DeviceKit.Plug();
        Probe();
        Assert.True(watcher.IsPresent);

        // ENTER_BOOT: mạch ngắt USB rồi cắm lại ở bootloader
        using (var link = DeviceKit.Open()) link.EnterBootloader();
        // Right after ENTER_BOOT the board has left the bus, so this probe must see it absent. The
        // 500 ms sleep lets the simulated board come back in bootloader mode before the next
        // probe.
        Probe();
        Assert.False(watcher.IsPresent);
        Thread.Sleep(500);
        Probe();
        Assert.True(watcher.IsPresent);

        SimulatedBoard.Current = null;
        Probe();
        // Events fire per change, not per probe. Start with no board adds nothing, so plug, boot
        // drop, re-enumeration and removal give exactly four entries.
        Assert.Equal(new[] { true, false, true, false }, seen);
    }

    [Fact]
    public void HardwareInfo_BoardFirmwareHwCodeFlashAndSdCard()
    {
        var board = DeviceKit.Plug();
        using var link = DeviceKit.Open();

        Assert.True(link.Ping());
        var info = link.GetInfo();
        Assert.Equal((3, 1500), (info.Ports, info.MaxLedPerPort));
        Assert.Equal(("V1.4 + 435", "18/05/2024"), (info.FwVersionText, info.FwDateText));
        Assert.False(info.IsBootloader);
        Assert.True(info.CanDownloadOverUsb && info.HasMcuPlaylistHeader && info.CanAdjustLevels);

        // 8 << 20 = 8,388,608 bytes (8 MiB).
        Assert.Equal(8u << 20, link.FlashGetInfo().SizeBytes);

        var sd = link.SdGetInfo();
        Assert.True(sd.Present && sd.HighCapacity);
        Assert.Equal(("SanDisk", "SD", "SC16G", "8.0"), (sd.ManufacturerName, sd.Oem, sd.ProductName, sd.Revision));
        // 30387 × 512 × 1024 = 15,931,539,456 bytes, which is 14.84 when divided by 2^30, shown as
        // "14.8 GB".
        Assert.Equal(30387UL * 512 * 1024, sd.CapacityBytes);
        Assert.Equal("14.8 GB", sd.CapacityText);

        // The same open link must report the card gone without being reopened.
        board.SdCid = null; // rút thẻ
        Assert.False(link.SdGetInfo().Present);
    }

    [Fact]
    public void FlashSelfTest_PassesOnWorkingChip_KeepsPlaylistArea()
    {
        var board = DeviceKit.Plug();
        using var link = DeviceKit.Open();
        var r = FlashSelfTest.Run(link);
        Assert.True(r.Passed, r.Report);
        // The first byte of the chip stays erased (0xFF) because only the two 4096-byte blocks
        // just below the 12288-byte header area are exercised.
        Assert.Equal(0xFF, board.Spi[0]); // chỉ thử 2 khối sát vùng header cuối chip
        // This is the last byte of the lower test block. It still differs from 0xFF after the run.
        Assert.NotEqual(0xFF, board.Spi[board.Spi.Length - 12288 - 4096 - 1]);

        // vài byte hỏng rải rác trong cả 2 khối (lật ngay trước lúc đọc lại): khuyên tốc độ SPI / dây, không phải cỡ trang
        r = FlashSelfTest.Run(link, (pct, _) =>
        {
            // When progress hits 35 the lower block is hit (35 / 50 = 0); at 85 the upper one is
            // (85 / 50 = 1, +4096). Bit 4 is flipped at offsets 100, 1000 and 3000 in each.
            if (pct % 50 == 35)
                foreach (int k in new[] { 100, 1000, 3000 }) board.Spi[board.Spi.Length - 12288 - 8192 + pct / 50 * 4096 + k] ^= 0x10;
        });
        Assert.False(r.Passed);
        Assert.Contains("FLASH_SPI_PRESCALER", r.Report);
    }

    [Fact]
    public void Stream_ConfigThenChunkedFramesThenStop()
    {
        var board = DeviceKit.Plug();
        using var link = DeviceKit.Open();
        int[] ports = { 1499, 1499, 2 };
        link.SendStreamConfig(ports);
        Assert.Equal(ports, board.StreamPorts);

        // 3000 LED × 3 byte = 19 chunk 480 byte: nhiều hơn số transfer đang bay (8)
        var frames = Enumerable.Range(0, 3)
            .Select(k => Enumerable.Range(0, ports.Sum() * 3).Select(i => (byte)(i * 7 + k)).ToArray()).ToList();
        // Each frame differs by k in every byte, so a chunk landing in the wrong frame would fail
        // the comparison.
        for (int s = 0; s < frames.Count; s++) link.StreamFrame((ushort)s, frames[s]);
        Assert.Equal(frames, board.Frames);

        link.SendStreamStop();
        Assert.Null(board.StreamPorts);
    }

    [Fact]
    public void StreamFrame_ChunksCarryOffsetTotalAndLastFlag()
    {
        var board = DeviceKit.Plug();
        using var link = DeviceKit.Open();
        link.SendStreamConfig(new[] { 1490 });
        var a = Enumerable.Range(0, 481).Select(i => (byte)(i + 1)).ToArray(); // 2 chunk, chunk cuối 1 byte
        var b = a.Select(x => (byte)~x).ToArray();

        // 65535 is the top of the ushort range. The next call wraps to 0.
        link.StreamFrame(65535, a);
        link.StreamFrame(0, b); // seq quay vòng vẫn là khung mới

        Assert.Equal(new[] { a, b }, board.Frames);
    }

    [Fact]
    public void StreamConfig_Refused_LinkStillUsable()
    {
        DeviceKit.Plug();
        using var link = DeviceKit.Open();
        // One port of 1500 LEDs is refused and 1499 is accepted. The refusal must surface as
        // UsbLinkException, not as some other exception.
        Assert.IsType<UsbLinkException>(DeviceKit.Fails(() => link.SendStreamConfig(new[] { 1500 })));
        link.SendStreamConfig(new[] { 1499 }); // link vẫn dùng được sau lỗi
    }
}
