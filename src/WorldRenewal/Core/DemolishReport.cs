/*
 * Turns a demolish result into reply text: a status line, a scan preview that tells the admin a
 * matching run is accepted for two minutes, and a run notice. Scan and Run share one circle header
 * and one details block, so both describe the same findings in the same words. Numbers go through
 * the invariant culture, so decimals always print with a dot.
 */
using System.Globalization;
using System.Linq;

namespace WorldRenewal.Core
{
    /// <summary>Тексты ответов модуля «demolish».</summary>
    public static class DemolishReport
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Status(bool enabled, float defaultRadius, float maxRadius)
        {
            return "снос " + (enabled ? "включён" : "выключен ([Demolish] Enabled = false)") +
                   ", радиус по умолчанию " + defaultRadius.ToString("0.#", Inv) + " м, наибольший " + maxRadius.ToString("0.#", Inv) + " м";
        }

        public static string Scan(DemolishFindings found)
        {
            return Circle(found) + ": будет разобрано " + Details(found) +
                   "\nrun с тем же радиусом в течение 2 минут разберёт найденное";
        }

        public static string Run(DemolishFindings found)
        {
            return Circle(found) + ": разбирается " + Details(found);
        }

        private static string Circle(DemolishFindings found)
        {
            // The radius keeps at most one decimal (30 prints as "30", 30.5 as "30.5"), and the
            // centre is rounded to whole metres.
            return "круг " + found.Radius.ToString("0.#", Inv) + " м вокруг " +
                   found.X.ToString("0", Inv) + "," + found.Z.ToString("0", Inv);
        }

        // The targets with the count per creator, then what is left alone.
        private static string Details(DemolishFindings found)
        {
            return found.Targets + " (сундуков " + found.Containers + ")" +
                   (found.Creators.Count == 0 ? "" : "\nпо создателям: " +
                    string.Join(", ", found.Creators.OrderByDescending(c => c.Value).Select(c => c.Key + " — " + c.Value))) +
                   "\nпропущено: не загружено " + found.Unloaded + ", корабли и телеги " + found.Vehicles + ", неразбираемые " + found.Fixed;
        }
    }
}
