using System.Numerics;

namespace SeldaFen.Core.Importers;

// Không có khoảng cách LED nào được truyền vào khi nhập, nên mỗi entity cho ra các điểm đặc trưng của nó:
// điểm, đầu mút, đỉnh; hình tròn và block (ký hiệu bóng đèn) cho ra tâm / điểm chèn.

internal sealed class PointHandler : IDxfEntityHandler
{
    public string EntityType => "POINT";
    public IEnumerable<Vector2> ToPixels(DxfEntity entity) => new[] { entity.Point() };
}

internal sealed class LineHandler : IDxfEntityHandler
{
    public string EntityType => "LINE";
    public IEnumerable<Vector2> ToPixels(DxfEntity entity) => new[] { entity.Point(10), entity.Point(11) };
}

internal sealed class LwPolylineHandler : IDxfEntityHandler
{
    public string EntityType => "LWPOLYLINE";
    public IEnumerable<Vector2> ToPixels(DxfEntity entity) =>
        entity.Numbers(10).Zip(entity.Numbers(20), (x, y) => new Vector2((float)x, (float)y));
}

/// <summary>POLYLINE kiểu cũ: bản thân nó không mang toạ độ, các đỉnh là entity VERTEX theo sau.</summary>
internal sealed class PolylineVertexHandler : IDxfEntityHandler
{
    public string EntityType => "VERTEX";
    public IEnumerable<Vector2> ToPixels(DxfEntity entity) => new[] { entity.Point() };
}

internal sealed class CircleHandler : IDxfEntityHandler
{
    public string EntityType => "CIRCLE";
    public IEnumerable<Vector2> ToPixels(DxfEntity entity) => new[] { entity.Point() };
}

/// <summary>Cung tròn: hai đầu mút (góc 50, 51 tính bằng độ, ngược chiều kim đồng hồ).</summary>
internal sealed class ArcHandler : IDxfEntityHandler
{
    public string EntityType => "ARC";
    public IEnumerable<Vector2> ToPixels(DxfEntity entity)
    {
        var c = entity.Point();
        float r = (float)entity.Number(40);
        foreach (int code in new[] { 50, 51 })
        {
            double a = entity.Number(code) * Math.PI / 180.0;
            yield return c + new Vector2((float)Math.Cos(a), (float)Math.Sin(a)) * r;
        }
    }
}

internal sealed class InsertHandler : IDxfEntityHandler
{
    public string EntityType => "INSERT";
    public IEnumerable<Vector2> ToPixels(DxfEntity entity) => new[] { entity.Point() };
}
