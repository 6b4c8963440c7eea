/*
 * Adds copied pixels at an origin offset, recreates their ports with fresh numbers, assigns pixels
 * to those ports by index, and selects the pasted pixels. The first Execute lets the map create
 * the pixels and ports and records their ids. Later Executes (redo) re-add pixels and ports under
 * those recorded ids, so Redo recreates the same ids. Undo removes the ports while keeping their
 * pixels, then removes the pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    /// <summary>Dán một tập pixel (kèm port + cấu hình port) từ clipboard. Redo luôn tái tạo cùng id.</summary>
    public sealed class PastePixelsCommand : ICommand
    {
        public sealed record PixelSpec(Vector2 RelativePosition);

        /// <summary>
        /// PixelIndexes are positions in the pasted pixel list, not map ids; Execute converts them
        /// through _pixelIds.
        /// </summary>
        public sealed record PortSpec(string Name, int Number, LedTypes LedType, ColorOrder ColorOrder, int[] PixelIndexes);

        private readonly PixelSpec[] _pixels;
        private readonly PortSpec[] _ports;
        private readonly Vector2 _origin;
        /// <summary>
        /// Null until the first Execute: that null marks the first run, and while it holds, Undo
        /// does nothing.
        /// </summary>
        private int[]? _pixelIds;
        private int[]? _portIds;
        private int[]? _portNumbers;

        public string Name => "Paste";

        public PastePixelsCommand(IReadOnlyList<Vector2> relativePositions, IReadOnlyList<PortSpec> ports, Vector2 origin)
        {
            _pixels = relativePositions.Select(p => new PixelSpec(p)).ToArray();
            _ports = ports.ToArray();
            _origin = origin;
        }

        public void Execute(PixelMap map)
        {
            bool first = _pixelIds == null;
            if (first)
            {
                _pixelIds = new int[_pixels.Length];
                _portIds = new int[_ports.Length];
                _portNumbers = new int[_ports.Length];
                int next = 1;
                // Numbering continues after the highest existing port. With ports numbered 2 and
                // 5, two pasted ports get 6 and 7; with no ports, numbering starts at 1.
                foreach (var p in map.Ports) next = Math.Max(next, p.Number + 1);
                for (int i = 0; i < _ports.Length; i++) _portNumbers[i] = next++;
            }

            for (int i = 0; i < _pixels.Length; i++)
            {
                Vector2 pos = _origin + _pixels[i].RelativePosition;
                if (first) _pixelIds![i] = map.CreatePixel(pos).Id;
                else map.AddExistingPixel(new Pixel { Id = _pixelIds![i], X = pos.X, Y = pos.Y });
            }

            for (int i = 0; i < _ports.Length; i++)
            {
                var spec = _ports[i]; int number = _portNumbers![i];
                int portId;
                if (first)
                {
                    var port = map.CreatePort(string.Empty);
                    portId = port.Id; _portIds![i] = portId;
                    ApplyPortSpec(port, spec, number);
                }
                else
                {
                    portId = _portIds![i];
                    var port = new Port { Id = portId, Number = number };
                    ApplyPortSpec(port, spec, number);
                    map.AddExistingPort(port);
                }
                map.AssignToPort(portId, spec.PixelIndexes.Select(idx => _pixelIds![idx]));
            }
            map.Select(_pixelIds!, false);
        }

        public void Undo(PixelMap map)
        {
            if (_pixelIds == null || _portIds == null) return;
            // The ports are removed first and keep their pixels; RemovePixels then deletes every
            // pasted pixel by id.
            foreach (var pid in _portIds) map.RemovePort(pid, deletePixels: false);
            map.RemovePixels(_pixelIds);
        }

        private static void ApplyPortSpec(Port port, PortSpec spec, int number)
        {
            // A blank source name becomes "Port N"; any other name gets " Copy" appended, so
            // "Stage" becomes "Stage Copy".
            port.Name = string.IsNullOrWhiteSpace(spec.Name) ? "Port " + number : spec.Name + " Copy";
            port.Number = number; port.LedType = spec.LedType; port.ColorOrder = spec.ColorOrder;
        }
    }
}
