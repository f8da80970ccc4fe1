using System;
using System.Collections.Generic;
using System.Linq;

namespace WorldRenewal.Core;

// Отбор зон для восстановления; ничего не знает об игре.
//
// Зона подходит, если она не исключена, она и все соседи (блок 3×3) простояли без посещений не меньше idleSeconds,
// и ни одна сгенерированная зона блока не защищена. Сначала берутся зоны, посещённые давнее всего.
public static class RenewalPicker
{
    public static List<ZoneKey> Pick(IEnumerable<ZoneKey> generated,
        VisitBook book,
        Func<ZoneKey, bool> excluded,
        Func<ZoneKey, bool> isProtected,
        double now, double idleSeconds, int max)
    {
        var gen = new HashSet<ZoneKey>(generated);
        var protectedCache = new Dictionary<ZoneKey, bool>();
        var result = new List<ZoneKey>();
        if (max <= 0)
        {
            return result;
        }

        // A zone missing from the book counts as idle, so unrecorded neighbours never block
        // renewal.
        bool Idle(ZoneKey n) => !book.TryGet(n, out double seen) || now - seen >= idleSeconds;

        bool IsProtectedCached(ZoneKey n)
        {
            // Ungenerated neighbours have no objects to inspect and cannot protect the block.
            if (!gen.Contains(n))
            {
                return false;
            }
            if (!protectedCache.TryGetValue(n, out bool value))
            {
                // Each zone is scanned at most once per pick, though it may belong to up to nine
                // candidate blocks.
                value = isProtected(n);
                protectedCache[n] = value;
            }
            return value;
        }

        foreach (var z in gen
            .Where(z => !excluded(z))
            .OrderBy(z => book.TryGet(z, out double seen) ? seen : double.MinValue) // давние посещения первыми
            .ThenBy(z => z.X).ThenBy(z => z.Y))
        {
            if (z.Block().All(Idle) && !z.Block().Any(IsProtectedCached))
            {
                result.Add(z);
                if (result.Count >= max)
                {
                    break;
                }
            }
        }
        return result;
    }
}
