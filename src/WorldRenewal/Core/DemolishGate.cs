using System;
using System.Collections.Generic;

namespace WorldRenewal.Core
{
    /// <summary>scan → run: run разбирает только то, что scan того же администратора показал недавно с тем же радиусом
    /// и почти в той же точке — иначе первый же run с опечаткой стоил бы настоящей постройки без предупреждения.</summary>
    public sealed class DemolishGate
    {
        public const double MaxAgeSeconds = 120;
        public const double MaxShift = 5;

        private sealed class Scan { public double Radius, X, Z, At; }
        /// <summary>
        /// One pending scan per admin. A new scan replaces the previous one.
        /// </summary>
        private readonly Dictionary<string, Scan> _scans = new Dictionary<string, Scan>();

        public void Remember(string admin, double radius, double x, double z, double now)
        {
            // A null admin is stored under "", so all null callers share one slot.
            _scans[admin ?? ""] = new Scan { Radius = radius, X = x, Z = z, At = now };
        }

        /// <summary>null — разбирать можно; иначе текст отказа.</summary>
        public string Take(string admin, double radius, double x, double z, double now)
        {
            Scan scan;
            if (!_scans.TryGetValue(admin ?? "", out scan))
                return "сначала scan с тем же радиусом: он покажет, что будет разобрано";
            // A scan that has expired, or dated in the future after the clock went back, is
            // discarded.
            if (now - scan.At > MaxAgeSeconds || now < scan.At)
            {
                _scans.Remove(admin ?? "");
                return "scan старше 2 минут — повторите scan";
            }
            // The radius must match to within 0.01 m.
            if (Math.Abs(scan.Radius - radius) > 0.01)
                return "радиус не тот, что в scan (" + scan.Radius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " м) — повторите scan";
            var dx = scan.X - x; var dz = scan.Z - z;
            // The distance is compared squared against 25. A shift of (3,4) is exactly 5 m and
            // passes; (4,4) is about 5.66 m and is refused.
            if (dx * dx + dz * dz > MaxShift * MaxShift)
                return "центр сместился больше чем на 5 м после scan — повторите scan";
            // A scan is used up by one successful run.
            _scans.Remove(admin ?? "");
            return null;
        }
    }

    /// <summary>Что было найдено в круге, с числом по авторам.</summary>
    public sealed class DemolishFindings
    {
        public double Radius, X, Z;
        public int Targets, Unloaded, Vehicles, Fixed, Containers;
        public readonly Dictionary<string, int> Creators = new Dictionary<string, int>();
    }
}
