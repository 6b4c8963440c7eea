/*
 * Moves a set of pixels by a fixed offset, and Undo applies the negated offset. Ids that have no
 * pixel at the time of the call are skipped.
 */
using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    public sealed class MovePixelsCommand : ICommand
    {
        private readonly int[] _ids;
        private readonly Vector2 _delta;
        public string Name => "Move";

        public MovePixelsCommand(IEnumerable<int> ids, Vector2 delta)
        {
            _ids = ids.ToArray();
            _delta = delta;
        }

        public void Execute(PixelMap map) => Shift(map, _delta);
        public void Undo(PixelMap map) => Shift(map, -_delta);

        /// <summary>
        /// Changes X and Y directly on the Pixel objects that GetPixel returns. No snapshot of the
        /// old positions is kept.
        /// </summary>
        private void Shift(PixelMap map, Vector2 d)
        {
            foreach (int id in _ids)
            {
                Pixel? p = map.GetPixel(id);
                if (p != null)
                {
                    p.X += d.X;
                    p.Y += d.Y;
                }
            }
        }
    }
}
