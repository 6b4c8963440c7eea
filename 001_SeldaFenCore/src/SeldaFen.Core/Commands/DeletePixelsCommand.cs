/*
 * Removes the given pixels and can restore them with their position, port, index and group.
 * Execute copies each pixel it finds and the colour of each group involved, then removes only the
 * ids it found. Undo re-adds the copies and rebuilds group membership.
 */
using SeldaFen.Core.Models;
using System.Numerics;

namespace SeldaFen.Core.Commands;

public sealed class DeletePixelsCommand : ICommand
{
    public string Name => "Delete";

    private readonly int[] _ids;
    private readonly List<Pixel> _removed = new();
    private readonly Dictionary<int, Vector4> _groupColors = new();

    public DeletePixelsCommand(IEnumerable<int> ids)
    {
        // Duplicate ids are collapsed so each pixel is captured only once.
        _ids = ids.Distinct().ToArray();
    }

    public void Execute(PixelMap map)
    {
        // Both are cleared on every run, so a redo captures fresh state instead of adding to the
        // last capture.
        _removed.Clear();
        _groupColors.Clear();
        var existing = new List<int>(_ids.Length);
        foreach (var id in _ids)
        {
            var pixel = map.GetPixel(id);
            if (pixel is null) continue;
            _removed.Add(new Pixel { Id = pixel.Id, X = pixel.X, Y = pixel.Y, PortId = pixel.PortId, Index = pixel.Index, GroupId = pixel.GroupId });
            if (pixel.HasGroup && !_groupColors.ContainsKey(pixel.GroupId))
            {
                var group = map.GetGroup(pixel.GroupId);
                if (group is not null) _groupColors[pixel.GroupId] = group.Color;
            }
            existing.Add(id);
        }
        map.RemovePixels(existing);
    }

    public void Undo(PixelMap map)
    {
        // theo thứ tự Index tăng dần, mỗi pixel chèn lại đúng chỗ cũ trong port của nó
        foreach (var pixel in _removed.OrderBy(p => p.Index))
        {
            map.AddExistingPixel(new Pixel { Id = pixel.Id, X = pixel.X, Y = pixel.Y, PortId = pixel.PortId, Index = pixel.Index });
        }

        foreach (var group in _removed.Where(p => p.HasGroup).GroupBy(p => p.GroupId))
        {
            // A group whose colour was not captured is recreated white, with all channels set to
            // 1.
            var color = _groupColors.TryGetValue(group.Key, out var c) ? c : new Vector4(1f, 1f, 1f, 1f);
            map.EnsureGroup(group.Key, color);
            map.AddToGroup(group.Key, group.Select(p => p.Id));
        }
    }
}
