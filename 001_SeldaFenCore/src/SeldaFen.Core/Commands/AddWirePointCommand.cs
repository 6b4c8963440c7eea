using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands;

/// <summary>Một nhấp của AddPointTool: thêm một pixel vào cuối port đang kéo dây, hoặc mở port mới.</summary>
public sealed class AddWirePointCommand : ICommand
{
    private readonly AddPixelsCommand _add;
    private readonly int _activePortId;

    public string Name => _add.Name;

    /// <summary>Port đã nhận pixel: port mới mở, hoặc port đang kéo dây.</summary>
    public int ResultPortId => _add.CreatedPortId != -1 ? _add.CreatedPortId : _activePortId;

    public AddWirePointCommand(Vector2 world, int activePortId, string newPortName)
    {
        _activePortId = activePortId;
        _add = new AddPixelsCommand(new[] { world }, newPortName, "Add Point", activePortId);
    }

    public void Execute(PixelMap map) => _add.Execute(map);
    public void Undo(PixelMap map) => _add.Undo(map);
}
