/*
 * Builds the reply texts of the renewal module: a status summary of the mode, the counts and the
 * time to the next pass, and a dry-run list of the zones a pass would pick now. RenewalCandidate
 * carries one such zone with its biome and idle days. DryRun names at most Shown of them and only
 * counts the rest. Numbers go through the invariant culture, so decimals print with a dot whatever
 * the server's locale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace WorldRenewal.Core
{
    /// <summary>Зона, которую проход выбрал бы сейчас: для ответа «renewal dryrun».</summary>
    public sealed class RenewalCandidate
    {
        public ZoneKey Zone;
        public string Biome;
        public double IdleDays;
    }

    /// <summary>Тексты ответов модуля «renewal».</summary>
    public static class RenewalReport
    {
        /// <summary>Сколько зон dryrun показывает поимённо.</summary>
        public const int Shown = 10;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>nextPassSeconds и busy, равные -1, — неизвестно: мир ещё не загружен или файл занятости не прочитан.</summary>
        public static string Status(bool enabled, bool dryRun, int visits, int generated, float idleDays,
                                    int maxZonesPerPass, float nextPassSeconds, int busy)
        {
            // Any negative busy or nextPassSeconds prints as unknown, not only -1.
            return "режим: " + (enabled ? "включён" : "выключен (Enabled = false)") + ", " +
                   (dryRun ? "пробный (DryRun = true): зоны только в журнале" : "боевой (DryRun = false): зоны восстанавливаются") + "\n" +
                   "посещений в учёте: " + visits + ", сгенерированных зон: " + generated + ", занятых охотой: " +
                   (busy < 0 ? "неизвестно" : busy.ToString(Inv)) + "\n" +
                   "IdleDays: " + idleDays.ToString("0.##", Inv) + " дн., MaxZonesPerPass: " + maxZonesPerPass + "\n" +
                   "следующий проход: " + (nextPassSeconds < 0 ? "неизвестно (мир ещё загружается)" : "через " + nextPassSeconds.ToString("0", Inv) + " с");
        }

        public static string DryRun(List<RenewalCandidate> picked, int maxZonesPerPass)
        {
            // The count is of everything picked, which can be more than the lines listed below.
            var text = new StringBuilder("проход выбрал бы сейчас зон: " + picked.Count + " (не больше " + maxZonesPerPass + " за проход)");
            // Zone coordinates are multiplied by 64 to give metres, so zone (2, -3) prints as
            // (128, -192 м).
            for (int i = 0; i < picked.Count && i < Shown; i++)
                text.Append("\nзона ").Append(picked[i].Zone).Append(" (").Append((picked[i].Zone.X * 64).ToString(Inv)).Append(", ")
                    .Append((picked[i].Zone.Y * 64).ToString(Inv)).Append(" м) — ").Append(picked[i].Biome)
                    .Append(", без игроков ").Append(picked[i].IdleDays.ToString("0.#", Inv)).Append(" дн.");
            // Beyond ten zones only a count follows: 14 picked give ten lines and then "… и ещё
            // 4".
            if (picked.Count > Shown)
                text.Append("\n… и ещё ").Append(picked.Count - Shown);
            return text.ToString();
        }
    }
}
