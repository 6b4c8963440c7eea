using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands;

/// <summary>
/// Thêm một dãy pixel theo thứ tự: nối vào cuối port <c>targetPortId</c> nếu port đó còn,
/// không thì thành một port mới. Redo dựng lại đúng các id cũ.
/// </summary>
public sealed class AddPixelsCommand : ICommand
{
    private readonly Vector2[] _positions;
    private readonly string? _newPortName;
    private readonly int _targetPortId;
    private int[]? _pixelIds;
    private Port? _created;   // bản ghi port mới (id, số, tên) để redo

    public string Name { get; }

    /// <summary>Port mới tạo ra, hoặc -1 khi các pixel được nối vào port có sẵn.</summary>
    public int CreatedPortId => _created?.Id ?? -1;

    public IReadOnlyList<int>? CreatedPixelIds => _pixelIds;

    public AddPixelsCommand(IReadOnlyList<Vector2> positions, string? newPortName, string label, int targetPortId = -1)
    {
        _positions = positions.ToArray();
        _newPortName = newPortName;
        Name = label;
        _targetPortId = targetPortId;
    }

    public void Execute(PixelMap map)
    {
        bool first = _pixelIds == null;
        if (first)
        {
            _pixelIds = _positions.Select(p => map.CreatePixel(p).Id).ToArray();
            if (map.GetPort(_targetPortId) == null)
            {
                var port = map.CreatePort(_newPortName ?? "");
                if (_newPortName == null) port.Name = $"Port {port.Id}";
                _created = new Port { Id = port.Id, Number = port.Number, Name = port.Name };
            }
        }
        else
        {
            for (int i = 0; i < _positions.Length; i++)
                map.AddExistingPixel(new Pixel { Id = _pixelIds![i], X = _positions[i].X, Y = _positions[i].Y });
            if (_created != null)
                map.AddExistingPort(new Port { Id = _created.Id, Number = _created.Number, Name = _created.Name });
        }
        map.AssignToPort(_created?.Id ?? _targetPortId, _pixelIds!);
    }

    public void Undo(PixelMap map)
    {
        if (_pixelIds == null) return;
        if (_created != null) map.RemovePort(_created.Id);
        map.RemovePixels(_pixelIds);
    }
}
