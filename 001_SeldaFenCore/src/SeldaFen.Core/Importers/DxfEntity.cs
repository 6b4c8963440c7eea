using System.Globalization;
using System.Numerics;

namespace SeldaFen.Core.Importers;

/// <summary>Một entity của file DXF: tên loại (POINT, LINE...) và các cặp (mã nhóm, giá trị) theo thứ tự đọc.</summary>
public sealed class DxfEntity
{
    public DxfEntity(string type) => Type = type;

    public string Type { get; }

    public List<(int Code, string Value)> Codes { get; } = new();

    /// <summary>Giá trị số đầu tiên của mã nhóm, hoặc <paramref name="fallback"/>.</summary>
    public double Number(int code, double fallback = 0)
    {
        foreach (var (c, v) in Codes)
            if (c == code) return Parse(v);
        return fallback;
    }

    /// <summary>Mọi giá trị số của mã nhóm theo thứ tự (các đỉnh của LWPOLYLINE).</summary>
    public IEnumerable<double> Numbers(int code) => Codes.Where(t => t.Code == code).Select(t => Parse(t.Value));

    /// <summary>Điểm 2D từ mã X (10, 11...) và mã Y tương ứng (X + 10).</summary>
    public Vector2 Point(int xCode = 10) => new((float)Number(xCode), (float)Number(xCode + 10));

    private static double Parse(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
}
