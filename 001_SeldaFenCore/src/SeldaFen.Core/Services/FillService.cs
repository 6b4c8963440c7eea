using System.Numerics;
using SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.Core.Services
{
    public enum FillWiring { SnakeRows, SnakeColumns, RasterRows, RasterColumns }
}
