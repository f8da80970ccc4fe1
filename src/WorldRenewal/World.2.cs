/*
 * Reads the game's generated-zone set and its per-sector object lists through reflection and keeps
 * them for later calls. TouchPlayers stamps visits around connected players. Pass gathers spawn,
 * Mine Portal and biome inputs once, then gives RenewalPicker two callbacks: a position check and
 * an object scan. Each zone it picks is either logged only, in dry mode, or renewed. Renewing
 * destroys the sector's non-player objects, drops the zone from the generated set, clears its
 * location's placed flag and stamps it as visited now.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using WorldRenewal.Core;

namespace WorldRenewal;

// Чтение и восстановление мира. Только сервер.
//
// Зона считается занятой, если в её секторе есть:
//   игрок или надгробие;
//   постройка с ненулевым creator — её поставил игрок;
//   предметная полка с предметом (s_item != 0);
//   приручённое существо (s_tamed).
//
// Восстановление зоны: удалить все ZDO её сектора, кроме игроков, убрать зону из списка сгенерированных и
// снять отметку m_placed с её локации — зона и локация появятся заново при следующей загрузке.
internal static class World
{
    /// <summary>
    /// Set on first use by Generated and then reused.
    /// </summary>
    private static HashSet<Vector2s>? _generated;
    /// <summary>
    /// Read by reflection on the first ZoneObjects call and reused afterwards.
    /// </summary>
    private static List<ZDO>[]? _bySector;
    private static bool _reported;

    // Кэш классификации по хэшу префаба.
    private static readonly Dictionary<int, Kind> Kinds = new();

    private enum Kind { Other, Piece, Tombstone, ItemStand, Player, Character }

    /// <summary>
    /// This is the game's own set, so Remove in Renew changes what the game considers generated.
    /// </summary>
    private static HashSet<Vector2s> Generated =>
        _generated ??= (HashSet<Vector2s>)AccessTools.Field(typeof(ZoneSystem), "m_generatedZones").GetValue(ZoneSystem.instance);

    /// <summary>
    /// ToList snapshots the set so later removals do not disturb a caller that is still
    /// enumerating.
    /// </summary>
    public static IEnumerable<ZoneKey> GeneratedZones() =>
        Generated.Select(z => new ZoneKey(z.x, z.y)).ToList();

    // Отмечает посещёнными зоны в квадрате (2·TouchRadius+1)² вокруг каждого игрока: при радиусе 2 — 25 зон.
    public static void TouchPlayers()
    {
        double now = ZNet.instance.GetTimeSeconds();
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            var playerZdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (playerZdo == null)
            {
                continue; // игрок отключился или ещё не заспавнен — в этом проходе его нет
            }
            Vector2s center = ZoneSystem.GetZone(playerZdo.GetPosition());
            // The radius is clamped at 0, so a negative setting still stamps the player's own
            // zone.
            Visits.Book.Touch(new ZoneKey(center.x, center.y), Mathf.Max(0, Plugin.TouchRadius.Value), now);
        }
    }

    public static void Pass()
    {
        double now = ZNet.instance.GetTimeSeconds();
        List<ZoneKey> all = GeneratedZones().ToList();
        // Zones generated since the last pass start their idle time now, so newly explored land
        // waits the full IdleDays.
        int added = Visits.Book.AddUnknown(all, now);

        // These are computed once per pass and shared by every ZoneExcluded call.
        var biomes = Plugin.BiomeFilter();
        Vector3? spawn = StartTemple();
        List<TrialBlock> trialBlocks = MinePortalBlocks();

        if (!_reported)
        {
            _reported = true;
            Plugin.Log.LogInfo("Обновление мира: стартовый алтарь "
                + (spawn is { } s ? s.ToString("F0") : "не найден") + " (защита "
                + Plugin.SpawnProtectRadius.Value.ToString("0") + " м), мест Mine Portal "
                + trialBlocks.Count + ", биомы " + Plugin.Biomes.Value + ", срок "
                + Plugin.IdleDays.Value.ToString("0.##") + " дн., "
                + (Plugin.DryRun.Value ? "пробный режим" : "боевой режим") + ".");
        }

        // Counts distinct protected zones that were checked, because the picker caches each zone's
        // isProtected result.
        int protectedZones = 0;
        List<ZoneKey> picks = RenewalPicker.Pick(all, Visits.Book,
            z => ZoneExcluded(z, spawn, trialBlocks, biomes),
            z =>
            {
                bool isProtected = IsProtected(z);
                if (isProtected)
                {
                    protectedZones++;
                }
                return isProtected;
            },
            now, Plugin.IdleDays.Value * 86400d, Plugin.MaxZonesPerPass.Value);

        bool dry = Plugin.DryRun.Value;
        int logged = 0;
        foreach (ZoneKey zone in picks)
        {
            // In live mode this is always true; in dry mode only the first 20 picks are logged,
            // because logged++ runs only when dry.
            Renew(zone, dry, now, !dry || logged++ < 20);
        }
        if (dry && picks.Count > 20)
        {
            Plugin.Log.LogInfo("Обновление мира: … и ещё " + (picks.Count - 20) + " зон.");
        }
        // The summary is written only when a pass picked or added something, so quiet passes leave
        // no line.
        if (picks.Count > 0 || added > 0)
        {
            Plugin.Log.LogInfo("Обновление мира: проход — зон в мире " + all.Count + ", новых в учёте "
                + added + ", защищённых встречено " + protectedZones + ", "
                + (dry ? "восстановил бы " + picks.Count + " (пробный режим)." : "восстановлено " + picks.Count + "."));
        }
    }

    private static bool ZoneExcluded(ZoneKey zone, Vector3? spawn, List<TrialBlock> trialBlocks, System.Collections.Generic.HashSet<Heightmap.Biome>? biomes)
    {
        Vector3 pos = ZoneSystem.GetZonePos(new Vector2s((short)zone.X, (short)zone.Y));
        if (new Vector2(pos.x, pos.z).magnitude > 9936f)
        {
            return true; // за краем мира
        }
        if (spawn.HasValue && Utils.DistanceXZ(pos, spawn.Value) < Plugin.SpawnProtectRadius.Value)
        {
            return true; // защита вокруг стартового алтаря
        }
        // A zone is excluded when both offsets are within Radius, a 13×13 square for radius 6;
        // with a site at (10,4), zone (16,-2) is excluded but (17,4) is not.
        if (trialBlocks.Any(t => Mathf.Abs(t.X - zone.X) <= t.Radius && Mathf.Abs(t.Y - zone.Y) <= t.Radius))
        {
            return true; // рядом место Mine Portal
        }
        // A null set means every biome is allowed; the biome is sampled at the zone's centre.
        if (biomes != null && !biomes.Contains(WorldGenerator.instance.GetBiome(pos)))
        {
            return true; // биом не трогаем
        }
        return false;
    }

    // Занята ли зона: игрок, надгробие, постройка игрока, полка с предметом или приручённое существо.
    private static bool IsProtected(ZoneKey zone)
    {
        // Returns at the first object that protects; a piece whose creator is 0 does not protect.
        foreach (ZDO z in ZoneObjects(zone))
        {
            switch (KindOf(z.GetPrefab()))
            {
                case Kind.Piece:
                    if (z.GetLong(ZDOVars.s_creator, 0L) != 0L)
                    {
                        return true;
                    }
                    break;
                case Kind.Tombstone:
                case Kind.Player:
                    return true;
                case Kind.ItemStand:
                    if (z.GetInt(ZDOVars.s_item, 0) != 0)
                    {
                        return true;
                    }
                    break;
                case Kind.Character:
                    if (z.GetBool(ZDOVars.s_tamed, false))
                    {
                        return true;
                    }
                    break;
            }
        }

        return false;
    }

    private static void Renew(ZoneKey zone, bool dry, double now, bool log)
    {
        var z2 = new Vector2s((short)zone.X, (short)zone.Y);

        List<ZDO> objects = ZoneObjects(zone);

        Vector3 center = ZoneSystem.GetZonePos(z2);
        bool hasLocation = ZoneSystem.instance.m_locationInstances.TryGetValue(z2, out var location);

        string description = $"{zone} ({WorldGenerator.instance.GetBiome(center)}, "
            + $"локация {(hasLocation ? location.m_location?.m_prefab.Name ?? "?" : "—")}, объектов {objects.Count})";
        // Dry mode returns before any change and does not stamp the book, so the same zone can be
        // reported again next pass.
        if (dry)
        {
            if (log)
            {
                Plugin.Log.LogInfo("Обновление мира: восстановил бы зону " + description + ".");
            }
            return;
        }

        // Players are kept. Ownership is set to this session just before each destroy.
        foreach (ZDO z in objects.Where(o => KindOf(o.GetPrefab()) != Kind.Player))
        {
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }
        Generated.Remove(z2);
        if (hasLocation)
        {
            // The value read by TryGetValue is written back, so the cleared flag is stored in the
            // dictionary.
            location.m_placed = false;
            ZoneSystem.instance.m_locationInstances[z2] = location;
        }
        // Stamping now makes the zone wait a full idle period before it can be picked again.
        Visits.Book.Set(zone, now);

        Plugin.Log.LogInfo("Обновление мира: восстановлена зона " + description + ".");
    }

    private static List<ZDO> ZoneObjects(ZoneKey zone)
    {
        if (_bySector == null)
        {
            _bySector = (List<ZDO>[])AccessTools.Field(typeof(ZDOMan), "m_objectsBySector").GetValue(ZDOMan.instance);
        }
        uint idx = ZoneSystem.SectorToIndex(new Vector2s((short)zone.X, (short)zone.Y)).Sector;
        List<ZDO>? sector = idx < _bySector.Length ? _bySector[idx] : null;
        // A copy is returned so Renew can destroy objects while iterating; an out-of-range index
        // or a null sector gives an empty list.
        return sector == null ? new List<ZDO>() : new List<ZDO>(sector);
    }

    private static Kind KindOf(int hash)
    {
        // The order of checks decides the kind: Player is tested before Character, and an item
        // stand that is also a Piece is classed as Piece, so it is judged by creator rather than
        // by item. Prefabs that are not found become Other, and results are cached per hash.
        if (!Kinds.TryGetValue(hash, out Kind kind))
        {
            GameObject? prefab = ZNetScene.instance.GetPrefab(hash);
            kind = prefab == null ? Kind.Other
                : prefab.GetComponent<Player>() != null ? Kind.Player
                : prefab.GetComponent<TombStone>() != null ? Kind.Tombstone
                : prefab.GetComponent<ItemStand>() != null && prefab.GetComponent<Piece>() == null ? Kind.ItemStand
                : prefab.GetComponent<Piece>() != null ? Kind.Piece
                : prefab.GetComponent<Character>() != null ? Kind.Character
                : Kind.Other;
            Kinds[hash] = kind;
        }
        return kind;
    }

    // Позиция стартового алтаря среди локаций мира.
    private static System.Nullable<Vector3> StartTemple()
    {
        // Returns the first matching location, or null when none is found, in which case
        // ZoneExcluded skips the spawn check.
        foreach (var kv in ZoneSystem.instance.m_locationInstances)
        {
            if (kv.Value.m_location?.m_prefab.Name == "StartTemple")
            {
                return kv.Value.m_position;
            }
        }
        return null;
    }

    private struct TrialBlock { public int X; public int Y; public int Radius; }

    // Места Mine Portal из файла <мир>.slots.txt: строки из трёх полей, второе и третье — координаты зоны.
    private static List<TrialBlock> MinePortalBlocks()
    {
        var blocks = new List<TrialBlock>();
        // File names are sanitised the same way as in Visits.Load.
        string world = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
        string path = Path.Combine(Paths.ConfigPath, "elralix.MinePortal", world + ".slots.txt");
        if (!File.Exists(path))
        {
            return blocks;
        }
        // A missing file gives an empty list. Lines must have exactly three space-separated fields
        // with integer second and third fields; other lines are ignored, and the first field is
        // never read.
        foreach (string l in File.ReadAllLines(path))
        {
            string[] p = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 3 && int.TryParse(p[1], out int x) && int.TryParse(p[2], out int z))
            {
                blocks.Add(new TrialBlock { X = x, Y = z, Radius = 6 });
            }
        }
        return blocks;
    }
}
