using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace WorldRenewal;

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
// В учёт записывается время сервера (ZNet).
// Первый запуск в готовом мире считает все сгенерированные зоны посещёнными сейчас.
[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "elralix.WorldRenewal";
    public const string Name = "World Renewal";
    public const string Version = "0.1.0";

    /// <summary>
    /// Assigned in Awake before Update can run, so the null-forgiving initial value is never
    /// observed by the rest of the mod.
    /// </summary>
    internal static ManualLogSource Log = null!;

    internal static ConfigEntry<bool> Enabled = null!;
    // DryRun включён по умолчанию: только сообщения «восстановил бы зону …», объекты не удаляются.
    internal static ConfigEntry<bool> DryRun = null!;
    internal static ConfigEntry<float> IdleDays = null!;
    internal static ConfigEntry<float> SpawnProtectRadius = null!;
    internal static ConfigEntry<int> CheckMinutes = null!;
    internal static ConfigEntry<int> MaxZonesPerPass = null!;
    internal static ConfigEntry<int> TouchRadius = null!;
    internal static ConfigEntry<string> Biomes = null!;

    private float _nextTouch;
    private float _nextPass;
    private float _nextSave;
    private bool _started;

    private void Awake()
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "Учёт посещений и восстановление зон.");
        DryRun = Config.Bind("General", "DryRun", true, "Пробный режим: только журнал «восстановил бы зону …», мир не меняется. false — восстанавливать по-настоящему.");
        IdleDays = Config.Bind("General", "IdleDays", 7f, "Сколько дней (реальных) зона и её соседи должны простоять без игроков рядом.");
        CheckMinutes = Config.Bind("General", "CheckMinutes", 10, "Как часто искать зоны для восстановления, минуты.");
        MaxZonesPerPass = Config.Bind("General", "MaxZonesPerPass", 10, "Сколько зон восстанавливать за один проход.");
        SpawnProtectRadius = Config.Bind("Protection", "SpawnProtectRadius", 300f, "Радиус защиты вокруг стартового алтаря, м.");
        TouchRadius = Config.Bind("Visits", "TouchRadiusZones", 2, "Сколько зон вокруг игрока считаются посещёнными (сервер держит загруженными около двух).");
        Biomes = Config.Bind("Protection", "Biomes", "Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth",
            "Какие биомы восстанавливать: All или имена через запятую (Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean).");

        Log.LogInfo(Name + " " + Version + " загружен.");
    }

    private void Update()
    {
        // Everything below needs the server-side singletons and placed locations; on a client or
        // before the world is ready the whole update is skipped, and the first-run setup waits
        // with it.
        if (!Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()
            || ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null
            || WorldGenerator.instance == null || !ZoneSystem.instance.LocationsGenerated)
        {
            return;
        }

        try
        {
            // One-time start runs inside the try so a failing Load is logged; _started is set
            // first, so a failed Load is not retried each frame.
            if (!_started)
            {
                _started = true;
                Visits.Load();
                _nextPass = Time.time + 60f; // первый проход — через минуту: дать миру прогрузиться
                _nextSave = Time.time + 300f;
            }

            if (Time.time >= _nextTouch)
            {
                // Players are sampled every 10 s; at 2 zones around them a walking player cannot
                // skip past the touched square between samples.
                _nextTouch = Time.time + 10f;
                World.TouchPlayers();
            }

            if (Time.time >= _nextPass)
            {
                // Clamped to at least one minute, so CheckMinutes of 0 or below does not run a
                // pass every frame.
                _nextPass = Time.time + Mathf.Max(1, CheckMinutes.Value) * 60f;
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
            Log.LogError("Обновление мира: ошибка: " + ex);
        }
    }

    private void OnDestroy()
    {
        // Without a started session there is no path and no loaded book, so nothing is written on
        // shutdown.
        if (_started)
        {
            Visits.Save();
        }
    }

    /// <summary>
    /// Returns null for "All" or an empty value, meaning no biome filter; a list with only unknown
    /// names gives an empty set, which excludes every zone.
    /// </summary>
    internal static System.Collections.Generic.HashSet<Heightmap.Biome>? BiomeFilter()
    {
        string v = Biomes.Value.Trim();
        if (v.Equals("All", StringComparison.OrdinalIgnoreCase) || v == "")
        {
            return null;
        }

        var set = new System.Collections.Generic.HashSet<Heightmap.Biome>();
        // Names may be separated by commas, semicolons or spaces; matching ignores case.
        foreach (string name in v.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (Enum.TryParse(name.Trim(), true, out Heightmap.Biome biome))
            {
                set.Add(biome);
            }
            else
            {
                Log.LogWarning("Обновление мира: неизвестный биом «" + name + "» в Biomes — пропущен.");
            }
        }
        return set;
    }
}
