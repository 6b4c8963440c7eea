/*
 * Defines the six orders a port can use for its red, green and blue channels, with upper-case
 * aliases that share each value, a readable label for each order and a fixed list of the six
 * distinct values.
 */
namespace SeldaFen.Core.Models;

public enum ColorOrder { Rgb, Rbg, Grb, Gbr, Brg, Bgr,
    RGB = Rgb, RBG = Rbg, GRB = Grb, GBR = Gbr, BRG = Brg, BGR = Bgr }

/// <summary>How a port wires the R/G/B channels into a pixel's data bytes.</summary>
public static class ColorOrders
{
    /// <summary>
    /// Any value outside the six defined ones, such as a cast integer, falls back to its ToString
    /// text.
    /// </summary>
    public static string Display(this ColorOrder order) => order switch
    {
        ColorOrder.Rgb => "Red - Green - Blue",
        ColorOrder.Rbg => "Red - Blue - Green",
        ColorOrder.Grb => "Green - Red - Blue",
        ColorOrder.Gbr => "Green - Blue - Red",
        ColorOrder.Brg => "Blue - Red - Green",
        ColorOrder.Bgr => "Blue - Green - Red",
        _ => order.ToString(),
    };

    /// <summary>
    /// Lists each order once, since the upper-case aliases are the same values and would only
    /// repeat entries.
    /// </summary>
    public static IReadOnlyList<ColorOrder> All { get; } = new[]
    {
        ColorOrder.Rgb, ColorOrder.Rbg, ColorOrder.Grb, ColorOrder.Gbr, ColorOrder.Brg, ColorOrder.Bgr,
    };
}
