/*
 * Alignment choices: four edges, two centre lines and two distributions.
 */
using System.Numerics;
using SeldaFen.Core.Models;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.Core.Commands
{
    public enum AlignMode { Top, Bottom, Left, Right, CenterH, CenterV, DistributeH, DistributeV }
}
