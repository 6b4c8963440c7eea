// Thay thế gói FFMediaToolkit (không có ở đây): ảnh của một khung đã giải mã (điểm ảnh gói liền, 4 byte/điểm).
namespace FFMediaToolkit.Graphics;

public enum ImagePixelFormat
{
    Bgra32,
    Rgba32,
}

/// <summary>Khung ảnh trỏ vào bộ đệm của luồng: chỉ hợp lệ tới lần đọc khung kế tiếp.</summary>
public readonly ref struct ImageData
{
    /// <summary>
    /// Unlike FFMediaToolkit's ImageData, this stub has no Stride or PixelFormat.
    /// </summary>
    internal ImageData(Span<byte> data, System.Drawing.Size size)
    {
        Data = data;
        ImageSize = size;
    }

    public Span<byte> Data { get; }
    public System.Drawing.Size ImageSize { get; }
}
