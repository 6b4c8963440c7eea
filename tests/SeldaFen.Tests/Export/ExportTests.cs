/*
 * Drives the export pipeline end to end and reads the result back with MqdConverter. Map writes a
 * .mqmap with chosen ports and colour orders, and SolidScene fills it with one Fill clip of a
 * single colour. RunJob then builds frmExport's private ExportJob by reflection and runs
 * DoExportWork directly, so no dialog or background worker is involved. Led computes where one
 * LED's three bytes sit inside the playlist image built from the .mqd. The tests cover one-file
 * export, the flash image, the settings dialog, splitting ports across boards, and the map
 * consistency check.
 */
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SeldaFen.App.Controls;
using SeldaFen.App.Forms;
using SeldaFen.App.Services;
using SeldaFen.App.Services.Export;
using SeldaFen.Core.Models;
using SeldaFen.Core.Services;

namespace SeldaFen.Tests.Export;

/// <summary>
/// Xuất .mqd qua chính frmExport (việc của worker, không hộp thoại), đọc lại bằng MqdConverter;
/// chia board bằng frmAdvance; cấu hình xuất qua frmExportSettings; đối soát MAP giữa các hoạt cảnh.
/// frmExport dò mạch USB lúc mở: chạy cùng nhóm với các test mạch mô phỏng, không song song.
/// </summary>
[Collection("SimBoard")]
public sealed class ExportTests : IDisposable
{
    /// <summary>
    /// The two colours have distinct R, G and B values, so any swap caused by a colour order shows
    /// up in the byte order.
    /// </summary>
    private static readonly Color Green = Color.FromArgb(10, 200, 30), Red = Color.FromArgb(250, 5, 0);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "seldafen-export-" + Guid.NewGuid().ToString("N"));

    public ExportTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// Cleanup errors are swallowed so that a file still held open cannot fail an otherwise passing
    /// test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>MAP với các cổng (số LED, thứ tự màu), LED nằm trong layer mặc định; lưu ra file .mqmap.</summary>
    private string Map(string name, params (int leds, ColorOrder order)[] ports)
    {
        var map = new PixelMap();
        for (int i = 0; i < ports.Length; i++)
        {
            var port = map.CreatePort("P" + (i + 1));
            port.ColorOrder = ports[i].order;
            // Port i's LEDs lie on one row at y = 40 − 20·i, spaced 20 apart from x = −100; port 0
            // with 3 LEDs uses x −100, −80 and −60.
            var ids = Enumerable.Range(0, ports[i].leds).Select(k => map.CreatePixel(new(-100 + k * 20, 40 - i * 20)).Id).ToList();
            map.AssignToPort(port.Id, ids);
        }
        string path = Path.Combine(_dir, name + ".mqmap");
        new JsonProjectService().Save(new MapProject(map), path);
        return path;
    }

    /// <summary>Hoạt cảnh có một clip magic Fill một màu dài <paramref name="frames"/> frame.</summary>
    private static Scene SolidScene(string name, string mapPath, Color color, int frames)
    {
        var clip = new EffectClip { Name = "Fill", Type = EffectType.MagicFx, FxKind = MagicFxKind.Fill, Start = 0, Length = frames };
        clip.FxParams["color"] = "C03";
        clip.PaletteFor("color").Set(0, 3, color);
        var layer = new EffectLayer { Name = "L1" };
        layer.Clips.Add(clip);
        return new Scene { Name = name, MapName = Path.GetFileNameWithoutExtension(mapPath), MapPath = mapPath, Layers = [layer] };
    }

    private static EditorSession Session(params Scene[] scenes)
    {
        var s = new EditorSession();
        s.Scenes.AddRange(scenes);
        return s;
    }

    /// <summary>
    /// Invokes a non-public instance method by name; a wrong name throws a NullReferenceException
    /// here rather than failing later.
    /// </summary>
    private static object Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args)!;

    /// <summary>Chạy việc xuất của frmExport (như worker) với một ExportJob có các trường cho sẵn.</summary>
    private static void RunJob(frmExport form, ExportOptions? options, params (string field, object? value)[] fields)
    {
        // ExportJob is a private nested type, so it is created by reflection, and its constructor
        // is non-public as well, hence the "true" argument.
        var jobType = typeof(frmExport).GetNestedType("ExportJob", BindingFlags.NonPublic)!;
        var job = Activator.CreateInstance(jobType, true)!;
        jobType.GetField("ToFile")!.SetValue(job, true);
        // When no options are passed, the form's own CurrentOptions are used, so export settings
        // saved earlier flow into the job exactly as in the app.
        jobType.GetField("Options")!.SetValue(job, options ?? Call(form, "CurrentOptions"));
        foreach (var (field, value) in fields) jobType.GetField(field)!.SetValue(job, value);
        // DoExportWork is the worker's DoWork handler, run here on the test thread with the job as
        // its argument.
        Call(form, "DoExportWork", job, new DoWorkEventArgs(job));
    }

    /// <summary>3 byte của LED <paramref name="led"/> ở cổng (ô) <paramref name="slot"/> của frame <paramref name="frame"/>.</summary>
    private static byte[] Led(PlaylistExporter.Image img, int sceneIndex, int frame, int slot, int led)
    {
        var h = img.Header;
        // Scene entries start at header byte 32 and are 12 bytes each: data offset, byte count,
        // repeat count.
        uint sceneOff = BitConverter.ToUInt32(h, 32 + sceneIndex * 12);
        int frameBytes = BitConverter.ToInt32(h, 20), units = BitConverter.ToUInt16(h, 10);
        // Example: scene 0, frame 9, slot 1, LED 0 with 18-byte frames and 3 units gives 0 + 9·18
        // + 1·3·3 + 0 = 171.
        long at = sceneOff + (long)frame * frameBytes + slot * units * 3 + led * 3;
        return img.Data.Skip((int)at).Take(3).ToArray();
    }

    private static byte[] Rgb(Color c) => [c.R, c.G, c.B];

    [Fact]
    public void ExportAllToOneFile_ReadsBackWithMqdConverter()
    {
        string map = Map("a", (3, ColorOrder.Rgb), (2, ColorOrder.Grb));
        using var form = new frmExport(Session(SolidScene("S1", map, Green, 10), SolidScene("S2", map, Red, 4)));
        string file = Path.Combine(_dir, "output.mqd");
        var opt = new ExportOptions { FrameDelayMs = 40, PerPortColorOrder = true };

        RunJob(form, opt, ("FilePath", file));

        var bytes = File.ReadAllBytes(file);
        var sum = MqdConverter.ReadSummary(bytes);
        // Two ports padded to 3 LEDs each give frames of 2·3·3 = 18 bytes, and the 10 + 4 = 14
        // frames give 252 data bytes.
        Assert.Equal((2, 2, 3, 40, 14L, 14L * 18, false, 0),
            (sum.SceneCount, sum.PortCount, sum.LedsPerPort, sum.FrameDelayMs, sum.TotalFrames, sum.DataBytes, sum.HasMusic, sum.BoardIndex));

        // 4 << 20 is the 4 MiB flash size the image is laid out for.
        var img = MqdConverter.ToPlaylistImage(bytes, 4 << 20);
        Assert.Equal("MQPL", System.Text.Encoding.ASCII.GetString(img.Header, 0, 4));
        // bảng hoạt cảnh: offset trong vùng dữ liệu, số byte, số lần lặp
        Assert.Equal(new uint[] { 0, 180, 180, 72 },
            new[] { 32, 36, 44, 48 }.Select(o => BitConverter.ToUInt32(img.Header, o)).ToArray());
        Assert.Equal(Rgb(Green), Led(img, 0, 0, 0, 2));
        // Green (10, 200, 30) in GRB order is written as 200, 10, 30.
        Assert.Equal(new byte[] { 200, 10, 30 }, Led(img, 0, 9, 1, 0));         // cổng 2 theo GRB
        // Offset 15 is frame 0, slot 1 (9 bytes in), LED 2 (6 more bytes). Port 2 has only 2 LEDs,
        // so this padding LED stays black.
        Assert.Equal(new byte[] { 0, 0, 0 }, img.Data.Skip(15).Take(3).ToArray()); // ô cổng 2 dư 1 LED
        // This is frame 3, the last frame of scene 2: 180 + 3·18 + 9 + 3 = 246. Red (250, 5, 0) in
        // GRB comes out as 5, 250, 0.
        Assert.Equal(new byte[] { 5, 250, 0 }, Led(img, 1, 3, 1, 1));
        Assert.Equal(Rgb(Red), Led(img, 1, 3, 0, 0));
    }

    [Fact]
    public void FlashImage_HasTheLayoutOfTheConvertedMqd()
    {
        string map = Map("a", (3, ColorOrder.Rgb), (2, ColorOrder.Grb));
        var session = Session(SolidScene("S1", map, Green, 10), SolidScene("S2", map, Red, 4));
        // With BrightnessInData false, the 60 % goes into the image header instead of scaling the
        // pixel bytes.
        var opt = new ExportOptions { FrameDelayMs = 40, Brightness = 60, BrightnessInData = false };
        var scenes = LedExporter.BuildScenes(session);
        long done = 0;
        // Frames must be composed before either writer runs; both writers then read the same
        // composed scenes.
        foreach (var s in scenes) LedExporter.ComposeFramesParallel(s, opt, null, ref done);
        using var mqd = new MemoryStream();
        SdCardExporter.Write(mqd, scenes, opt, null, default);

        // The flash image built straight from the scenes must match the one converted from the
        // .mqd byte for byte.
        var flash = PlaylistExporter.Build(scenes, opt, 4 << 20, null, default);
        var conv = MqdConverter.ToPlaylistImage(mqd.ToArray(), 4 << 20);
        Assert.Equal(conv.Header, flash.Header);
        Assert.Equal(conv.Data, flash.Data);
        // The header sits 12288 bytes below the end of the 4 MiB flash, at 4194304 − 12288 =
        // 4182016.
        Assert.Equal(((uint)(4 << 20) - 12288, 60), (flash.HeaderAddr, (int)flash.HeaderBrightness));
        Assert.Equal(60, PlaylistExporter.ToMcuHeader(flash.Header, flash.HeaderBrightness)[30]);
        // 338 is what (4096 − 32) / 12 gives under integer division, which fits the 32-byte lead
        // and the 12-byte scene entries read in Led.
        Assert.Equal(338, PlaylistExporter.MaxScenesMcu(4096));
    }

    [Fact]
    public void ExportSettings_BrightnessAndColourOrder_ReachTheFile()
    {
        // These settings are global and persist, so they are saved here and restored in finally
        // whether the test passes or not.
        var saved = (AppSettings.ExportPerPortOrder, AppSettings.ExportUniformOrder, AppSettings.ExportSpeed,
            AppSettings.ExportBrightness, AppSettings.ExportBrightnessInData, AppSettings.ExportDelayMs);
        try
        {
            AppSettings.ExportDelayMs = 40;
            using (var dlg = new frmExportSettings())
            {
                dlg.Show();
                T Get<T>(string name) where T : Control => (T)dlg.Controls.Find(name, true).Single();
                Get<CheckBox>("_useUniformOrder").Checked = true;                       // một thứ tự chung
                // With the uniform order enabled, BGR replaces the map port's own GRB order for
                // every port.
                Get<MobileDropdown>("_uniformOrder").SelectedIndex = 5;         // BGR
                Get<MobileSlider>("tbSpeed").Value = 200;
                Get<MobileSlider>("tbBrightness").Value = 50;
                Get<CheckBox>("chkBrightInData").Checked = true;
                Get<Button>("_btnOk").PerformClick();
            }
            string map = Map("a", (1, ColorOrder.Grb));
            using var form = new frmExport(Session(SolidScene("S1", map, Green, 2)));
            string file = Path.Combine(_dir, "o.mqd");

            RunJob(form, null, ("FilePath", file));
            var img = MqdConverter.ToPlaylistImage(File.ReadAllBytes(file), 4 << 20);
            // A speed of 200 % halves the 40 ms frame delay to 20 ms.
            Assert.Equal(20, MqdConverter.ReadSummary(File.ReadAllBytes(file)).FrameDelayMs); // 40 ms ở 200%
            // Green in BGR is 30, 200, 10; 50 % brightness baked into the data halves it to 15,
            // 100, 5, and the header brightness is then 0.
            Assert.Equal(new byte[] { 15, 100, 5 }, Led(img, 0, 1, 0, 0)); // BGR, 50% trong dữ liệu
            Assert.Equal(0, img.HeaderBrightness);

            // The job is run again with brightness kept out of the data: the bytes stay at full
            // value and the header carries 50.
            AppSettings.ExportBrightnessInData = false;                          // để mạch tự giảm sáng
            RunJob(form, null, ("FilePath", file));
            img = MqdConverter.ToPlaylistImage(File.ReadAllBytes(file), 4 << 20);
            Assert.Equal(new byte[] { 30, 200, 10 }, Led(img, 0, 1, 0, 0));
            Assert.Equal(50, img.HeaderBrightness);
            // Scaling the data by the header brightness gives the same bytes the in-data export
            // produced.
            PlaylistExporter.ScaleData(img.Data, img.HeaderBrightness);
            Assert.Equal(new byte[] { 15, 100, 5 }, Led(img, 0, 1, 0, 0));
        }
        finally
        {
            (AppSettings.ExportPerPortOrder, AppSettings.ExportUniformOrder, AppSettings.ExportSpeed,
                AppSettings.ExportBrightness, AppSettings.ExportBrightnessInData, AppSettings.ExportDelayMs) = saved;
        }
    }

    [Fact]
    public void Advanced_SplitsPortsIntoOneFilePerBoard()
    {
        List<frmAdvance.BoardSplit> boards;
        // The dialog is created for 3 ports, and the sum of the board port counts must not exceed
        // that for Xuất to be enabled.
        using (var adv = new frmAdvance(3))
        {
            adv.Show();
            IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
            Button Btn(string text) => All(adv).OfType<Button>().Single(b => b.Text == text);
            Btn("+ Thêm mạch").PerformClick();                                 // M1 = 3 (đủ) + M2 = 1
            var counts = All(adv).OfType<NumberBox>().ToList();
            Assert.Equal([3, 1], counts.Select(n => n.Value));
            Assert.False(Btn("Xuất").Enabled);                                  // 4 > 3 cổng
            // Lowering M1 to 2 brings the total to 2 + 1 = 3, which fits.
            counts[0].Value = 2;
            Assert.True(Btn("Xuất").Enabled);
            Btn("Xuất").PerformClick();
            boards = adv.Boards;
        }
        Assert.Equal(["M1:2", "M2:1"], boards.Select(b => b.Name + ":" + b.PortCount));

        // Ports with 2, 1 and 3 LEDs: M1 takes ports 1–2 and M2 takes port 3.
        string map = Map("a", (2, ColorOrder.Rgb), (1, ColorOrder.Rgb), (3, ColorOrder.Brg));
        using var form = new frmExport(Session(SolidScene("S1", map, Green, 3)));
        RunJob(form, new ExportOptions { FrameDelayMs = 40 },
            ("Boards", boards), ("OutputDirectory", _dir), ("FileBaseName", "show"));

        var m1 = MqdConverter.ReadSummary(File.ReadAllBytes(Path.Combine(_dir, "show_M1.mqd")));
        var m2Bytes = File.ReadAllBytes(Path.Combine(_dir, "show_M2.mqd"));
        var m2 = MqdConverter.ReadSummary(m2Bytes);
        // M1 pads its two ports to the longer one, 2 LEDs; board indices count from 0.
        Assert.Equal((2, 2, 0), (m1.PortCount, m1.LedsPerPort, m1.BoardIndex));
        // Green in BRG is 30, 10, 200. Frame 2 is the last of 3, and LED 2 is the last of port 3's
        // 3 LEDs.
        Assert.Equal((1, 3, 1), (m2.PortCount, m2.LedsPerPort, m2.BoardIndex));
        Assert.False(File.Exists(Path.Combine(_dir, "show_M3.mqd")));
        // M2 nhận cổng 3 của MAP (BRG), LED cuối ở frame cuối
        Assert.Equal(new byte[] { 30, 10, 200 }, Led(MqdConverter.ToPlaylistImage(m2Bytes, 4 << 20), 0, 2, 0, 2));
    }

    [Fact]
    public void ConsistencyCheck_FlagsScenesWithDifferentMaps()
    {
        string a = Map("a", (3, ColorOrder.Rgb), (2, ColorOrder.Rgb));
        string b = Map("b", (3, ColorOrder.Rgb), (4, ColorOrder.Rgb));
        var same = MapConsistencyChecker.Collect(Session(SolidScene("S1", a, Green, 1), SolidScene("S2", a, Red, 1)));
        Assert.True(MapConsistencyChecker.IsConsistent(same));

        // Map b's second port has 4 LEDs instead of 2, so the signatures differ. The reference is
        // taken from the first scene.
        var diff = MapConsistencyChecker.Collect(Session(SolidScene("S1", a, Green, 1), SolidScene("S2", b, Red, 1)));
        Assert.False(MapConsistencyChecker.IsConsistent(diff));
        Assert.Equal(diff[0].Signature, MapConsistencyChecker.ReferenceSignature(diff));
        // The per-port text joins "P<n>:<LED count>" entries with three spaces.
        Assert.Equal(["P1:3   P2:2", "P1:3   P2:4"], diff.Select(s => s.PerPortText));
    }
}
