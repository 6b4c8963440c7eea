using System.Collections.Generic;
using System.Numerics;

namespace SeldaFen.Core.Importers
{
    /// <summary>
    /// Xử lý để lấy điểm LED dựa trên loại entity DXF.
    /// </summary>
    public interface IDxfEntityHandler
    {
        /// <summary>
        /// Names the DXF entity type this handler turns into LED positions.
        /// </summary>
        string EntityType { get; }

        /// <summary>Trả về vị trí các LED suy ra từ entity (theo đơn vị DXF).</summary>
        IEnumerable<Vector2> ToPixels(DxfEntity entity);
    }
}
