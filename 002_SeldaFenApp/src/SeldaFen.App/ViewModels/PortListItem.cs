/*
 * A read-only row for a port list, built from a Port through From, that also gives its LED type as
 * display text.
 */
namespace SeldaFen.App.ViewModels;

using SeldaFen.Core.Models;

/// <summary>
/// Immutable list row describing one port.
/// </summary>
public sealed record PortListItem(
    int PortId,
    int PortNumber,
    string Name,
    int PixelCount,
    LedTypes LedType)
{
    public string LedTypeDisplay => LedTypeNames.Display(LedType);

    public static PortListItem From(Port port)
        => new(port.Id, port.Number, port.Name, port.PixelCount, port.LedType);
}
