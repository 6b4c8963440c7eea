using SeldaFen.Core.Models;

namespace SeldaFen.Core.Commands
{
    /// <summary>Thao tác undo/redo trên bản đồ. Thao tác cấu trúc (thêm/xoá) cần ghi lại trạng thái để Redo tạo cùng id.</summary>
    public interface ICommand
    {
        string Name { get; }
        void Execute(PixelMap map);
        /// <summary>
        /// Undo reverses Execute, and Execute can then run again as Redo.
        /// </summary>
        void Undo(PixelMap map);
    }
}
