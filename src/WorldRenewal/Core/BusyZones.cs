using System;
using System.Collections.Generic;
using System.Globalization;

namespace WorldRenewal.Core
{
    /// <summary>Зоны, которые другие модули сообщают файлом как занятые: в каждой строке последние два числа — координаты
    /// зоны «x y», всё остальное — комментарий. Здесь только разбор.</summary>
    public static class BusyZones
    {
        /// <summary>Сколько зон вокруг занятой считаем тоже занятыми.</summary>
        public const int Radius = 1;

        /// <summary>Каталоги модулей с файлами занятости (&lt;каталог&gt;/&lt;мир&gt;.busy.txt).</summary>
        public static readonly string[] Sources = { "elralix.BountyHunt", "elralix.Renegades" };
        /// <summary>
        /// '\r' is included so CRLF line endings parse like LF.
        /// </summary>
        private static readonly char[] Spaces = { ' ', '\t', '\r' };

        /// <summary>Зоны из всех текстов без повторов.</summary>
        public static List<ZoneKey> ParseAll(IEnumerable<string> texts)
        {
            // Missing texts (null) add nothing. Duplicates across sources are dropped, and the
            // first order is kept.
            var result = new List<ZoneKey>();
            foreach (var text in texts)
            foreach (var zone in Parse(text))
                if (!result.Contains(zone)) result.Add(zone);
            return result;
        }

        public static List<ZoneKey> Parse(string text)
        {
            var result = new List<ZoneKey>();
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var w = raw.Split(Spaces, StringSplitOptions.RemoveEmptyEntries);
                // Only the last two tokens matter, parsed in invariant culture. For example, "hunt
                // 3 -4" gives zone (3,-4). Lines with fewer than two tokens or non-integer tail
                // tokens are skipped.
                if (w.Length >= 2 && int.TryParse(w[w.Length - 2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) &&
                    int.TryParse(w[w.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y))
                {
                    var zone = new ZoneKey(x, y);
                    if (!result.Contains(zone)) result.Add(zone);
                }
            }
            return result;
        }

        /// <summary>
        /// Square test: radius 1 covers a 3×3 block of 9 zones around each busy zone.
        /// </summary>
        public static bool Covers(IEnumerable<ZoneKey> busy, ZoneKey zone, int radius = Radius)
        {
            foreach (var b in busy)
                if (Math.Abs(b.X - zone.X) <= radius && Math.Abs(b.Y - zone.Y) <= radius) return true;
            return false;
        }
    }
}
