using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands;

/// <summary>Thêm nhiều dãy pixel cùng lúc, mỗi dãy một port mới (mỗi tia của RadialBurstTool).</summary>
public sealed class AddPortsCommand : ICommand
{
    private readonly AddPixelsCommand[] _streams;

    public string Name { get; }

    public AddPortsCommand(IReadOnlyList<IReadOnlyList<Vector2>> streams, string label)
    {
        Name = label;
        _streams = streams.Select(s => new AddPixelsCommand(s, null, label)).ToArray();
    }

    public void Execute(PixelMap map)
    {
        foreach (var s in _streams) s.Execute(map);
    }

    public void Undo(PixelMap map)
    {
        for (int i = _streams.Length - 1; i >= 0; i--) _streams[i].Undo(map);
    }
}
