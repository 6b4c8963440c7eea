/*
 * Deletes a port, renumbers the rest, and on undo rebuilds it with its old id, number, name, LED
 * type, colour order and pixel order. Execute snapshots the port, copies of its pixels and every
 * port's number before removal. Undo re-adds the port, writes those numbers back to reverse the
 * renumbering, re-adds the pixels, then assigns them in old index order.
 */
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands;

public sealed class DeletePortCommand : ICommand
{
    public string Name => "Delete Port";

    private readonly int _portId;
    private int _number;
    private string _name = "";
    private LedTypes _ledType;
    private ColorOrder _colorOrder;
    private readonly List<Pixel> _pixels = new();
    private bool _captured;
    private Dictionary<int, int> _numbers = new();   // số của mọi port trước khi đánh số lại

    public DeletePortCommand(int portId) => _portId = portId;

    public void Execute(PixelMap map)
    {
        var port = map.GetPort(_portId);
        if (port is null) return;

        _number = port.Number;
        _name = port.Name;
        _ledType = port.LedType;
        _colorOrder = port.ColorOrder;
        _pixels.Clear();
        foreach (var id in port.PixelIds)
        {
            var pixel = map.GetPixel(id);
            if (pixel is not null)
                _pixels.Add(new Pixel { Id = pixel.Id, X = pixel.X, Y = pixel.Y, PortId = pixel.PortId, Index = pixel.Index });
        }
        _captured = true;
        _numbers = map.Ports.ToDictionary(p => p.Id, p => p.Number);
        map.RemovePort(_portId, renumber: true);
    }

    public void Undo(PixelMap map)
    {
        // Nothing is restored when Execute found no port.
        if (!_captured) return;
        var port = new Port { Id = _portId, Number = _number, Name = _name, LedType = _ledType, ColorOrder = _colorOrder };
        map.AddExistingPort(port);
        foreach (var other in map.Ports)
            if (_numbers.TryGetValue(other.Id, out var number)) other.Number = number;
        foreach (var pixel in _pixels)
            map.AddExistingPixel(new Pixel { Id = pixel.Id, X = pixel.X, Y = pixel.Y });
        map.AssignToPort(_portId, _pixels.OrderBy(p => p.Index).Select(p => p.Id));
    }
}
