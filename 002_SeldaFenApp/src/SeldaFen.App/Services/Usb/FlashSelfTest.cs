/*
 * Runs a destructive write-and-verify test on the two adjacent erase blocks just below the last 12
 * KB of the chip. Run erases each block, writes an address-derived pattern in 256-byte chunks and
 * reads it back. Classify turns each mismatch into a verdict string, and Advice picks one
 * conclusion from those strings by matching their wording. Progress goes to the optional report
 * callback, and cancellation is checked between chunks.
 */
using System.Text;

namespace SeldaFen.App.Services.Usb;

/// <summary>
/// Tự nghiệm chip nhớ Flash: xoá, ghi mẫu rồi đọc lại hai khối kề nhau ở cuối chip
/// (không đụng dữ liệu chạy). Nhận diện lỗi: đọc ra toàn 0xFF (chưa ghi được gì),
/// ra 0x00 (MISO treo), ra dữ liệu LỆCH vài byte (sai số byte dummy / thứ tự byte
/// địa chỉ cột), chỉ trang đầu đúng còn phần sau lỗi (sai kích thước trang), hoặc
/// một khối đúng còn khối kề sai (sai bit chọn plane).
/// </summary>
public static class FlashSelfTest
{
    /// <summary>
    /// Each region tests this many bytes. The erase uses the chip's reported sector size, but
    /// writes and reads cover only these 4096 bytes.
    /// </summary>
    private const int BlockBytes = 4096;

    /// <summary>Mẫu byte giả ngẫu nhiên theo địa chỉ.</summary>
    private static byte Pattern(long i)
    {
        // The byte depends on the absolute address, so data read from the wrong offset resembles a
        // neighbouring position rather than itself. That is what the shift search in Classify
        // relies on.
        ulong v = (ulong)(i * 2654435761L);
        return (byte)((v >> 13) ^ (v >> 5) ^ 0xA5);
    }

