namespace SeldaFen.Core.Tools
{
    /// <summary>Nút chuột đang giữ (gửi kèm sự kiện pointer vì Avalonia không cho biết nút khi move).</summary>
    public enum PointerButton { None, Left, Right, Middle }
}
