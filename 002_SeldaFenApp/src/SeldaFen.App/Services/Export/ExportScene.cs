using System.Numerics;
using SeldaFen.App.Controls;
using SeldaFen.Core.Models;

namespace SeldaFen.App.Services.Export;

/// <summary>Ảnh chụp một hoạt cảnh để xuất: các cổng của MAP, các lớp hiệu ứng và số frame.</summary>
public sealed class ExportScene
{
    public string Name { get; set; } = "";
    public int Repeat { get; set; } = 1;
    public bool Music { get; set; }
    public MusicKind MusicKind { get; set; }
    public int Volume { get; set; } = 5;
    public List<EffectLayer> Layers { get; set; } = new();
    public int FrameCount { get; set; }

    /// <summary>Các cổng theo số thứ tự cổng (cổng trống = không có LED).</summary>
    public List<ExportPort> Ports { get; set; } = new();

    /// <summary>Tổng số LED của một frame (mọi cổng).</summary>
    public int PixelsPerFrame { get; set; }

    /// <summary>Frame đã dựng sẵn (RGB thô theo [cổng][LED]); null = dựng khi ghi.</summary>
    public IReadOnlyList<byte[]>? CapturedFrames { get; set; }
}

/// <summary>Một cổng xuất: vị trí LED theo thứ tự đi dây.</summary>
public sealed class ExportPort
{
    /// <summary>Id cổng trong MAP (-1 = cổng trống chèn vào khoảng trống).</summary>
    public int MapPortId { get; set; }

    /// <summary>Số cổng trên mạch (1..n).</summary>
    public int Id { get; set; }

    public LedTypes LedType { get; set; }
    public ColorOrder ColorOrder { get; set; }
    public List<Vector2> Positions { get; } = new();
}

/// <summary>Tham số xuất lấy từ cấu hình xuất.</summary>
public sealed class ExportOptions
{
    public int FrameDelayMs { get; set; } = 40;
    public bool PerPortColorOrder { get; set; } = true;
    public ColorOrder UniformColorOrder { get; set; } = ColorOrder.Rgb;

    /// <summary>Độ sáng % (10–100).</summary>
    public int Brightness { get; set; } = 100;

    /// <summary>True: nhân độ sáng vào dữ liệu; false: ghi % vào header để mạch tự giảm.</summary>
    public bool BrightnessInData { get; set; } = true;

    /// <summary>Chỉ số mạch (0 = mạch đầu) ghi vào header.</summary>
    public int BoardIndex { get; set; }

    /// <summary>% sáng nhân vào byte dữ liệu (100 = giữ nguyên).</summary>
    public int DataBrightness => BrightnessInData ? Math.Clamp(Brightness, 0, 100) : 100;
}
