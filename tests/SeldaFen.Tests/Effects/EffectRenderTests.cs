/*
 * Tests effect rendering without a device. Every registered Magic FX kind must render lit, moving
 * frames at one tenth of the layer size, and Fire must be brighter low down. Fill must take its
 * colour from the clip palette. The palette must resolve its selector kinds and round-trip its
 * text form. The border effect must produce a chase pattern and play a decoded .oef border file.
 */
using System.Drawing;
using System.Text;
using SeldaFen.App.Services;

namespace SeldaFen.Tests.Effects;

/// <summary>Magic FX qua MagicFxRegistry, bảng màu ColorPalette, viền LED BorderLedFx.</summary>
public class EffectRenderTests
{
    /// <summary>
    /// An empty parameter set makes every effect use its defaults.
    /// </summary>
    private static readonly Dictionary<string, string> NoValues = new();

    /// <summary>
    /// Steps 4 bytes per BGRA pixel, ignoring alpha, and counts pixels whose B + G + R exceeds 30,
    /// so near-black pixels don't count.
    /// </summary>
    private static int Lit(EffectFrame f)
    {
        int n = 0;
        for (int i = 0; i < f.Bgra.Length; i += 4)
            if (f.Bgra[i] + f.Bgra[i + 1] + f.Bgra[i + 2] > 30) n++;
        return n;
    }

    [Fact]
    public void EveryMagicKind_RendersWithDefaults_AndMovesOverTime()
    {
        foreach (MagicFxKind kind in Enum.GetValues(typeof(MagicFxKind)))
        {
            if (kind == MagicFxKind.None) continue;
            Assert.Equal(kind, MagicFxRegistry.Get(kind).Kind); // đã đăng ký, không rơi về Fill

            // Renders at times 40 and 80 on a 1000×600 layer with no palette lookup; the two
            // frames are compared to prove movement.
            var a = MagicFxRegistry.Render(kind, NoValues, null, 40, 1000, 600);
            var b = MagicFxRegistry.Render(kind, NoValues, null, 80, 1000, 600);
            Assert.Equal((100, 60), (a.Width, a.Height)); // 1/10 kích thước layer
            Assert.True(Lit(a) > 0, $"{kind}: toàn đen");
            if (kind != MagicFxKind.Fill) // Fill mặc định "Đứng yên"
                Assert.False(a.Bgra.SequenceEqual(b.Bgra), $"{kind}: không đổi theo thời gian");
        }
    }

    [Fact]
    public void Fire_IsHottestAtTheBottomRows()
    {
        var f = MagicFxRegistry.Render(MagicFxKind.Fire, NoValues, null, 40, 1000, 600);
        // Sums the B, G and R bytes of rows y0 up to y1, skipping alpha at i % 4 == 3.
        int Heat(int y0, int y1) => Enumerable.Range(y0 * f.Width * 4, (y1 - y0) * f.Width * 4).Where(i => i % 4 != 3).Sum(i => f.Bgra[i]);
        Assert.True(Heat(f.Height / 2, f.Height) > 2 * Heat(0, f.Height / 2)); // hàng 0 là hàng trên: lửa bốc từ đáy
    }

    [Fact]
    public void Fill_TakesItsColourFromTheClipPalette()
    {
        var pal = new ColorPalette();
        pal.Set(0, 3, Color.FromArgb(10, 200, 30));
        // On an 80×80 layer the first pixel is 30, 200, 10, 255 in BGRA, which is the palette
        // colour 10, 200, 30 reversed with opaque alpha.
        var f = MagicFxRegistry.Render(MagicFxKind.Fill, new Dictionary<string, string> { ["color"] = "C03" }, _ => pal, 0, 80, 80);
        Assert.Equal(new byte[] { 30, 200, 10, 255 }, f.Bgra.Take(4).ToArray());
        Assert.Equal(8 * 8, Lit(f)); // khung tối thiểu 8x8
    }

