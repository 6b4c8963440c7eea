using System.Numerics;

namespace SeldaFen.Core.Tools;

/// <summary>Trạng thái con trỏ gửi cho công cụ: vị trí thế giới, nút bấm và phím bổ trợ.</summary>
public readonly record struct ToolPointer(Vector2 World, PointerButton Button, bool Shift, bool Ctrl, bool Alt);
