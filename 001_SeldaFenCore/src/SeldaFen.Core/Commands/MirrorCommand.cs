using System.Numerics;
using SeldaFen.Core.Models;
using SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.Core.Commands
{
}
