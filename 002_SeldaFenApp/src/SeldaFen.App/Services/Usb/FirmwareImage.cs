using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace SeldaFen.App.Services.Usb;

/// <summary>
/// Ảnh firmware app trên chip (sống ở 0x4000..0x9FFF = 24 KB).
///  - .bin: ảnh đã đặt sẵn từ 0x4000.
///  - các tệp khác: đọc như Intel HEX tuyệt đối.
/// App phải được build & link tại 0x4000 (.bin phải bắt đầu từ 0x4000).
/// </summary>
public static class FirmwareImage
{
    private const uint AppBase = 0x4000;
    /// <summary>
    /// The end is exclusive, so the app area is 0x6000 = 24576 bytes.
    /// </summary>
    private const uint AppCeiling = 0xA000;

    /// <summary>Đọc tệp firmware ra bytes sẵn sàng ghi vào 0x4000 chip.</summary>
    public static byte[] LoadAppImage(string path)
    {
        // Only ".bin", in any case, is raw; every other extension is parsed as Intel HEX.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var bytes = ext == ".bin"
            ? PadToErased(File.ReadAllBytes(path))
            : FromIntelHex(File.ReadAllLines(path));
        // Both formats are checked before anything touches flash.
        ValidateAppImage(bytes);
        return bytes;
    }

    /// <summary>
    /// Bắt ảnh hỏng trước khi xoá/ghi flash: 4 byte đầu (tại 0x4000) không được toàn 0xFF,
    /// và ảnh không được rỗng toàn 0xFF.
    /// </summary>
    private static void ValidateAppImage(byte[] bytes)
    {
        // An all-0xFF first word means nothing sits at 0x4000. All four bytes must be 0xFF, so
        // byte order does not matter.
        if (bytes.Length < 4 || BitConverter.ToUInt32(bytes, 0) == 0xFFFFFFFF)
            throw new UsbLinkException(
                "Ảnh firmware không hợp lệ: thiếu lệnh khởi động tại 0x4000. " +
                "Đảm bảo app được build & link tại 0x4000 (.bin phải bắt đầu từ 0x4000).");

        bool allErased = true;
        foreach (var b in bytes)
            if (b != 0xFF) { allErased = false; break; }
        if (allErased)
            throw new UsbLinkException("Ảnh firmware rỗng (toàn 0xFF).");
    }

    /// <summary>Đệm lên bội 256 byte bằng 0xFF. Không thêm gì nếu đã đủ bội.</summary>
    private static byte[] PadToErased(byte[] b)
    {
        if (b.Length == 0) throw new UsbLinkException("File firmware rỗng.");
        // This rounds up to a multiple of 256: 1000 becomes 1024, and 256 stays 256.
        var padded = (b.Length + 0xFF) & ~0xFF; // 256 byte/dòng flash
        // 24576 bytes fits exactly, while 24577 pads to 24832 and is rejected.
        if ((long)AppBase + padded > AppCeiling)
            throw new UsbLinkException($"Firmware {padded / 1024} KB vượt vùng app.");
        // The caller's array is returned as is, not a copy.
        if (padded == b.Length) return b;                // đã khớp bội — khỏi copy
        var full = new byte[padded];
        Array.Fill(full, (byte)0xFF);
        Array.Copy(b, full, b.Length);
        return full;
    }

