/*
 * Fill wiring orders; the Horizontal and Vertical names alias the Rows and Columns values.
 */
using System.Numerics;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.Core.Services
{
    public enum FillWiring { SnakeRows, SnakeColumns, RasterRows, RasterColumns,
        SnakeHorizontal = SnakeRows, SnakeVertical = SnakeColumns, RasterHorizontal = RasterRows, RasterVertical = RasterColumns }
}
