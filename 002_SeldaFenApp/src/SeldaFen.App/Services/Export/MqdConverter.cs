namespace SeldaFen.App.Services.Export;

/// <summary>
/// Chuyển đổi gói hiệu ứng .mqd sang ảnh playlist để nạp vào chip nhớ.
/// <para>
/// File .mqd: byte[0] quyết định độ dài khóa (10-29 byte), tiếp theo là khóa,
/// sau đó là header 64 byte và bảng hoạt cảnh (16 byte mỗi hoạt cảnh) đã XOR bằng khóa.
/// Dữ liệu khung hình nằm tại DataOffset, dài TotalFrames*FrameBytes byte.
/// </para>
/// <para>
/// Ảnh playlist: header 32 byte "MQPL" + 12 byte mỗi hoạt cảnh, đặt ở vùng cuối chip;
/// dữ liệu khung hình giữ nguyên byte của .mqd.
/// </para>
/// </summary>
public static class MqdConverter
{
    /// <summary>Đọc sơ bộ file .mqd (không kiểm tra kích thước chip).</summary>
    public static Summary ReadSummary(byte[] mqd)
    {
        var h = ReadHeader(mqd);
        return new Summary(h.SceneCount, h.PortCount, h.UnitsPerPort, h.FrameDelayMs,
            h.TotalFrames, (long)h.TotalFrames * h.FrameBytes,
            (h.ContainerFlags & 0x01) != 0, h.BoardIndex);
    }

    /// <summary>Chuyển file .mqd thành ảnh playlist cho chip nhớ có dung lượng <paramref name="chipSize"/>.</summary>
    public static PlaylistExporter.Image ToPlaylistImage(byte[] mqd, long chipSize)
    {
        var h = ReadHeader(mqd);

        // Only WS281x RGB data with 3 bytes per unit is accepted, because the playlist header
        // always writes 3 bytes per LED.
        if (h.Protocol != 0 || h.BytesPerUnit != 3)
            throw new InvalidOperationException("File .mqd không phải LED WS281x RGB nên không nạp được vào chip này.");
        if (h.SceneCount == 0)
            throw new InvalidOperationException("File .mqd không có hoạt cảnh nào.");
        if (h.SceneCount > PlaylistExporter.MaxScenes)
            throw new InvalidOperationException(
                $"File .mqd có {h.SceneCount} hoạt cảnh, vượt giới hạn {PlaylistExporter.MaxScenes} của playlist.");

        // Bảng hoạt cảnh: giải XOR tiếp theo sau header
        var tableStart = h.SceneTableStart;
        var tableLen = h.SceneCount * 16;
        if (mqd.Length < tableStart + tableLen)
            throw new InvalidOperationException("File .mqd hỏng (thiếu bảng hoạt cảnh).");
        var entries = new byte[tableLen];
        for (var i = 0; i < tableLen; i++)
            entries[i] = (byte)(mqd[tableStart + i] ^ h.Key[(h.HeaderLen + i) % h.Key.Length]);

        // Dữ liệu khung hình
        var used = (long)h.TotalFrames * h.FrameBytes;
        if (used <= 0) throw new InvalidOperationException("File .mqd không có dữ liệu khung hình.");
        if (h.DataOffset + used > mqd.Length)
            throw new InvalidOperationException("File .mqd hỏng (dữ liệu khung hình bị cắt cụt).");
        if (used > int.MaxValue) throw new InvalidOperationException("File .mqd quá lớn để nạp.");

        // Dữ liệu phải vừa vùng trước header playlist ở cuối chip
        var dataFree = (uint)(chipSize - 12288);
        if (used > dataFree)
        {
            // The size is rounded down to whole KB, so the message can show equal numbers when the
            // overflow is under 1 KB.
            var need = used / 1024;
            throw new InvalidOperationException($"Dữ liệu chạy {need} KB vượt vùng cho phép {dataFree / 1024} KB của chip nhớ.");
        }

        var data = new byte[used];
        Array.Copy(mqd, (int)h.DataOffset, data, 0, (int)used);

        // Header playlist: 32 byte + 12 byte mỗi hoạt cảnh
        var imageLen = 32 + h.SceneCount * 12;
        var image = new byte[imageLen];
        for (var i = 0; i < h.SceneCount; i++)
        {
            var o = i * 16;
            var offsetInFile = BitConverter.ToUInt32(entries, o);
            var length = BitConverter.ToUInt32(entries, o + 4);
            var useDataIndex = entries[o + 8];
            var repeat = entries[o + 9];
            var frameTime = entries[o + 10];
            var index = entries[o + 11];

            // Đổi offset trong file thành offset trong vùng dữ liệu
            var mapped = offsetInFile >= h.DataOffset ? offsetInFile - h.DataOffset : 0u;
            var p = 32 + i * 12;
            BitConverter.TryWriteBytes(image.AsSpan(p, 4), mapped);
            BitConverter.TryWriteBytes(image.AsSpan(p + 4, 4), length);
            image[p + 8] = useDataIndex;
            image[p + 9] = repeat;
            image[p + 10] = frameTime;
            image[p + 11] = index;
        }

        image[0] = 0x4D; image[1] = 0x51; image[2] = 0x50; image[3] = 0x4C; // "MQPL"
        image[4] = 2;   // ChipVersion
        image[5] = 3;   // BytesPerLed
        BitConverter.TryWriteBytes(image.AsSpan(6, 2), h.SceneCount);
        image[8] = h.PortCount;
        image[9] = h.LedType;
        BitConverter.TryWriteBytes(image.AsSpan(10, 2), h.UnitsPerPort);
        BitConverter.TryWriteBytes(image.AsSpan(12, 2), h.FrameDelayMs);
        // Only bit 0 of the container flags is kept; Summary reports this bit as HasMusic.
        image[14] = (byte)(h.ContainerFlags & 0x01);
        image[15] = h.BoardIndex;
        BitConverter.TryWriteBytes(image.AsSpan(16, 4), h.TotalFrames);
        BitConverter.TryWriteBytes(image.AsSpan(20, 4), h.FrameBytes);
        // Bytes 30..31 of the header are left at zero.
        BitConverter.TryWriteBytes(image.AsSpan(24, 4), (uint)used);
        BitConverter.TryWriteBytes(image.AsSpan(28, 2), h.PlaylistLoop);

        return new PlaylistExporter.Image
        {
            Data = data,
            Header = image,
            HeaderAddr = dataFree,
            DataUsed = used,
            HeaderBrightness = h.Brightness is > 0 and < 100 ? h.Brightness : (byte)0,
        };
    }

