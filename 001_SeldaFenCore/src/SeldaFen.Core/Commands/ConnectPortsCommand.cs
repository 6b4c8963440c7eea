/*
 * Merges source ports into a target port by appending each source's pixels to the target and
 * removing the source without renumbering the rest. The first Execute snapshots each source's
 * settings and pixel order, and later Executes reuse that snapshot, so a redo repeats the same
 * merge.
 */
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands;

public sealed class ConnectPortsCommand : ICommand
{
    public string Name => "Connect Ports";

    private readonly int _targetPortId;
    private readonly int[] _sourcePortIds;
    private SourceState[]? _captured;

    public ConnectPortsCommand(int targetPortId, params int[] sourcePortIds)
    {
        _targetPortId = targetPortId;
        _sourcePortIds = sourcePortIds;
    }

    public void Execute(PixelMap map)
    {
        if (map.GetPort(_targetPortId) is null) return;

        if (_captured is null)
        {
            var list = new List<SourceState>(_sourcePortIds.Length);
            foreach (var sid in _sourcePortIds)
            {
                // A source that equals the target or is missing from the map stays out of the
                // snapshot, so it is never removed or restored.
                if (sid == _targetPortId) continue;
                var port = map.GetPort(sid);
                if (port is null) continue;
                list.Add(new SourceState(sid, port.Number, port.Name, port.LedType, port.ColorOrder, port.PixelIds.ToArray()));
            }
            _captured = list.ToArray();
        }

        foreach (var s in _captured)
        {
            if (map.GetPort(s.PortId) is null) continue;
            map.AssignToPort(_targetPortId, s.PixelIds);
            map.RemovePort(s.PortId, renumber: false);
        }
    }

    public void Undo(PixelMap map)
    {
        if (_captured is null) return;
        // Ports are restored in reverse merge order, each with its old id and number, and then get
        // their pixels back.
        for (var i = _captured.Length - 1; i >= 0; i--)
        {
            var s = _captured[i];
            map.AddExistingPort(new Port { Id = s.PortId, Number = s.Number, Name = s.Name, LedType = s.Led, ColorOrder = s.Color });
            map.AssignToPort(s.PortId, s.PixelIds);
        }
    }

    private readonly record struct SourceState(int PortId, int Number, string Name, LedTypes Led, ColorOrder Color, int[] PixelIds);
}
