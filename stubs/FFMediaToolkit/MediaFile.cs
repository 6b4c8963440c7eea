// Thay thế gói FFMediaToolkit (không có ở đây): MediaFile/VideoStream; thông tin lấy bằng ffprobe, khung giải mã
// bằng ffmpeg xuất rawvideo RGBA/BGRA qua pipe.
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using FFMediaToolkit.Graphics;

namespace FFMediaToolkit.Decoding;

/// <summary>
/// This stub's MediaOptions carries only the pixel format, while FFMediaToolkit's class has further
/// decoding settings.
/// </summary>
public class MediaOptions
{
    public ImagePixelFormat VideoPixelFormat { get; set; } = ImagePixelFormat.Bgra32;
}

public class VideoStreamInfo
{
    public Size FrameSize { get; internal set; }
    public double AvgFrameRate { get; internal set; }
    public TimeSpan Duration { get; internal set; }
    /// <summary>Số khung ghi trong container; null nếu không có.</summary>
    public int? NumberOfFrames { get; internal set; }
}

/// <summary>
/// FFMediaToolkit decodes in-process through the FFmpeg libraries, but this stub works differently:
/// it reads stream details from an ffprobe run and decodes frames by reading raw pixels piped from
/// a separate ffmpeg process.
/// </summary>
public sealed class MediaFile : IDisposable
{
    private MediaFile(VideoStream? video) => Video = video!;

    public VideoStream Video { get; }
    public bool HasVideo => Video != null;

    public static MediaFile Open(string path, MediaOptions options)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Không thấy tệp", path);
        string args = "-v error -select_streams v:0 -show_entries stream=width,height,avg_frame_rate,nb_frames,duration"
            + ":format=duration -of default=nw=1 " + FFmpegLoader.Quote(path);
        string text;
        using (var p = FFmpegLoader.Start("ffprobe", args))
        {
            text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidDataException("ffprobe không đọc được: " + path);
        }
        // Dòng dạng key=value; duration của luồng đứng trước của container.
        var kv = new Dictionary<string, string>();
        foreach (var line in text.Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
            if (v != "N/A" && !kv.ContainsKey(k)) kv[k] = v;
        }
        if (!kv.TryGetValue("width", out var w) || !kv.TryGetValue("height", out var h))
            return new MediaFile(null);

        double fps = 0;
        if (kv.TryGetValue("avg_frame_rate", out var r))
        {
            var parts = r.Split('/');
            double num = double.Parse(parts[0], CultureInfo.InvariantCulture);
            double den = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
            fps = den > 0 ? num / den : 0;
        }
        var info = new VideoStreamInfo
        {
            FrameSize = new Size(int.Parse(w), int.Parse(h)),
            AvgFrameRate = fps,
            Duration = kv.TryGetValue("duration", out var d)
                ? TimeSpan.FromSeconds(double.Parse(d, CultureInfo.InvariantCulture)) : TimeSpan.Zero,
            NumberOfFrames = kv.TryGetValue("nb_frames", out var n) && int.TryParse(n, out int nf) && nf > 0 ? nf : null,
        };
        return new MediaFile(new VideoStream(path, info, options.VideoPixelFormat));
    }

    public void Dispose() => Video?.Close();
}

public sealed class VideoStream
{
    private readonly string _path;
    private readonly string _pixFmt;
    private readonly byte[] _buf;
    private Process? _proc;
    private long _next; // chỉ số khung mà lần đọc kế tiếp trả về

    internal VideoStream(string path, VideoStreamInfo info, ImagePixelFormat format)
    {
        _path = path;
        Info = info;
        _pixFmt = format == ImagePixelFormat.Rgba32 ? "rgba" : "bgra";
        _buf = new byte[info.FrameSize.Width * info.FrameSize.Height * 4];
    }

    public VideoStreamInfo Info { get; }

    private double Fps => Info.AvgFrameRate > 0 ? Info.AvgFrameRate : 25;

    /// <summary>Khung kế tiếp theo trình tự; false khi hết.</summary>
    public bool TryGetNextFrame(out ImageData bitmap)
    {
        if (_proc == null) Restart(_next);
        if (!ReadFrame()) { bitmap = default; return false; }
        bitmap = new ImageData(_buf, Info.FrameSize);
        return true;
    }

    /// <summary>Khung tại thời điểm <paramref name="time"/>; đọc tiếp nếu ở ngay phía trước, không thì chạy lại ffmpeg từ đó.</summary>
    public bool TryGetFrame(TimeSpan time, out ImageData bitmap)
    {
        long want = Math.Max(0, (long)Math.Floor(time.TotalSeconds * Fps + 1e-6));
        if (_proc == null || want < _next || want > _next + (long)Fps) Restart(want);
        while (_next < want)
            if (!ReadFrame()) { bitmap = default; return false; }
        return TryGetNextFrame(out bitmap);
    }

    private void Restart(long frame)
    {
        Close();
        // Lùi nửa khung để khung cần lấy không bị bỏ vì làm tròn.
        double ss = Math.Max(0, (frame - 0.5) / Fps);
        string args = "-v error -nostdin -ss " + ss.ToString("0.######", CultureInfo.InvariantCulture)
            + " -i " + FFmpegLoader.Quote(_path)
            + " -an -sn -fps_mode passthrough -f rawvideo -pix_fmt " + _pixFmt + " -";
        _proc = FFmpegLoader.Start("ffmpeg", args);
        _next = frame;
    }

    private bool ReadFrame()
    {
        var s = _proc!.StandardOutput.BaseStream;
        int got = 0;
        while (got < _buf.Length)
        {
            int k = s.Read(_buf, got, _buf.Length - got);
            if (k <= 0) return false;
            got += k;
        }
        _next++;
        return true;
    }

    internal void Close()
    {
        if (_proc == null) return;
        try { if (!_proc.HasExited) _proc.Kill(); } catch { }
        _proc.Dispose();
        _proc = null;
    }
}
