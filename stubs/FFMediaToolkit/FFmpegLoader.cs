// Thay thế gói FFMediaToolkit (không có ở đây): FFmpegLoader; việc giải mã giao cho chương trình ffmpeg/ffprobe
// của máy (Debian) chạy thành tiến trình riêng.
using System.Diagnostics;

namespace FFMediaToolkit;

public static class FFmpegLoader
{
    /// <summary>Thư mục chứa ffmpeg/ffprobe; rỗng hoặc không có tệp thì dùng PATH.</summary>
    public static string FFmpegPath { get; set; } = "";

    /// <summary>Kiểm tra ffmpeg chạy được (ném lỗi nếu không).</summary>
    public static void LoadFFmpeg()
    {
        using var p = Start("ffmpeg", "-version");
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new DllNotFoundException("ffmpeg không chạy được");
    }

    internal static Process Start(string tool, string args)
    {
        string exe = Path.Combine(FFmpegPath ?? "", tool);
        var psi = new ProcessStartInfo(File.Exists(exe) ? exe : tool, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        return Process.Start(psi)!;
    }

    internal static string Quote(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";
}
