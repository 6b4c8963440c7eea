using FFMediaToolkit.Decoding;
using FFMediaToolkit.Graphics;
using SeldaFen.App.Controls;

namespace SeldaFen.App.Services;

/// <summary>Bộ giải mã video cho preview: giữ file mở suốt phiên, đọc tuần tự bằng TryGetNextFrame
/// hoặc seek bằng TryGetFrame. Ghi đè một bộ đệm BGRA cố định → không cấp phát mỗi khung.</summary>
public sealed class VideoFrameDecoder : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    public double FrameRate { get; }
    public TimeSpan Duration { get; }
    /// <summary>Xấp xỉ số khung (ước tính từ thời lượng × fps nếu không có metadata).</summary>
    public long FrameCount { get; }
    /// <summary>Bộ đệm cố định luôn nằm ở khung GẦN NHẤT đã decode (không tự tiến).</summary>
    public EffectFrame? Current => !_disposed && _hasFrame ? _frame : null;

    private readonly MediaFile _file;
    private readonly VideoStream _stream;
    private readonly byte[] _buf;
    private readonly EffectFrame _frame;
    private bool _disposed;
    private bool _hasFrame;
    /// <summary>
    /// Static, so decoders on different files share it: every open, decode and dispose in this
    /// class runs one at a time.
    /// </summary>
    private static readonly object Gate = new();

    private VideoFrameDecoder(MediaFile file)
    {
        _file = file;
        _stream = file.Video;
        var info = _stream.Info;
        Width = Math.Max(1, info.FrameSize.Width);
        Height = Math.Max(1, info.FrameSize.Height);
        // Any value not above 1 falls back to 24 fps, so FrameCount and seeking have a usable
        // rate.
        FrameRate = info.AvgFrameRate > 1 ? info.AvgFrameRate : 24;
        Duration = info.Duration;
        long n = info.NumberOfFrames ?? 0;
        // Without metadata the count is estimated from duration × fps, e.g. 10 s at 30 fps gives
        // 300. The result is never below 1.
        FrameCount = n > 0 ? n : Math.Max(1L, (long)Math.Round(Duration.TotalSeconds * FrameRate));
        _buf = new byte[Width * Height * 4];
        _frame = new EffectFrame { Width = Width, Height = Height, Bgra = _buf };
    }

    public static VideoFrameDecoder? TryOpen(string path)
    {
        if (string.IsNullOrEmpty(path) || !VideoReader.IsAvailable) return null;
        try
        {
            lock (Gate)
            {
                var file = MediaFile.Open(path, new MediaOptions
                {
                    VideoPixelFormat = ImagePixelFormat.Bgra32
                });
                // Dispose the file before returning so the handle is not left open.
                if (!file.HasVideo) { file.Dispose(); return null; }
                return new VideoFrameDecoder(file);
            }
        }
        catch { return null; }
    }

    /// <summary>Khung kế tiếp theo trình tự (nhanh nhất). null nếu kết thúc/lỗi.</summary>
    public EffectFrame? GetNextFrame()
    {
        if (_disposed) return null;
        try
        {
            lock (Gate)
            {
                // The image points into the stream's buffer, so it is copied before the lock is
                // released.
                if (!_stream.TryGetNextFrame(out var image)) return null;
                CopyIn(image);
            }
            _hasFrame = true;
            // The same frame object is returned on every call and is overwritten by the next
            // decode.
            return _frame;
        }
        catch { return null; }
    }

    /// <summary>Khung ở thời điểm bất kỳ (seek + decode trước đó một đoạn).</summary>
    public EffectFrame? GetFrameAt(TimeSpan position)
    {
        if (_disposed) return null;
        try
        {
            lock (Gate)
            {
                if (!_stream.TryGetFrame(position, out var image)) return null;
                CopyIn(image);
            }
            _hasFrame = true;
            return _frame;
        }
        catch { return null; }
    }

    private void CopyIn(ImageData image)
    {
        var src = image.Data;
        // Copies at most the buffer size. If the decoded data is shorter, the tail keeps bytes
        // from the previous frame.
        int n = Math.Min(src.Length, _buf.Length);
        src[..n].CopyTo(_buf);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before taking the lock, so concurrent calls return null instead of decoding. A
        // second Dispose does nothing.
        _disposed = true;
        lock (Gate)
        {
            try { _file.Dispose(); } catch { }
        }
    }
}
