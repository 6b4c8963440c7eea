namespace SeldaFen.Core.Models;

/// <summary>
/// Một cổng ra của bộ điều khiển: chuỗi pixel nối dây theo đúng thứ tự dữ liệu chạy qua.
/// Thứ tự trong <see cref="PixelIds"/> là thứ tự LED (pixel đầu có <c>Index</c> 0).
/// </summary>
public sealed class Port
{
    public int Id { get; init; }

    /// <summary>Số cổng trên bộ điều khiển (1..n), dùng khi xuất.</summary>
    public int Number { get; set; }

    public string Name { get; set; } = string.Empty;
    public LedTypes LedType { get; set; } = LedTypes.L1903;
    public ColorOrder ColorOrder { get; set; }

    /// <summary>Id pixel theo thứ tự nối dây. Chỉ sửa qua <see cref="PixelMap"/> (trừ khi nạp file).</summary>
    public List<int> PixelIds { get; } = new();

    public int PixelCount => PixelIds.Count;
    public int StartIndex => 0;
    public int EndIndex => PixelIds.Count - 1;
}
