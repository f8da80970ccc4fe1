using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using WorldRenewal.Core;

namespace WorldRenewal
{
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
    /// <summary>Работа с миром. Всё здесь только на сервере и только через ZDO/ZoneSystem.</summary>
    internal static class World
    {
        /// <summary>Что за ZDO — по префабу, один ответ на префаб на всю жизнь мира.</summary>
        private enum Kind { Other, Piece, Tombstone, ItemStand, Player, Character }

        /// <summary>
        /// A Mine Portal slot: the centre zone plus a square of Radius zones on each side.
        /// </summary>
        private struct PortalBlock { public int X, Y, Radius; }
        /// <summary>
        /// Prefab hash to Kind, filled on first lookup and kept for the life of the process.
        /// </summary>
        private static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();

        /// <summary>
        /// The settings summary is logged once per process, on the first selection.
        /// </summary>
        private static bool _reported;

        private static HashSet<Vector2s> _generated;
        /// <summary>
        /// Live private set of the game's generated zones, fetched by reflection once. Removing a
        /// zone from it is what lets the game regenerate that zone.
        /// </summary>
        private static HashSet<Vector2s> Generated
        {
            get
            {
                return _generated ?? (_generated = (HashSet<Vector2s>)
                    AccessTools.Field(typeof(ZoneSystem), "m_generatedZones").GetValue(ZoneSystem.instance));
            }
        }

        public static IEnumerable<ZoneKey> GeneratedZones()
        {
            // Snapshot into a list, so callers can enumerate it while Renew removes zones from the
            // live set.
            return Generated.Select(z => new ZoneKey(z.x, z.y)).ToList();
        }

