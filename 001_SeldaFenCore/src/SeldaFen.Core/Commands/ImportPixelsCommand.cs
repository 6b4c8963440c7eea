/*
 * Adds one pixel for each given position and one port for each pixel, then assigns each pixel to
 * its own port. The first Execute creates them and records their ids in parallel arrays. A redo
 * re-adds pixels and ports under those same ids, and Undo removes each port and its pixel.
 */
using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    /// <summary>
    /// Adds a batch of pixels (imported from DXF) and gives every one of them its own port,
    /// so each LED can be mapped individually afterwards.
    /// </summary>
    public sealed class ImportPixelsCommand : ICommand
    {
        private readonly Vector2[] _positions;
        /// <summary>
        /// Parallel to _positions: entry i is the pixel created for position i, and _portIds[i] is
        /// the port that holds it. Both stay null until the first Execute.
        /// </summary>
        private int[]? _pixelIds;
        private int[]? _portIds;

        public string Name { get; }

        public ImportPixelsCommand(IReadOnlyList<Vector2> positions, string label = "Import DXF")
        {
            _positions = positions.ToArray();
            Name = label;
        }

        public void Execute(PixelMap map)
        {
            // First execution creates the pixels/ports; redo just brings the same ids back.
            bool first = _pixelIds == null;
            if (first)
            {
                _pixelIds = new int[_positions.Length];
                _portIds = new int[_positions.Length];
            }

            for (int i = 0; i < _positions.Length; i++)
            {
                int pixelId;
                if (first)
                {
                    Pixel pixel = map.CreatePixel(_positions[i]);
                    _pixelIds![i] = pixel.Id;

                    // The port is created with an empty name and then named from its id, so id 7
                    // gives "Port 7".
                    Port port = map.CreatePort(string.Empty);
                    port.Name = $"Port {port.Id}";
                    _portIds![i] = port.Id;
                    pixelId = pixel.Id;
                }
                else
                {
                    pixelId = _pixelIds![i];
                    map.AddExistingPixel(new Pixel { Id = pixelId, X = _positions[i].X, Y = _positions[i].Y });
                    int portId = _portIds![i];
                    // The rebuilt port takes its id as its Number and gets the same name as on the
                    // first run.
                    map.AddExistingPort(new Port { Id = portId, Number = portId, Name = $"Port {portId}" });
                }

                map.AssignToPort(_portIds![i], new[] { pixelId });
            }
        }

        public void Undo(PixelMap map)
        {
            // Undo before any Execute does nothing.
            if (_pixelIds == null || _portIds == null)
            {
                return;
            }

            for (int i = 0; i < _pixelIds.Length; i++)
            {
                // The port goes first, with moveToPort0 false, and then the pixel it held.
                map.RemovePort(_portIds[i], moveToPort0: false);
                map.RemovePixel(_pixelIds[i]);
            }
        }
   }
}
