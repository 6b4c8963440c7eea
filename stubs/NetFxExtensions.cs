// Thay thế: các thành viên của BCL/WinForms có trên .NET mới mà net48 của Mono không có, viết bằng extension members C# 14.
using System.Windows.Forms;

namespace System;

public static class NetFxExtensions
{
    extension(Control c)
    {
        /// <summary>WinForms của Mono không co giãn theo DPI màn hình: luôn 96.</summary>
        public int DeviceDpi => 96;
    }

    extension(System.Security.Cryptography.SHA1)
    {
        public static byte[] HashData(byte[] data)
        {
            using var sha = System.Security.Cryptography.SHA1.Create();
            return sha.ComputeHash(data);
        }
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(IO.Path)
    {
        /// <summary>Đường dẫn của <paramref name="path"/> tính từ thư mục <paramref name="relativeTo"/>.</summary>
        public static string GetRelativePath(string relativeTo, string path)
        {
            var from = new Uri(IO.Path.GetFullPath(relativeTo).TrimEnd(IO.Path.DirectorySeparatorChar) + IO.Path.DirectorySeparatorChar);
            var rel = Uri.UnescapeDataString(from.MakeRelativeUri(new Uri(IO.Path.GetFullPath(path))).ToString());
            return rel.Length == 0 ? "." : rel.Replace('/', IO.Path.DirectorySeparatorChar);
        }
    }

    extension(Environment)
    {
        /// <summary>Đường dẫn tệp chương trình đang chạy (assembly khởi chạy; dưới Mono tiến trình là "mono").</summary>
        public static string? ProcessPath => Reflection.Assembly.GetEntryAssembly()?.Location;

        public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() / (Diagnostics.Stopwatch.Frequency / 1000);
    }

    extension(Net.Sockets.UdpClient u)
    {
        /// <summary>net48 không có bản nhận token: huỷ bằng cách Dispose UdpClient.</summary>
        public Threading.Tasks.Task<Net.Sockets.UdpReceiveResult> ReceiveAsync(Threading.CancellationToken ct) => u.ReceiveAsync();
    }

    extension(Net.Http.HttpContent c)
    {
        public Threading.Tasks.Task<IO.Stream> ReadAsStreamAsync(Threading.CancellationToken ct) => c.ReadAsStreamAsync();
    }

    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(Enum)
    {
        public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T));
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value) { for (int i = 0; i < array.Length; i++) array[i] = value; }
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(BitConverter)
    {
        public static bool TryWriteBytes(Span<byte> destination, uint value)
        {
            if (destination.Length < 4) return false;
            BitConverter.GetBytes(value).CopyTo(destination);
            return true;
        }

        public static bool TryWriteBytes(Span<byte> destination, ushort value)
        {
            if (destination.Length < 2) return false;
            BitConverter.GetBytes(value).CopyTo(destination);
            return true;
        }
    }

    extension(byte)
    {
        public static byte Parse(ReadOnlySpan<char> s, Globalization.NumberStyles style) => byte.Parse(s.ToString(), style);
    }

    extension<TKey, TValue>(Collections.Generic.Dictionary<TKey, TValue> d)
    {
        public bool TryAdd(TKey key, TValue value)
        {
            if (d.ContainsKey(key)) return false;
            d.Add(key, value);
            return true;
        }
    }
}
