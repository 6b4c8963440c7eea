/*
 * Tests writing scenes to the board's storage on the simulated board. A helper builds two scenes
 * with predictable captured frames. One test mirrors frmExport by querying the flash size,
 * building a playlist image and downloading it, then checks the chip bytes and the MCU header.
 * Others flash an .mqd file through frmTrans6, both from bootloader mode and through its form. The
 * last compares frmExport's auto-flash on plug with flashing the .mqd file that frmExport itself
 * wrote.
 */
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SeldaFen.App.Controls;
using SeldaFen.App.Forms;
using SeldaFen.App.Services.Export;
using SeldaFen.App.Services.Usb;
using SeldaFen.Core.Models;
using SeldaFen.Stubs;
using SeldaFen.Trans6;

namespace SeldaFen.Tests.Devices;

/// <summary>Nạp hoạt cảnh xuống chip nhớ (bước của frmExport) và nạp file .mqd bằng frmTrans6, trên mạch mô phỏng.</summary>
[Collection("SimBoard")]
public class PlaylistFlashTests
{
    /// <summary>Hai hoạt cảnh đã dựng sẵn frame: A (2 cổng: 3 + 2 LED, 5 frame), B (1 cổng 4 LED, 3 frame).</summary>
    internal static List<ExportScene> Scenes()
    {
        ExportScene Make(string name, int frames, params int[] leds)
        {
            var s = new ExportScene { Name = name, FrameCount = frames };
            for (int i = 0; i < leds.Length; i++)
            {
                var p = new ExportPort { Id = i + 1, MapPortId = i, ColorOrder = ColorOrder.Rgb };
                for (int k = 0; k < leds[i]; k++) p.Positions.Add(new Vector2(k, i));
                s.Ports.Add(p);
                // PixelsPerFrame sums the LEDs of every port: 3 + 2 = 5 for A, 4 for B.
                s.PixelsPerFrame += leds[i];
            }
            s.CapturedFrames = Enumerable.Range(0, frames)
                .Select(f => Enumerable.Range(0, s.PixelsPerFrame * 3).Select(b => (byte)(name[0] + f * 31 + b)).ToArray()).ToArray();
            return s;
        }
        return [Make("A", 5, 3, 2), Make("B", 3, 4)];
    }

    private static byte[] Mqd(ExportOptions opt)
    {
        using var ms = new MemoryStream();
        // Writes the same scenes as an .mqd into memory so the frmTrans6 tests can flash them.
        SdCardExporter.Write(ms, Scenes(), opt, null, default);
        return ms.ToArray();
    }

    /// <summary>Các bước nạp của frmExport: FLASH_INFO → PlaylistExporter.Build → FlashDownloader.DownloadPlaylist.</summary>
    private static PlaylistExporter.Image FlashLikeExport(ExportOptions opt)
    {
        using var link = DeviceKit.Open();
        // The image is built for the chip size the board reports, which is why the link is opened
        // before building.
        var image = PlaylistExporter.Build(Scenes(), opt, link.FlashGetInfo().SizeBytes, null, default);
        FlashDownloader.DownloadPlaylist(link, image, null, default);
        return image;
    }

    [Fact]
    public void FlashScenes_ChipHoldsDataAndMcuHeaderHoldsPlaylist()
    {
        var board = DeviceKit.Plug();
        // With BrightnessInData false the frame bytes stay raw; the 60 only goes into the header,
        // checked at h[30].
        var opt = new ExportOptions { Brightness = 60, BrightnessInData = false }; // mạch tự giảm sáng
        var image = FlashLikeExport(opt);

        // frame = 2 ô cổng × 4 LED × 3 byte; LED 2 của cổng 2, frame 4 hoạt cảnh A
        var a = Scenes()[0].CapturedFrames!;
        // In A's frame 4, bytes 12–14 are port 2's second LED, after port 1's 3 LEDs. On the chip,
        // frame 4 starts at 4 × 24. Port 2's slot begins 12 bytes in and its second LED 3 bytes
        // after that, so the LED sits at byte 111.
        Assert.Equal(a[4].Skip(4 * 3).Take(3), board.Spi.Skip(4 * 24 + 12 + 3).Take(3));
        Assert.Equal(image.Data, board.Spi.Take(image.Data.Length));
        // The byte right after the image is still erased, so the download wrote nothing past the
        // image.
        Assert.Equal(0xFF, board.Spi[image.Data.Length]);

        var h = board.Header;
        Assert.Equal("MQPL", System.Text.Encoding.ASCII.GetString(h, 0, 4));
        // Frame count 8 is A's 5 plus B's 3; port slots 2 and 4 LEDs per slot come from the widest
        // scene in each dimension.
        Assert.Equal((2, 2, 4, 8), (h[6], h[8], h[10], BitConverter.ToInt32(h, 16))); // hoạt cảnh, cổng, LED/cổng, frame
        Assert.Equal(60, h[30]);
        // The stored header begins with the image header as converted by ToMcuHeader with
        // brightness 60.
        Assert.Equal(PlaylistExporter.ToMcuHeader(image.Header, 60), h.Take(image.Header.Length));
    }

