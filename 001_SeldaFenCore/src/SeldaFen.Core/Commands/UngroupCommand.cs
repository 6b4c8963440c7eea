/*
 * Dissolves the listed groups while leaving their pixels in place; Undo recreates them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    /// <summary>Tách nhóm LED: giải tán các nhóm đã chọn (pixel vẫn nguyên vẹn). Undo khôi phục nhóm.</summary>
    public sealed class UngroupCommand : ICommand
    {
        private readonly int[] _groupIds;
        /// <summary>
        /// Refilled on each Execute with the id, colour and pixel ids of each group actually
        /// removed. Ids that are not found are left out, so Undo recreates only those groups.
        /// </summary>
        private (int Id, Vector4 Color, int[] Pixels)[] _snapshots = System.Array.Empty<(int, Vector4, int[])>();

        public string Name => "Tách nhóm LED";

        public UngroupCommand(IEnumerable<int> groupIds)
        {
            _groupIds = groupIds.ToArray();
        }

        public void Execute(PixelMap map)
        {
            var snaps = new List<(int, Vector4, int[])>();
            foreach (int id in _groupIds)
            {
                LedGroup? g = map.GetGroup(id);
                if (g == null) continue;
                snaps.Add((g.Id, g.Color, g.PixelIds.ToArray()));
                map.RemoveGroup(id);
            }
            _snapshots = snaps.ToArray();
        }

        public void Undo(PixelMap map)
        {
            foreach (var (id, color, pixels) in _snapshots)
            {
                // The group is recreated with its old id and colour before its pixels are added
                // back.
                map.EnsureGroup(id, color);
                map.AddToGroup(id, pixels);
            }
        }
    }
}