        // Отмечает посещёнными зоны в квадрате (2·TouchRadius+1)² вокруг каждого игрока: при радиусе 2 — 25 зон.
        /// <summary>Зона игрока и ближайшие отмечаются посещёнными сейчас.</summary>
        public static void TouchPlayers()
        {
            var now = Elralix.Clock.RealClock.Now;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                // Peers without a character object are skipped.
                ZDO zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null) continue; // игрок отключился или ещё не заспавнен — в этом проходе его нет
                var z = ZoneSystem.GetZone(zdo.GetPosition());
                // A negative TouchRadius counts as 0, which marks only the player's own zone.
                Visits.Book.Touch(new ZoneKey(z.x, z.y), Mathf.Max(0, Plugin.TouchRadius.Value), now);
            }
        }

        /// <summary>Разбор мира перед проходом: сгенерированные зоны, новые в учёте и выбранные к восстановлению.</summary>
        internal sealed class Selection
        {
            public List<ZoneKey> Generated;
            public int Unknown;
            public int ProtectedZones;
            public int BusyZones;
            public List<ZoneKey> Picked;
        }

        internal static Selection Select(double now)
        {
            var zones = GeneratedZones().ToList();
            var result = new Selection { Generated = zones };
            // Zones generated since the last pass enter the book now, so their idle time starts
            // counting from this moment.
            result.Unknown = Visits.Book.AddUnknown(zones, now);

            var biomes = Plugin.BiomeFilter();
            var spawn = StartTemple();
            var portalBlocks = MinePortalBlocks();
            var busy = BountyHuntBusy();
            result.BusyZones = busy.Count;
            if (!_reported)
            {
                _reported = true;
                Plugin.Log.LogInfo("Обновление мира: стартовый алтарь " + (spawn.HasValue ? spawn.Value.ToString("F0") : "не найден") +
                                   " (защита " + Plugin.SpawnProtectRadius.Value.ToString("0") + " м), " +
                                   "мест Mine Portal " + portalBlocks.Count + ", биомы " + Plugin.Biomes.Value + ", " +
                                   "срок " + Plugin.IdleDays.Value.ToString("0.##") + " дн., " + (Plugin.DryRun.Value ? "пробный режим" : "боевой режим") + ".");
            }
            // The first predicate rules a zone out by position: world edge, spawn radius, Mine
            // Portal block, busy zone, or a biome outside the filter. The second scans the zone's
            // objects and counts every zone it finds protected.
            result.Picked = RenewalPicker.Pick(zones, Visits.Book,
                z =>
                {
                    var pos = ZoneSystem.GetZonePos(new Vector2s((short)z.X, (short)z.Y));
                    // Zones whose centre lies more than 9936 m from the origin are never renewed.
                    if (new Vector2(pos.x, pos.z).magnitude > 9936f) return true; // за краем мира
                    if (spawn.HasValue && Utils.DistanceXZ(pos, spawn.Value) < Plugin.SpawnProtectRadius.Value) return true; // защита вокруг стартового алтаря
                    // Square test: a radius of 6 shields a 13×13 block of zones around each slot.
                    if (portalBlocks.Any(p => Mathf.Abs(p.X - z.X) <= p.Radius && Mathf.Abs(p.Y - z.Y) <= p.Radius)) return true; // рядом место Mine Portal
                    if (BusyZones.Covers(busy, z)) return true;
                    return biomes != null && !biomes.Contains(WorldGenerator.instance.GetBiome(pos));
                },
                z =>
                {
                    bool protectedNow = IsProtected(z);
                    if (protectedNow) result.ProtectedZones++;
                    return protectedNow;
                },
                now, Plugin.IdleDays.Value * 86400.0, Plugin.MaxZonesPerPass.Value);
            return result;
        }

        /// <summary>Один проход: выбрать зоны и восстановить.</summary>
        public static void Pass()
        {
            var now = Elralix.Clock.RealClock.Now;
            var sel = Select(now);

            bool dry = Plugin.DryRun.Value;
            int shown = 0;
            foreach (var zone in sel.Picked)
                Renew(zone, dry, now, !dry || shown++ < 20);
            if (dry && sel.Picked.Count > 20)
                Plugin.Log.LogInfo("Обновление мира: … и ещё " + (sel.Picked.Count - 20) + " зон.");

            // The summary is logged only when something was picked or newly recorded.
            if (sel.Picked.Count > 0 || sel.Unknown > 0)
                Plugin.Log.LogInfo("Обновление мира: проход — зон в мире " + sel.Generated.Count +
                    ", новых в учёте " + sel.Unknown + ", защищённых встречено " + sel.ProtectedZones + ", занято охотой " + sel.BusyZones + ", " +
                    (dry ? "восстановил бы " + sel.Picked.Count + " (пробный режим)." : "восстановлено " + sel.Picked.Count + "."));
        }

        /// <summary>То же, что Pass, но без удаления. Для adminchan: координаты зон и биом — чтобы решать по фактам.</summary>
        public static List<RenewalCandidate> DryRun()
        {
            var now = Elralix.Clock.RealClock.Now;
            return Select(now).Picked.Select(z =>
            {
                double last;
                var pos = ZoneSystem.GetZonePos(new Vector2s((short)z.X, (short)z.Y));
                return new RenewalCandidate
                {
                    Zone = z,
                    Biome = WorldGenerator.instance.GetBiome(pos).ToString(),
                    IdleDays = Visits.Book.TryGet(z, out last) ? (now - last) / 86400.0 : 0,
                };
            }).ToList();
        }

        /// <summary>Постройки игроков, надгробия, игроки, занятые подставки и приручённые защищают зону.</summary>
        private static bool IsProtected(ZoneKey zone)
        {
            foreach (var zdo in ZoneObjects(zone))
            {
                switch (KindOf(zdo.GetPrefab()))
                {
                    case Kind.Piece:
                        // Only pieces with a creator id protect the zone. Pieces without one are
                        // removed with it.
                        if (zdo.GetLong(ZDOVars.s_creator, 0) != 0) return true;
                        break;
                    case Kind.Tombstone:
                    case Kind.Player:
                        return true;
                    case Kind.ItemStand:
                        // Only a stand holding an item protects. Stands that are also pieces are
                        // classed as Piece, by KindOf's order.
                        if (zdo.GetInt(ZDOVars.s_item, 0) != 0) return true;
                        break;
                    case Kind.Character:
                        // Wild characters never protect a zone; tamed ones do.
                        if (zdo.GetBool(ZDOVars.s_tamed)) return true;
                        break;
                }
            }
            return false;
        }

        /// <summary>Удаление: все ZDO зоны, кроме игроков. Зона убирается из сгенерированных,
        /// чтобы генератор поставил её заново.</summary>
        private static void Renew(ZoneKey zone, bool dry, double now, bool log)
        {
            var z = new Vector2s((short)zone.X, (short)zone.Y);
            var objects = ZoneObjects(zone);
            var pos = ZoneSystem.GetZonePos(z);
            string loc = ZoneSystem.instance.m_locationInstances.TryGetValue(z, out var li) ? (li.m_location?.m_prefab.Name ?? "?") : "—";
            var describe = zone + " (" + WorldGenerator.instance.GetBiome(pos) + ", локация " + loc + ", объектов " + objects.Count + ")";
            if (dry)
            {
                if (log) Plugin.Log.LogInfo("Обновление мира: восстановил бы зону " + describe + ".");
                return;
            }
            foreach (var zdo in objects)
            {
                // Player objects are kept; everything else in the zone is destroyed.
                if (KindOf(zdo.GetPrefab()) == Kind.Player) continue;
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
            // Dropping the zone from the generated set makes the game generate it anew.
            Generated.Remove(z);
            // Локация, что была в зоне, лежит в учёте как размещённая: без сброса генератор больше её не поставит.
            if (ZoneSystem.instance.m_locationInstances.TryGetValue(z, out var instance))
            {
                instance.m_placed = false;
                // Stored back because TryGetValue returns a copy of the struct.
                ZoneSystem.instance.m_locationInstances[z] = instance;
            }
            // The renewed zone counts as visited now, so it waits a full IdleDays again.
            Visits.Book.Set(zone, now);
            Plugin.Log.LogInfo("Обновление мира: восстановлена зона " + describe + ".");
        }

        private static List<ZDO>[] _bySector;

        /// <summary>Копия списка: сам список меняется, пока из него удаляются ZDO.</summary>
        internal static List<ZDO> ZoneObjects(ZoneKey zone)
        {
            // The game's per-sector object lists are fetched by reflection once and then reused.
            if (_bySector == null)
                _bySector = (List<ZDO>[])
                    AccessTools.Field(typeof(ZDOMan), "m_objectsBySector").GetValue(ZDOMan.instance);
            uint sector = ZoneSystem.SectorToIndex(new Vector2s((short)zone.X, (short)zone.Y)).Sector;
            // A sector outside the array gives an empty list, not an error.
            var list = sector < (uint)_bySector.Length ? _bySector[(int)sector] : null;
            return list == null ? new List<ZDO>() : new List<ZDO>(list);
        }

        private static Kind KindOf(int hash)
        {
            if (!Kinds.TryGetValue(hash, out var kind))
            {
                var prefab = ZNetScene.instance.GetPrefab(hash);
                // Order matters. Player comes before Character. An ItemStand that is also a Piece
                // counts as Piece. A hash with no prefab counts as Other, and that answer is
                // cached too.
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
        private static Vector3? StartTemple()
        {
            // The first StartTemple found wins. With none, spawn protection is off.
            foreach (var li in ZoneSystem.instance.m_locationInstances)
                if (li.Value.m_location?.m_prefab.Name == "StartTemple")
                    return li.Value.m_position;
            return null;
        }

        private static string WorldFileName()
        {
            return string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
        }

        internal static List<ZoneKey> BountyHuntBusy()
        {
            return BusyZones.ParseAll(BusyZones.Sources.Select(dir =>
            {
                // One "<world>.busy.txt" per source directory. A missing file contributes nothing.
                var path = Path.Combine(Paths.ConfigPath, dir, WorldFileName() + ".busy.txt");
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }));
        }

        /// <summary>Зоны из elralix.MinePortal/&lt;мир&gt;.slots.txt (строка из трёх слов, координаты зоны — второе и третье):
        /// каждая защищена вместе с зонами в радиусе 6. Без файла список пуст.</summary>
        private static List<PortalBlock> MinePortalBlocks()
        {
            var path = Path.Combine(Paths.ConfigPath, "elralix.MinePortal", WorldFileName() + ".slots.txt");
            var list = new List<PortalBlock>();
            if (!File.Exists(path)) return list;
            foreach (var raw in File.ReadAllLines(path))
            {
                var w = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Only lines of exactly three words with integer coordinates count; all others are
                // skipped without a message.
                if (w.Length == 3 && int.TryParse(w[1], out var x) && int.TryParse(w[2], out var y))
                    list.Add(new PortalBlock { X = x, Y = y, Radius = 6 });
            }
            return list;
        }
    }
}