    [Fact]
    public void Palette_ResolvesSolidAutoMultiRandom()
    {
        // ChangeFrames 10 makes each auto step last 10 frames: t 9 gives column 0 and t 15 gives
        // column 1. t 80 is step 8, which wraps to column 0 across 8 columns, and t −1 lands on
        // column 7.
        var p = new ColorPalette { ChangeFrames = 10 };
        Assert.Equal(p.Get(1, 5), p.Resolve(ColorSel.Parse("C13"), 99));

        var a1 = ColorSel.Parse("A1");
        Assert.Equal(p.Get(1, 0), p.Resolve(a1, 9));
        Assert.Equal(p.Get(1, 1), p.Resolve(a1, 15));
        Assert.Equal(p.Get(1, 0), p.Resolve(a1, 80));     // hết hàng thì quay lại đầu
        Assert.Equal(p.Get(1, 7), p.Resolve(a1, -1));
        p.Smooth = true;
        // With Smooth, t 5 is halfway through step 0, so the colour blends columns 0 and 1 at 0.5.
        Assert.Equal(ColorPalette.Lerp(p.Get(1, 0), p.Get(1, 1), 0.5f), p.Resolve(a1, 5));

        var m2 = ColorSel.Parse("M2");
        // M2 picks row 2 by object index, and both 3 and 11 give column 3 whatever the time, so
        // the index wraps at 8.
        Assert.Equal(p.Get(2, 3), p.ResolveObject(m2, 3, 500));
        Assert.Equal(p.Get(2, 3), p.ResolveObject(m2, 11, 0));

        p.Smooth = false;
        var r = ColorSel.Parse("R");
        // All 32 palette cells, as 4 rows of 8 columns; random picks must come from these.
        var cells = Enumerable.Range(0, 32).Select(i => p.Get(i / 8, i % 8)).ToHashSet();
        var now = Enumerable.Range(0, 20).Select(i => p.ResolveObject(r, i, 3)).ToList();
        var later = Enumerable.Range(0, 20).Select(i => p.ResolveObject(r, i, 13)).ToList();
        Assert.All(now.Concat(later), c => Assert.True(cells.Contains(c)));
        Assert.True(now.Distinct().Count() >= 4);
        // t 3 and 9 fall in the same 10-frame step, so the random picks repeat, while t 13 is in
        // the next step.
        Assert.Equal(now, Enumerable.Range(0, 20).Select(i => p.ResolveObject(r, i, 9)));  // cùng bước → cùng màu
        Assert.NotEqual(now, later);                                                        // bước sau → đổi màu

        // Hue 480 wraps to 120, which is pure green.
        Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), ColorPalette.Hsv(480, 1, 1).ToArgb()); // hue quay vòng
    }

    [Fact]
    public void Palette_SerializeDeserialize_RoundTrips()
    {
        var p = new ColorPalette { ChangeFrames = 7, Smooth = true };
        p.Set(3, 7, Color.FromArgb(1, 2, 3));
        p.Set(0, 0, Color.FromArgb(250, 128, 0));
        var q = new ColorPalette();
        // The round trip must keep ChangeFrames, Smooth and all 32 cells.
        q.Deserialize(p.Serialize());
        Assert.Equal((7, true), (q.ChangeFrames, q.Smooth));
        for (int i = 0; i < 32; i++)
            Assert.Equal(p.Get(i / 8, i % 8).ToArgb(), q.Get(i / 8, i % 8).ToArgb());
        Assert.Equal(p.Serialize(), q.Serialize());

        q.Deserialize("rác");                       // chuỗi hỏng: giữ nguyên
        Assert.Equal(p.Serialize(), q.Serialize());
    }

    [Fact]
    public void BorderLeds_ChasePattern_AndOefFile()
    {
        int[] leds = [3, 5, 7, 9];
        var pal = new ColorPalette();
        pal.Set(0, 0, Color.FromArgb(10, 20, 30));

        // Chạy đuổi "Sáng dần": t=12 → pha 0.48, nửa đầu dãy sáng, màu A0 bước 0.
        var chase = BorderLedFx.Evaluate(leds, new Dictionary<string, string> { ["headlen"] = "0" }, _ => pal, 12);
        // The result maps LED index to colour and holds only the lit LEDs, so 3 and 5 are the
        // first half of the four indices.
        Assert.Equal(new[] { 3, 5 }, chase.Keys.OrderBy(k => k));
        Assert.All(chase.Values, c => Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), c.ToArgb()));

        // File viền: JSON UTF-16LE, từng byte XOR với "ĐMCS".
        Directory.CreateDirectory(BorderLedFx.BorderDir);
        string json = "{\"Main\":{\"Effect\":0,\"Dir\":0,\"Colors\":[\"255,0,0\",\"0,0,0\",\"0,0,255\"]}," +
                      "\"Background\":{\"Effect\":0,\"Dir\":0,\"Colors\":[\"0,255,0\",\"0,255,0\",\"0,255,0\"]},\"Speed\":5,\"Repeat\":1}";
        byte[] raw = Encoding.Unicode.GetBytes(json);
        // Each key char is cast to a byte, so only its low 8 bits are applied.
        for (int i = 0; i < raw.Length; i++) raw[i] ^= (byte)"ĐMCS"[i % 4];
        File.WriteAllBytes(Path.Combine(BorderLedFx.BorderDir, "test_border.oef"), raw);

        // With src "1" the effect plays the named file from BorderDir instead of the chase.
        var values = new Dictionary<string, string> { ["src"] = "1", ["file"] = "test_border.oef" };
        // Masks off alpha and lists each LED's RGB in the order of leds.
        int[] Rgb(Dictionary<int, Color> d) => leds.Select(i => d[i].ToArgb() & 0xFFFFFF).ToArray();
        // t=0: khung đầu = bảng màu; LED đen lấy màu nền (xanh lá); lặp lại theo số màu.
        Assert.Equal(new[] { 0xFF0000, 0x00FF00, 0x0000FF, 0xFF0000 }, Rgb(BorderLedFx.Evaluate(leds, values, _ => pal, 0)));
        // t=2 (tốc độ 8 → bước 1): "Quay tròn" chiều thuận dịch sang phải một ô.
        Assert.Equal(new[] { 0x0000FF, 0xFF0000, 0x00FF00, 0x0000FF }, Rgb(BorderLedFx.Evaluate(leds, values, _ => pal, 2)));
    }
}
