using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SeldaFen.App.Services
{
    /// <summary>
    /// Reads a .efx native-engine effect-frame pack: a key-length byte and the XOR key,
    /// a 4-byte little-endian frame count, a table of 4-byte frame lengths, then the
    /// XOR-encoded image frames one after another.
    /// </summary>
    public static class EfxReader
    {
        /// <summary>
        /// Reads EFX frames from disk and converts them to Bitmaps.
        /// </summary>
        public static List<Bitmap> ReadFrames(string path, int maxFrames = int.MaxValue)
        {
            var data = File.ReadAllBytes(path);
            var pos = 0;

            var keyLen = data[pos];
            pos++;
            var key = new byte[keyLen];
            Array.Copy(data, pos, key, 0, keyLen);
            pos += keyLen;

            var frameCount = ReadDeclaredFrameCount(data, pos);
            if (frameCount < 0) throw new InvalidDataException("Negative frame count.");
            pos += 4;
            var lengths = new int[frameCount];
            for (var i = 0; i < frameCount; i++)
            {
                lengths[i] = BitConverter.ToInt32(data, pos);
                pos += 4;
            }

            // A negative maxFrames yields no frames. The whole table has still been read, so pos
            // already points at the first frame.
            var n = Math.Min(frameCount, Math.Max(0, maxFrames));
            var frames = new List<Bitmap>(n);
            for (var i = 0; i < n; i++)
            {
                // The length is compared with the remaining bytes rather than pos + length, so a
                // huge length cannot overflow past the check.
                if (lengths[i] < 0 || lengths[i] > data.Length - pos)
                    throw new InvalidDataException("Frame length exceeds the file.");
                var buf = new byte[lengths[i]];
                Array.Copy(data, pos, buf, 0, lengths[i]);
                frames.Add(Decode(buf, key));
                pos += lengths[i];
            }

            return frames;
        }

        /// <summary>The frame count the pack's own header declares, without decoding any of it.</summary>
        public static int ReadFrameCount(string path)
        {
            using var fs = File.OpenRead(path);
            var keyLen = fs.ReadByte();
            if (keyLen < 0) return 0;
            fs.Seek(keyLen, SeekOrigin.Current);
            Span<byte> word = stackalloc byte[4];
            // A truncated header or a negative count reads as 0. The count is not checked against
            // the file size.
            return fs.Read(word) == 4 ? Math.Max(0, BitConverter.ToInt32(word)) : 0;
        }

        /// <summary>The pack's preview frame (1-based, clamped to the frame count), decoding only that one frame.</summary>
        public static Bitmap? ReadThumbnailFrame(string path, int preferred1Based = 10)
        {
            var data = File.ReadAllBytes(path);
            var pos = 0;

            var keyLen = data[pos]; pos++;
            var key = new byte[keyLen];
            Array.Copy(data, pos, key, 0, keyLen);
            pos += keyLen;

            var frameCount = ReadDeclaredFrameCount(data, pos); pos += 4;
            if (frameCount <= 0) return null;
            // Clamps into 1..frameCount and then makes it 0-based. Preferred 10 with 4 frames
            // gives idx 3, and 0 gives idx 0.
            var idx = Math.Min(Math.Max(1, preferred1Based), frameCount) - 1;

            var lengthsAt = pos;
            // This cannot overflow because the declared count was already bounded by the file
            // length.
            pos += frameCount * 4;
            for (var i = 0; i < idx; i++)
                pos += ReadFrameLength(data, lengthsAt + i * 4, pos);

            var length = ReadFrameLength(data, lengthsAt + idx * 4, pos);
            var buf = new byte[length];
            Array.Copy(data, pos, buf, 0, length);
            return Decode(buf, key);
        }

        public static Bitmap? ReadFirstFrame(string path)
        {
            var data = File.ReadAllBytes(path);
            var pos = 0;

            // Read encryption key
            var keyLen = data[pos];
            pos++;
            var key = new byte[keyLen];
            Array.Copy(data, pos, key, 0, keyLen);
            pos += keyLen;

            // Read frame count
            var frameCount = ReadDeclaredFrameCount(data, pos);
            pos += 4;
            if (frameCount <= 0) return null;

            // Skip lengths table for all frames, read only first frame
            pos += frameCount * 4;
            // The first table entry sits after the length byte, the key and the 4-byte count. With
            // keyLen 8 that is offset 13.
            var firstLen = ReadFrameLength(data, keyLen + 5, pos);
            var buf = new byte[firstLen];
            Array.Copy(data, pos, buf, 0, firstLen);

            return Decode(buf, key);
        }

        // The declared frame count, which must leave room for its table of lengths in the file.
        private static int ReadDeclaredFrameCount(byte[] data, int pos)
        {
            var frameCount = BitConverter.ToInt32(data, pos);
            // Dividing the remaining bytes avoids the overflow that frameCount * 4 could hit. For
            // example, 100 bytes with pos 5 allows at most (100 - 5 - 4) / 4 = 22 frames. A
            // negative count passes this check, so callers must reject it themselves.
            if (frameCount > (data.Length - pos - 4) / 4)
                throw new InvalidDataException("Frame count exceeds the file.");
            return frameCount;
        }

        // A frame length from the table, which must fit in the file from offset pos on.
        private static int ReadFrameLength(byte[] data, int at, int pos)
        {
            var length = BitConverter.ToInt32(data, at);
            if (length < 0 || length > data.Length - pos)
                throw new InvalidDataException("Frame length exceeds the file.");
            return length;
        }

        static Bitmap Decode(byte[] encrypted, byte[] key)
        {
            var decrypted = Xor(encrypted, key);
            using var ms = new MemoryStream(decrypted);
            using var img = Image.FromStream(ms);
            return ToArgb(img);
        }

        static Bitmap ToArgb(Image img)
        {
            // Copies the image into a 32bpp ARGB bitmap that no longer depends on the source stream.
            var bmp = new Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
                g.DrawImage(img, 0, 0, img.Width, img.Height);
            return bmp;
        }

        public static byte[] Xor(byte[] data, byte[] key)
        {
            var result = new byte[data.Length];
            var keyLen = key.Length;
            for (var i = 0; i < data.Length; i++)
            {
                // The key repeats every keyLen bytes. An empty key makes the modulo throw for any
                // non-empty frame.
                result[i] = (byte)(data[i] ^ key[i % keyLen]);
            }
            return result;
        }
    }
}
