/*
 * Rejects a pixel map whose ports with LEDs break the layout rules, by throwing
 * InvalidDataException with a message that lists the offending ports. The checks run in a fixed
 * order (LED count, then port number, then duplicate numbers), and only the first failing check is
 * reported.
 */
using System;
using System.IO;
using System.Linq;
using SeldaFen.Core.Models;

namespace SeldaFen.App.Services
{
    public static class MapUsageValidator
    {
        public const int MaxLedPerPort = 2000;

        public static void ValidateForMain(PixelMap map)
        {
            // Ports with zero pixels are left out of every check, and sorting by Id fixes the
            // order in which ports appear in the messages.
            System.Collections.Generic.List<Port> ports = map.Ports
                .Where(p => p.PixelCount > 0)
                .OrderBy(p => p.Id)
                .ToList();
            // A map with no lit ports passes unchecked.
            if (ports.Count == 0) return;

            string[] overLimit = ports
                .Where(p => p.PixelCount > MaxLedPerPort)
                .Select(p => "#" + p.Number + " (" + p.PixelCount + " LED)")
                .ToArray();
            if (overLimit.Length > 0)
                throw new InvalidDataException("MAP không hợp lệ: Mỗi cổng tối đa " + MaxLedPerPort + " LED. Vượt quá: " + string.Join(", ", overLimit) + ".");

            string[] invalidNo = ports
                .Where(p => p.Number < 1)
                .Select(p => "#" + p.Number + " (Port " + p.Id + ")")
                .ToArray();
            if (invalidNo.Length > 0)
                throw new InvalidDataException("MAP không hợp lệ: Cổng số phải từ 1 trở lên. Sai: " + string.Join(", ", invalidNo) + ".");

            // Two lit ports both numbered 3 throw, naming both Ids; an empty port may reuse a lit
            // port's number.
            var duplicate = ports.GroupBy(p => p.Number).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
                throw new InvalidDataException("MAP không hợp lệ: Cổng số #" + duplicate.Key + " bị trùng (" + string.Join(", ", duplicate.Select(p => "Port " + p.Id)) + ").");
        }
    }
}
