/*
 * Keeps generated thumbnails as PNG files under local application data, each named by a SHA-1 hash
 * of the source path, its write time and length, the requested size and a version number. On a hit
 * the cached image is read and copied; on a miss the supplied factory builds the image and the
 * result is saved on a best-effort basis.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace SeldaFen.App.Services;

/// <summary>Cache thumbnail trên đĩa (PNG), khóa theo (đường dẫn+mtime+kích cỡ).</summary>
public static class ThumbnailCache
{
    private const int Version = 2;

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SeldaFen", "thumbs");

    public static Bitmap? GetOrCreate(string path, int size, Func<string, int, Bitmap?> factory)
    {
        try
        {
            var cacheFile = CacheKey(path, size);
            if (cacheFile != null && File.Exists(cacheFile))
            {
                // Image.FromFile keeps the file locked, so the image is copied into a new Bitmap
                // and the loaded one is disposed.
                using var img = Image.FromFile(cacheFile);
                return new Bitmap(img);
            }

            var bmp = factory(path, size);
            if (bmp != null && cacheFile != null)
            {
                try
                {
                    Directory.CreateDirectory(Dir);
                    bmp.Save(cacheFile, System.Drawing.Imaging.ImageFormat.Png);
                }
                catch { /* cache hỏng/khóa file: bỏ qua */ }
            }
            return bmp;
        }
        catch
        {
            // Any error outside the save step bypasses the cache and calls the factory directly.
            return factory(path, size);
        }
    }

    private static string? CacheKey(string path, int size)
    {
        try
        {
            var fi = new FileInfo(path);
            // A change to the source file or to Version gives a new name, so old entries are not
            // reused; they are also not deleted.
            var key = $"{path}|{fi.LastWriteTimeUtc.Ticks}|{fi.Length}|{size}|v{Version}";
            var hash = SHA1.HashData(Encoding.UTF8.GetBytes(key));
            return Path.Combine(Dir, Convert.ToHexString(hash) + ".png");
        }
        catch
        {
            // A null key turns off caching for this call only.
            return null;
        }
    }
}
