/*
 * Creates mirrored copies of a set of pixels, plus new ports that mirror the source ports. The
 * first Execute reflects each existing source pixel and creates the copy. It then walks all ports
 * in Number-then-Id order. For each port holding source pixels, it creates a port with the same
 * LED type and colour order that holds the copies in the source port's order. Ids, positions and
 * port plans are recorded, so a redo re-adds the same pixels and ports, and Undo removes the ports
 * and then the pixels.
 */
using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    /// <summary>
    /// Mirrors every pixel of the source set about a horizontal or vertical axis and adds the
    /// mirrored copies as new pixels.
    /// Ports are mirrored too: each source port with LEDs inside the set becomes a new port that
    /// receives the mirrored counterpart of each LED the source port owns.
    /// </summary>
    public sealed class MirrorCopyCommand : ICommand
    {
        /// <summary>
        /// Records one created port: its id, its copied output settings, and the mirrored pixel ids
        /// in their assigned order. Redo uses it to rebuild the port.
        /// </summary>
        private sealed record PortPlan(int Id, LedTypes Led, ColorOrder Color, int[] PixelIds);

        private readonly int[] _sourceIds;
        private readonly bool _vertical;
        private readonly float _axis;

        /// <summary>
        /// Index-aligned with _sourceIds. A value of -1 marks a source id that had no pixel, and
        /// both redo and undo skip it.
        /// </summary>
        private int[]? _newPixelIds;
        private Vector2[]? _newPositions;
        private PortPlan[]? _ports;

        public string Name => "Mirror";

        /// <param name="vertical">True: mirror about a vertical line (x = axis). False: about a horizontal line (y = axis).</param>
        public MirrorCopyCommand(IEnumerable<int> sourceIds, bool vertical, float axis)
        {
            _sourceIds = sourceIds.ToArray();
            _vertical = vertical;
            _axis = axis;
        }

        /// <summary>
        /// Reflects about x = axis or y = axis: that coordinate becomes 2·axis minus itself, so
        /// axis 10 and x 3 give 17. The other coordinate is unchanged.
        /// </summary>
        private Vector2 Reflect(Vector2 p) =>
            _vertical ? new Vector2(2f * _axis - p.X, p.Y) : new Vector2(p.X, 2f * _axis - p.Y);

        public void Execute(PixelMap map)
        {
            if (_newPixelIds == null)
            {
                CaptureAndCreate(map);
                // The first run creates everything itself, so the redo path below is skipped.
                return;
            }

            for (int i = 0; i < _newPixelIds.Length; i++)
            {
                if (_newPixelIds[i] != -1)
                {
                    map.AddExistingPixel(new Pixel { Id = _newPixelIds[i], X = _newPositions![i].X, Y = _newPositions[i].Y });
                }
            }

            // Pixels are re-added first, so every id in a plan exists again when it is assigned to
            // its port.
            foreach (PortPlan plan in _ports!)
            {
                map.AddExistingPort(new Port
                {
                    Id = plan.Id,
                    Number = plan.Id,
                    Name = $"Port {plan.Id}",
                    LedType = plan.Led,
                    ColorOrder = plan.Color
                });
                map.AssignToPort(plan.Id, plan.PixelIds);
            }
        }

        public void Undo(PixelMap map)
        {
            if (_newPixelIds == null)
            {
                return;
            }

            if (_ports != null)
            {
                foreach (PortPlan plan in _ports)
                {
                    // Ports are removed before their pixels, with moveToPort0 false.
                    map.RemovePort(plan.Id, moveToPort0: false);
                }
            }

            foreach (int id in _newPixelIds)
            {
                if (id != -1)
                {
                    map.RemovePixel(id);
                }
            }
        }

        private void CaptureAndCreate(PixelMap map)
        {
            _newPixelIds = new int[_sourceIds.Length];
            _newPositions = new Vector2[_sourceIds.Length];
            var oldToNew = new Dictionary<int, int>();

            for (int i = 0; i < _sourceIds.Length; i++)
            {
                Pixel? p = map.GetPixel(_sourceIds[i]);
                if (p == null)
                {
                    _newPixelIds[i] = -1;
                    continue;
                }

                Vector2 m = Reflect(p.Position);
                Pixel mirror = map.CreatePixel(m);
                _newPixelIds[i] = mirror.Id;
                _newPositions[i] = m;
                // Maps each source id to its copy. The port walk below uses it to translate port
                // contents.
                oldToNew[_sourceIds[i]] = mirror.Id;
            }

            var sourceSet = new HashSet<int>(_sourceIds);
            var plans = new List<PortPlan>();

            // Ports are visited by Number and then by Id. ToList takes a snapshot before new ports
            // are created inside the loop.
            foreach (Port port in map.Ports.OrderBy(p => p.Number).ThenBy(p => p.Id).ToList())
            {
                var orderedMirror = new List<int>();
                foreach (int pixelId in port.PixelIds)
                {
                    // Iterating port.PixelIds keeps the port's LED order. A port holding [5, 2, 9]
                    // with 5 and 9 in the set yields [copy of 5, copy of 9].
                    if (sourceSet.Contains(pixelId) && oldToNew.TryGetValue(pixelId, out int mirrorId))
                    {
                        orderedMirror.Add(mirrorId);
                    }
                }

                // Ports that own none of the copied source pixels get no mirror port.
                if (orderedMirror.Count == 0)
                {
                    continue;
                }

                Port mp = map.CreatePort(string.Empty);
                mp.Name = $"Port {mp.Id}";
                mp.LedType = port.LedType;
                mp.ColorOrder = port.ColorOrder;
                map.AssignToPort(mp.Id, orderedMirror);
                plans.Add(new PortPlan(mp.Id, port.LedType, port.ColorOrder, orderedMirror.ToArray()));
            }

            _ports = plans.ToArray();
        }
   }
}
