/*
 * Listens on the announce port and keeps the devices heard, keyed by sender address, each with the
 * tick it was last seen. A receive loop adds or refreshes entries, and a WinForms timer drops
 * silent ones. Either one publishes a fresh list through Devices and DevicesChanged when the set
 * or a device's fields change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldaFen.App.Services.Net;

public sealed class WifiDeviceWatcher : IDisposable
{
    /// <summary>
    /// A sweep runs every 2.5 s, so a silent device disappears between 7 and 9.5 s after its last
    /// announcement.
    /// </summary>
    private const long TimeoutMs = 7000;
    private readonly object _lock = new();
    private readonly Dictionary<IPAddress, (WifiDevice Dev, long Seen)> _found = new();
    private readonly System.Windows.Forms.Timer _sweepTimer;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    public IReadOnlyList<WifiDevice> Devices { get; private set; } = Array.Empty<WifiDevice>();
    public event Action<IReadOnlyList<WifiDevice>>? DevicesChanged;

    public WifiDeviceWatcher()
    {
        _sweepTimer = new System.Windows.Forms.Timer { Interval = 2500 };
        _sweepTimer.Tick += (_, __) => Sweep();
    }

    public void Start()
    {
        // Returns when disposed or already started, so a repeated Start does not bind a second
        // socket.
        if (_disposed || _udp is not null) return;
        // If binding fails, the catch disposes the socket, leaves _udp null and stays silent, so a
        // later Start can retry.
        try
        {
            _udp = new UdpClient();
            // ReuseAddress lets other sockets share the announce port.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, SeldaFenDeviceDiscovery.AnnouncePort));
            _udp.EnableBroadcast = true;
            _cts = new CancellationTokenSource();
            _ = ReceiveLoop(_cts.Token);
            _sweepTimer.Start();
        }
        catch { try { _udp?.Dispose(); } catch { } _udp = null; }
    }

    public void Stop()
    {
        _sweepTimer.Stop();
        try { _cts?.Cancel(); } catch { }
        try { _udp?.Dispose(); } catch { }
        _udp = null;
        _cts = null;
    }

    private async Task ReceiveLoop(CancellationToken ct)
    {
        // The loop keeps its own reference to the socket, because Stop sets _udp to null.
        // Disposing the socket ends ReceiveAsync and exits the loop.
        UdpClient? u = _udp;
        if (u == null) return;
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await u.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { continue; }

            var dev = SeldaFenDeviceDiscovery.Parse(r.Buffer, r.RemoteEndPoint.Address);
            if (dev is null) continue;

            bool changed;
            lock (_lock)
            {
                // A repeat of an identical announcement only refreshes its timestamp and does not
                // publish.
                changed = !_found.TryGetValue(dev.Address, out var prev) || !prev.Dev.Equals(dev);
                _found[dev.Address] = (dev, Environment.TickCount64);
            }
            if (changed) Publish();
        }
    }

    private void Sweep()
    {
        long now = Environment.TickCount64;
        bool removed;
        lock (_lock)
        {
            removed = false;
            // Keys are copied into a list first, because the dictionary cannot be modified while
            // it is being enumerated.
            foreach (var k in _found.Where(kv => now - kv.Value.Seen > TimeoutMs).Select(kv => kv.Key).ToList())
            {
                _found.Remove(k);
                removed = true;
            }
        }
        if (removed) Publish();
    }

    private void Publish()
    {
        List<WifiDevice> list;
        // A new list is built each time, so lists already handed to listeners do not change
        // afterwards.
        lock (_lock) list = _found.Values.Select(v => v.Dev).ToList();
        Devices = list;
        DevicesChanged?.Invoke(list);
    }

    public void Dispose()
    {
        // Setting _disposed first makes any later Start return without binding.
        _disposed = true;
        Stop();
        _sweepTimer.Dispose();
    }
}
