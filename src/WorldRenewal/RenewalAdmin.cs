/*
 * Answers the "renewal" admin verbs. Handle parses the line and dispatches help, status and
 * dryrun, and any other verb gets the unknown-verb reply listing Verbs. Status collects counters
 * from Plugin, Visits and World into RenewalReport.Status. Dryrun runs the same zone selection as
 * a scheduled pass without deleting anything. Its rendered report is cached for 30 seconds of real
 * time since startup.
 */
using System;
using System.Linq;
using Elralix.Admin;
using UnityEngine;
using WorldRenewal.Core;

namespace WorldRenewal
{
    internal static class RenewalAdmin
    {
        /// <summary>
        /// Registered with AdminChannel alongside Handle, and also used to list the known verbs for
        /// unknown commands.
        /// </summary>
        internal static readonly string[] Verbs = { "status", "help", "dryrun" };

        private const string HelpText =
            "status — режим (Enabled, DryRun), посещений в учёте, сгенерированных зон, занятых охотой, IdleDays, MaxZonesPerPass, когда следующий проход\n" +
            "dryrun — какие зоны выбрал бы проход сейчас: число и первые 10 (координаты, биом, дни без игроков); ничего не удаляется\n" +
            "действия «run» нет: зоны восстанавливаются только по расписанию прохода";

        private const float CacheSeconds = 30f;
        private static string _cached;
        private static float _cachedAt = float.NegativeInfinity;

        public static string Handle(string line, string admin, string adminId)
        {
            var cmd = AdminCommand.Parse(line);
            switch (cmd.Verb)
            {
                case "help":   return HelpText;
                case "status": return Status();
                case "dryrun":
                    // Selection needs the loaded visit book and a ready world. Started is only set
                    // by Plugin.Update after every world instance exists.
                    if (!Plugin.Enabled.Value) return "модуль выключен в настройках (Enabled = false)";
                    if (!Plugin.Started) return "мод ещё не запущен: мир загружается";
                    return DryRun(admin);
                default: return AdminProtocol.Unknown(cmd.Verb, Verbs);
            }
        }

        private static string Status()
        {
            // Before start the zone system may not be ready, so the count is reported as 0.
            var generated = Plugin.Started ? World.GeneratedZones().Count() : 0;
            // -1 marks seconds-until-pass and the busy count as unavailable before start.
            return RenewalReport.Status(
                Plugin.Enabled.Value, Plugin.DryRun.Value, Visits.Book.Count, generated,
                Plugin.IdleDays.Value, Plugin.MaxZonesPerPass.Value,
                Plugin.Started ? Mathf.Max(0f, Plugin.NextPass - Time.time) : -1f,
                Plugin.Started ? BusyCount() : -1);
        }

        private static int BusyCount()
        {
            // Any failure while reading the busy files shows as -1 instead of breaking the status
            // reply.
            try { return World.BountyHuntBusy().Count; } catch (Exception) { return -1; }
        }

        /// <summary>Тот же выбор, что и обычный проход, только ничего не удаляется. Кэш 30 с.</summary>
        private static string DryRun(string admin)
        {
            var now = Time.realtimeSinceStartup;
            // Requiring a non-negative age keeps a backwards clock from serving a stale result.
            // For example, cached at 100 and asked at 112, it returns the cached text with "12 с
            // назад". At 130 it recomputes.
            if (_cached != null && now - _cachedAt >= 0f && now - _cachedAt < CacheSeconds)
                return _cached + "\n(результат " + Mathf.FloorToInt(now - _cachedAt) + " с назад)";
            // Select also adds generated zones missing from the visit book, stamped with the
            // current time.
            var picked = World.DryRun();
            Plugin.Log.LogInfo("Обновление мира: пробный выбор по команде (" + AdminProtocol.ForLog(admin) + ") — зон " + picked.Count + ", ничего не удалено.");
            _cached = RenewalReport.DryRun(picked, Plugin.MaxZonesPerPass.Value);
            // The timestamp is taken after the report is built, so the 30 seconds count from then.
            _cachedAt = Time.realtimeSinceStartup;
            return _cached;
        }
    }
}
