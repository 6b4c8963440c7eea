using System.Numerics;

namespace SeldaFen.Core.Models;

/// <summary>An individual physical light element at a position in the pixel map.</summary>
public sealed class Pixel
{
    /// <summary>Sentinel meaning "not assigned to any port".</summary>
    public const int Unassigned = -1;

    /// <summary>
    /// Set once at creation. Ports and groups refer to pixels by this id, so it must stay stable
    /// across save and load.
    /// </summary>
    public int Id { get; init; }
    public float X { get; set; }
    public float Y { get; set; }

    /// <summary>The <see cref="Port"/> this pixel is wired to, or <see cref="Unassigned"/>.</summary>
    public int PortId { get; set; } = Unassigned;

    /// <summary>Order within its port's stream (1-based once import assigns it).</summary>
    public int Index { get; set; }

    /// <summary>The <see cref="LedGroup"/> this pixel belongs to (colour-coded
    /// selection), or <see cref="Unassigned"/>. Independent of any port.</summary>
    public int GroupId { get; set; } = Unassigned;

    /// <summary>
    /// UI-only state. The project file does not store it, so a loaded map starts with nothing
    /// selected.
    /// </summary>
    public bool IsSelected { get; set; }

    public bool HasPort => PortId != Unassigned;
    public bool HasGroup => GroupId != Unassigned;

    /// <summary>
    /// Built fresh on each get. Changing the returned vector does not move the pixel; assign
    /// Position instead.
    /// </summary>
    public Vector2 Position
    {
        get => new(X, Y);
        set { X = value.X; Y = value.Y; }
    }
}