    /// <summary>Intel HEX tuyệt đối → ảnh phẳng từ 0x4000. Record 02 (segment) và 04 (địa chỉ
    /// 32-bit) được tính đủ; mọi địa chỉ phải nằm trong vùng app.</summary>
    private static byte[] FromIntelHex(string[] lines)
    {
        // Type 04 sets the upper 16 bits (0x0800 gives 0x08000000); type 02 is a segment times 16
        // (0x1000 gives 0x10000).
        uint hi = 0; // phần cao địa chỉ (record 02/04), tính theo byte
        // Cells are sorted by address, and a later record for the same address overwrites the
        // earlier byte.
        var cells = new SortedDictionary<uint, byte>();
        uint maxEnd = 0;
        // An image linked at 0x08004000 therefore maps to 0x4000.
        const uint McuFlashBase = 0x08000000; // địa chỉ từ đây trở lên được trừ đi trước khi so range
        foreach (var raw in lines)
        {
            // Intel HEX record: ":"+LL(2)+AAAA(4)+TT(2)+DD×LL+CC(2) — tối thiểu 11 ký tự.
            var line = raw.Trim();
            // Lines not starting with ':' are skipped, so blank lines and other text pass through.
            if (line.Length == 0 || line[0] != ':') continue;
            var len = (line.Length - 1) / 2;
            var rec = new byte[len];
            for (int i = 0; i < len; i++)
                rec[i] = byte.Parse(line.AsSpan(1 + i * 2, 2), NumberStyles.HexNumber);
            // Dòng cụt (chép dở) hay byte hỏng: độ dài phải khớp LL, tổng mọi byte kể cả CC phải là 0 (mod 256).
            if (len < 5 || line.Length != 11 + rec[0] * 2 || rec.Sum(b => (int)b) % 256 != 0)
                throw new UsbLinkException($"File hex hỏng (sai độ dài hoặc checksum) ở dòng: {line}");
            int n = rec[0];
            uint addr = (uint)((rec[1] << 8) | rec[2]);
            int type = rec[3];
            // Records after EOF are ignored.
            if (type == 0x01) break; // EOF
            // Other record types, such as start addresses 03 and 05, are ignored.
            switch (type)
            {
                case 0x04: hi = (uint)((rec[4] << 8) | rec[5]) << 16; break;
                case 0x02: hi = (uint)((rec[4] << 8) | rec[5]) << 4; break;
                case 0x00:
                    for (int i = 0; i < n; i++)
                    {
                        var eff = hi + (uint)(addr + i);
                        if (eff >= McuFlashBase) eff -= McuFlashBase;
                        // One out-of-range byte rejects the whole file.
                        if (eff < AppBase || eff >= AppCeiling)
                            throw new UsbLinkException(
                                $"File hex chứa địa chỉ 0x{eff:X4} ngoài vùng app " +
                                $"(0x{AppBase:X4}..0x{AppCeiling:X4}). " +
                                "Đảm bảo app được build link tại 0x4000.");
                        cells[eff] = rec[4 + i];
                        // maxEnd is the last written address, inclusive, and it is at least 0x4000
                        // once a byte is stored.
                        if (eff > maxEnd) maxEnd = eff;
                    }
                    break;
            }
        }
        if (cells.Count == 0) throw new UsbLinkException("File hex không có dữ liệu chương trình.");

        // Dồn các cell vào ảnh phẳng từ 0x4000, bội 256.
        var flat = new byte[(int)(maxEnd - AppBase) + 1 + 0xFF & ~0xFF];
        Array.Fill(flat, (byte)0xFF);
        foreach (var c in cells) flat[c.Key - AppBase] = c.Value;
        return flat;
    }
}

/// <summary>
/// Nạp dữ liệu xuống chip nhớ SPI trên mạch qua USB: xoá theo khối 64 KB rồi ghi tuần tự
/// 256 byte/gói. Playlist còn có header, ghi vào flash MCU (có kiểm tra lại) hoặc vào chip nhớ.
/// </summary>
public static class FlashDownloader
{
    private const int WriteChunk = 0x100; // bytes/gói ghi

