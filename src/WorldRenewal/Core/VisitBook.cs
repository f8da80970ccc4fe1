/*
 * Keeps one last-visit time per zone and raises Changed on every write path except Parse, so the
 * saver can skip untouched books. Touch, Set and AddUnknown fill the map, TryGet is what the
 * picker reads, and Serialize and Parse convert it to and from the same line-per-zone text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Elralix.Clock;

namespace WorldRenewal.Core;

// Время последнего посещения каждой зоны. Формат файла: строки "x y время".
public sealed class VisitBook
{
    private readonly Dictionary<ZoneKey, double> _last = new();

    public int Count => _last.Count;

    /// <summary>
    /// Raised by Set, AddUnknown and ToRealTime, and never cleared here; the code that saves the
    /// book resets it after a successful write.
    /// </summary>
    public bool Changed { get; set; }

    public bool TryGet(ZoneKey zone, out double time) => _last.TryGetValue(zone, out time);

    public void Set(ZoneKey zone, double time)
    {
        _last[zone] = time;
        Changed = true;
    }

    /// <summary>
    /// Stamps the (2·radius+1)² square centred on the zone, for example 25 zones for radius 2;
    /// radius 0 stamps only the centre, and a negative radius runs no iterations and changes
    /// nothing.
    /// </summary>
    public void Touch(ZoneKey center, int radius, double now)
    {
        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                Set(new ZoneKey(center.X + dx, center.Y + dy), now);
            }
        }
    }

    /// <summary>
    /// Existing entries are left alone, so a known zone's idle time is not reset; a zone listed
    /// twice is counted once because the second occurrence is already in the map.
    /// </summary>
    public int AddUnknown(IEnumerable<ZoneKey> zones, double now)
    {
        int added = 0;
        foreach (ZoneKey zone in zones)
        {
            if (!_last.ContainsKey(zone))
            {
                _last[zone] = now;
                added++;
            }
        }
        Changed |= added > 0;
        return added;
    }

    /// <summary>
    /// Carries every entry still on the world clock into the real clock; returns how many were
    /// converted and marks the book changed when any were, so the next Save rewrites the file.
    /// </summary>
    public int ToRealTime(double worldNow, double realNow)
    {
        int converted = 0;
        // The keys are copied first so the loop can assign _last[zone] without enumerating the
        // same collection it changes.
        foreach (ZoneKey zone in _last.Keys.ToList())
        {
            if (RealClock.IsWorldTime(_last[zone]))
            {
                _last[zone] = RealClock.FromWorld(_last[zone], worldNow, realNow);
                converted++;
            }
        }
        Changed |= converted > 0;
        return converted;
    }

    public string Serialize()
    {
        var sb = new StringBuilder();
        // Sorting by X, then Y makes the same content always produce the same text; "R" with the
        // invariant culture writes a double that Parse reads back to the same value.
        foreach (var kv in _last.OrderBy(p => p.Key.X).ThenBy(p => p.Key.Y))
        {
            sb.Append(kv.Key.X.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(kv.Key.Y.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(kv.Value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
        }
        return sb.ToString();
    }

    public static VisitBook Parse(string text, out int badLines)
    {
        var book = new VisitBook();
        badLines = 0;
        // A null text is read as empty and gives an empty book with zero bad lines; Trim also
        // drops a trailing '\r' from CRLF files.
        foreach (string raw in (text ?? "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // Splitting on a single space means two adjacent spaces leave an empty field, so the
            // line fails the three-field check and is counted as bad.
            string[] parts = line.Split(' ');
            if (parts.Length == 3
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y)
                && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double time))
            {
                // Writing the map directly leaves Changed false for a freshly parsed book; if
                // coordinates repeat, the last line wins.
                book._last[new ZoneKey(x, y)] = time;
            }
            else
            {
                badLines++;
            }
        }
        return book;
    }
}
