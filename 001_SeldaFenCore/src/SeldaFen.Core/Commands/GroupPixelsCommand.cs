/*
 * Puts a set of pixels into one coloured group. Undo removes that group and puts every pixel that
 * had a group before back into its earlier group id and colour.
 */
using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    public sealed class GroupPixelsCommand : ICommand
    {
        private readonly int[] _ids;
        private readonly Vector4 _color;
        private int _groupId = -1;
        /// <summary>
        /// Rebuilt on each Execute with one entry per pixel that exists: its group id and that
        /// group's colour at that moment. Ids with no pixel are left out.
        /// </summary>
        private (int PixelId, int PrevGroupId, Vector4 PrevColor)[] _prev = Array.Empty<(int, int, Vector4)>();
        public string Name => "Nhóm LED";
        public int GroupId => _groupId;

        public GroupPixelsCommand(IEnumerable<int> ids, Vector4 color)
        {
            _ids = ids.ToArray();
            _color = color;
        }

        public void Execute(PixelMap map)
        {
            _prev = _ids
                .Select(id => map.GetPixel(id))
                .Where(p => p != null)
                .Select(p =>
                {
                    int prevGroup = p!.GroupId;
                    // Holds the default colour when the pixel had no group or its group is not
                    // found in the map.
                    Vector4 prevColor = prevGroup != Pixel.Unassigned
                        ? (map.GetGroup(prevGroup)?.Color ?? default)
                        : default;
                    return (PixelId: p.Id, PrevGroupId: prevGroup, PrevColor: prevColor);
                })
                .ToArray();

            // The first run creates the group and keeps its id. A redo recreates the group under
            // that same id through EnsureGroup, so GroupId stays the same across undo and redo.
            if (_groupId == -1)
            {
                _groupId = map.CreateGroup(_color).Id;
            }
            else
            {
                map.EnsureGroup(_groupId, _color);
            }

            map.AddToGroup(_groupId, _ids);
        }

        public void Undo(PixelMap map)
        {
            // Undo before any Execute does nothing.
            if (_groupId == -1)
            {
                return;
            }

            map.RemoveGroup(_groupId);

            // Entries are grouped by earlier group id, so each old group is ensured once. The
            // colour comes from the first entry, since each entry of one group captured that
            // group's colour. Pixels that were Pixel.Unassigned are skipped.
            foreach (IGrouping<int, (int PixelId, int PrevGroupId, Vector4 PrevColor)> entry in _prev
                .Where(t => t.PrevGroupId != Pixel.Unassigned)
                .GroupBy(t => t.PrevGroupId))
            {
                map.EnsureGroup(entry.Key, entry.First().PrevColor);
                map.AddToGroup(entry.Key, entry.Select(t => t.PixelId));
            }
        }
    }
}
