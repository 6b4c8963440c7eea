/*
 * Splits a flat LED frame into per-port byte slices and delivers them, timestamped, to subscribers
 * of a static event. The scene-based overload builds each port's id, LED type, color order and LED
 * count, then delegates to the list-based overload. The colour order is taken per port or from the
 * uniform option, depending on PerPortColorOrder. Both overloads return early when nothing is
 * subscribed, so no work is done without listeners.
 */
using SeldaFen.App.Services.Export;
using SeldaFen.Core.Models;

namespace SeldaFen.App.Services.Diagnostics;

public static class LedFrameDebugBus
{
    public static event Action<LedFrameSnapshot>? FramePublished;

    public static void Publish(
        string source,
        ExportScene scene,
        ExportOptions opt,
        int frameIndex,
        int frameCount,
        byte[] frame)
    {
        if (FramePublished is null) return;

        var ports = scene.Ports
            .Select(p => (
                Id: p.Id,
                LedType: p.LedType,
                ColorOrder: opt.PerPortColorOrder ? p.ColorOrder : opt.UniformColorOrder,
                LedCount: p.Positions.Count))
            .ToList();

        Publish(source, scene.Name, frameIndex, frameCount, ports, frame);
    }

    public static void Publish(
        string source,
        string sceneName,
        int frameIndex,
        int frameCount,
        IReadOnlyList<(int Id, LedTypes LedType, ColorOrder ColorOrder, int LedCount)> ports,
        byte[] frame)
    {
        // Reading the event into a local lets the null check and the invocation use the same
        // delegate, even if a handler unsubscribes in between.
        var subscribers = FramePublished;
        if (subscribers is null) return;

        var snapshots = new List<LedFramePortSnapshot>(ports.Count);
        int offset = 0;
        foreach (var port in ports)
        {
            // Each slice is clamped to what is left of the frame. For example, with ports of 10
            // and 20 LEDs and a 45-byte frame, the slices get 30 and 15 bytes. A short frame
            // therefore gives truncated or empty slices instead of throwing.
            int byteCount = Math.Min(port.LedCount * 3, Math.Max(0, frame.Length - offset));
            var bytes = new byte[byteCount];
            if (byteCount > 0)
                Array.Copy(frame, offset, bytes, 0, byteCount);
            snapshots.Add(new LedFramePortSnapshot(port.Id, port.LedType, port.ColorOrder, bytes));
            // The offset advances by the full declared size even when the slice was truncated, so
            // later ports keep their expected positions.
            offset += port.LedCount * 3;
        }

        subscribers(new LedFrameSnapshot(
            DateTime.Now,
            source,
            sceneName,
            frameIndex,
            Math.Max(1, frameCount),
            frame.Length,
            snapshots));
    }
}

public sealed record LedFrameSnapshot(
    DateTime Timestamp,
    string Source,
    string SceneName,
    int FrameIndex,
    int FrameCount,
    int TotalBytes,
    IReadOnlyList<LedFramePortSnapshot> Ports)
{
    public int LedCount => Ports.Sum(static x => x.LedCount);
}

public sealed record LedFramePortSnapshot(
    int PortId,
    LedTypes LedType,
    ColorOrder ColorOrder,
    byte[] Bytes)
{
    public int LedCount => Bytes.Length / 3;
}