    [Fact]
    public void Trans6_BoardInBootloader_RunsAppFirst_OrRefusesWithoutApp()
    {
        var board = DeviceKit.Plug();
        // Entering the bootloader makes the board drop off USB and re-enumerate; the sleep lets it
        // come back before flashing.
        using (var link = DeviceKit.Open()) link.EnterBootloader();
        Thread.Sleep(500);
        var mqd = Mqd(new ExportOptions());

        // Flash starts with the board in the bootloader. Afterwards the board has left it and the
        // header begins with 'M', so the app ran and took the data.
        frmTrans6.Flash(new SeldaFenUsbLink(), mqd, null, default);
        Assert.False(board.Bootloader);
        Assert.Equal((byte)'M', board.Header[0]);

        // vùng APP trống: FW_RUN không rời bootloader → bỏ cuộc có lời báo
        using (var link = DeviceKit.Open()) link.EnterBootloader();
        // Erasing the app area to 0xFF leaves nothing to run, so the board stays in the bootloader
        // and Flash has to give up.
        Array.Fill(board.App, (byte)0xFF);
        var ex = DeviceKit.Fails(() => frmTrans6.Flash(new SeldaFenUsbLink(), mqd, null, default));
        Assert.IsType<InvalidOperationException>(ex);
        Assert.True(ex!.Message.Contains("BOOTLOADER"), ex.Message);
    }

    [Fact]
    public void Trans6Form_ShowsSummary_FlashesFile_RefusesBrokenFile()
    {
        var board = DeviceKit.Plug();
        string path = Path.Combine(Path.GetTempPath(), $"seldafen-{Guid.NewGuid():N}.mqd");
        // A 50 ms frame delay must be summarized as "50 ms (20 fps)", since 1000 / 50 = 20.
        File.WriteAllBytes(path, Mqd(new ExportOptions { FrameDelayMs = 50 }));
        using var form = new frmTrans6(path, "Nạp dữ liệu từ file");
        using var shown = DeviceKit.Showing(form);
        var flash = form.Controls.OfType<Button>().Single(b => b.Text == "Nạp xuống mạch");
        // The flash button becomes enabled only once the form has read the file and found the
        // board, so the test waits for it.
        Assert.True(DeviceKit.Until(() => flash.Enabled, 5000));
        string Shown() => string.Join("\n", form.Controls.OfType<Label>().Select(l => l.Text));
        string summary = Shown();
        Assert.True(summary.Contains("Số hoạt cảnh    : 2") && summary.Contains("50 ms (20 fps)") && summary.Contains("SeldaFen Mini"), summary);

        flash.PerformClick();
        // IsBusy stays true during the background flash; 20 s covers the whole transfer.
        Assert.True(DeviceKit.Until(() => !form.IsBusy, 20000));
        Assert.Contains("\nĐã nạp 2 hoạt cảnh", Shown());
        Assert.Equal((byte)'M', board.Header[0]);

        // 100 zero bytes are not a readable .mqd, so the form reports it and disables the flash
        // button.
        File.WriteAllBytes(path, new byte[100]);
        form.LoadFile(path);
        Assert.Contains("\nKhông đọc được file .mqd", Shown());
        Assert.False(flash.Enabled);
        form.Close();
        File.Delete(path);
    }

    [Fact]
    public void ExportForm_AutoFlashesOnPlug_SameAsTrans6WithItsMqdFile()
    {
        // With no board plugged, writing the .mqd file needs no device.
        SimulatedBoard.Current = null;
        var session = OnlineStreamTests.Session(Color.FromArgb(250, 5, 0));
        string mqd = Path.Combine(Path.GetTempPath(), $"seldafen-{Guid.NewGuid():N}.mqd");
        using (var form = new frmExport(session)) // "Xuất ra 1 file" của frmExport (việc của worker)
        {
            // The job type and the work method are private, so reflection drives "export to one
            // file" with the form's current options, synchronously on this thread.
            var jobType = typeof(frmExport).GetNestedType("ExportJob", BindingFlags.NonPublic)!;
            var job = Activator.CreateInstance(jobType, true)!;
            jobType.GetField("ToFile")!.SetValue(job, true);
            jobType.GetField("FilePath")!.SetValue(job, mqd);
            jobType.GetField("Options")!.SetValue(job, typeof(frmExport).GetMethod("CurrentOptions", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null));
            typeof(frmExport).GetMethod("DoExportWork", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [job, new DoWorkEventArgs(job)]);
        }

        var fromExport = new SimulatedBoard();
        using (var form = new frmExport(session))
        using (DeviceKit.Showing(form))
        {
            // frmExport báo kết quả (hay lỗi) bằng MessageBox: đóng nó để test không treo
            using var guard = new System.Windows.Forms.Timer { Interval = 500, Enabled = true };
            guard.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.Close();
            };
            ((CheckBox)form.Controls["chkAuto"]).Checked = true;
            // Ticking chkAuto before plugging lets the form's watcher notice the board and flash
            // without a click. Completion shows as progress at 100 with the flash button enabled
            // again.
            SimulatedBoard.Current = fromExport; // cắm mạch: watcher thấy → tự nạp
            var progress = form.Controls.OfType<DarkProgressBar>().Single();
            var flash = form.Controls["_btnFlash"];
            Assert.True(DeviceKit.Until(() => progress.Value == 100 && flash.Enabled, 25000));
            Assert.Equal("MQPL", System.Text.Encoding.ASCII.GetString(fromExport.Header, 0, 4));
            form.Close();
        }

        var fromFile = DeviceKit.Plug();
        frmTrans6.Flash(new SeldaFenUsbLink(), File.ReadAllBytes(mqd), null, default);
        File.Delete(mqd);
        // Both paths must leave identical chip contents and identical headers.
        Assert.True(fromExport.Spi.SequenceEqual(fromFile.Spi));
        Assert.Equal(fromExport.Header, fromFile.Header);
        Assert.Equal(new byte[] { 250, 5, 0 }, fromFile.Spi.Take(3)); // LED đầu: màu của clip Fill (RGB)
    }
}
