/*
 * Stores absolute positions from before and after a change, so Execute and Undo write those
 * positions instead of reapplying a transform. The arrays are matched by index, and each position
 * array needs at least as many entries as there are ids. Pixels no longer in the map are skipped.
 */
using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    /// <summary>Lưu vị trí trước/sau của các pixel để hỗ trợ undo/redo cho Move/Rotate/Scale/Align.</summary>
    public sealed class TransformPixelsCommand : ICommand
    {
        private readonly int[] _ids;
        private readonly Vector2[] _before;
        private readonly Vector2[] _after;

        public string Name { get; }

        public TransformPixelsCommand(int[] ids, Vector2[] before, Vector2[] after, string label)
        {
            _ids = ids;
            _before = before;
            _after = after;
            Name = label;
        }

        public void Execute(PixelMap map) => Apply(map, _after);
        public void Undo(PixelMap map) => Apply(map, _before);

        private void Apply(PixelMap map, Vector2[] positions)
        {
            for (int i = 0; i < _ids.Length; i++)
            {
                Pixel? p = map.GetPixel(_ids[i]);
                if (p != null) p.Position = positions[i];
            }
        }
    }
}
