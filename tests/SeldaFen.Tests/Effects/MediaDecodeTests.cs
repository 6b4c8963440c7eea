/*
 * Builds real media files in a temporary folder and checks that the decoders turn each of them
 * into the expected frames. The test writes a .efx container by hand, a still PNG through GDI+,
 * and an animated GIF and an AVI generated by the ffmpeg command-line tool. It then checks frame
 * counts, sizes and pixel colours from EffectDecoder and from VideoStreamCache's playback path.
 * Last, it checks that the library thumbnails differ from the placeholder drawn for a file that
 * cannot be read.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;

namespace SeldaFen.Tests.Effects;

/// <summary>Clip media (.efx, .gif động, ảnh tĩnh, video) giải mã ra khung đúng cỡ/số lượng; thumbnail thư viện.</summary>
public class MediaDecodeTests
{
    /// <summary>
    /// One folder per test process, made unique by a GUID so parallel runs do not overwrite each
    /// other's clip files.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "seldafen-media-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Encodes a solid w×h image as PNG bytes; this is used both as a .efx frame payload and as the
    /// still-image file.
    /// </summary>
    private static byte[] Png(int w, int h, Color c)
    {
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp)) g.Clear(c);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    // .efx: [độ dài khoá][khoá][số khung i32][độ dài từng khung i32][các khung PNG XOR khoá]
    private static string WriteEfx(Color[] colors)
    {
        byte[] key = [0x5A, 0x13, 0xC7];
        // Every frame is XORed with the same key before writing, so the decoder must undo the XOR
        // to get back valid PNG data.
        var frames = colors.Select(c => EfxReader.Xor(Png(40, 20, c), key)).ToList();
        var path = Path.Combine(Dir, "clip.efx");
        using var w = new BinaryWriter(File.Create(path));
        // The key length is written as a single byte, so a key longer than 255 bytes could not be
        // stored; the frame count and lengths follow as 32-bit ints.
        w.Write((byte)key.Length); w.Write(key); w.Write(frames.Count);
        foreach (var f in frames) w.Write(f.Length);
        foreach (var f in frames) w.Write(f);
        return path;
    }

    private static string Ffmpeg(string name, string args)
    {
        var path = Path.Combine(Dir, name);
        // Needs ffmpeg on PATH. "-y" overwrites an existing output and "-v error" keeps the output
        // quiet; a non-zero exit fails the test here, not later in decoding.
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y {args} \"{path}\"") { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return path;
    }

    private static Color Pixel(EffectFrame f, int x, int y)
    {
        // Frames are row-major BGRA at 4 bytes per pixel, so pixel (x, y) starts at (y·Width +
        // x)·4 and the bytes are read back in reverse to form ARGB.
        int i = (y * f.Width + x) * 4;
        return Color.FromArgb(f.Bgra[i + 3], f.Bgra[i + 2], f.Bgra[i + 1], f.Bgra[i]);
    }

    [Fact]
    public void MediaClips_DecodeToFrames_AndThumbnails()
    {
        Directory.CreateDirectory(Dir);
        var efx = WriteEfx([Color.Red, Color.Lime, Color.Blue]);
        var still = Path.Combine(Dir, "still.png");
        File.WriteAllBytes(still, Png(30, 50, Color.Yellow));
        // 10 fps for 0.5 s gives the 5 GIF frames expected below.
        var gif = Ffmpeg("anim.gif", "-f lavfi -i testsrc=size=48x32:rate=10 -t 0.5");
        // 1 s at 10 fps gives 10 frames; mpeg4 is lossy, so the colour checks on this video use
        // ranges, not exact values.
        var video = Ffmpeg("clip.avi", "-f lavfi -i color=c=blue:size=64x48:rate=10 -t 1 -c:v mpeg4 -q:v 2");

        var e = EffectDecoder.DecodeNoCache(efx, 1000);
        Assert.Equal(3, e.Count);
        Assert.Equal(3, EffectDecoder.FrameCount(efx));
        Assert.Equal((40, 20), (e.Frames[2].Width, e.Frames[2].Height));
        Assert.Equal(Color.Blue.ToArgb(), Pixel(e.Frames[2], 5, 5).ToArgb());
        // The second argument caps the frame count: 3 frames are stored, but only 2 come back.
        Assert.Equal(2, EffectDecoder.DecodeNoCache(efx, 2).Count);          // giới hạn số khung

        var g = EffectDecoder.Decode(gif, 1000);
        Assert.Equal(5, g.Count);
        Assert.Equal(5, EffectDecoder.FrameCount(gif));
        Assert.All(g.Frames, f => Assert.Equal((48, 32), (f.Width, f.Height)));
        // The first and last frames must differ, which shows the GIF's frames are decoded one by
        // one rather than as one repeated image.
        Assert.False(g.Frames[0].Bgra.SequenceEqual(g.Frames[4].Bgra));

        var s = EffectDecoder.Decode(still, 1000);
        Assert.Equal((1, 30, 50), (s.Count, s.Frames[0].Width, s.Frames[0].Height));

        Assert.True(EffectDecoder.IsVideoFile(video));
        var v = EffectDecoder.DecodeNoCache(video, 1000);
        Assert.Equal(10, v.Count);
        Assert.Equal(10, v.Fps);
        Assert.Equal((64, 48), (v.Frames[9].Width, v.Frames[9].Height));
        var px = Pixel(v.Frames[5], 32, 24);
        Assert.True(px.B > 200 && px.R < 40 && px.G < 40, px.ToString());

        // Đường phát: VideoStreamCache đọc tuần tự / nhảy khung cho một clip.
        var clip = new EffectClip { SourcePath = video };
        Assert.Equal(10, VideoStreamCache.FrameCount(clip));
        var f3 = VideoStreamCache.GetFrame(clip, 3);
        Assert.NotNull(f3);
        Assert.Equal((64, 48), (f3!.Width, f3.Height));
        Assert.True(Pixel(f3, 10, 10).B > 200);
        VideoStreamCache.DisposeAll();

        // Thumbnail: ô vuông, khác ô trống của file không đọc được.
        using var blank = MediaThumbnailer.Create(Path.Combine(Dir, "missing.xyz"), 32);
        // The GIF has no expected colour because its test pattern mixes many colours, so for it
        // only the difference from the blank placeholder is checked.
        foreach (var (path, colour) in new[] { (efx, (Color?)Color.Blue), (still, Color.Yellow), (gif, null), (video, Color.Blue) })
        {
            using var t = MediaThumbnailer.CreateCached(path, 32);
            Assert.Equal((32, 32), (t.Width, t.Height));
            var mid = t.GetPixel(16, 16);
            Assert.NotEqual(blank.GetPixel(16, 16).ToArgb(), mid.ToArgb());
            // The summed per-channel distance must stay under 60, which leaves room for scaling
            // and for video compression in the thumbnail.
            if (colour is { } c)
                Assert.True(Math.Abs(mid.R - c.R) + Math.Abs(mid.G - c.G) + Math.Abs(mid.B - c.B) < 60, $"{path}: {mid}");
        }
    }
}
