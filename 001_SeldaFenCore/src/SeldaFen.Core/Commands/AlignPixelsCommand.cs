/*
 * Moves a set of pixels on a PixelMap so they share one edge or centre line, or spreads them
 * evenly along one axis, and can put them back. Execute records the id and prior position of each
 * pixel it moves in two parallel arrays, and Undo reads those arrays to restore the positions.
 * Undo therefore has an effect only after an Execute that moved something.
 */
using SeldaFen.Core.Models;
using System.Numerics;

namespace SeldaFen.Core.Commands;

public sealed class AlignPixelsCommand : ICommand
{
    public string Name => "Align";

    private readonly int[] _ids;
    private readonly AlignMode _mode;
    /// <summary>
    /// _moved and _before are parallel, so entry i of each belongs to the same pixel; both stay
    /// empty until Execute reaches the snapshot step.
    /// </summary>
    private int[] _moved = Array.Empty<int>();
    private Vector2[] _before = Array.Empty<Vector2>();

    public AlignPixelsCommand(IEnumerable<int> ids, AlignMode mode)
    {
        _ids = ids.ToArray();
        _mode = mode;
    }

    public void Execute(PixelMap map)
    {
        var pixels = new List<Pixel>();
        foreach (var id in _ids)
        {
            var pixel = map.GetPixel(id);
            if (pixel is not null) pixels.Add(pixel);
        }

        // Ids missing from the map are dropped, and with fewer than two pixels left nothing moves
        // and any earlier snapshot is kept.
        if (pixels.Count < 2) return;

        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        foreach (var p in pixels)
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }

        // This is the midpoint of the bounding box, not the mean, so x values 0, 1 and 10 give cx
        // = 5.
        var cx = (minX + maxX) * 0.5f;
        var cy = (minY + maxY) * 0.5f;

        _moved = pixels.Select(p => p.Id).ToArray();
        _before = pixels.Select(p => new Vector2(p.X, p.Y)).ToArray();

        switch (_mode)
        {
            case AlignMode.DistributeH:
            case AlignMode.DistributeV:
                {
                    var horiz = _mode == AlignMode.DistributeH;
                    var sorted = pixels.OrderBy(p => horiz ? p.X : p.Y).ToList();
                    var n = sorted.Count;
                    var first = horiz ? sorted[0].X : sorted[0].Y;
                    var last = horiz ? sorted[n - 1].X : sorted[n - 1].Y;
                    for (int i = 0; i < n; i++)
                    {
                        // Values are spaced evenly between the lowest and highest, which stay
                        // where they are, and n is at least 2 so there is no divide by zero; x at
                        // 0, 2 and 10 becomes 0, 5 and 10.
                        var v = first + (last - first) * i / (n - 1);
                        if (horiz) sorted[i].X = v; else sorted[i].Y = v;
                    }
                    break;
                }
            default:
                foreach (var p in pixels)
                {
                    switch (_mode)
                    {
                        case AlignMode.Top: p.Y = maxY; break;
                        case AlignMode.Bottom: p.Y = minY; break;
                        case AlignMode.CenterH: p.Y = cy; break;
                        case AlignMode.Left: p.X = minX; break;
                        case AlignMode.Right: p.X = maxX; break;
                        case AlignMode.CenterV: p.X = cx; break;
                    }
                }
                break;
        }
    }

    public void Undo(PixelMap map)
    {
        for (var i = 0; i < _moved.Length; i++)
        {
            var pixel = map.GetPixel(_moved[i]);
            if (pixel is not null)
            {
                pixel.X = _before[i].X;
                pixel.Y = _before[i].Y;
            }
        }
    }
}
