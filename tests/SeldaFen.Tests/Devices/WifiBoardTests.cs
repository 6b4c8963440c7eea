/*
 * Tests the Wi-Fi board path against a Python board on loopback. The watcher must pick up its UDP
 * announce, and a WebSocket link then streams a config, two frames and a stop. The board's log
 * must show these in order and end with a normal close. A second test parses announce packets
 * directly.
 */
using System.Net;
using System.Text;
using SeldaFen.App.Services.Net;

namespace SeldaFen.Tests.Devices;

/// <summary>Mạch Wi-Fi (chương trình python thay thế trên loopback): tìm qua UDP, stream qua WebSocket.</summary>
[Collection("SimBoard")]
public class WifiBoardTests
{
    [Fact]
    public void Wifi_FoundByAnnounce_ThenConfigFramesBlank()
    {
        // A free TCP port per run tells this board's announce apart from any other device the
        // watcher hears.
        int port = DeviceKit.FreeTcpPort();
        using var watcher = new WifiDeviceWatcher();
        watcher.Start();
        using var board = new DeviceKit.Py("wifi-board/wifi_board.py", $"--name ESP-T --port {port} --ports 2 --units 5 --seconds 30");

        // SeldaFen khác đang chạy cũng nghe UDP 3233 thì có thể nhận mất gói báo danh
        Assert.True(DeviceKit.Until(() => watcher.Devices.Any(d => d.Port == port), 10000), "không thấy báo danh: " + board.Output);
        var dev = watcher.Devices.First(d => d.Port == port);
        Assert.Equal(("ESP-T", "127.0.0.1", 2, 5), (dev.Name, dev.Host, dev.Ports, dev.Units));

        using (var link = new SeldaFenWebSocketLink(dev.Name, dev.Ports, dev.Units))
        {
            link.Open(dev.Host, dev.Port);
            // The link reports the port count and units it was built with as Ports and
            // MaxLedPerPort, and the board name as Name.
            Assert.Equal((2, 5, "ESP-T"), (link.GetInfo().Ports, link.GetInfo().MaxLedPerPort, link.GetInfo().Name));
            link.SendStreamConfig(new[] { 3, 5 });
            var frame = Enumerable.Range(1, 24).Select(i => (byte)i).ToArray(); // 3 + 5 LED
            link.StreamFrame(0, frame);
            link.StreamFrame(1, frame);
            link.SendStreamStop();
        }
        Assert.True(board.WaitFor("CLOSE", 5000), board.Output);

        string o = board.Output;
        // The log positions are compared below, so config must come before the second frame and
        // the blank after it.
        int config = o.IndexOf("CONFIG 6 B ports=2 maxLedsPerPort=5");
        // mỗi port chiếm 5 LED: port 1 có 3 LED + 2 LED đệm 0 → 8 LED sáng
        int frame2 = o.IndexOf("FRAME #2 31 B (expected 31) lit=8 first=010203");
        int blank = o.IndexOf("BLANK 1 B");
        Assert.True(config >= 0 && frame2 > config && blank > frame2, o);
        Assert.True(o.Contains("CLOSE code=1000 reason='bye'"), o);
    }

    [Fact]
    public void Announce_ParsedWithDefaults()
    {
        var ip = IPAddress.Parse("127.0.0.9");
        // A leading space and a trailing CR, LF and NUL are tolerated; the fields after MQLED are
        // name, port, port count and units.
        var d = SeldaFenDeviceDiscovery.Parse(Encoding.ASCII.GetBytes(" MQLED|Stage-1|4000|4|600\r\n\0"), ip)!;
        Assert.Equal(("Stage-1", 4000, 4, 600, ip), (d.Name, d.Port, d.Ports, d.Units, d.Address));
        // An empty name, a non-numeric port, zero ports and missing units fall back to ESP32,
        // 3232, 8 and 1024.
        var def = SeldaFenDeviceDiscovery.Parse(Encoding.ASCII.GetBytes("MQLED||x|0"), ip)!;
        Assert.Equal(("ESP32", 3232, 8, 1024), (def.Name, def.Port, def.Ports, def.Units));
        // A packet that does not start with MQLED yields null.
        Assert.Null(SeldaFenDeviceDiscovery.Parse(Encoding.ASCII.GetBytes("HELLO|a|1"), ip));
    }
}
