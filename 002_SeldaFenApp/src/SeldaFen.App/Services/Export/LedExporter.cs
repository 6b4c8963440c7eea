using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using SeldaFen.App.Controls;
using SeldaFen.Core.Models;
using SeldaFen.Core.Services;

namespace SeldaFen.App.Services.Export;

/// <summary>
/// Định dạng xuất LED.
/// Một bản xuất chứa MỌI map đã thêm (mỗi map = một cảnh với thời gian và bài nhạc riêng).
///
/// Header (32 byte):
///   "MQLE" (4) • version u16 (3) • tickMs u16 • sceneCount u16 • u8 (luôn 3)
///   colorOrderMode u8 (0 = hợp nhất/đồng nhất, 1 = theo từng cổng) • uniformColorOrder u8
///   dự phòng (19 byte)
///
/// Mỗi cảnh:
///   nameLen u16 • name utf-8
///   portCount u16 • frameCount u32 • pixelsPerFrame u32
///   repeat u8 (1–30) • musicEnabled u8 (0/1) • musicKind u8 • volume u8 (1–10)
///   per-cổng (mỗi cổng 8 byte):
///     cổng u16 • loại LED u8 • thứ tự màu u8 (đã áp dụng chế độ) • số pixel u16 • dự phòng u16
///   followed by frameCount × pixelsPerFrame × 3 rgb
/// </summary>
public static class LedExporter
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MQLE");

    /// <summary>Data cache theo % sáng (0..99) tránh tính lại mỗi pixel / frame.</summary>
    private static readonly byte[][] brightnessLookup = new byte[100][];

    /// <summary>Số cổng tối đa trong một file.</summary>
    public const int MaxPortsPerFile = 255;

    /// <summary>
    /// Overwritten by every ComposeFramesParallel run and shared by all callers.
    /// </summary>
    public static string LastComposeStats = "";

    /// <summary>Một bản xuất LED chứa chính xác một mạch điều khiển.</summary>
    public static void EnsureFitsOneBoard(int portCount)
    {
        // More than 255 ports throws instead of writing the file.
        if (portCount > MaxPortsPerFile)
            throw new InvalidOperationException(
                $"MAP có {portCount} cổng, một file/mạch chỉ chứa tối đa {MaxPortsPerFile} cổng.\n" +
                "Hãy dùng Xuất nâng cao để chia cổng ra nhiều mạch.");
    }

    // =================================================================== BUILDERS

    public static List<ExportScene> BuildScenes(EditorSession session)
    {
        var service = new JsonProjectService();
        var list = new List<ExportScene>();
        foreach (var scene in session.Scenes)
        {
            var result = BuildScene(scene, service);
            // Scenes whose map is missing, unreadable or has no pixels are dropped, so the list
            // can be shorter than session.Scenes.
            if (result != null) list.Add(result);
        }
        return list;
    }

    /// <summary>
    /// Tải map gốc và tạo snapshot cảnh, vì Save As có thể thay đổi kích thước
    /// hoặc số lượng cổng sau khi Add Scene.
    /// </summary>
    public static ExportScene? BuildScene(Scene scene, JsonProjectService? service = null)
    {
        service ??= new JsonProjectService();
        if (string.IsNullOrEmpty(scene.MapPath) || !File.Exists(scene.MapPath)) return null;

        MapProject project;
        try { project = service.Load(scene.MapPath); }
        catch { return null; }
        MapUsageValidator.ValidateForMain(project.Map);

        var result = new ExportScene
        {
            Name = string.IsNullOrEmpty(scene.Name) ? scene.MapName : scene.Name,
            Repeat = Math.Clamp(scene.Repeat, 1, 30),
            Music = scene.Music,
            MusicKind = scene.MusicKind,
            Volume = Math.Clamp(scene.Volume, 1, 10),
            Layers = scene.Layers,
            FrameCount = FrameCount(scene.Layers),
        };

        foreach (var p in ResolveMapPorts(project.Map))
        {
            result.Ports.Add(p);
            // PixelsPerFrame is the sum over all ports; empty filler ports add 0.
            result.PixelsPerFrame += p.Positions.Count;
        }
        return result.PixelsPerFrame > 0 ? result : null;
    }

    /// <summary>
    /// Sắp xếp theo <see cref="Port.Number"/> rồi <see cref="Port.Id"/>, đặt pixel
    /// theo <see cref="Port.PixelIds"/>, lọc pixel không thuộc cổng, fill khoảng trống
    /// bằng cổng rỗng. Không dùng <c>ports[i]</c> / <c>pixelCount</c> thô vì chỉ chịu
    /// được cổng 1..n liên tiếp và bỏ qua PixelIds.
    /// </summary>
    public static List<ExportPort> ResolveMapPorts(PixelMap map)
    {
        var byNumber = new Dictionary<int, ExportPort>();
        int maxNumber = -1;
        foreach (var port in map.Ports.OrderBy(p => p.Number).ThenBy(p => p.Id))
        {
            // Number is 1-based and the index 0-based. Ports numbered 0 or below are ignored.
            int number = port.Number - 1;
            if (number < 0) continue;
            var ex = new ExportPort
            {
                MapPortId = port.Id,
                Id = port.Number,
                LedType = port.LedType,
                ColorOrder = port.ColorOrder,
            };
            foreach (int pid in port.PixelIds)
            {
                var px = map.GetPixel(pid);
                // A pixel listed in PixelIds but assigned to another port is skipped.
                if (px != null && px.PortId == port.Id)
                    ex.Positions.Add(px.Position);
            }
            // A port with no pixels does not claim its number, so a later port with the same
            // number can still take it.
            if (ex.Positions.Count == 0) continue;
            // When several ports share a number, the first in Id order wins and the rest are
            // dropped.
            if (!byNumber.TryAdd(number, ex)) continue;
            if (number > maxNumber) maxNumber = number;
        }

        var ports = new List<ExportPort>();
        // Gaps become empty ports, so the file always lists ports 1..n in order. For example, map
        // numbers 1 and 3 give three entries, with Id 2 empty and MapPortId -1.
        for (int i = 0; i <= maxNumber; i++)
            ports.Add(byNumber.TryGetValue(i, out var ex)
                ? ex
                : new ExportPort { MapPortId = -1, Id = i + 1 });
        return ports;
    }

    // =================================================================== COMPOSITE

    /// <summary>
    /// Tính từng pixel của frame đã chuẩn bị trong compositor.
    /// Ghi RGB đã nhân % sáng theo thứ tự màu của cổng.
    /// </summary>
    public static void FillFrame(ExportScene scene, LedFrameCompositor compositor, ExportOptions opt, byte[] buf)
    {
        int offset = 0;
        // serial runs across all ports as a frame-wide pixel index. This is the same order
        // ComposeFramesParallel uses, so captured and live frames line up.
        int serial = 0;
        byte[]? lut = Lut(opt.DataBrightness);
        foreach (var port in scene.Ports)
        {
            var order = opt.PerPortColorOrder ? port.ColorOrder : opt.UniformColorOrder;
            foreach (var pos in port.Positions)
            {
                var c = compositor.Sample(pos, serial++);
                if (lut == null) WriteRgb(buf, ref offset, c.R, c.G, c.B, order);
                else WriteRgb(buf, ref offset, lut[c.R], lut[c.G], lut[c.B], order);
            }
        }
    }

    /// <summary>
    /// Ghi CÁC PIXEL ĐÃ TÍNH SẴN theo thứ tự [cổng][vị trí] RGB —
    /// ghi byte hiệu dụng của bản xuất (thứ tự màu + % sáng).
    /// </summary>
    public static void FillFrameFromCapture(ExportScene scene, ExportOptions opt, byte[] capturedRgb, byte[] buf)
    {
        int offset = 0;
        // capturedRgb is plain RGB, three bytes per pixel in port/position order. Colour order and
        // brightness are applied only here.
        int src = 0;
        byte[]? lut = Lut(opt.DataBrightness);
        foreach (var port in scene.Ports)
        {
            var order = opt.PerPortColorOrder ? port.ColorOrder : opt.UniformColorOrder;
            foreach (var _ in port.Positions)
            {
                if (lut == null)
                    WriteRgb(buf, ref offset, capturedRgb[src], capturedRgb[src + 1], capturedRgb[src + 2], order);
                else
                    WriteRgb(buf, ref offset,
                        lut[capturedRgb[src]], lut[capturedRgb[src + 1]], lut[capturedRgb[src + 2]], order);
                src += 3;
            }
        }
    }

    // Bảng tra % sáng là BẢNG SỐ HỌC THUẦN — hợp lệ trên mọi thread, không cần UI.
    private static byte[]? Lut(int percent)
    {
        // 100 or more returns null, meaning bytes are written unchanged. Negative percentages
        // clamp to 0, which is all black.
        if (percent >= 100) return null;
        percent = Math.Max(0, percent);
        var lut = brightnessLookup[percent];
        if (lut == null)
        {
            lut = new byte[256];
            // Rounds to nearest; for example, 255 at 50% gives (12750+50)/100 = 128.
            for (int v = 0; v < 256; v++) lut[v] = (byte)((v * percent + 50) / 100);
            brightnessLookup[percent] = lut;
        }
        return lut;
    }

    /// <summary>Số frame thực của cảnh (điểm kết thúc muộn nhất của các clip).</summary>
    public static int FrameCount(IReadOnlyList<EffectLayer> layers)
    {
        double end = 0;
        foreach (var layer in layers)
            foreach (var c in layer.Clips)
                if (c.End > end) end = c.End;
        // Rounds up the latest clip end, so 120.4 gives 121 frames. No clips gives 0.
        return (int)Math.Ceiling(end);
    }

    /// <summary>
    /// Dựng trước toàn bộ frame của cảnh song song và lưu vào
    /// <see cref="ExportScene.CapturedFrames"/>.</summary>
    public static void ComposeFramesParallel(ExportScene scene, ExportOptions opt, Action<long>? onFrame, ref long framesDone)
    {
        var ordered = scene.Ports
            .SelectMany(p => p.Positions)
            .ToList();
        // An empty scene still composes one frame.
        int frameCount = Math.Max(1, scene.FrameCount);
        int total = ordered.Count * 3;
        var frames = new byte[frameCount][];

        // Leaves one core free, with at least one worker.
        int workers = Math.Max(1, Environment.ProcessorCount - 1);

        // Giải mã trước các clip media đang bật.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        foreach (var layer in scene.Layers)
            foreach (var clip in layer.Clips)
                if (clip.Enabled && clip.Type == EffectType.Media && !string.IsNullOrEmpty(clip.SourcePath))
                    try { EffectDecoder.Decode(clip.SourcePath, EffectDecoder.MaxFrames); } catch { /* file hỏng → để compositor báo */ }
        sw.Stop();

        // Kích thước khung lớp lớn nhất — chỉ để thống kê.
        float maxLayerWidth = 0f, maxLayerHeight = 0f;
        foreach (var layer in scene.Layers)
        {
            maxLayerWidth = Math.Max(maxLayerWidth, layer.Bounds.Width);
            maxLayerHeight = Math.Max(maxLayerHeight, layer.Bounds.Height);
        }

        var wall = System.Diagnostics.Stopwatch.StartNew();
        long baseDone = framesDone;
        long reported = 0;
        var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = workers };
        try
        {
            System.Threading.Tasks.Parallel.For(0, frameCount, parallelOptions,
                localInit: () => new LedFrameCompositor(scene.Layers),
                body: (index, _, compositor) =>
                {
                    compositor.Prepare(index);
                    var frame = new byte[total];
                    int serial = 0, offset = 0;
                    foreach (var pos in ordered)
                    {
                        var c = compositor.Sample(pos, serial++);
                        frame[offset] = c.R; frame[offset + 1] = c.G; frame[offset + 2] = c.B;
                        offset += 3;
                    }
                    // Each index is written by exactly one iteration, so the frames array needs no
                    // lock.
                    frames[index] = frame;
                    long done = System.Threading.Interlocked.Increment(ref reported);
                    // Reports progress every 32 frames. baseDone keeps the count running across
                    // scenes.
                    if ((done & 31) == 0)
                        onFrame?.Invoke(baseDone + done);
                    return compositor;
                },
                localFinally: _ => { });
        }
        catch (AggregateException aggregate) when (aggregate.Flatten().InnerExceptions
            .Any(ex => ex is OperationCanceledException))
        {
            throw new OperationCanceledException();
        }
        wall.Stop();

        double perFrameMs = frameCount > 0 ? (double)wall.ElapsedMilliseconds / frameCount : 0;
        LastComposeStats =
            $"{frameCount} frame, {workers} luồng — dựng {wall.ElapsedMilliseconds}ms ({perFrameMs:0.0}ms/frame), " +
            $"giải mã {sw.ElapsedMilliseconds}ms, khung FX ~{(int)maxLayerWidth}×{(int)maxLayerHeight}px";
        framesDone += frameCount;
        // A final exact report covers frames the every-32 step skipped.
        onFrame?.Invoke(framesDone);
        scene.CapturedFrames = frames;
    }

    /// <summary>
    /// Lấy frame của cảnh theo từng cụm qua <paramref name="capture"/> và lưu vào
    /// <see cref="ExportScene.CapturedFrames"/>; trả về false nếu không chụp được.</summary>
    public static bool CaptureFrames(ExportScene scene, Func<IReadOnlyList<Vector2>, IReadOnlyList<EffectLayer>, int, int, byte[][], bool>? capture,
        Action<long>? onFrame, ref long framesDone, System.Threading.CancellationToken cancel = default)
    {
        if (capture == null) return false;

        var ordered = scene.Ports.SelectMany(p => p.Positions).ToList();
        int frameCount = Math.Max(1, scene.FrameCount);
        int total = scene.PixelsPerFrame * 3;
        var frames = new byte[frameCount][];

        const int chunkSize = 24;
        for (int start = 0; start < frameCount; start += chunkSize)
        {
            cancel.ThrowIfCancellationRequested();
            int count = Math.Min(chunkSize, frameCount - start);
            // capture must fill frames[start..start+count). Returning false abandons the run, and
            // CapturedFrames is left unchanged.
            if (!capture(ordered, scene.Layers, start, count, frames)) return false;
            framesDone += count;
            onFrame?.Invoke(framesDone);
        }
        // Mỗi frame phải đủ kích thước; frame nào capture đúng một phần
        // thì các pixel chưa có đen thay vì ghi dữ liệu lệch.
        for (int i = 0; i < frameCount; i++)
        {
            var capFrame = frames[i];
            // Missing or short frames are padded with zeros, so every frame is exactly
            // PixelsPerFrame*3 bytes.
            if (capFrame == null || capFrame.Length < total)
            {
                var full = new byte[total];
                if (capFrame != null) Array.Copy(capFrame, full, Math.Min(capFrame.Length, total));
                frames[i] = full;
            }
        }
        scene.CapturedFrames = frames;
        return true;
    }

    // =================================================================== IO

    public static long TotalFrames(IReadOnlyList<ExportScene> scenes)
    {
        long total = 0;
        foreach (var s in scenes) total += s.FrameCount;
        return total;
    }

    public static void Write(Stream stream, IReadOnlyList<ExportScene> scenes, ExportOptions opt,
        Action<long>? onFrame = null, System.Threading.CancellationToken cancel = default,
        Action<ExportScene, int, byte[]>? onFrameData = null)
    {
        // leaveOpen keeps the caller's stream usable afterwards, as ToBytes needs for its
        // MemoryStream. BinaryWriter writes integers little-endian.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);

        writer.Write(Magic);
        writer.Write((ushort)3);                                 // phiên bản 3
        // Clamped so the delay fits in a u16.
        writer.Write((ushort)Math.Clamp(opt.FrameDelayMs, 0, 65535));
        writer.Write((ushort)scenes.Count);
        writer.Write((byte)3);
        writer.Write((byte)(opt.PerPortColorOrder ? 1 : 0));     // chế độ thứ tự màu: 0 = hợp nhất, 1 = theo từng cổng
        writer.Write((byte)opt.UniformColorOrder);
        // Header total: 4+2+2+2+1+1+1+19 = 32 bytes.
        writer.Write(new byte[19]);                              // dự phòng

        long written = 0;
        foreach (var scene in scenes)
        {
            cancel.ThrowIfCancellationRequested();

            var nameBytes = Encoding.UTF8.GetBytes(scene.Name);
            writer.Write((ushort)nameBytes.Length);
            writer.Write(nameBytes);

            // Each port record is 2+1+1+2+2 = 8 bytes.
            writer.Write((ushort)scene.Ports.Count);
            writer.Write((uint)scene.FrameCount);
            writer.Write((uint)scene.PixelsPerFrame);
            // Repeat and Volume are clamped again here, since ExportScene values may be set after
            // BuildScene.
            writer.Write((byte)Math.Clamp(scene.Repeat, 1, 30));
            writer.Write((byte)(scene.Music ? 1 : 0));
            writer.Write((byte)scene.MusicKind);
            writer.Write((byte)Math.Clamp(scene.Volume, 1, 10));

            foreach (var port in scene.Ports)
            {
                var order = opt.PerPortColorOrder ? port.ColorOrder : opt.UniformColorOrder;
                writer.Write((ushort)port.Id);
                writer.Write((byte)port.LedType);
                writer.Write((byte)order);
                writer.Write((ushort)port.Positions.Count);
                writer.Write((ushort)0);
            }

            var captured = scene.CapturedFrames;
            var compositor = captured == null ? new LedFrameCompositor(scene.Layers) : null;
            var buffer = new byte[scene.PixelsPerFrame * 3];
            for (int frameIndex = 0; frameIndex < scene.FrameCount; frameIndex++)
            {
                cancel.ThrowIfCancellationRequested();
                // Frames beyond the captured ones are composed live. The compositor is created
                // lazily only when needed.
                if (captured != null && frameIndex < captured.Count)
                    FillFrameFromCapture(scene, opt, captured[frameIndex], buffer);
                else
                {
                    compositor ??= new LedFrameCompositor(scene.Layers);
                    compositor.Prepare(frameIndex);
                    FillFrame(scene, compositor, opt, buffer);
                }
                // The same buffer is reused for every frame, so a callback must copy it to keep
                // the data.
                onFrameData?.Invoke(scene, frameIndex, buffer);
                writer.Write(buffer);
                written++;
                // written counts frames across all scenes, not per scene.
                onFrame?.Invoke(written);
            }
        }
        writer.Flush();
    }

    public static byte[] ToBytes(IReadOnlyList<ExportScene> scenes, ExportOptions opt,
        Action<long>? onFrame = null, System.Threading.CancellationToken cancel = default,
        Action<ExportScene, int, byte[]>? onFrameData = null)
    {
        using var memory = new MemoryStream();
        Write(memory, scenes, opt, onFrame, cancel, onFrameData);
        return memory.ToArray();
    }

    public static void WriteRgb(byte[] buf, int offset, byte r, byte g, byte b, ColorOrder order)
    {
        // offset is passed by value, so the caller's offset does not advance.
        int p = offset;
        WriteRgb(buf, ref p, r, g, b, order);
    }

    private static void WriteRgb(byte[] buf, ref int offset, byte r, byte g, byte b, ColorOrder order)
    {
        // An unlisted ColorOrder leaves the three bytes untouched, but offset still advances by 3.
        switch (order)
        {
            case ColorOrder.RGB: buf[offset] = r; buf[offset + 1] = g; buf[offset + 2] = b; break;
            case ColorOrder.RBG: buf[offset] = r; buf[offset + 1] = b; buf[offset + 2] = g; break;
            case ColorOrder.GRB: buf[offset] = g; buf[offset + 1] = r; buf[offset + 2] = b; break;
            case ColorOrder.GBR: buf[offset] = g; buf[offset + 1] = b; buf[offset + 2] = r; break;
            case ColorOrder.BRG: buf[offset] = b; buf[offset + 1] = r; buf[offset + 2] = g; break;
            case ColorOrder.BGR: buf[offset] = b; buf[offset + 1] = g; buf[offset + 2] = r; break;
        }

        offset += 3;
    }
}