    /// <summary>Đọc khóa và giải mã header 64 byte của file .mqd.</summary>
    private static Header ReadHeader(byte[] mqd)
    {
        if (mqd == null || mqd.Length < 1)
            throw new InvalidOperationException("File .mqd rỗng hoặc không đọc được.");

        // The key length always lands in 10..19: the remainder is 0..19, and 10 is added below 10.
        // For example, byte 45 gives 45 % 20 = 5, so the key length is 15. This must stay the same
        // as the rule in MqdCrypt.MakeKeyBlock.
        var keyLen = mqd[0] % 20;
        if (keyLen < 10) keyLen += 10;
        var start = 1 + keyLen;
        if (mqd.Length < start + 64)
            throw new InvalidOperationException("File .mqd hỏng hoặc quá ngắn (thiếu header).");

        var key = new byte[keyLen];
        Array.Copy(mqd, 1, key, 0, keyLen);

        var hd = new byte[64];
        for (var i = 0; i < hd.Length; i++)
            hd[i] = (byte)(mqd[start + i] ^ key[i % keyLen]);

        // A wrong key length or key would garble these four bytes, so the magic check also catches
        // a bad key block.
        if (hd[0] != (byte)'M' || hd[1] != (byte)'Q' || hd[2] != (byte)'S' || hd[3] != (byte)'D')
            throw new InvalidOperationException("File không đúng định dạng .mqd (sai magic MQSD).");
        if (hd[4] != 1)
            throw new InvalidOperationException($"Phiên bản .mqd ({hd[4]}) không được hỗ trợ.");

        int headerLen = hd[5];
        return new Header(
            key,
            headerLen,
            start + headerLen,
            (ushort)(hd[6] | hd[7] << 8),
            hd[10],
            hd[11],
            (ushort)(hd[12] | hd[13] << 8),
            (ushort)(hd[14] | hd[15] << 8),
            (ushort)(hd[20] | hd[21] << 8),
            hd[23],
            (ushort)(hd[26] | hd[27] << 8),
            BitConverter.ToUInt32(hd, 28),
            BitConverter.ToUInt32(hd, 32),
            BitConverter.ToUInt32(hd, 36),
            hd[8],
            hd[9],
            hd[59]);
    }

    private readonly record struct Header(byte[] Key, int HeaderLen, int SceneTableStart, ushort ContainerFlags,
        byte PortCount, byte LedType, ushort UnitsPerPort, ushort FrameDelayMs, ushort SceneCount, byte BoardIndex,
        ushort PlaylistLoop, uint TotalFrames, uint FrameBytes, uint DataOffset, byte Protocol, byte BytesPerUnit, byte Brightness);

    /// <summary>Thông tin tóm tắt của file .mqd.</summary>
    public readonly record struct Summary(
        int SceneCount, int PortCount, int LedsPerPort, int FrameDelayMs,
        long TotalFrames, long DataBytes, bool HasMusic, int BoardIndex)
    {
        /// <summary>Số giây chạy.</summary>
        public double DurationSeconds => FrameDelayMs > 0 ? TotalFrames * FrameDelayMs / 1000.0 : 0;

        /// <summary>Số giây chạy dưới dạng mm:ss.</summary>
        public string DurationText
        {
            get
            {
                var s = DurationSeconds;
                if (s <= 0) return "(không rõ)";
                var t = TimeSpan.FromSeconds(s);
                // Durations under an hour print as m:ss, longer ones as h:mm:ss. For example, 90 s
                // gives "1:30" and 3725 s gives "1:02:05".
                return t.TotalHours >= 1
                    ? $"{(int)t.TotalHours}:{t:mm}:{t:ss}"
                    : $"{(int)t.TotalMinutes}:{t:ss}";
            }
        }

        /// <summary>Số khung trên giây.</summary>
        public double Fps => FrameDelayMs > 0 ? 1000.0 / FrameDelayMs : 0;
    }
}
