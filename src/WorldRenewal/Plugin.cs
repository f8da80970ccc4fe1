using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WorldRenewal.Core;

namespace WorldRenewal
{
    // WorldRenewal - периодически восстанавливает дикий мир.
    //
    // Сервер отмечает, какие зоны рядом с игроками, запоминает время последнего посещения и возвращает нетронутые
    // зоны: удаляет их объекты и снимает отметку о генерации, чтобы зона и лут появились заново.
    //
    // Правила:
    // 1) Зона восстанавливается только когда в ней и вокруг неё никого не было долгое время (IdleDays).
    // 2) Зоны с постройками игроков, надгробиями, полками с предметом и приручёнными существами не трогаются.
    // 3) Вокруг стартового алтаря (SpawnProtectRadius) и у мест Mine Portal зоны защищены.
    //
    // В учёт записывается реальное время (Elralix.Clock.RealClock).
    // Первый запуск в готовом мире считает все сгенерированные зоны посещёнными сейчас.
    /// <summary>
    /// Server-side driver. The admin channel is polled every frame. Demolition has its own file
    /// poll. Visit tracking, renewal passes and saves run only while Enabled and once the world is
    /// fully loaded.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.WorldRenewal";
        public const string Name = "World Renewal";
        public const string Version = "0.1.5";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        // DryRun включён по умолчанию: только сообщения «восстановил бы зону …», объекты не удаляются.
        internal static ConfigEntry<bool> DryRun;
        internal static ConfigEntry<bool> DemolishEnabled;
        internal static ConfigEntry<float> IdleDays;
        internal static ConfigEntry<float> SpawnProtectRadius;
        internal static ConfigEntry<float> DemolishDefaultRadius;
        internal static ConfigEntry<float> DemolishMaxRadius;
        internal static ConfigEntry<int> CheckMinutes;
        internal static ConfigEntry<int> MaxZonesPerPass;
        internal static ConfigEntry<int> TouchRadius;
        internal static ConfigEntry<string> Biomes;

        private float _nextTouch;
        private float _nextSave;
        private float _nextDemolishFile;
        internal static bool Started;
        internal static float NextPass;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Учёт посещений и восстановление зон.");
            DryRun = Config.Bind("General", "DryRun", true,
                "Пробный режим: только журнал «восстановил бы зону …», мир не меняется. false — восстанавливать по-настоящему.");
            IdleDays = Config.Bind("General", "IdleDays", 7f,
                "Сколько дней (реальных) зона и её соседи должны простоять без игроков рядом.");
            CheckMinutes = Config.Bind("General", "CheckMinutes", 10,
                "Как часто искать зоны для восстановления, минуты.");
            MaxZonesPerPass = Config.Bind("General", "MaxZonesPerPass", 10,
                "Сколько зон восстанавливать за один проход.");
            SpawnProtectRadius = Config.Bind("Protection", "SpawnProtectRadius", 300f,
                "Радиус защиты вокруг стартового алтаря, м.");
            TouchRadius = Config.Bind("Visits", "TouchRadiusZones", 2,
                "Сколько зон вокруг игрока считаются посещёнными (сервер держит загруженными около двух).");
            Biomes = Config.Bind("Protection", "Biomes", "Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth",
                "Какие биомы восстанавливать: All или имена через запятую (Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean).");
            Elralix.Admin.AdminChannel.Register("renewal", RenewalAdmin.Verbs, RenewalAdmin.Handle, Log);

            DemolishEnabled = Config.Bind("Demolish", "Enabled", true,
                "Команда администратора «elralix demolish»: разобрать постройки игроков в круге с возвратом материалов. Не зависит от [General] Enabled.");
            DemolishDefaultRadius = Config.Bind("Demolish", "DefaultRadius", 20f, "Радиус scan/run без аргумента, м.");
            DemolishMaxRadius = Config.Bind("Demolish", "MaxRadius", 40f,
                "Наибольший радиус, м. Разобрать можно только то, что загружено у игроков рядом, поэтому больше ~60 м смысла нет.");
            Elralix.Admin.AdminChannel.Register("demolish", DemolishAdmin.Verbs, DemolishAdmin.Handle, Log);

            Log.LogInfo(Name + " " + Version + " загружен.");
        }

        private void Update()
        {
            Elralix.Admin.AdminChannel.Tick();
            // The demolish command file is checked every 5 s on the server whether or not
            // [General] Enabled is set, matching the Demolish setting's description.
            if (ZNet.instance != null && ZNet.instance.IsServer() && Time.time >= _nextDemolishFile)
            {
                _nextDemolishFile = Time.time + 5f;
                Elralix.Admin.AdminChannel.CheckFile(Guid + ".demolish", "Снос", DemolishAdmin.Handle);
            }
            // Everything below needs the server, all managers and generated locations. Without
            // generated locations, StartTemple and the generated-zone set would describe an
            // incomplete world.
            if (!Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null
                || WorldGenerator.instance == null || !ZoneSystem.instance.LocationsGenerated)
                return;
            try
            {
                // Runs once per process after the world is ready. The first pass waits 60 s and
                // the first save 300 s.
                if (!Started)
                {
                    Started = true;
                    Visits.Load();
                    NextPass = Time.time + 60f; // первый проход — через минуту: дать миру прогрузиться
                    _nextSave = Time.time + 300f;
                }
                // Timers are advanced before their work runs, so a step that throws is not retried
                // until its next interval.
                if (Time.time >= _nextTouch)
                {
                    _nextTouch = Time.time + 10f;
                    World.TouchPlayers();
                    Elralix.Admin.AdminChannel.CheckFile(Guid, "Обновление мира", RenewalAdmin.Handle);
                }
                if (Time.time >= NextPass)
                {
                    // CheckMinutes below 1 counts as 1. For example, 10 gives a 600 s gap between
                    // passes.
                    NextPass = Time.time + Mathf.Max(1, CheckMinutes.Value) * 60f;
                    World.Pass();
                }
                if (Time.time >= _nextSave)
                {
                    _nextSave = Time.time + 300f;
                    Visits.Save();
                }
            }
            catch (Exception ex)
            {
                // An error is only logged, and the loop carries on next frame.
                Log.LogError("Обновление мира: ошибка: " + ex);
            }
        }

        private void OnDestroy()
        {
            // Before the world loads there is nothing to save, and the save path is still unset.
            if (Started) Visits.Save();
        }

        /// <summary>
        /// Null means every biome is renewed: either "All" (any case) or an empty value. Names may
        /// be separated by commas, semicolons or spaces. Unknown names are skipped with a warning.
        /// If every name is unknown, the set is empty and no zone passes the biome check.
        /// </summary>
        internal static System.Collections.Generic.HashSet<Heightmap.Biome> BiomeFilter()
        {
            var raw = Biomes.Value.Trim();
            if (raw.Equals("All", StringComparison.OrdinalIgnoreCase) || raw == "") return null;
            var set = new System.Collections.Generic.HashSet<Heightmap.Biome>();
            foreach (var part in raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Heightmap.Biome b;
                if (Enum.TryParse(part.Trim(), true, out b)) set.Add(b);
                else Log.LogWarning("Обновление мира: неизвестный биом «" + part + "» в Biomes — пропущен.");
            }
            return set;
        }
    }
}