    public static Result Run(SeldaFenUsbLink link, Action<int, string>? report = null,
        CancellationToken cancel = default)
    {
        FlashInfo info = link.FlashGetInfo(2000);

        const uint floatingBusJedec = 0x00FFFFFFu;    // MISO bỏ lửng, không ai lái bus
        // An ID of zero or all ones in the low 24 bits means nothing answered, so the test stops
        // before any erase.
        if (info.Jedec == 0 || info.Jedec == floatingBusJedec)
        {
            return new Result(false,
                $"Chip nhớ không phản hồi (JEDEC = 0x{info.Jedec:X6}).\n" +
                "MISO không có ai lái — kiểm tra bus SPI, chân CS và nguồn chip.");
        }

        // Falls back to 4096-byte sectors and 256-byte pages when the chip reports zero.
        int sector = info.SectorSize > 0 ? info.SectorSize : BlockBytes;
        int page = info.PageSize > 0 ? info.PageSize : 256;

        // Vùng thử: hai khối kề nhau ở cuối chip, chừa 12 KB cuối cùng.
        long testBase = ((long)(info.SizeBytes - 12288ul) / sector - 2) * sector;
        // Example: a 128 MB chip with 4096-byte sectors gives (134217728 - 12288) / 4096 - 2 =
        // 32763, so the test regions are 0x7FFB000 and 0x7FFC000.
        if (testBase < 0)
        {
            return new Result(false, "Chip nhớ quá nhỏ để chạy phép đo.");
        }

        StringBuilder sb = new();
        sb.AppendLine($"Chip  : JEDEC 0x{info.Jedec:X6}, {info.SizeBytes / 1024 / 1024} MB");
        sb.AppendLine($"Trang : {page} B   ·   Khối xoá: {sector / 1024} KB");
        sb.AppendLine($"Vùng thử: 0x{testBase:X} và 0x{testBase + sector:X} (2 khối, không đụng dữ liệu chạy)");
        sb.AppendLine();

        List<string> verdicts = [];
        bool allOk = true;
        // The two passes use consecutive blocks, so one block index is even and one is odd; Advice
        // reads one pass OK and one failed as a parity-related fault.
        for (int pass = 0; pass < 2; pass++)
        {
            cancel.ThrowIfCancellationRequested();
            long region = testBase + (long)pass * sector;
            long block = region / sector;
            string blkLabel = $"Khối {block} ({(block % 2 == 0 ? "chẵn" : "lẻ")})";
            // Each pass fills half of the progress range: erase at +0, write at +15, read at +35.
            // Pass 1 therefore reports 50, 65 and 85.
            report?.Invoke(pass * 50, $"Đang xoá {blkLabel}…");
            // Erase comes first because programming flash can only clear bits, so old contents
            // would corrupt the comparison.
            link.FlashErase((uint)region, (uint)sector, 8000);

            byte[] golden = new byte[BlockBytes];
            for (int i = 0; i < BlockBytes; i++)
            {
                golden[i] = Pattern(region + i);
            }

            report?.Invoke(pass * 50 + 15, $"Đang ghi {blkLabel}…");
            const int Chunk = 256;
            for (int off = 0; off < BlockBytes; off += Chunk)
            {
                cancel.ThrowIfCancellationRequested();
                link.FlashWrite((uint)(region + off), golden.AsSpan(off, Chunk), 2000);
            }

            report?.Invoke(pass * 50 + 35, $"Đang đọc lại {blkLabel}…");
            byte[] echo = new byte[BlockBytes];
            for (int off = 0; off < BlockBytes; off += Chunk)
            {
                cancel.ThrowIfCancellationRequested();
                byte[] r = link.FlashRead((uint)(region + off), Chunk, 2000);
                // A short read ends the whole test at once with Passed false, returning the report
                // built so far plus this message.
                if (r.Length < Chunk)
                {
                    return new Result(false, sb.ToString() +
                        $"{blkLabel}: mạch chỉ trả {r.Length}/{Chunk} byte khi đọc.");
                }
                r.CopyTo(echo, off);
            }

            string verdict = Classify(golden, echo, page);
            if (verdict != "OK")
            {
                allOk = false;
            }
            verdicts.Add($"{blkLabel}: {verdict}");
        }

        report?.Invoke(100, "Xong");
        foreach (string line in verdicts)
        {
            sb.AppendLine(line);
        }
        sb.AppendLine();
        sb.Append(allOk
            ? "KẾT LUẬN: chip nhớ ghi/đọc ĐÚNG. Nạp xong mà vẫn sai hình thì lỗi nằm ở\n" +
              "định dạng dữ liệu hoặc phần phát lại, không phải ở chip nhớ."
            : Advice(verdicts));
        return new Result(allOk, sb.ToString());
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: exact match, all 0xFF, all 0x00, a 1–8
    /// byte shift, a bad first page boundary, a uniform per-page prefix, and finally a count of
    /// wrong bytes.
    /// </summary>
    private static string Classify(byte[] g, byte[] e, int pageBytes)
    {
        if (g.AsSpan().SequenceEqual(e))
        {
            return "OK";
        }
        if (Array.TrueForAll(e, b => b == 0xFF))
        {
            return "đọc ra TOÀN 0xFF (chưa ghi được gì)";
        }
        if (Array.TrueForAll(e, b => b == 0x00))
        {
            return "đọc ra TOÀN 0x00 (MISO ghim đất / chip không lái bus)";
        }

        // Dịch byte (desync do số dummy / chiều dài địa chỉ đọc sai).
        for (int shift = 1; shift <= 8; shift++)
        {
            // A shift counts only if more than 95% of the overlapping bytes match. With shift 1,
            // keep is 4095 and more than 3890 matches are needed.
            int keep = g.Length - shift;
            int fwd = 0;
            for (int i = 0; i < keep; i++)
            {
                // A forward match means echo byte i holds the pattern byte from i + shift.
                if (e[i] == g[i + shift])
                {
                    fwd++;
                }
            }
            if (fwd > keep * 95 / 100)
            {
                return $"dữ liệu LỆCH {shift} byte (đọc sớm {shift} byte)";
            }
            int back = 0;
            for (int i = 0; i < keep; i++)
            {
                if (e[i + shift] == g[i])
                {
                    back++;
                }
            }
            if (back > keep * 95 / 100)
            {
                return $"dữ liệu LỆCH {shift} byte (đọc trễ {shift} byte)";
            }
        }

        // Biên trang: trang đầu đúng, các trang sau hỏng.
        if (pageBytes > 0 && pageBytes < g.Length)
        {
            // Only this case exists when the first page is fully correct; the prefix check below
            // needs the first page to be only partly correct.
            bool firstOk = g.AsSpan(0, pageBytes).SequenceEqual(e.AsSpan(0, pageBytes));
            bool restBad = !g.AsSpan(pageBytes).SequenceEqual(e.AsSpan(pageBytes));
            if (firstOk && restBad)
            {
                return $"TRANG ĐẦU đúng, từ byte {pageBytes} trở đi SAI (lỗi biên trang)";
            }
        }

        // Chỉ k byte ĐẦU mỗi trang đúng, đều nhau trên mọi trang.
        if (pageBytes > 0 && g.Length >= pageBytes * 2)
        {
            int nPages = g.Length / pageBytes;
            // Every page must start with the same number of correct bytes as page 0, and that
            // number must lie strictly between 0 and the page size.
            int prefix = LeadingEqual(g, e, 0, pageBytes);
            bool uniform = true;
            for (int p = 1; p < nPages && uniform; p++)
            {
                uniform = LeadingEqual(g, e, p * pageBytes, pageBytes) == prefix;
            }
            if (uniform && prefix > 0 && prefix < pageBytes)
            {
                bool restErased = true;
                for (int p = 0; p < nPages && restErased; p++)
                {
                    for (int i = prefix; i < pageBytes && restErased; i++)
                    {
                        // The tail is reported as erased only if every byte after the prefix, in
                        // every page, reads 0xFF.
                        restErased = e[p * pageBytes + i] == 0xFF;
                    }
                }
                return $"chỉ {prefix} byte ĐẦU mỗi trang {pageBytes} B là đúng, phần đuôi trang " +
                       (restErased ? "còn nguyên 0xFF (chưa ghi được)" : "SAI");
            }
        }

        // Reached only when no pattern fits; it counts every differing byte.
        int total = 0;
        for (int i = 0; i < g.Length; i++)
        {
            if (g[i] != e[i])
            {
                total++;
            }
        }
        return $"sai {total}/{g.Length} byte (rải rác, không theo biên trang)";
    }

    private static int LeadingEqual(byte[] a, byte[] b, int off, int count)
    {
        int i = 0;
        // Stops at the first mismatch or after count bytes, so the result lies in 0..count.
        while (i < count && a[off + i] == b[off + i])
        {
            i++;
        }
        return i;
    }

    private static string Advice(List<string> verdicts)
    {
        StringBuilder sb = new("KẾT LUẬN: chip nhớ ghi/đọc SAI.\n");
        // The first matching rule wins, and the adjacent-block rule needs exactly one of the two
        // verdict lines to end in OK. A shift is detected by the word LỆCH, so the checks match
        // fragments of Classify's strings and must stay in step with them.
        if (verdicts.Count == 2 && verdicts.Count(v => v.EndsWith("OK")) == 1)
        {
            sb.AppendLine("• Một khối ĐÚNG, khối kề SAI -> đúng dấu hiệu BIT CHỌN PLANE.\n  Sửa NAND_PLANE_SELECT trong w25.c (đang 1, thử 0) rồi nạp lại firmware.");
        }
        else if (verdicts.Any(v => v.Contains("LỆCH")))
        {
            sb.AppendLine("• Dữ liệu lệch đều -> sai số byte dummy hoặc thứ tự byte địa chỉ cột của\n  lệnh READ FROM CACHE (0x03) trong w25.c (nand_cache_open).");
        }
        else if (verdicts.Any(v => v.Contains("TOÀN 0xFF")))
        {
            sb.AppendLine("• Không ghi được gì -> PROGRAM EXECUTE (0x10) không chạy, hoặc chip còn khoá ghi\n  (thanh ghi bảo vệ 0xA0 chưa xoá về 0), hoặc lệnh nạp cache (0x02/0x84) sai.");
        }
        else if (verdicts.Any(v => v.Contains("byte ĐẦU mỗi trang")))
        {
            sb.AppendLine("• Chỉ phần ĐẦU mỗi trang được ghi, phần đuôi rơi mất -> firmware gom dữ liệu\n  vào trang KHÔNG thành công. Kiểm W25_Sync()/W25_Write trong w25.c: phải gom\n  đủ một trang rồi nạp bằng MỘT lệnh PROGRAM LOAD (0x02) + PROGRAM EXECUTE (0x10);\n  đừng dựa vào PROGRAM LOAD RANDOM (0x84) — PN26G02 không nhận kiểu đó.");
        }
        else if (verdicts.Any(v => v.Contains("lỗi biên trang"))) // "không theo biên trang" là sai rải rác
        {
            sb.AppendLine("• Hỏng từ đúng biên trang -> NAND_PAGE_SIZE trong w25.h không khớp chip thật.");
        }
        else
        {
            sb.AppendLine("• Sai rải rác KHÔNG theo biên trang -> lúc này mới nghi tốc độ SPI / chất lượng\n  dây: hạ FLASH_SPI_PRESCALER trong GlobalDefine.h (_4 -> _8 -> _16) rồi đo lại.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Passed is true only if both blocks classify as OK; Report holds the full text shown to the
    /// user.
    /// </summary>
    public readonly record struct Result(bool Passed, string Report);
}
