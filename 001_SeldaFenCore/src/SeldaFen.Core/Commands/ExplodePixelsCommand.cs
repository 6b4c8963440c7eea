using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    /// <summary>
    /// Splits a set of pixels so that every pixel gets its own port (one LED each).
    /// Because PixelMap creates ports on demand and <c>AssignToPort</c> removes a pixel
    /// from its old port, a whole block belonging to a few multi-LED ports can be
    /// redistributed in a single pass: every pixel → its own newly created port, which
    /// takes over the LED type and color order of the pixel's previous port.
    /// Undo puts the original ports (id, number, name, output settings, ordered pixels)
    /// back exactly as they were.
    /// </summary>
    public sealed class ExplodePixelsCommand : ICommand
    {
        /// <summary>
        /// Snapshot of a touched port with its full pixel order, including pixels that are not
        /// being exploded.
        /// </summary>
        private sealed record PortState(int Id, int Number, string Name, LedTypes Led, ColorOrder Color, int[] OrderedPixelIds);

        private readonly int[] _pixelIds;
        private PortState[]? _affected;
        private int[]? _createdPortIds;
        private LedTypes[]? _createdLed;
        private ColorOrder[]? _createdColor;

        public string Name => "Explode to Ports";

        public ExplodePixelsCommand(IEnumerable<int> pixelIds)
        {
            _pixelIds = pixelIds.ToArray();
        }

        public void Execute(PixelMap map)
        {
            // Capture runs only on the first Execute; redo reuses the ids and settings recorded
            // then.
            if (_createdPortIds == null)
            {
                Capture(map);
            }

            for (int i = 0; i < _pixelIds.Length; i++)
            {
                int pixId = _pixelIds[i];
                if (map.GetPixel(pixId) == null)
                {
                    // -1 marks a slot that Undo skips.
                    _createdPortIds![i] = -1;
                    continue;
                }

                int portId;
                if (_createdPortIds![i] == -1)
                {
                    // The name is set after creation so it can include the id CreatePort just
                    // issued.
                    Port port = map.CreatePort(string.Empty);
                    port.LedType = _createdLed![i];
                    port.ColorOrder = _createdColor![i];
                    port.Name = $"Port {port.Id}";
                    portId = port.Id;
                    _createdPortIds[i] = portId;
                }
                else
                {
                    // Redo: bring back the port we created the first time so undo-stack indices stay valid.
                    portId = _createdPortIds[i];
                    // Number equals id, matching what CreatePort gave this port on the first run.
                    map.AddExistingPort(new Port
                    {
                        Id = portId,
                        Number = portId,
                        Name = $"Port {portId}",
                        LedType = _createdLed![i],
                        ColorOrder = _createdColor![i]
                    });
                }

                // AssignToPort takes the pixel out of its previous port; that port may end up
                // empty but is kept.
                map.AssignToPort(portId, new[] { pixId });
            }
        }

        public void Undo(PixelMap map)
        {
            if (_createdPortIds == null)
            {
                return;
            }

            // Created ports are removed first, leaving their pixels unassigned for the restored
            // ports to reclaim.
            foreach (int portId in _createdPortIds)
            {
                if (portId != -1)
                {
                    map.RemovePort(portId, moveToPort0: false);
                }
            }

            if (_affected == null)
            {
                return;
            }

            foreach (PortState state in _affected)
            {
                // The original port may still exist, only emptied, so it is replaced whole.
                if (map.GetPort(state.Id) != null)
                {
                    map.RemovePort(state.Id, moveToPort0: false);
                }

                map.AddExistingPort(new Port
                {
                    Id = state.Id,
                    Number = state.Number,
                    Name = state.Name,
                    LedType = state.Led,
                    ColorOrder = state.Color
                });
                // This restores the original wiring order; AssignToPort skips ids no longer on the
                // map.
                map.AssignToPort(state.Id, state.OrderedPixelIds);
            }
        }

        private void Capture(PixelMap map)
        {
            var seen = new Dictionary<int, PortState>();
            var createdLed = new LedTypes[_pixelIds.Length];
            var createdColor = new ColorOrder[_pixelIds.Length];
            for (int i = 0; i < _pixelIds.Length; i++)
            {
                Pixel? p = map.GetPixel(_pixelIds[i]);
                // Pixels without a port get the defaults L1903 and Rgb.
                if (p == null || !p.HasPort)
                {
                    createdLed[i] = LedTypes.L1903;
                    createdColor[i] = ColorOrder.Rgb;
                    continue;
                }

                Port? port = map.GetPort(p.PortId);
                if (port == null)
                {
                    createdLed[i] = LedTypes.L1903;
                    createdColor[i] = ColorOrder.Rgb;
                    continue;
                }

                createdLed[i] = port.LedType;
                createdColor[i] = port.ColorOrder;
                // The first pixel of a port records its state; later pixels of the same port reuse
                // it.
                if (!seen.ContainsKey(port.Id))
                {
                    seen[port.Id] = new PortState(port.Id, port.Number, port.Name, port.LedType, port.ColorOrder, port.PixelIds.ToArray());
                }
            }

            _affected = seen.Values.ToArray();
            _createdLed = createdLed;
            _createdColor = createdColor;
            // Every slot starts at -1, meaning no port has been created for it yet.
            _createdPortIds = Enumerable.Repeat(-1, _pixelIds.Length).ToArray();
        }
    }
}