    public static void Download(SeldaFenUsbLink link, byte[] data,
                                Action<int, string>? progress, CancellationToken cancel)
    {
        // A JEDEC ID of 0 or 0xFFFFFF is treated as no chip answering.
        var info = link.FlashGetInfo(2000);

        bool unknownId = info.Jedec == 0 || info.Jedec == 0xFFFFFF;
        if (unknownId)
            throw new UsbLinkException("Không tìm thấy chip nhớ SPI trên mạch (kiểm tra dây SPI/CS).");

        if (data.Length > info.SizeBytes)
            throw new UsbLinkException(
                $"Dữ liệu {data.Length / 1024} KB vượt dung lượng flash {info.SizeBytes / 1024 / 1024} MB.");

        // 1) Xoá các khối 64 KB mà dữ liệu chiếm.
        int blocks = Math.Max(1, (data.Length + 65535) / 65536);
        for (int b = 0; b < blocks; b++)
        {
            cancel.ThrowIfCancellationRequested();
            uint off = (uint)(b * 65536L);
            uint len = (uint)Math.Min(65536L, data.Length - off);
            link.FlashErase(off, len, 5000);
            // Erasing reports 0–40 % and writing reports 40–100 %.
            progress?.Invoke(b * 40 / blocks, $"Đang xoá flash {b + 1}/{blocks} khối");
        }

        // 2) Ghi tuần tự.
        for (int off = 0; off < data.Length; )
        {
            cancel.ThrowIfCancellationRequested();
            int n = Math.Min(WriteChunk, data.Length - off);
            link.FlashWrite((uint)off, data.AsSpan(off, n), 2000);
            off += n;
            // Long math is needed because off * 60 would overflow int once data passes about 35
            // MB.
            progress?.Invoke(40 + (int)((long)off * 60 / data.Length),
                              $"Đang ghi {off / 1024}/{data.Length / 1024} KB");
        }

        progress?.Invoke(100, "Hoàn tất");
    }

    /// <summary>Nạp playlist: dữ liệu ghi vào chip nhớ SPI từ địa chỉ 0; header ghi vào flash MCU
    /// (nếu mạch hỗ trợ) hoặc vào chip nhớ tại HeaderAddr.</summary>
    public static void DownloadPlaylist(SeldaFenUsbLink link,
                                        Export.PlaylistExporter.Image image,
                                        Action<int, string>? progress, CancellationToken cancel)
    {
        var device = link.GetInfo(2000);
        bool mcuHdr = device.HasMcuPlaylistHeader;
        var chip = link.FlashGetInfo(2000);
        bool unknownId = chip.Jedec == 0 || chip.Jedec == 0xFFFFFF;
        if (unknownId)
            throw new UsbLinkException("Không tìm thấy chip nhớ SPI trên mạch (kiểm tra dây SPI/CS).");

        // Data must end at or before HeaderAddr.
        if (image.DataUsed > image.HeaderAddr)
            throw new UsbLinkException("Dữ liệu chạy vượt vùng cho phép (đụng vùng header ở cuối chip).");

        // Mạch có header trong MCU: dựng header (kèm độ sáng) rồi xoá vùng header của MCU.
        byte[]? mcuHeader = null;
        if (mcuHdr)
        {
            var hdrInfo = link.HdrGetInfo(2000);
            mcuHeader = Export.PlaylistExporter.ToMcuHeader(image.Header, image.HeaderBrightness);
            if (mcuHeader.Length > hdrInfo.RegionSize)
                throw new UsbLinkException(
                    $"Quá nhiều hoạt cảnh: vùng header của mạch chỉ chứa tối đa " +
                    $"{Export.PlaylistExporter.MaxScenesMcu(hdrInfo.RegionSize)} hoạt cảnh.");
            cancel.ThrowIfCancellationRequested();
            // Only as many MCU header bytes as the new header needs are erased.
            link.HdrErase((uint)mcuHeader.Length, 5000);
        }
        else if (image.HeaderBrightness > 0 && image.HeaderBrightness < 100)
        {
            // Mạch không xử lý header: giảm sáng ngay trên ảnh data.
            progress?.Invoke(0, $"Đang giảm độ sáng còn {image.HeaderBrightness}%…");
            // Brightness 0 or 100 skips this branch.
            Export.PlaylistExporter.ScaleData(image.Data, image.HeaderBrightness);
            // Resetting to 0 stops a later call with the same image from dimming again; the
            // caller's image keeps this change.
            image.HeaderBrightness = 0;
        }

        {
            // 1) Xoá vùng data theo khối 64 KB.
            int blocks = Math.Max(1, (int)((image.DataUsed + 65535L) / 65536));
            for (int b = 0; b < blocks; b++)
            {
                cancel.ThrowIfCancellationRequested();
                uint off = (uint)(b * 65536L);
                uint len = (uint)Math.Min(65536L, image.DataUsed - off);
                link.FlashErase(off, len, 5000);
                // Data erase reports 0–35 %, header erase 40 %, data writes 40–90 % and header
                // 90–100 %.
                progress?.Invoke(b * 35 / blocks, $"Đang xoá dữ liệu {b + 1}/{blocks} khối");
            }
        }

        // 2) Xoá vùng header trên chip nhớ.
        cancel.ThrowIfCancellationRequested();
        // 12288 bytes from HeaderAddr are erased on both paths, so an old header on the chip is
        // cleared even when the MCU holds the new one.
        link.FlashErase(image.HeaderAddr, 12288u, 5000);
        progress?.Invoke(40, mcuHdr ? "Đang dọn header cũ trên chip nhớ" : "Đang xoá vùng header");

        // 3) Ghi dữ liệu.
        for (int off = 0; off < image.Data.Length; )
        {
            cancel.ThrowIfCancellationRequested();
            int n = Math.Min(WriteChunk, image.Data.Length - off);
            link.FlashWrite((uint)off, image.Data.AsSpan(off, n), 2000);
            off += n;
            // Math.Max(1, …) avoids dividing by zero for empty data.
            progress?.Invoke(40 + (int)(off * 50L / Math.Max(1, image.Data.Length)),
                              $"Đang ghi dữ liệu {off / 1024}/{image.Data.Length / 1024} KB");
        }

        // 4) Ghi header.
        if (mcuHeader != null)
        {
            // The header goes in only after all data is written.
            WriteMcuHeader(link, mcuHeader, progress, cancel);
        }
        else
        {
            for (int off = 0; off < image.Header.Length; )
            {
                cancel.ThrowIfCancellationRequested();
                int n = Math.Min(WriteChunk, image.Header.Length - off);
                link.FlashWrite((uint)(image.HeaderAddr + off), image.Header.AsSpan(off, n), 2000);
                off += n;
                progress?.Invoke(90 + (int)(off * 10L / Math.Max(1, image.Header.Length)), "Đang ghi header");
            }
        }

        progress?.Invoke(100, "Hoàn tất");
    }

