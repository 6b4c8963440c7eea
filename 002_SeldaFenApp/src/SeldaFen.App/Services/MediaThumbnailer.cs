using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace SeldaFen.App.Services
{
    /// <summary>
    /// Tạo ảnh nhỏ preview (thumbnail) cho một hiệu ứng. Nguồn:
    /// - .efx  : khung hình đầu tiên.
    /// - ảnh (PNG/JPG/BMP/GIF) : chính ảnh đó.
    /// - video : dùng FFmpeg (qua <see cref="VideoReader"/>) và lấy khung tại 0s;
    ///   nếu không dựng được video thì dùng ô trống.
    /// </summary>
    public static class MediaThumbnailer
    {
        public static Bitmap CreateCached(string path, int size)
        {
            return ThumbnailCache.GetOrCreate(path, size, Create);
        }

        /// <summary>Tạo thumbnail kích thước <paramref name="size"/> × <paramref name="size"/>.</summary>
        public static Bitmap Create(string path, int size)
        {
            // A failure in any branch falls back to the placeholder, so the caller always gets a
            // bitmap of the requested size.
            try
            {
                // Matching is case-insensitive. A path with no recognised video extension goes to
                // the image loader.
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".efx")
                    return CreateEfx(path, size);
                if (IsVideoExtension(ext))
                    return CreateVideo(path, size);
                return CreateImage(path, ext, size);
            }
            catch
            {
                return CreatePlaceholder(size);
            }
        }

        private static Bitmap CreateEfx(string path, int size)
        {
            using (Bitmap first = EfxReader.ReadThumbnailFrame(path, 10))
            {
                // A missing first frame gives the placeholder instead of an exception.
                if (first == null) return CreatePlaceholder(size);
                return CreateThumbnail(first, size);
            }
        }

        private static bool IsVideoExtension(string ext)
        {
            switch (ext)
            {
                case ".mp4":
                case ".mpg":
                case ".avi":
                case ".mov":
                case ".mkv":
                case ".wmv":
                case ".flv":
                case ".m4v":
                case ".webm":
                case ".mpeg":
                    return true;
                default:
                    return false;
            }
        }

        private static Bitmap CreateImage(string path, string ext, int size)
        {
            // FromFile keeps the file open until the image is disposed. The using releases it once
            // the thumbnail has been drawn into its own bitmap.
            using (Image source = System.Drawing.Image.FromFile(path))
            {
                if (ext == ".gif")
                {
                    // ảnh GIF gốc có thể rất to → chỉ ảnh khung đầu để nhẹ nhất.
                    source.SelectActiveFrame(FrameDimension.Time, 0);
                }
                return CreateThumbnail(source, size);
            }
        }

        /// <summary>
        /// Lấy thumbnail cho video bằng cách giải mã khung hình tại 0s qua VideoReader.
        /// Nếu FFmpeg chưa sẵn sàng hoặc không đọc được → trả ô trống placeholder.
        /// </summary>
        private static Bitmap CreateVideo(string path, int size)
        {
            if (!VideoReader.IsAvailable) return CreatePlaceholder(size);
            using (var reader = new VideoReader(path))
            {
                // The length check keeps the R/B swap and the copy into the locked bits from
                // reading past a short buffer.
                if (reader.TryGetFrameRgba(TimeSpan.Zero, out byte[] rgba, out System.Drawing.Size sz)
                    && sz.Width > 0 && sz.Height > 0
                    && rgba.Length >= sz.Width * sz.Height * 4)
                {
                    using (Bitmap frame = MakeBitmapFromRgba(rgba, sz.Width, sz.Height))
                    {
                        return CreateThumbnail(frame, size);
                    }
                }
            }
            return CreatePlaceholder(size);
        }

        /// <summary>
        /// Chuyển buffer RGBA thành <see cref="Bitmap"/>. Bitmap.Format32bppArgb trên
        /// Windows GDI+ là BGRA trong bộ nhớ nên phải đổi R↔B trước khi copy.
        /// </summary>
        private static Bitmap MakeBitmapFromRgba(byte[] rgba, int width, int height)
        {
            var bgra = new byte[width * height * 4];
            for (int i = 0; i + 3 < rgba.Length && i + 3 < bgra.Length; i += 4)
            {
                bgra[i] = rgba[i + 2]; // B
                bgra[i + 1] = rgba[i + 1]; // G
                bgra[i + 2] = rgba[i]; // R
                bgra[i + 3] = rgba[i + 3]; // A
            }
            var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData bd = bmp.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // This is one contiguous copy. It matches the bitmap rows because a 32bpp row is
                // width × 4 bytes with no padding.
                Marshal.Copy(bgra, 0, bd.Scan0, bgra.Length);
            }
            finally { bmp.UnlockBits(bd); }
            return bmp;
        }

        private static Bitmap CreateThumbnail(Image source, int size)
        {
            var bmp = new Bitmap(size, size);
            using (Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(BgColor);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // The larger scale is used so the image covers the whole square and the overflow
                // is cropped evenly. For example, 200×100 into 64 gives r = 0.64, drawn at 128×64
                // with an x offset of −32.
                float r = Math.Max(size / (float)source.Width, size / (float)source.Height);
                // Max(1, …) stops a very thin source from collapsing to zero width or height.
                int w = Math.Max(1, (int)(source.Width * r));
                int h = Math.Max(1, (int)(source.Height * r));
                g.DrawImage(source, (size - w) / 2, (size - h) / 2, w, h);
            }
            return bmp;
        }

        private static Bitmap CreatePlaceholder(int size)
        {
            var bmp = new Bitmap(size, size);
            using (Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(BgColor);
                using (var pen = new Pen(Color.FromArgb(80, 80, 86)))
                    g.DrawRectangle(pen, 4, 4, size - 9, size - 9);
            }
            return bmp;
        }

        private static readonly Color BgColor = Color.FromArgb(30, 30, 30);
    }
}
