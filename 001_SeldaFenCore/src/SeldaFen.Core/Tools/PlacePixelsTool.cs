/*
 * Places a prepared set of positions, stored relative to an origin, under the cursor. Load must be
 * called first, and until then moves and clicks do nothing. While the tool is loaded, each move
 * shows the set moved to the cursor as a preview. A press with the chosen button passes the click
 * point and the absolute positions to the factory and executes the command it returns. The tool
 * then clears itself and hands control back to the select tool.
 */
using System.Numerics;
using SeldaFen.Core.Commands;

namespace SeldaFen.Core.Tools;

/// <summary>
/// Đặt một mẫu điểm đặt sẵn (ImportPixelsCommand) dưới con trỏ. Mẫu đến từ hộp thoại import DXF.
/// </summary>
public sealed class PlacePixelsTool : ToolBase
{
    public override ToolType Type => ToolType.Paste;

    IReadOnlyList<Vector2> _relative = Array.Empty<Vector2>();
    /// <summary>
    /// The factory receives the world point that was clicked and the positions already moved to
    /// that point.
    /// </summary>
    System.Func<Vector2, IReadOnlyList<Vector2>, ICommand>? _commandFactory;
    PointerButton _commitButton = PointerButton.Left;
    bool _connectedPreview;

    public void Load(IReadOnlyList<Vector2> centredPositions)
    {
        // The short overload commits on a left click, shows no connecting wires in the preview,
        // and ignores the click point.
        Load(
            centredPositions,
            (_, positions) => new ImportPixelsCommand(positions, "Import DXF"),
            PointerButton.Left,
            false);
    }

    public void Load(
        IReadOnlyList<Vector2> centredPositions,
        System.Func<Vector2, IReadOnlyList<Vector2>, ICommand> commandFactory,
        PointerButton commitButton,
        bool placeAtAnchor)
    {
        _relative = centredPositions;
        _commandFactory = commandFactory;
        _commitButton = commitButton;
        _connectedPreview = placeAtAnchor;   // dán có port: bóng ma hiện cả dây nối
    }

    /// <summary>
    /// This is true only while a set is loaded and the commit button is the right button.
    /// </summary>
    public bool WantsRightClick => _relative.Count > 0 && _commitButton == PointerButton.Right;

    public override void Activate(IToolContext ctx) => ctx.SetPreviewPixels(null, true);

    public override void PointerMove(IToolContext ctx, ToolPointer p)
    {
        if (_relative.Count == 0) return;
        ctx.SetPreviewPixels(Offset(p.World), _connectedPreview);
        ctx.RequestRedraw();
    }

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        if (p.Button != _commitButton || _relative.Count == 0 || _commandFactory is null) return;
        ctx.Execute(_commandFactory(p.World, Offset(p.World)));
        // Clearing here makes each Load good for a single placement, so further clicks do nothing
        // until the next Load.
        _relative = Array.Empty<Vector2>();
        _commandFactory = null;
        ctx.SetPreviewPixels(null, true);
        ctx.ReturnToSelectTool();
    }

    public override void Cancel(IToolContext ctx)
    {
        _relative = Array.Empty<Vector2>();
        _commandFactory = null;
        base.Cancel(ctx);
    }

    Vector2[] Offset(Vector2 origin)
    {
        var result = new Vector2[_relative.Count];
        // For example, a relative point (-1,0) with origin (5,5) becomes (4,5).
        for (int i = 0; i < result.Length; i++) result[i] = _relative[i] + origin;
        return result;
    }
}