    /// <summary>Ghi header vào flash MCU theo trang 256 byte (trang cuối trước), rồi đọc lại so từng trang.</summary>
    private static void WriteMcuHeader(SeldaFenUsbLink link, byte[] header,
                                       Action<int, string>? progress, CancellationToken cancel)
    {
        int pages = (header.Length + WriteChunk - 1) / WriteChunk;
        // Pages are written from the last back to page 0: a 600-byte header is 3 pages, written at
        // offsets 512 (88 bytes), 256, then 0.
        for (int page = pages - 1, done = 1; page >= 0; page--, done++)
        {
            cancel.ThrowIfCancellationRequested();
            int off = page * WriteChunk;
            link.HdrWrite((uint)off, header.AsSpan(off, Math.Min(WriteChunk, header.Length - off)), 2000);
            // Writing reports 90–96 % and checking reports 96–100 %.
            progress?.Invoke(90 + done * 6 / pages, "Đang ghi header vào flash MCU");
        }

        // Every page is read back after all writes, and a short read counts as a mismatch.
        for (int page = 0; page < pages; page++)
        {
            cancel.ThrowIfCancellationRequested();
            int off = page * WriteChunk;
            int n = Math.Min(WriteChunk, header.Length - off);
            var readBack = link.HdrRead((uint)off, n, 2000);
            if (readBack.Length < n || !readBack.AsSpan(0, n).SequenceEqual(header.AsSpan(off, n)))
                throw new UsbLinkException($"Kiểm tra header trong flash MCU lỗi tại offset 0x{off:X} — hãy nạp lại.");
            progress?.Invoke(96 + (page + 1) * 4 / pages, "Đang kiểm tra header");
        }
    }
}
