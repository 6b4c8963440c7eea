/*
 * Tests online USB streaming. A helper builds an editor session with one scene: its map is saved
 * to a temp file and its single Fill clip paints every LED one colour. One test starts
 * LedStreamController on the simulated board and checks the port config, one frame per playhead
 * change while paused, continuous frames while playing, and the Stopped event. Another test checks
 * Validate against the board's port and LED limits.
 */
using System.Drawing;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;
using SeldaFen.App.Services.Export;
using SeldaFen.App.Services.Usb;
using SeldaFen.Core.Models;
using SeldaFen.Core.Services;

namespace SeldaFen.Tests.Devices;

/// <summary>Chế độ Online qua USB: LedStreamController dựng frame của hoạt cảnh hiện tại và stream lên mạch mô phỏng.</summary>
[Collection("SimBoard")]
public class OnlineStreamTests
{
    /// <summary>Phiên có một hoạt cảnh: MAP 2 cổng (3 + 2 LED, RGB), clip Fill một màu dài 20 frame.</summary>
    internal static EditorSession Session(Color color)
    {
        var map = new PixelMap();
        foreach (int n in new[] { 3, 2 })
        {
            var port = map.CreatePort("P");
            port.ColorOrder = ColorOrder.Rgb;
            // Each port gets n pixels spaced 20 units apart, on a row set by the port id, so the
            // two ports never overlap.
            map.AssignToPort(port.Id, Enumerable.Range(0, n).Select(k => map.CreatePixel(new(k * 20, port.Id * 20)).Id).ToList());
        }
        string path = Path.Combine(Path.GetTempPath(), $"seldafen-online-{Guid.NewGuid():N}.mqmap");
        new JsonProjectService().Save(new MapProject(map), path);

        var clip = new EffectClip { Name = "Fill", Type = EffectType.MagicFx, FxKind = MagicFxKind.Fill, Start = 0, Length = 20 };
        // The colour parameter names the palette cell that the next line fills, so the rendered
        // colour is the one passed in.
        clip.FxParams["color"] = "C03";
        clip.PaletteFor("color").Set(0, 3, color);
        var layer = new EffectLayer { Name = "L1" };
        layer.Clips.Add(clip);
        var session = new EditorSession { IsPlaying = false };
        session.Scenes.Add(new Scene { Name = "S", MapName = "m", MapPath = path, Layers = [layer] });
        session.InitCurrentScene(0);
        return session;
    }

    [Fact]
    public void OnlineUsb_StreamsCurrentSceneFrames_StopsWithStreamStop()
    {
        var board = DeviceKit.Plug();
        var session = Session(Color.FromArgb(10, 200, 30));
        using var link = DeviceKit.Open();
        using var online = new LedStreamController(link);
        string? stopped = "";
        online.Stopped += e => stopped = e;

        online.Start(session, link.GetInfo());
        // Starting sends a stream config with one LED count per map port, in map order.
        Assert.Equal(new[] { 3, 2 }, board.StreamPorts);
        // tạm dừng: một frame mỗi lần playhead đổi
        Assert.True(DeviceKit.Until(() => board.Frames.Count >= 1, 5000));
        session.SetPlayhead(3);
        Assert.True(DeviceKit.Until(() => board.Frames.Count >= 2, 5000));
        // With RGB order, each of the 5 LEDs carries the bytes 10, 200, 30, so a frame is 15
        // bytes.
        var green = Enumerable.Repeat(new byte[] { 10, 200, 30 }, 5).SelectMany(x => x).ToArray();
        Assert.Equal(green, board.Frames[1]);
        // đang phát: stream liên tục theo nhịp frame
        session.IsPlaying = true;
        Assert.True(DeviceKit.Until(() => board.Frames.Count >= 6, 5000));

        online.Stop();
        Assert.False(online.IsStreaming);
        Assert.Null(board.StreamPorts);
        // stopped starts as an empty string, so only the Stopped event can make it null; null
        // means it stopped without an error.
        Assert.True(DeviceKit.Until(() => stopped == null, 3000), stopped); // báo dừng (qua UI) không lỗi
    }

    [Fact]
    public void Validate_PortsAndLedsWithinBoardLimits()
    {
        // Limits come from Ports = 3 and MaxLedPerPort = 1500, the two fields the with-expression
        // below clears.
        var info = new DeviceInfo(0x101, 0xCCCC, 0xAA55, 64, 3, 1500, "Mini");
        ExportScene Scene(params int[] leds)
        {
            var s = new ExportScene();
            foreach (int n in leds)
            {
                var p = new ExportPort { Id = s.Ports.Count + 1 };
                p.Positions.AddRange(Enumerable.Repeat(Vector2.Zero, n));
                s.Ports.Add(p);
            }
            return s;
        }
        // 1499 LEDs on one port passes and 1500 fails, so a port must stay below MaxLedPerPort;
        // four ports exceed the limit of 3.
        LedStreamController.Validate(Scene(1499, 1, 1), info);
        Assert.IsType<UsbLinkException>(DeviceKit.Fails(() => LedStreamController.Validate(Scene(1, 1, 1, 1), info)));
        Assert.IsType<UsbLinkException>(DeviceKit.Fails(() => LedStreamController.Validate(Scene(1500), info)));
        // With MaxLedPerPort also 0, neither the port count nor the LED count is checked.
        LedStreamController.Validate(Scene(1, 1, 1, 1, 1), info with { Ports = 0, MaxLedPerPort = 0 }); // 0 = không giới hạn cổng
    }
}
