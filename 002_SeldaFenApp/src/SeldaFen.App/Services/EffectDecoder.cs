/*
 * Turns an effect file into in-memory frames plus a frame rate, picking the decoder from the
 * lower-cased extension: .efx packs go through EfxReader, GIF animations are decoded frame by
 * frame, known video extensions go through VideoReader, and anything else is read as one still
 * image. Every path ends in BitmapToFrame or RgbaToFrame, so each EffectFrame holds Width*Height*4
 * bytes in B,G,R,A order. Decode keeps a shared, lock-guarded cache of at most eight results keyed
 * by path, write time and cap, and evicts the least recently used one; DecodeNoCache bypasses it.
 * Any failure other than cancellation comes back as an empty EffectFrames instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SeldaFen.App.Services
{
    /// <summary>
    /// Decodes an effect file into a list of <see cref="EffectFrame"/>s.
    /// Supports .efx (native pack of image frames), .gif, common video formats and still images.
    /// </summary>
    public static class EffectDecoder
    {
        /// <summary>
        /// How many frames a file holds, without decoding the pixels. For .efx and .gif
        /// this reads the header; videos report 0 and still images 1.
        /// </summary>
        public static int FrameCount(string path)
        {
            // Any failure yields 0, which is also what a video reports, so 0 can mean either case.
            try
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".efx") return EfxReader.ReadFrameCount(path);
                // A GIF whose time dimension reports no frames still counts as one frame.
                if (ext == ".gif") using (var img = Image.FromFile(path)) return Math.Max(1, img.GetFrameCount(System.Drawing.Imaging.FrameDimension.Time));
                return IsVideoExtension(ext) ? 0 : 1;
            }
            catch { return 0; }
        }

        public const int MaxFrames = 1000;

        /// <summary>
        /// MaxSide limits the longest side of decoded video frames only; DefaultFps is used for
        /// non-video sources and for videos without a usable rate.
        /// </summary>
        private const int DefaultFps = 24, CacheCapacity = 8, MaxSide = 360;

        private static readonly object CacheLock = new object();
        /// <summary>
        /// Cache and CacheOrder hold the same keys, with CacheOrder ordered from most to least
        /// recently used; both are only changed while CacheLock is held.
        /// </summary>
        private static readonly Dictionary<string, EffectFrames> Cache = new Dictionary<string, EffectFrames>();
        private static readonly LinkedList<string> CacheOrder = new LinkedList<string>();

        public static EffectFrames DecodeNoCache(string path, int maxFrames) => DecodeCore(path, maxFrames);

        /// <summary>
        /// Decodes the effect file at <paramref name="path"/>, capping the output at
        /// <paramref name="maxFrames"/> frames (videos can be very long - keep it small).
        /// </summary>
        public static EffectFrames Decode(string path, int maxFrames) => Decode(path, maxFrames, null, default);

        /// <summary>
        /// Decodes like <see cref="Decode(string,int)"/> and, for videos, reports per-frame
        /// progress so a caller can show a bar while it waits. <paramref name="progress"/> gets
        /// (decoded, estimated total). Results are cached by path, modification time and cap.
        /// </summary>
        public static EffectFrames Decode(string path, int maxFrames,
            Action<int, int>? progress, System.Threading.CancellationToken ct)
        {
            // The key is built outside the lock because it reads the file's write time from disk.
            var key = CacheKey(path, maxFrames);
            lock (CacheLock)
                if (Cache.TryGetValue(key, out var cached)) { Touch(key); return cached; }
            // Decoding runs outside the lock so other callers are not blocked; if two callers miss
            // on the same key, both decode and the later store stays in the cache.
            var frames = DecodeCore(path, maxFrames, progress, ct);
            lock (CacheLock)
            {
                Cache[key] = frames;
                Touch(key);
                // Once a ninth key is stored, the tail of CacheOrder (the least recently used key)
                // is dropped from both collections.
                while (CacheOrder.Count > CacheCapacity) { var last = CacheOrder.Last.Value; CacheOrder.RemoveLast(); Cache.Remove(last); }
            }
            return frames;
        }

        // Cache key: the file, its last write time and the frame cap.
        private static string CacheKey(string path, int maxFrames)
        {
            // Including the write time means an edited file gets a new key, and the old entry
            // simply ages out; if the time cannot be read, 0 stands in its place.
            try { return $"{path}|{new FileInfo(path).LastWriteTimeUtc.Ticks}|{maxFrames}"; }
            catch { return $"{path}|0|{maxFrames}"; }
        }

        /// <summary>
        /// LinkedList.Remove(string) searches by value, which stays cheap with at most eight keys;
        /// callers must hold CacheLock.
        /// </summary>
        private static void Touch(string key) { CacheOrder.Remove(key); CacheOrder.AddFirst(key); }

        private static EffectFrames DecodeCore(string path, int maxFrames, Action<int, int>? progress = null, System.Threading.CancellationToken ct = default)
        {
            try
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                // The video test must come before the fallback, which treats any other extension
                // as a still image.
                return ext switch
                {
                    ".efx" => EfxFrames(path, maxFrames),
                    ".gif" => GifFrames(path, maxFrames),
                    _ when IsVideoExtension(ext) => VideoFrames(path, maxFrames, progress, ct),
                    _ => StillFrame(path),
                };
            }
            catch (OperationCanceledException) { throw; }
            catch { return new EffectFrames(); }
        }

        public static bool IsVideoFile(string path) => IsVideoExtension(Path.GetExtension(path).ToLowerInvariant());

        /// <summary>
        /// How many frames <see cref="Decode(string,int)"/> already has decoded for
        /// <paramref name="path"/> with this cap, without starting a decode.
        /// null when nothing has.
        /// </summary>
        public static int? CachedFrameCount(string path, int maxFrames)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // The key must match the one Decode built, so a different cap or a changed file
            // reports null; a lookup here does not change eviction order.
            var key = CacheKey(path, maxFrames);
            lock (CacheLock) return Cache.TryGetValue(key, out var f) ? f.Count : null;
        }

        private static EffectFrames EfxFrames(string path, int maxFrames)
        {
            // EFX frames keep their stored size; each bitmap is disposed once its pixels have been
            // copied out.
            var bitmaps = EfxReader.ReadFrames(path, maxFrames);
            var frames = new List<EffectFrame>(bitmaps.Count);
            foreach (var bmp in bitmaps)
            {
                frames.Add(BitmapToFrame(bmp));
                bmp.Dispose();
            }
            return new EffectFrames
            {
                Frames = frames,
                Fps = DefaultFps,
            };
        }

        private static EffectFrames GifFrames(string path, int maxFrames)
        {
            using var img = Image.FromFile(path);
            var total = img.GetFrameCount(System.Drawing.Imaging.FrameDimension.Time);
            // A zero or negative total counts as one frame, and so does a cap below one; for
            // example 40 frames with a cap of 10 decode 10.
            var count = Math.Min(total <= 0 ? 1 : total, Math.Max(1, maxFrames));
            var frames = new List<EffectFrame>(count);
            for (var i = 0; i < count; i++)
            {
                // Selecting the frame changes what img draws; copying it into a fresh 32bpp ARGB
                // bitmap gives BitmapToFrame the layout it expects.
                img.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Time, i);
                using var bmp = new Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp))
                    g.DrawImage(img, 0, 0, img.Width, img.Height);
                frames.Add(BitmapToFrame(bmp));
            }
            return new EffectFrames { Frames = frames, Fps = DefaultFps };
        }

        private static EffectFrames StillFrame(string path)
        {
            using var img = Image.FromFile(path);
            using var bmp = new Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
                g.DrawImage(img, 0, 0, img.Width, img.Height);
            return new EffectFrames { Frames = [BitmapToFrame(bmp)], Fps = DefaultFps };
        }

        private static EffectFrames VideoFrames(string path, int maxFrames,
            Action<int, int>? progress, System.Threading.CancellationToken ct)
        {
            // Without a usable video reader the result is empty, and Decode caches it like any
            // other result.
            if (!VideoReader.IsAvailable) return new EffectFrames();
            using var reader = new VideoReader(path);

            var cap = Math.Max(1, maxFrames);
            int? total = reader.FrameCount;
            // The estimate prefers the reported frame count, then duration times rate (10 s at
            // 29.97 fps gives 300), then the cap, and is clamped to 1..cap.
            var est = total ?? (reader.Duration.TotalSeconds > 0 && reader.FrameRate > 1
                ? (int)Math.Round(reader.Duration.TotalSeconds * reader.FrameRate)
                : cap);
            est = Math.Clamp(est, 1, cap);
            // Initial capacity is held to 256 so a large cap does not reserve a large list up
            // front.
            var frames = new List<EffectFrame>(Math.Min(cap, 256));
            while (frames.Count < cap)
            {
                if (!reader.TryGetNextFrameRgba(out var bytes, out var size)) break;
                // Cancellation is checked after each read, before the frame is converted.
                ct.ThrowIfCancellationRequested();
                if (size.Width <= 0 || size.Height <= 0) break;
                frames.Add(DownscaleFrame(bytes, size.Width, size.Height));
                // The reported total never drops below the number already decoded.
                progress?.Invoke(frames.Count, Math.Max(est, frames.Count));
            }
            if (frames.Count == 0) return new EffectFrames();
            // Rates are rounded, so 29.97 becomes 30; a rate of 1 or less falls back to
            // DefaultFps.
            var fps = reader.FrameRate > 1 ? (int)Math.Round(reader.FrameRate) : DefaultFps;
            return new EffectFrames { Frames = frames, Fps = fps };
        }

        /// <summary>
        /// Converts one decoded video frame to a <see cref="EffectFrame"/>, scaling it down
        /// to at most <see cref="MaxSide"/> px on its longest side.
        /// </summary>
        private static EffectFrame DownscaleFrame(byte[] source, int width, int height)
        {
            var longer = Math.Max(width, height);
            // Frames whose longest side is already 360 px or less are converted without
            // resampling.
            if (longer <= MaxSide) return RgbaToFrame(source, width, height);
            // For 1920x1080 the scale is 0.1875, giving 360 wide and 202.5 high, which
            // Math.Round's round-half-to-even turns into 202.
            var scale = (double)MaxSide / longer;
            var nw = Math.Max(1, (int)Math.Round(width * scale));
            var nh = Math.Max(1, (int)Math.Round(height * scale));
            using var full = RgbaToBitmap(source, width, height);
            using var small = new Bitmap(nw, nh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(small);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(full, 0, 0, nw, nh);
            return BitmapToFrame(small);
        }

        private static Bitmap RgbaToBitmap(byte[] rgba, int width, int height)
        {
            var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var bgra = new byte[width * height * 4];
                // Red and blue are swapped into GDI+ byte order; the loop stops at the shorter
                // buffer, so a short source leaves the remaining pixels as zero bytes.
                for (var i = 0; i + 3 < rgba.Length && i + 3 < bgra.Length; i += 4)
                {
                    bgra[i + 0] = rgba[i + 2];
                    bgra[i + 1] = rgba[i + 1];
                    bgra[i + 2] = rgba[i + 0];
                    bgra[i + 3] = rgba[i + 3];
                }
                // 32bpp rows are Width*4 bytes with no padding, so the whole buffer is copied in a
                // single block.
                System.Runtime.InteropServices.Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);
            }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }

        private static EffectFrame BitmapToFrame(Bitmap bmp)
        {
            // The pixels are copied out of the bitmap, so the frame stays valid after the caller
            // disposes it.
            var frame = new EffectFrame { Width = bmp.Width, Height = bmp.Height, Bgra = new byte[bmp.Width * bmp.Height * 4] };
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try { System.Runtime.InteropServices.Marshal.Copy(data.Scan0, frame.Bgra, 0, frame.Bgra.Length); }
            finally { bmp.UnlockBits(data); }
            return frame;
        }

        private static EffectFrame RgbaToFrame(byte[] rgba, int width, int height)
        {
            var bgra = new byte[width * height * 4];
            for (var i = 0; i + 3 < rgba.Length && i + 3 < bgra.Length; i += 4)
            {
                bgra[i + 0] = rgba[i + 2]; // B
                bgra[i + 1] = rgba[i + 1]; // G
                bgra[i + 2] = rgba[i + 0]; // R
                bgra[i + 3] = rgba[i + 3]; // A
            }
            return new EffectFrame { Width = width, Height = height, Bgra = bgra };
        }

        private static bool IsVideoExtension(string ext) => ext is ".mp4" or ".mpg" or ".avi" or ".mov" or ".mkv" or ".wmv" or ".flv" or ".m4v" or ".webm" or ".mpeg";
    }

    /// <summary>
    /// Pixels are stored row by row; the pixel at (x, y) starts at byte (y*Width + x)*4.
    /// </summary>
    public sealed class EffectFrame
    {
        public int Width;
        public int Height;
        public byte[] Bgra = Array.Empty<byte>();
    }

    /// <summary>
    /// The defaults (no frames, 24 fps) are also what the decoders return on failure.
    /// </summary>
    public sealed class EffectFrames
    {
        public IReadOnlyList<EffectFrame> Frames { get; init; } = Array.Empty<EffectFrame>();
        public int Fps { get; init; } = 24;
        public int Count => Frames.Count;
        public bool IsEmpty => Frames.Count == 0;
    }
}
