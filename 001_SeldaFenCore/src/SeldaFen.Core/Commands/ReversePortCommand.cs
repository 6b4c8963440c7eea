/*
 * Reverses a port's pixel order. Execute and Undo make the same call because reversing twice
 * restores the original order.
 */
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    public sealed class ReversePortCommand : ICommand
    {
        private readonly int _portId;
        public string Name => "Reverse Port";

        public ReversePortCommand(int portId) { _portId = portId; }

        public void Execute(PixelMap map) { map.ReversePort(_portId); }
        public void Undo(PixelMap map) { map.ReversePort(_portId); }
    }
}
