using System.Collections.Generic;
using System.Numerics;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Models;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.Core.Tools
{
    /// <summary>
    /// Giao diện mà tools dùng để tương tác với trạng thái frontend (preview overlay, hộp
    /// thoại tên port, hit test, v.v.) mà không phụ thuộc vào WinForms.
    /// </summary>
    public interface IToolContext
    {
        PixelMap Map { get; }
        ProjectSettings Settings { get; }
        bool SnapToGrid { get; }
        float HitRadiusWorld { get; }
        float WorldPerPixel { get; }

        /// <summary>
        /// Tools change the map through commands passed here, and each command carries its own
        /// Undo.
        /// </summary>
        void Execute(ICommand command);
        /// <summary>
        /// The preview setters below accept null, which a tool can pass when it has nothing to
        /// show.
        /// </summary>
        void SetPreviewPixels(IReadOnlyList<Vector2>? positions, bool pixelsOnly = true);
        void SetPreviewSegments(IReadOnlyList<(Vector2 Start, Vector2 End)>? segments);
        void SetWirePreview((Vector2 From, Vector2 To)? segment);
        void SetSplitHint((Vector2 Anchor, Vector2 Endpoint)? hint);
        void SetMirrorAxis((float Coord, bool Vertical)? axis);
        void SetSelectionRect(Bounds? rect, bool crossing = false);
        void SetMeasure(string? text, Vector2 atWorld = default);
        /// <summary>Giấu (true) hoặc hiện (false) gizmo handles quanh selection.</summary>
        void SetGizmoHidden(bool hidden);
        void SetCursor(ToolCursor cursor);
        void SetDrawTarget(int portId);
        void RequestRedraw();
        string NextPortName();
        void ReturnToSelectTool();
    }
}
