using System.Numerics;

namespace SeldaFen.Core.Importers;

/// <summary>
/// Nhập file DXF dạng ASCII: đọc mục ENTITIES, giao từng entity cho <see cref="IDxfEntityHandler"/> theo loại,
/// gộp các điểm trùng (đỉnh chung của các đoạn nối nhau); giữ nguyên trục Y (DXF và bản đồ đều hướng lên).
/// Loại entity không có handler thì bỏ qua.
/// </summary>
public sealed class DxfImporter
{
    private readonly Dictionary<string, IDxfEntityHandler> _handlers;

    public DxfImporter(IEnumerable<IDxfEntityHandler> handlers) =>
        _handlers = handlers.ToDictionary(h => h.EntityType, StringComparer.OrdinalIgnoreCase);

    public static DxfImporter CreateDefault() => new(new IDxfEntityHandler[]
    {
        new PointHandler(), new LineHandler(), new LwPolylineHandler(), new PolylineVertexHandler(),
        new CircleHandler(), new ArcHandler(), new InsertHandler(),
    });

    public DxfImportResult Import(string path)
    {
        var positions = new List<Vector2>();
        var seen = new HashSet<(long, long)>();
        foreach (var entity in ReadEntities(path))
        {
            if (!_handlers.TryGetValue(entity.Type, out var handler)) continue;
            foreach (var p in handler.ToPixels(entity))
                if (seen.Add(((long)Math.Round(p.X * 1000.0), (long)Math.Round(p.Y * 1000.0))))
                    positions.Add(p);
        }
        return new DxfImportResult(positions);
    }

    /// <summary>Các entity trong mục ENTITIES (bỏ qua HEADER, BLOCKS...). Mỗi cặp dòng là mã nhóm + giá trị.</summary>
    private static IEnumerable<DxfEntity> ReadEntities(string path)
    {
        using var reader = new StreamReader(path);
        string? section = null, codeLine;
        bool sectionName = false;
        DxfEntity? current = null;
        while ((codeLine = reader.ReadLine()) != null)
        {
            string value = reader.ReadLine()?.Trim() ?? string.Empty;
            if (!int.TryParse(codeLine.Trim(), out int code))
                throw new InvalidDataException("Chỉ đọc được DXF dạng ASCII.");

            if (code == 0)
            {
                if (current != null) yield return current;
                current = null;
                sectionName = value == "SECTION";
                if (value == "ENDSEC") section = null;
                else if (section == "ENTITIES" && !sectionName) current = new DxfEntity(value);
            }
            else if (code == 2 && sectionName)
            {
                section = value;
                sectionName = false;
            }
            else
            {
                current?.Codes.Add((code, value));
            }
        }
    }
}

public sealed class DxfImportResult
{
    public DxfImportResult(IReadOnlyList<Vector2> positions) => Positions = positions;

    /// <summary>Vị trí LED theo đơn vị của file DXF.</summary>
    public IReadOnlyList<Vector2> Positions { get; }

    public int PixelCount => Positions.Count;
}
