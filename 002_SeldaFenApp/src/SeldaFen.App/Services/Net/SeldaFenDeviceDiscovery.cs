/*
 * Turns one UDP announcement datagram into a WifiDevice. The text must begin with the Magic
 * prefix, or null is returned. The pipe-separated fields after it give the name, WebSocket port,
 * port count and units per port.
 */
using System;
using System.Net;
using System.Text;

namespace SeldaFen.App.Services.Net;

public static class SeldaFenDeviceDiscovery
{
    public const int AnnouncePort = 3233;
    private const string Magic = "MQLED";

    public static WifiDevice? Parse(byte[] buf, IPAddress from)
    {
        string s;
        try { s = Encoding.ASCII.GetString(buf).Trim('\0', '\r', '\n', ' '); }
        catch { return null; }
        if (!s.StartsWith(Magic, StringComparison.Ordinal)) return null;
        var p = s.Split('|');
        string name = p.Length > 1 && p[1].Length > 0 ? p[1] : "ESP32";
        // Each field falls back to its default when it is missing, unparsable or not positive. For
        // example, "MQLED|Desk|0" keeps the name Desk, but because port 0 is rejected, DefaultPort
        // 3232 is used.
        int port = p.Length > 2 && int.TryParse(p[2], out var pt) && pt > 0 ? pt : SeldaFenWebSocketLink.DefaultPort;
        int ports = p.Length > 3 && int.TryParse(p[3], out var pc) && pc > 0 ? pc : 8;
        int units = p.Length > 4 && int.TryParse(p[4], out var un) && un > 0 ? un : 1024;
        return new WifiDevice(name, from, port, ports, units);
    }
}
