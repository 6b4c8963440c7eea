/*
 * Moves the pixels after a split index out of a port into a new port with the same LED type and
 * colour order. The moved ids and settings are captured on the first Execute, and the new port's
 * id when it is first created, so redo rebuilds the same port. Undo deletes the new port while
 * keeping its pixels, then assigns those pixels back to the source port.
 */
using System.Linq;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    /// <summary>Tách phần cuối của port tại chỉ số cho trước thành một port mới.</summary>
    public sealed class SplitPortCommand : ICommand
    {
        private readonly int _portId;
        private readonly int _splitIndex;
        private int[]? _movedPixelIds;
        private int _newPortId = -1;
        private LedTypes _led;
        private ColorOrder _color;

        public string Name => "Split Port";

        public SplitPortCommand(int portId, int splitIndex)
        {
            _portId = portId;
            _splitIndex = splitIndex;
        }

        public void Execute(PixelMap map)
        {
            Port? port = map.GetPort(_portId);
            if (port == null) return;
            // luôn giữ chỉ số tách nằm bên trong port
            if (_splitIndex <= 0 || _splitIndex >= port.PixelCount) return;
            if (_movedPixelIds == null)
            {
                // With five pixels and split index 2, the last three pixels move and the source
                // keeps the first two.
                _movedPixelIds = port.PixelIds.Skip(_splitIndex).ToArray();
                _led = port.LedType;
                _color = port.ColorOrder;
            }

            int newId;
            if (_newPortId == -1)
            {
                Port np = map.CreatePort(string.Empty);
                np.LedType = _led; np.ColorOrder = _color;
                np.Name = $"Port {np.Id}";
                newId = np.Id; _newPortId = newId;
            }
            else
            {
                newId = _newPortId;
                // On redo, the recreated port uses its id as both its Number and its name.
                map.AddExistingPort(new Port { Id = newId, Number = newId, Name = $"Port {newId}", LedType = _led, ColorOrder = _color });
            }
            map.AssignToPort(newId, _movedPixelIds!);
        }

        public void Undo(PixelMap map)
        {
            if (_newPortId == -1 || _movedPixelIds == null) return;
            map.RemovePort(_newPortId, deletePixels: false);
            map.AssignToPort(_portId, _movedPixelIds);
        }
    }
}
