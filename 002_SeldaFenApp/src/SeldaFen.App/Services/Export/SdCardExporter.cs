namespace SeldaFen.App.Services.Export;

/// <summary>
/// Ghi file .mqd cho thẻ nhớ (đọc lại bằng <see cref="MqdConverter"/>).
/// <para>
/// Bố cục: khối khóa (<see cref="MqdCrypt.MakeKeyBlock"/>), header 64 byte "MQSD" và bảng hoạt cảnh
/// 16 byte mỗi hoạt cảnh, cả hai XOR bằng khóa; sau đó là dữ liệu khung hình (không XOR).
/// </para>
/// <para>
/// Mỗi khung hình = PortCount ô, mỗi ô UnitsPerPort×3 byte (LED của cổng theo thứ tự đi dây,
/// đã theo thứ tự màu và % sáng; phần thừa của ô = 0) để mạch xuất song song mọi cổng.
/// </para>
/// <para>
/// Bảng hoạt cảnh: [0..3] offset trong file, [4..7] số byte, [8] hoạt cảnh dùng khối dữ liệu nào,
/// [9] số lần lặp, [10] thời gian frame (ms, tối đa 255), [11] số thứ tự.
/// </para>
/// </summary>
public static class SdCardExporter
{
    private const int HeaderLen = 64;
    private const int SceneEntryLen = 16;

    public static void Write(Stream stream, IReadOnlyList<ExportScene> scenes, ExportOptions opt,
        Action<long>? onFrame, CancellationToken cancel)
    {
        if (scenes.Count == 0) throw new InvalidOperationException("Không có hoạt cảnh nào để xuất.");
        if (scenes.Count > ushort.MaxValue) throw new InvalidOperationException("Quá nhiều hoạt cảnh.");

        int portCount = scenes.Max(s => s.Ports.Count);
        int units = scenes.SelectMany(s => s.Ports).Select(p => p.Positions.Count).DefaultIfEmpty(0).Max();
        if (portCount > 255 || units > ushort.MaxValue)
            throw new InvalidOperationException($"MAP có {portCount} cổng / {units} LED mỗi cổng, vượt giới hạn file .mqd.");
        int slot = units * 3;
        int frameBytes = portCount * slot;
        var ledType = scenes.SelectMany(s => s.Ports).FirstOrDefault(p => p.Positions.Count > 0)?.LedType ?? default;

        var keyBlock = MqdCrypt.MakeKeyBlock(new Random(), out var key);
        long dataOffset = keyBlock.Length + HeaderLen + scenes.Count * SceneEntryLen;
        long totalFrames = scenes.Sum(s => (long)FramesOf(s));

        var hd = new byte[HeaderLen];
        hd[0] = (byte)'M'; hd[1] = (byte)'Q'; hd[2] = (byte)'S'; hd[3] = (byte)'D';
        hd[4] = 1;                                          // phiên bản
        hd[5] = HeaderLen;
        PutU16(hd, 6, scenes.Any(s => s.Music) ? 1 : 0);    // bit0: có nhạc
        hd[8] = 0;                                          // giao thức WS281x
        hd[9] = 3;                                          // byte mỗi LED
        hd[10] = (byte)portCount;
        hd[11] = (byte)ledType;
        PutU16(hd, 12, units);
        PutU16(hd, 14, Math.Clamp(opt.FrameDelayMs, 0, 65535));
        PutU16(hd, 20, scenes.Count);
        hd[23] = (byte)Math.Clamp(opt.BoardIndex, 0, 255);
        PutU16(hd, 26, 0);                                  // lặp playlist: 0 = mãi mãi
        PutU32(hd, 28, (uint)totalFrames);
        PutU32(hd, 32, (uint)frameBytes);
        PutU32(hd, 36, (uint)dataOffset);
        // % sáng cho mạch tự giảm; đã nhân vào dữ liệu thì ghi 100.
        hd[59] = (byte)(opt.BrightnessInData ? 100 : Math.Clamp(opt.Brightness, 0, 100));

        var table = new byte[scenes.Count * SceneEntryLen];
        long offset = dataOffset;
        for (int i = 0; i < scenes.Count; i++)
        {
            long len = (long)FramesOf(scenes[i]) * frameBytes;
            int o = i * SceneEntryLen;
            PutU32(table, o, (uint)offset);
            PutU32(table, o + 4, (uint)len);
            table[o + 8] = (byte)i;
            table[o + 9] = (byte)Math.Clamp(scenes[i].Repeat, 1, 30);
            table[o + 10] = (byte)Math.Clamp(opt.FrameDelayMs, 0, 255);
            table[o + 11] = (byte)i;
            offset += len;
        }

        MqdCrypt.Xor(hd, hd.Length, key, 0);
        MqdCrypt.Xor(table, table.Length, key, HeaderLen);
        stream.Write(keyBlock, 0, keyBlock.Length);
        stream.Write(hd, 0, hd.Length);
        stream.Write(table, 0, table.Length);

        long written = 0;
        var frame = new byte[frameBytes];
        foreach (var scene in scenes)
        {
            var packed = new byte[scene.PixelsPerFrame * 3];
            var captured = scene.CapturedFrames;
            LedFrameCompositor? compositor = null;
            for (int f = 0, n = FramesOf(scene); f < n; f++)
            {
                cancel.ThrowIfCancellationRequested();
                if (captured != null && f < captured.Count)
                    LedExporter.FillFrameFromCapture(scene, opt, captured[f], packed);
                else
                {
                    compositor ??= new LedFrameCompositor(scene.Layers);
                    compositor.Prepare(f);
                    LedExporter.FillFrame(scene, compositor, opt, packed);
                }

                // Đặt LED của từng cổng vào ô của cổng đó.
                Array.Clear(frame, 0, frame.Length);
                int src = 0;
                for (int p = 0; p < scene.Ports.Count; p++)
                {
                    int n3 = scene.Ports[p].Positions.Count * 3;
                    Buffer.BlockCopy(packed, src, frame, p * slot, n3);
                    src += n3;
                }
                stream.Write(frame, 0, frame.Length);
                onFrame?.Invoke(++written);
            }
        }
        stream.Flush();
    }

    /// <summary>Số frame ghi cho hoạt cảnh (ít nhất 1, như khi dựng frame).</summary>
    private static int FramesOf(ExportScene scene) => Math.Max(1, scene.FrameCount);

    private static void PutU16(byte[] b, int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }

    private static void PutU32(byte[] b, int o, uint v)
    {
        b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24);
    }
}
