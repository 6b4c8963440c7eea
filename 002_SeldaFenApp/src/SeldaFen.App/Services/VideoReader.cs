using System.Drawing;
using FFMediaToolkit;
using FFMediaToolkit.Decoding;
using FFMediaToolkit.Graphics;

namespace SeldaFen.App.Services;

/// <summary>Decode khung video bằng FFmpeg (qua binding FFMediaToolkit). Trả khung ở dạng RGBA gói
/// nguyên (ImageData.Data → byte[]).
///
/// FFmpeg DLL được tìm trong thư mục ffmpeg\ cạnh chương trình nếu thư mục đó tồn tại.</summary>
public sealed class VideoReader : IDisposable
{
    private static bool _ffmpegLoaded;
    private readonly MediaFile _file;

    public Size FrameSize { get; }
    public double FrameRate { get; }
    public TimeSpan Duration { get; }
    /// <summary>Số khung ước tính từ container; null nếu không biết.</summary>
    public int? FrameCount { get; }

    public VideoReader(string path)
    {
        EnsureFFmpeg();
        // Rgba32 here, while VideoFrameDecoder opens files as Bgra32.
        _file = MediaFile.Open(path, new MediaOptions { VideoPixelFormat = ImagePixelFormat.Rgba32 });
        if (!_file.HasVideo)
        {
            // Dispose the file before throwing, since the caller gets no object to dispose.
            _file.Dispose();
            throw new InvalidOperationException("File không có luồng video: " + path);
        }
        var info = _file.Video.Info;
        FrameSize = info.FrameSize;
        // There is no fallback here, so FrameRate can be 0 when the container gives none.
        FrameRate = info.AvgFrameRate;
        Duration = info.Duration;
        FrameCount = info.NumberOfFrames;
    }

    /// <summary>Lấy khung tại thời điểm bất kỳ (seek). FFmpeg decode từ keyframe trước.
    /// rgba: RGBA gói nguyên, dài = width*height*4.</summary>
    public bool TryGetFrameRgba(TimeSpan position, out byte[] rgba, out Size size)
    {
        if (_file.Video.TryGetFrame(position, out var image))
        {
            // ToArray copies the data, so the array stays valid after the next read.
            rgba = image.Data.ToArray();
            size = image.ImageSize;
            return true;
        }
        // On failure the outputs are an empty array and Size.Empty, never null.
        rgba = Array.Empty<byte>(); size = Size.Empty;
        return false;
    }

    /// <summary>Khung kế tiếp theo trình tự (nhanh hơn seek). rgba: RGBA gói nguyên.</summary>
    public bool TryGetNextFrameRgba(out byte[] rgba, out Size size)
    {
        if (_file.Video.TryGetNextFrame(out var image))
        {
            rgba = image.Data.ToArray();
            size = image.ImageSize;
            return true;
        }
        rgba = Array.Empty<byte>(); size = Size.Empty;
        return false;
    }

    public void Dispose() => _file.Dispose();

    /// <summary>Kiểm tra nhanh FFmpeg có load được không trước khi tạo VideoReader.</summary>
    public static bool IsAvailable
    {
        // Loading FFmpeg is a side effect of this check. A failed load returns false and is
        // retried on the next call.
        get { try { EnsureFFmpeg(); return true; } catch { return false; } }
    }

    // Nạp FFmpeg chỉ 1 lần.
    private static void EnsureFFmpeg()
    {
        if (_ffmpegLoaded) return;
        lock (Gate)
        {
            if (_ffmpegLoaded) return;
            var dir = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
            // The ffmpeg folder beside the program is used only if it exists. Otherwise the
            // loader's default path applies.
            if (Directory.Exists(dir))
                FFmpegLoader.FFmpegPath = dir;
            FFmpegLoader.LoadFFmpeg();
            // Set only after LoadFFmpeg returns, so a load that throws is tried again.
            _ffmpegLoaded = true;
        }
    }
    /// <summary>
    /// A separate lock from VideoFrameDecoder's Gate. It guards only the one-time FFmpeg load.
    /// </summary>
    private static readonly object Gate = new();
}
