using SeldaFen.App.Controls;

namespace SeldaFen.App.Services;

/// <summary>Pool decode cho preview. Mỗi EffectClip giữ một VideoFrameDecoder; khi phát thì đọc
/// tuần tự, khi nhảy khung thì seek. Giới hạn số nguồn mở (LRU) để tránh cạn bộ nhớ khi mix nhiều clip.</summary>
public static class VideoStreamCache
{
    private sealed class CachedDecoder
    {
        public required VideoFrameDecoder Decoder;
        public required string SourcePath;
        public long LastUsed;
        public long LastFrameIndex = -1;
    }

    /// <summary>
    /// Every access to Map and _tick happens under this lock; GetOrOpen and Evict rely on the
    /// caller already holding it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<EffectClip, CachedDecoder> Map = new();
    private const int MaxDecoders = 6;
    private static long _tick;

    /// <summary>Tổng số khung từ container (hoặc ước lượng). null nếu không mở được video.</summary>
    public static long? FrameCount(Controls.EffectClip? clip)
    {
        if (clip is null || string.IsNullOrEmpty(clip.SourcePath)) return null;
        lock (Gate) return GetOrOpen(clip)?.Decoder.FrameCount;
    }

    /// <summary>Frame tại chỉ số <paramref name="targetFrame"/> của nguồn (clamp vào [0, FrameCount-1]).
    /// Ưu tiên đọc tuần tự GetNextFrame, rơi xuống GetFrameAt (seek). Trả null nếu
    /// file không phải video hoặc decoder lỗi — caller fallback placeholder.</summary>
    public static EffectFrame? GetFrame(Controls.EffectClip? clip, long targetFrame)
    {
        if (clip is null || string.IsNullOrEmpty(clip.SourcePath)) return null;
        lock (Gate)
        {
            var entry = GetOrOpen(clip);
            if (entry is null) return null;
            var dec = entry.Decoder;
            // FrameCount 100 with target 150 gives 99, and a negative target gives 0. FrameCount 0
            // clamps to the range [0, 0].
            long clamped = Math.Clamp(targetFrame, 0, Math.Max(0, dec.FrameCount - 1));
            entry.LastUsed = ++_tick;
            EffectFrame? f;
            // LastFrameIndex starts at -1, so the first request for frame 0 takes the sequential
            // branch below.
            if (clamped == entry.LastFrameIndex)
            {
                // Cùng khung như lần trước → trả khung cũ, không tiến.
                f = dec.Current ?? dec.GetFrameAt(TimeFor(clamped, dec));
            }
            else if (clamped == entry.LastFrameIndex + 1)
            {
                // Phát bình thường: tiến tuần tự.
                f = dec.GetNextFrame() ?? dec.GetFrameAt(TimeFor(clamped, dec));
                entry.LastFrameIndex = clamped;
            }
            else
            {
                // Nhảy/tua → seek.
                f = dec.GetFrameAt(TimeFor(clamped, dec));
                entry.LastFrameIndex = clamped;
            }
            // If both the read and the seek return null, the last decoded frame is returned.
            return f ?? dec.Current;
        }
    }

    public static void DisposeAll()
    {
        lock (Gate)
        {
            foreach (var e in Map.Values) e.Decoder.Dispose();
            Map.Clear();
        }
    }

    private static TimeSpan TimeFor(long frame, VideoFrameDecoder d)
        => TimeSpan.FromSeconds(frame / (d.FrameRate > 1 ? d.FrameRate : 24));

    private static CachedDecoder? GetOrOpen(EffectClip clip)
    {
        if (Map.TryGetValue(clip, out var e))
        {
            // Source paths compare case-insensitively. If the same clip now points at a different
            // file, its old decoder is disposed and a new one is opened.
            if (string.Equals(e.SourcePath, clip.SourcePath, StringComparison.OrdinalIgnoreCase))
                return e;
            e.Decoder.Dispose();
            Map.Remove(clip);
        }
        var dec = VideoFrameDecoder.TryOpen(clip.SourcePath);
        // Failed opens are not cached, so every later call tries to open the file again.
        if (dec is null) return null;
        e = new CachedDecoder { Decoder = dec, SourcePath = clip.SourcePath, LastUsed = ++_tick };
        Map[clip] = e;
        // The new entry has the highest tick, so eviction never removes it. Only older entries are
        // removed until at most 6 remain.
        Evict();
        return e;
    }

    private static void Evict()
    {
        while (Map.Count > MaxDecoders)
        {
            EffectClip? worst = null; long oldest = long.MaxValue;
            foreach (var kv in Map)
            {
                if (kv.Value.LastUsed < oldest) { oldest = kv.Value.LastUsed; worst = kv.Key; }
            }
            if (worst is null) break;
            Map[worst].Decoder.Dispose();
            Map.Remove(worst);
        }
    }
}
