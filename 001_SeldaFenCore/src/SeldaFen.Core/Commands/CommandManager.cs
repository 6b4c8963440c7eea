/*
 * Runs commands against one PixelMap and keeps undo and redo stacks of them; each Execute, Undo or
 * Redo moves a command between the stacks, calls NotifyChanged on the map and raises StateChanged.
 */
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands;

public sealed class CommandManager
{
    private readonly PixelMap _map;
    private readonly Stack<ICommand> _undo = new();
    private readonly Stack<ICommand> _redo = new();

    public CommandManager(PixelMap map) => _map = map;

    public event Action? StateChanged;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoName => CanUndo ? _undo.Peek().Name : null;
    public string? RedoName => CanRedo ? _redo.Peek().Name : null;

    public void Execute(ICommand command)
    {
        command.Execute(_map);
        _undo.Push(command);
        // A new command discards the redo history, so undone commands can no longer be redone.
        _redo.Clear();
        _map.NotifyChanged();
        StateChanged?.Invoke();
    }

    public void Undo()
    {
        if (!CanUndo) return;
        var command = _undo.Pop();
        command.Undo(_map);
        _redo.Push(command);
        _map.NotifyChanged();
        StateChanged?.Invoke();
    }

    public void Redo()
    {
        if (!CanRedo) return;
        var command = _redo.Pop();
        command.Execute(_map);
        _undo.Push(command);
        _map.NotifyChanged();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Only the history is dropped; the map is left unchanged and NotifyChanged is not called.
    /// </summary>
    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        StateChanged?.Invoke();
    }
}
