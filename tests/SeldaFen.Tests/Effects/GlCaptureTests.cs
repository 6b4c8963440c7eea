using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SeldaFen.App.Controls;
using SeldaFen.App.Rendering;
using SeldaFen.App.Services;
using SeldaFen.Core.Models;

namespace SeldaFen.Tests.Effects;

/// <summary>Cảnh (layer + clip) → PlaybackLayerBuilder → GlMapRenderer trên ngữ cảnh GL thật (Xvfb) → RGB từng LED.</summary>
public class GlCaptureTests
{
    // 4 LED trong layer (x 10..70), 1 LED ngoài (x 200).
    private static readonly Vector2[] Leds = [new(10, 0), new(30, 0), new(50, 0), new(70, 0), new(200, 0)];

    /// <summary>
    /// The layer spans x 0..100 and y −20..20. LEDs at x 10..70 fall inside it; the one at x 200 is
    /// outside.
    /// </summary>
    private static EffectLayer FillLayer(Color c, bool blackKey = true, int alpha = 100)
    {
        var clip = new EffectClip { Type = EffectType.MagicFx, FxKind = MagicFxKind.Fill, Start = 0, Length = 100 };
        clip.PaletteFor("color").Set(0, 0, c); // Fill mặc định dùng ô C00
        var layer = new EffectLayer { Bounds = new RectangleF(0, -20, 100, 40), BlackKeyEnabled = blackKey, Alpha = alpha };
        layer.Clips.Add(clip);
        return layer;
    }

    /// <summary>
    /// Packs each R, G, B triple into 0xRRGGBB.
    /// </summary>
    private static int[] Rgb(byte[] b) => Enumerable.Range(0, b.Length / 3).Select(i => b[i * 3] << 16 | b[i * 3 + 1] << 8 | b[i * 3 + 2]).ToArray();

    /// <summary>
    /// Each channel may be off by 3. Half of 255 is 127.5, so a blend can land on 0x7F or 0x80.
    /// </summary>
    private static void Near(int expected, int actual)
    {
        for (int s = 0; s <= 16; s += 8)
            Assert.True(Math.Abs((expected >> s & 255) - (actual >> s & 255)) <= 3, $"{expected:X6} ≠ {actual:X6}");
    }

    [Fact]
    public void SceneLayers_ReadBackPerLedRgb()
    {
        // The GL control needs a shown window and a current context before Initialize.
        using var form = new Form { ClientSize = new Size(160, 120) };
        var gl = new OpenTK.GLControl.GLControl { Dock = DockStyle.Fill };
        form.Controls.Add(gl);
        form.Show();
        Application.DoEvents();
        gl.MakeCurrent();
        using var renderer = new GlMapRenderer();
        renderer.Initialize();

        byte[] Capture(params EffectLayer[] layers) =>
            renderer.CaptureFrame(Leds, PlaybackLayerBuilder.Build(layers, 5) ?? new List<GlEffectCompositor.Layer>())!;

        // Fill đỏ: LED trong layer đỏ, LED ngoài đen.
        Assert.Equal(new[] { 0xFF0000, 0xFF0000, 0xFF0000, 0xFF0000, 0 }, Rgb(Capture(FillLayer(Color.Red))));

        // Black-key: layer trên đen trong suốt khi bật khoá đen, che layer dưới khi tắt. Layer đầu danh sách nằm trên.
        Assert.Equal(0xFF0000, Rgb(Capture(FillLayer(Color.Black), FillLayer(Color.Red)))[1]);
        Assert.Equal(0, Rgb(Capture(FillLayer(Color.Black, blackKey: false), FillLayer(Color.Red)))[1]);

        // Alpha 50% của layer: xanh trên đỏ trộn nửa-nửa.
        Near(0x800080, Rgb(Capture(FillLayer(Color.Blue, alpha: 50), FillLayer(Color.Red)))[2]);

        // LedMask: chỉ LED được chọn nhận màu; LED ngoài mảng mask vẫn sáng.
        var masked = FillLayer(Color.Lime);
        // Two mask entries over five LEDs. Index 1 is false and goes black; indices 2 and 3 lie
        // past the mask and stay lit; index 4 is outside the layer.
        masked.LedMask = [true, false];
        Assert.Equal(new[] { 0x00FF00, 0, 0x00FF00, 0x00FF00, 0 }, Rgb(Capture(masked)));

        // Đường của thiết bị: CaptureLedRgb đọc cùng kết quả qua ScenePreview/EffectLedLayers.
        renderer.ScenePreview = Leds;
        renderer.EffectLedLayers = PlaybackLayerBuilder.Build(new[] { FillLayer(Color.Red) }, 5);
        renderer.CaptureLedRgb();
        Assert.Equal(new[] { 0xFF0000, 0xFF0000, 0xFF0000, 0xFF0000, 0 }, Rgb(renderer.LedRgb!));

        // Đổi đường kính LED (bản đồ, vị trí, màu viền giữ nguyên): lần vẽ sau dùng đường kính mới.
        var map = new PixelMap();
        map.CreatePixel(new Vector2(0, 0));
        // With no effect layers, Render draws the map pixels and scene preview, whose sizes are
        // read below.
        renderer.EffectLedLayers = null;
        float Size(string verts)
        {
            renderer.Render(map, new Camera2D(), new RenderOverlay());
            // Reads element 6 of a private vertex array by reflection. Renaming the field breaks
            // this at run time.
            return ((float[])typeof(GlMapRenderer).GetField(verts, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(renderer)!)[6];
        }
        // The default diameter is 12.
        Assert.Equal((12f, 12f), (Size("_mapPixelVerts"), Size("_sceneVerts")));
        renderer.PixelDiameter = renderer.ScenePreviewDiameter = 30f;
        Assert.Equal((30f, 30f), (Size("_mapPixelVerts"), Size("_sceneVerts")));
    }
}
