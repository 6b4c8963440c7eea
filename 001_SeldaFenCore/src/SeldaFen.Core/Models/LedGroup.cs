using System.Numerics;

namespace SeldaFen.Core.Models;

/// <summary>
/// A named, colour-coded selection of pixels — purely visual, used to make it
/// obvious which pixels are lit when testing. Lasso-select pixels, pick a colour,
/// and that set renders like a lit segment. Independent of ports.
/// </summary>
public sealed class LedGroup
{
    public int Id { get; init; }
    public Vector4 Color { get; set; } = new(1f, 1f, 1f, 1f); // RGBA 0..1
    /// <summary>
    /// Stores pixel ids, not Pixel objects. PixelCount counts entries, so a repeated id is counted
    /// twice.
    /// </summary>
    public List<int> PixelIds { get; } = new();
    public int PixelCount => PixelIds.Count;
}
