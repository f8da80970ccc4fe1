/*
 * Turns the words after "demolish" into a radius and an optional ground centre, returning either a
 * filled result or one that carries only Error. Each word is trimmed. A word with a comma is read
 * as the centre, otherwise the first number is read as the radius. Any other word, a second centre
 * or a second number fails at once. Numbers are parsed with the invariant culture, and NaN and
 * infinities are rejected.
 */
using System.Collections.Generic;
using System.Globalization;

namespace WorldRenewal.Core
{
    /// <summary>Аргументы «elralix demolish [радиус] [x,z]»: радиус в метрах и центр на земле.</summary>
    public sealed class DemolishArgs
    {
        public double Radius;
        public bool HasCentre;
        public double X, Z;
        public string Error;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>args — всё после «demolish». Без аргументов — радиус по умолчанию и без центра.</summary>
        public static DemolishArgs Parse(IList<string> args, double defaultRadius, double maxRadius)
        {
            var result = new DemolishArgs { Radius = defaultRadius };
            bool radiusSet = false;
            // Null args are treated as empty, so the result keeps defaultRadius and HasCentre
            // stays false.
            foreach (var raw in args ?? new string[0])
            {
                var a = raw.Trim();
                if (a.Contains(","))
                {
                    var xz = a.Split(',');
                    // Number writes straight into result.X and Z, but Fail returns a fresh object,
                    // so partial values are dropped. "120,-340" gives X 120 and Z -340, while
                    // "1,2,3" splits into three parts and fails.
                    if (result.HasCentre || xz.Length != 2 || !Number(xz[0], out result.X) || !Number(xz[1], out result.Z))
                        return Fail("центр — «x,z» в метрах, например 120,-340; получено «" + a + "»");
                    result.HasCentre = true;
                }
                else if (!radiusSet && Number(a, out var r))
                {
                    // The accepted range is above 0 up to maxRadius inclusive. With maxRadius 40,
                    // "40" passes and "41" fails.
                    if (r <= 0 || r > maxRadius)
                        return Fail("радиус — от 1 до " + maxRadius.ToString("0.#", Inv) + " м (MaxRadius); получено " + a);
                    result.Radius = r;
                    radiusSet = true;
                }
                else return Fail("непонятный аргумент «" + a + "»: нужен радиус в метрах и/или центр x,z");
            }
            return result;
        }

        private static bool Number(string s, out double v)
        {
            return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// A failed result has Error set. Radius is 0 and HasCentre is false, so callers must check
        /// Error first.
        /// </summary>
        private static DemolishArgs Fail(string error) { return new DemolishArgs { Error = error }; }
    }
}
