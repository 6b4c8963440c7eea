namespace SeldaFen.Core.Tools
{
    /// <summary>Nút chuột đang giữ (gửi kèm sự kiện pointer để lõi không phụ thuộc WinForms).</summary>
    public enum PointerButton { None, Left, Right, Middle }
}
