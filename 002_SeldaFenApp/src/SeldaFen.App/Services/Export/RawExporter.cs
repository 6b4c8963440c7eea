using System.Buffers.Binary;
using SeldaFen.App.Rendering;

namespace SeldaFen.App.Services.Export;

/// <summary>
/// Xuất dữ liệu LED thô từng khung hình.
///
/// <para>Cấu trúc nhị phân (little-endian, không XOR):</para>
/// <code>
/// [ 0.. 3] Bốn byte "MQR3"
/// [ 4.. 5] Độ trễ khung hình (ms, LE)
/// [ 6    ] Số port
/// [ 7    ] Số byte cho mỗi LED (3)
/// [ 8..11] Số khung hình (LE)
/// [12..15] Số byte mỗi port trong khung hình (LE)
/// [16..19] Số byte mỗi khung hình (LE)
/// [32+   ] Dữ liệu khung hình
/// </code>
/// </summary>
public static class RawExporter
{
    private static readonly byte[] Magic = { (byte)'M', (byte)'Q', (byte)'R', (byte)'3' };

    /// <summary>Độ dài header (byte).</summary>
    public const int HeaderLen = 32;

    /// <summary>Kích thước file mà Build sẽ tạo.</summary>
    public static long SizeOf(ExportScene scene)
    {
        var n = scene.Ports.Count;
        var u = BytesPerPort(scene);
        var frames = Math.Max(1, scene.FrameCount);
        // This must match the length Build allocates: frames × ports × the longest port's byte
        // count, with at least one frame.
        return HeaderLen + (long)frames * n * u;
    }

    private static int BytesPerPort(ExportScene scene)
    {
        var u = 0;
        foreach (var p in scene.Ports) u = Math.Max(u, p.Positions.Count * 3);
        return u;
    }

    /// <summary>
    /// Dựng file thô. Mỗi khung hình ghi lần lượt từng port, mỗi port chiếm số byte
    /// R,G,B của port dài nhất; phần thiếu điền 0.
    /// </summary>
    public static byte[] Build(ExportScene scene, ExportOptions opt,
        Action<int>? onFrame = null, CancellationToken cancel = default)
    {
        var ports = scene.Ports;
        LedExporter.EnsureFitsOneBoard(ports.Count);
        var pixels = scene.PixelsPerFrame;
        var u = pixels * 3;
        var bytesPerPort = BytesPerPort(scene);
        var stride = ports.Count * bytesPerPort;
        var frames = Math.Max(1, scene.FrameCount);

        // Số byte và vị trí bắt đầu của từng port trong khung LED
        var ledCount = new int[ports.Count];
        // Ports are packed back to back in the LED buffer, in port order, with 3 bytes per LED.
        var ledBase = new int[ports.Count];
        var total = 0;
        for (var i = 0; i < ports.Count; i++)
        {
            ledCount[i] = ports[i].Positions.Count * 3;
            ledBase[i] = total;
            total += ledCount[i];
        }

        var fileLen = HeaderLen + (long)frames * stride;
        if (fileLen > int.MaxValue) throw new InvalidOperationException("Dữ liệu quá lớn để dựng trong bộ nhớ.");

        var f = new byte[fileLen];
        Magic.CopyTo(f, 0);
        // The delay is clamped to fit the 16-bit field instead of wrapping.
        BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(4, 2), (ushort)Math.Clamp(opt.FrameDelayMs, 0, 65535));
        f[6] = (byte)ports.Count;
        f[7] = 3;
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(8, 4), (uint)frames);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(12, 4), (uint)bytesPerPort);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(16, 4), (uint)stride);

        var comp = new LedFrameCompositor(scene.Layers);
        var led = new byte[u];
        var p = HeaderLen;
        for (var frame = 0; frame < frames; frame++)
        {
            cancel.ThrowIfCancellationRequested();
            comp.Prepare(frame);
            // The buffer is cleared each frame so that LEDs FillFrame does not write come out as
            // 0, not as the previous frame.
            Array.Clear(led);
            LedExporter.FillFrame(scene, comp, opt, led);

            for (var i = 0; i < ports.Count; i++)
                for (var k = 0; k < bytesPerPort; k++)
                    f[p++] = k < ledCount[i] ? led[ledBase[i] + k] : (byte)0;

            // The callback receives the number of frames finished, from 1 to frames.
            onFrame?.Invoke(frame + 1);
        }
        return f;
    }
}
