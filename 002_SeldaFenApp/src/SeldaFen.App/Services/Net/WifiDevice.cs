/*
 * Immutable description of one announced device. Its value equality lets the watcher notice when
 * an announcement has changed.
 */
using System.Net;

namespace SeldaFen.App.Services.Net;

public sealed record WifiDevice(string Name, IPAddress Address, int Port, int Ports, int Units)
{
    public string Host => Address.ToString();
    public string Display => $"{Name} ({Host})";
}
