using System;

namespace Elralix.Clock
{
    /// <summary>
    /// The real clock: seconds since 1 January 1970 UTC, and the conversion of world-clock
    /// times into it.
    /// </summary>
    public static class RealClock
    {
        // A positive time below this is taken as world time; larger values are real-clock seconds.
        public const double WorldClockLimit = 1e9;

        public static double Now { get { return (DateTime.UtcNow - Epoch).TotalSeconds; } }

        /// <summary>
        /// Zero and negative times are never world time, and neither is anything from 1e9 up.
        /// </summary>
        public static bool IsWorldTime(double t) { return t > 0 && t < WorldClockLimit; }

        /// <summary>
        /// Carries a world-clock time into the real clock, keeping its distance from now:
        /// worldNow and realNow are the two clocks sampled together. Any other time is
        /// returned unchanged.
        /// </summary>
        public static double FromWorld(double t, double worldNow, double realNow)
        {
            // Example: worldNow 5000 and t 4700 give realNow − 300, 300 seconds before now on the
            // real clock.
            return IsWorldTime(t) ? realNow - (worldNow - t) : t;
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
