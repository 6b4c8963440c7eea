/*
 * Creates a port and assigns the given pixels to it in the given order; Undo removes the port and
 * returns each pixel to its former port at its former index. The id and number from the first
 * Execute are kept, so a redo recreates the same port through AddExistingPort.
 */
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands;

public sealed class CreatePortCommand : ICommand
{
    public string Name => "Create Port";

    public int PortId => _portId;

    private readonly string _name;
    private readonly int[] _pixelIds;
    private int _portId = -1;
    private int _number;
    /// <summary>
    /// Holds each pixel's port and index from before Execute; pixels that were unassigned are
    /// skipped on undo.
    /// </summary>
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
            _number = port.Number;
        }
        else
        {
            map.AddExistingPort(new Port { Id = _portId, Number = _number, Name = _name });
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
            .Where(t => t.Prev.OldPort != Pixel.Unassigned)
            .GroupBy(t => t.Prev.OldPort))
        {
            // chèn lại đúng Index cũ giữa các LED còn ở port đó (AssignToPort chỉ nối vào cuối)
            var ids = map.GetPort(group.Key)?.PixelIds.ToList() ?? new List<int>();
            // Inserting in rising old-index order keeps earlier inserts in place, and Math.Min
            // caps an index past the end, so old index 7 in a list of 3 goes to position 3.
            foreach (var t in group.OrderBy(t => t.Prev.OldIndex)) ids.Insert(Math.Min(t.Prev.OldIndex, ids.Count), t.Id);
            map.AssignToPort(group.Key, ids);
        }
    }
}
