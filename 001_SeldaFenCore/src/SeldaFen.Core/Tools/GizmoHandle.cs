namespace SeldaFen.Core.Tools
{
    /// <summary>Tay nắm đang hover/kéo trong gizmo.</summary>
    public enum GizmoHandle { None, TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left, Rotate, TopCenter = Top }
}
