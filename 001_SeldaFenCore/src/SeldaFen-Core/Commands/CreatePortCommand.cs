using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands;

public sealed class CreatePortCommand : ICommand
{
    public string Name => "Create Port";

    public int PortId => _portId;

    private readonly string _name;
    private readonly int[] _pixelIds;
    private int _portId = -1;
    private (int OldPort, int OldIndex)[]? _previous;

    public CreatePortCommand(string name, IEnumerable<int> orderedPixelIds)
    {
        _name = name;
        _pixelIds = orderedPixelIds.ToArray();
    }

    public void Execute(PixelMap map)
    {
        _previous = _pixelIds
            .Select(map.GetPixel)
            .Where(p => p is not null)
            .Select(p => (p!.PortId, p.Index))
            .ToArray();

        if (_portId == -1)
        {
            var port = map.CreatePort(_name);
            _portId = port.Id;
        }
        else
        {
            map.AddExistingPort(new Port { Id = _portId, Number = _portId, Name = _name });
        }

        map.AssignToPort(_portId, _pixelIds);
    }

    public void Undo(PixelMap map)
    {
        if (_portId == -1) return;
        map.RemovePort(_portId, renumber: false);

        if (_previous is null) return;

        foreach (var group in _pixelIds
            .Zip(_previous, (id, prev) => new { Id = id, Prev = prev })
            .Where(t => t.Prev.OldPort != -1)
            .GroupBy(t => t.Prev.OldPort))
        {
            map.AssignToPort(group.Key, group.OrderBy(t => t.Prev.OldIndex).Select(t => t.Id));
        }
    }
}
