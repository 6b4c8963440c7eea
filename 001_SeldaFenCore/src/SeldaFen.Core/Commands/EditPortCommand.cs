/*
 * Sets a port's number, LED type and colour order, and names it "Port " followed by the new
 * number; Undo puts back all four old values.
 */
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands;

public sealed class EditPortCommand : ICommand
{
    public string Name => "Edit Port";

    private readonly int _portId;
    private readonly int _newNumber;
    private readonly LedTypes _newLed;
    private readonly ColorOrder _newColor;

    private int _oldNumber;
    private string _oldName = string.Empty;
    private LedTypes _oldLed;
    private ColorOrder _oldColor;
    private bool _captured;

    public EditPortCommand(int portId, int newNumber, LedTypes newLed, ColorOrder newColor)
    {
        _portId = portId;
        _newNumber = newNumber;
        _newLed = newLed;
        _newColor = newColor;
    }

    public void Execute(PixelMap map)
    {
        var port = map.GetPort(_portId);
        if (port is null) return;
        // Old values are captured only on the first Execute, so a redo cannot overwrite them with
        // the edited values.
        if (!_captured)
        {
            _oldNumber = port.Number;
            _oldName = port.Name;
            _oldLed = port.LedType;
            _oldColor = port.ColorOrder;
            _captured = true;
        }
        port.Number = _newNumber;
        port.Name = $"Port {_newNumber}";
        port.LedType = _newLed;
        port.ColorOrder = _newColor;
    }

    public void Undo(PixelMap map)
    {
        // _captured stays false when Execute found no port, so Undo then does nothing.
        if (!_captured) return;
        var port = map.GetPort(_portId);
        // A port that has been removed since the edit is skipped silently.
        if (port is null) return;
        port.Number = _oldNumber;
        port.Name = _oldName;
        port.LedType = _oldLed;
        port.ColorOrder = _oldColor;
    }
}
