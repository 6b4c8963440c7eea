/*
 * Streams LED frames to a Wi-Fi device over a WebSocket, as binary messages whose first byte is
 * the message type. SendStreamConfig must run before StreamFrame, because it stores the per-port
 * pixel counts and the longest count, which together fix the frame layout. All messages go through
 * Send, which serialises writes and wraps any failure in UsbLinkException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using SeldaFen.App.Services.Usb;

namespace SeldaFen.App.Services.Net;

public sealed class SeldaFenWebSocketLink : ILedTransport
{
    public const byte MsgConfig = 1;
    public const byte MsgFrame = 2;
    public const byte MsgBlank = 3;

    public const int DefaultPort = 3232;

    private ClientWebSocket? _ws;
    private readonly object _sendLock = new();
    private byte[]? _frameBuf;
    private int[] _layout = Array.Empty<int>();
    private readonly string _name;
    private readonly int _ports;
    private readonly int _maxLedPerPort;
    private int _dataLen;

    public SeldaFenWebSocketLink(string name = "ESP32", int ports = 8, int maxLedPerPort = 1024)
    {
        _name = string.IsNullOrWhiteSpace(name) ? "ESP32" : name;
        _ports = ports > 0 ? ports : 8;
        _maxLedPerPort = maxLedPerPort > 0 ? maxLedPerPort : 1024;
    }

    public bool IsOpen => _ws is { State: WebSocketState.Open };

    public void Open(string host, int port = DefaultPort, int timeoutMs = 4000)
    {
        // Closes any previous socket first, so reopening does not leave an earlier connection
        // behind.
        Close();
        try
        {
            var ws = _ws = new ClientWebSocket(); // gán ngay: kết nối lỗi thì Close() trong catch giải phóng nó
            var uri = new Uri($"ws://{host}:{port}/");
            using var cts = new CancellationTokenSource(timeoutMs);
            ws.ConnectAsync(uri, cts.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Close();
            throw new UsbLinkException(
                $"Không kết nối được tới thiết bị Wi-Fi {host}:{port}.\n" +
                $"Kiểm tra thiết bị đã lên mạng cùng Wi-Fi với máy tính.\n({ex.Message})", ex);
        }
    }

    // ---- Transport ----

    public DeviceInfo GetInfo(int timeoutMs = 2000)
        => new(256, 0, 0, 0, _ports, _maxLedPerPort, _name, 0, 0, 0, 0, "", 0, true, false, false);

    public void SendStreamConfig(IReadOnlyList<int> pixelCounts, int timeoutMs = 2000)
    {
        _layout = pixelCounts.ToArray();
        _dataLen = 0;
        // _dataLen is the largest per-port count, and every port is padded to it. For example,
        // counts [100, 300] give a _dataLen of 300.
        foreach (var c in _layout) if (c > _dataLen) _dataLen = c;
        _frameBuf = null;

        var p = new byte[6];
        p[0] = MsgConfig;
        // Byte 1 holds the port count, and bytes 2–3 hold _dataLen low byte first, so 300 becomes
        // 0x2C, 0x01.
        p[1] = (byte)_layout.Length;
        p[2] = (byte)(_dataLen & 0xFF);
        p[3] = (byte)((_dataLen >> 8) & 0xFF);
        p[4] = 0; p[5] = 0;
        Send(p, p.Length, timeoutMs);
    }

    public void StreamFrame(ushort seq, byte[] frame, int timeoutMs = 2000)
    {
        int ports = _layout.Length;
        // Each port gets a fixed slot of _dataLen RGB triples. With counts [100, 300], stride is
        // 900, the payload is 1800 bytes, and port 1 starts at offset 901.
        int stride = _dataLen * 3;
        int payloadLen = ports * stride;

        byte[]? buf = _frameBuf;
        // The buffer is reused across frames and reallocated only when the payload size changes.
        if (buf is null || buf.Length != 1 + payloadLen) buf = _frameBuf = new byte[1 + payloadLen];
        buf[0] = MsgFrame;
        // Zero-filling blanks the padding after shorter ports, so pixels from the previous frame
        // do not remain.
        Array.Clear(buf, 1, payloadLen);

        int src = 0;
        for (int port = 0; port < ports; port++)
        {
            int n = _layout[port] * 3;
            // The input frame is packed port after port with no padding. So src advances by each
            // port's full count, while each copy is capped at the slot size.
            if (n > 0) Array.Copy(frame, src, buf, 1 + port * stride, Math.Min(n, stride));
            src += n;
        }
        Send(buf, 1 + payloadLen, timeoutMs);
    }

    public void SendStreamStop(int timeoutMs = 2000)
    {
        // Returns when the link is closed and swallows send errors, so stopping never throws.
        if (!IsOpen) return;
        try { Send(new[] { MsgBlank }, 1, timeoutMs); }
        catch { }
    }

    private void Send(byte[] data, int len, int timeoutMs)
    {
        var ws = _ws ?? throw new UsbLinkException("Link Wi-Fi chưa mở.");
        // The lock keeps callers from sending concurrently on the same socket.
        lock (_sendLock)
        {
            try
            {
                using var cts = new CancellationTokenSource(timeoutMs);
                ws.SendAsync(new ArraySegment<byte>(data, 0, len), WebSocketMessageType.Binary,
                    true, cts.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new UsbLinkException("Gửi dữ liệu Wi-Fi lỗi: " + ex.Message, ex);
            }
        }
    }

    public void Close()
    {
        // Clearing _ws first makes IsOpen false and lets a repeated Close return at once. The
        // close handshake gets 500 ms, its errors are ignored, and the socket is disposed in every
        // case.
        var ws = _ws; _ws = null;
        if (ws is null) return;
        try
        {
            if (ws.State == WebSocketState.Open)
            {
                using var cts = new CancellationTokenSource(500);
                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token)
                  .GetAwaiter().GetResult();
            }
        }
        catch { }
        finally { ws.Dispose(); }
    }

    public void Dispose() => Close();
}
