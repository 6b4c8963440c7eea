using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SeldaFen.Core.Models;
using SeldaFen.Core.Services;

namespace SeldaFen.App.Services
{
    /// <summary>
    /// Đối soát MAP của tất cả scene.
    /// Mọi cổng (có LED) của tất cả scene phải dùng cùng số LED theo đúng thứ tự
    /// cổng — để chỉ cần một bộ đầu vào ánh xạ dùng chung cho cả bài.
    /// </summary>
    public static class MapConsistencyChecker
    {
        /// <summary>Thống kê bố cục LED của toàn bộ MAP trong session.</summary>
        public static List<MapStat> Collect(EditorSession session)
        {
            var json = new JsonProjectService();
            var list = new List<MapStat>();
            foreach (Scene s in session.Scenes)
            {
                // Scenes with no MAP path are skipped completely, so they add no stat and never
                // affect consistency.
                if (string.IsNullOrEmpty(s.MapPath)) continue;
                var stat = new MapStat
                {
                    SceneName = string.IsNullOrEmpty(s.Name) ? s.MapName : s.Name,
                    MapName = string.IsNullOrEmpty(s.MapName) ? "(MAP)" : s.MapName,
                };
                // Load and parse failures are stored on the stat rather than thrown, so one bad
                // MAP does not stop the other scenes from being collected.
                try
                {
                    if (!File.Exists(s.MapPath))
                        throw new FileNotFoundException("Không tìm thấy file MAP.");
                    MapProject p = json.Load(s.MapPath);
                    Fill(stat, p.Map);
                    stat.Ok = true;
                }
                catch (Exception ex)
                {
                    stat.Error = ex.Message;
                    stat.Ok = false;
                }
                list.Add(stat);
            }
            return list;
        }

        private static void Fill(MapStat stat, PixelMap map)
        {
            // Cổng tính là cổng có LED (rỗng không cần khớp giữa các scene).
            List<Port> ports = map.Ports
                .Where(p => p.PixelCount > 0)
                .OrderBy(p => p.Number)
                .ToList();
            stat.PortCount = ports.Count;
            List<LedTypes> kinds = ports.Select(p => p.LedType).Distinct().ToList();
            stat.LedTypesText = kinds.Count == 0 ? "—" : string.Join(", ", kinds.Select(t => LedTypeNames.Display(t)));
            stat.PerPortText = ports.Count == 0
                ? "—"
                : string.Join("   ", ports.Select(p => "P" + p.Number + ":" + p.PixelCount));
            // The signature lists number, LED type and pixel count per port, ordered by port
            // number. For example, ports 1 and 2 with 100 and 50 LEDs of type 0 give
            // "1:0:100;2:0:50". Ports without LEDs are left out, so they never cause a mismatch.
            stat.Signature = string.Join(";", ports.Select(p => p.Number + ":" + (int)p.LedType + ":" + p.PixelCount));
        }

        /// <summary>Cấu hình tham chiếu (Signature) lấy từ scene đầu tiên có MAP hợp lệ.</summary>
        public static string ReferenceSignature(IReadOnlyList<MapStat> stats)
        {
            // Returns an empty string when no MAP loaded successfully.
            return stats.FirstOrDefault(s => s.Ok)?.Signature ?? "";
        }

        /// <summary>
        /// True nếu mọi scene có MAP hợp lệ và cùng bố cục
        /// theo đúng thứ tự cổng.
        /// </summary>
        public static bool IsConsistent(IReadOnlyList<MapStat> stats)
        {
            // A single failed MAP makes the whole set inconsistent, even if the rest agree.
            if (stats.Any(s => !s.Ok)) return false;
            // An empty list counts as consistent.
            if (stats.Count <= 1) return true;
            string sig = stats[0].Signature;
            return stats.All(s => s.Signature == sig);
        }
    }
}
