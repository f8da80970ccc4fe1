/*
 * Serves the demolish module's admin verbs: Handle parses the line and passes scan and run to Act,
 * which resolves the circle's centre and walks every zone touching the circle in Find. A scan is
 * then remembered in Gate and reported, while a run must first pass Gate and then asks each
 * target's owning peer to remove it. The Kinds cache and Gate are static, so they persist between
 * requests.
 */
using System;
using System.Collections.Generic;
using Elralix.Admin;
using UnityEngine;
using WorldRenewal.Core;

namespace WorldRenewal
{
    /// <summary>
    /// What to do with player buildings in a circle: scan them, then tear them down —
    /// admin-only, server-only, reported through the Elralix admin channel, logged.
    /// </summary>
    internal static class DemolishAdmin
    {
        internal static readonly string[] Verbs = {"status", "help", "scan", "run"};

        private const string HelpText =
            "scan [радиус] [x,z] — что будет разобрано в круге: постройки игроков по создателям, сундуки, что пропускается; ничего не меняет\n" +
            "run [радиус] [x,z] — разобрать как молотом: материалы (и содержимое сундуков, стоек) выпадают на землю; только после scan с тем же радиусом за 2 минуты\n" +
            "центр — ваш персонаж или x,z (тогда только на поверхности); круг по горизонтали, в слое центра: на земле или внутри подземелья; корабли, телеги и неразбираемые детали (зал порталов, Чертог) не трогаются";

        // A run goes through only after a scan less than two minutes before it: the radius in
        // the second request must match.
        private static readonly DemolishGate Gate = new DemolishGate();

        /// <summary>
        /// Takes the line, the admin's player name and host name in the order the channel's handler
        /// passes them; help and status answer even while the module is disabled, and only scan and
        /// run are refused.
        /// </summary>
        public static string Handle(string line, string admin, string adminId)
        {
            AdminCommand command = AdminCommand.Parse(line);
            switch (command.Verb)
            {
                case "help": return HelpText;
                case "status": return DemolishReport.Status(Plugin.DemolishEnabled.Value, DefaultRadius, MaxRadius);
                case "scan":
                case "run":
                    if (!Plugin.DemolishEnabled.Value)
                        return "модуль выключен в настройках ([Demolish] Enabled = false)";
                    return Act(command, admin, adminId, command.Verb == "run");
                default:
                    return AdminProtocol.Unknown(command.Verb, Verbs);
            }
        }

        /// <summary>The ceiling an admin's request is clamped to — re-read on every use like all of this module's settings.</summary>
        private static float MaxRadius { get { return Mathf.Max(1f, Plugin.DemolishMaxRadius.Value); } }
        /// <summary>Used when the request names no radius.</summary>
        private static float DefaultRadius { get { return Mathf.Clamp(Plugin.DemolishDefaultRadius.Value, 1f, MaxRadius); } }

        /// <summary>
        /// The steps run in a fixed order: world check, arguments, centre, gate for a run, zone
        /// walk, then report or removal; an argument error returns before any world lookup.
        /// </summary>
        private static string Act(AdminCommand command, string admin, string adminId, bool run)
        {
            if (ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
                return "мир ещё не загружен";

            DemolishArgs args = DemolishArgs.Parse(command.Args, DefaultRadius, MaxRadius);
            if (args.Error != null)
                return args.Error;

            Vector3 centre;
            // An explicit centre gets height 0, so InDungeon reads it as the surface and only
            // surface pieces qualify, as the help text says.
            if (args.HasCentre)
                centre = new Vector3((float)args.X, 0, (float)args.Z);
            else if (!AdminPosition(adminId, out centre))
                return "не найден ваш персонаж — укажите центр x,z";

            float radius = (float)args.Radius;
            // A run needs a matching scan by the same admin; checked before the walk.
            double now = Time.realtimeSinceStartup;
            // Taking the gate before Find means a refused run walks no zones.
            if (run)
            {
                string gateError = Gate.Take(adminId, radius, centre.x, centre.z, now);
                if (gateError != null)
                    return gateError;
            }

            List<Target> targets;
            // A run walks the zones again instead of reusing the scan's list, so it acts on what
            // stands now and its counts may differ from the scan's.
            DemolishFindings found = Find(centre, radius, out targets);

            if (!run)
            {
                // Only a scan is remembered, keyed by admin id with radius and centre, for a later
                // run to take.
                Gate.Remember(adminId, radius, centre.x, centre.z, now);
                return DemolishReport.Scan(found);
            }

            // Each piece is removed by its owner, as a hammer would.
            foreach (Target target in targets)
                ZRoutedRpc.instance.InvokeRoutedRPC(target.Owner, target.Zdo.m_uid,
                                                    "RPC_Remove", new object[] {false});

            // The log joins the report's lines with "; " so the entry stays on one line.
            string report = DemolishReport.Run(found);
            Plugin.Log.LogInfo("Снос: " + AdminProtocol.ForLog(admin) + " (" +
                               AdminProtocol.ForLog(adminId) + ") — " + report.Replace("\n", "; "));
            return report;
        }

        /// <summary>
        /// The admin id is the peer's host name, and a peer with no character in the world fails;
        /// the command file passes an empty id, so it gets the local player's position when one
        /// exists.
        /// </summary>
        private static bool AdminPosition(string adminId, out Vector3 position)
        {
            position = Vector3.zero;
            ZNetPeer admin = string.IsNullOrEmpty(adminId) ? null : ZNet.instance.GetPeerByHostName(adminId);
            ZDO zdo = admin == null || admin.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(admin.m_characterID);
            if (zdo != null) { position = zdo.GetPosition(); return true; }
            // Without a peer the local player, if there is one, stands in.
            if (admin == null && Player.m_localPlayer != null) { position = Player.m_localPlayer.transform.position; return true; }
            return false;
        }

        /// <summary>
        /// Creator names are gathered from every object in the walked zones, also outside the
        /// circle, so a name stored on any nearby piece can label a target.
        /// </summary>
        private static DemolishFindings Find(Vector3 centre, float radius, out List<Target> targets)
        {
            DemolishFindings f = new DemolishFindings {Radius = radius, X = centre.x, Z = centre.z};
            targets = new List<Target>();
            var names = new Dictionary<long, string>();
            var demolished = new List<long>();
            long session = ZDOMan.GetSessionID();
            float r2 = radius * radius;
            bool inDungeon = InDungeon(centre.y);

            // The zone range covers the square around the circle: radius 30 at (100, 100) spans
            // the zones from (70, 70) to (130, 130), and the square's corners are dropped later by
            // the distance test.
            Vector2s lo = ZoneSystem.GetZone(centre - new Vector3(radius, 0f, radius));
            Vector2s hi = ZoneSystem.GetZone(centre + new Vector3(radius, 0f, radius));
            for (int zx = lo.x; zx <= hi.x; zx++)
                for (int zy = lo.y; zy <= hi.y; zy++)
                    foreach (ZDO zdo in World.ZoneObjects(new ZoneKey(zx, zy)))
                    {
                        long creatorId = zdo.GetLong(ZDOVars.s_creator, 0L);
                        string creatorName = zdo.GetString(ZDOVars.s_creatorName, "");
                        if (creatorId != 0 && creatorName != "")
                            names[creatorId] = creatorName;

                        Vector3 position = zdo.GetPosition();
                        float dx = position.x - centre.x, dz = position.z - centre.z;
                        // Objects with no creator are not player-built and are skipped. Squared
                        // distances avoid a square root: with radius 30, r2 is 900, and a piece 20
                        // and 25 away gives 400 + 625 = 1025 and is left out.
                        if (creatorId == 0 || dx * dx + dz * dz > r2)
                            continue;
                        // Only the layer of the centre: the surface or the dungeons above it.
                        if (InDungeon(position.y) != inDungeon)
                            continue;

                        Kind kind = KindOf(zdo.GetPrefab());
                        if (kind == Kind.Other)
                            continue;
                        if (kind == Kind.Vehicle) { f.Vehicles++; continue; }
                        // Pieces that cannot be removed stay.
                        bool removable;
                        // && binds tighter than ||, so a piece counts as fixed when its prefab
                        // kind is Fixed, or when the object carries its own piece fields and its
                        // stored removable flag reads false.
                        if (kind == Kind.Fixed || zdo.GetBool(HasFieldsPiece, false) && zdo.GetBool(PieceCanBeRemoved, out removable) && !removable) { f.Fixed++; continue; }

                        // The owner found here is the peer the removal RPC is later routed to.
                        long owner = zdo.GetOwner();
                        // Only loaded objects are removed: no owner, or owned by the server but
                        // not instantiated, counts as unloaded.
                        if (owner == 0 || owner == session && ZNetScene.instance.FindInstance(zdo) == null)
                        {
                            f.Unloaded++;
                            continue;
                        }

                        f.Targets++;
                        if (kind == Kind.Chest) f.Containers++;
                        targets.Add(new Target {Zdo = zdo, Owner = owner});
                        // One creator entry is added per target, so the tally below counts pieces
                        // per creator.
                        demolished.Add(creatorId);
                    }

            // A present creator's name outranks whatever the pieces remember of him.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // A live peer's player id is read from its character object; a peer not yet in the
                // world adds no name.
                ZDO account = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                long id = account == null ? 0L : account.GetLong(ZDOVars.s_playerID, 0L);
                if (id != 0L)
                    names[id] = peer.m_playerName;
            }
            // The tally is keyed by name: creator 5 with three targets and no known name gives
            // "игрок 5" = 3, and two ids sharing one name add into one entry.
            foreach (long creatorId in demolished)
            {
                string who;
                if (!names.TryGetValue(creatorId, out who))
                    who = "игрок " + creatorId;
                int count;
                f.Creators[who] = f.Creators.TryGetValue(who, out count) ? count + 1 : 1;
            }
            return f;
        }

        // Dungeon interiors lie high above the surface.
        private static bool InDungeon(float y) { return y > 4000f; }

        // Decided by the prefab once and cached.
        private static Kind KindOf(int hash)
        {
            Kind kind;
            if (!Kinds.TryGetValue(hash, out kind))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(hash);
                Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
                // A prefab needs both Piece and WearNTear to count at all; a prefab the scene does
                // not know is Other.
                if (piece == null || prefab.GetComponent<WearNTear>() == null)
                    kind = Kind.Other;
                else if (prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null)
                    kind = Kind.Vehicle;
                else if (!piece.m_canBeRemoved)
                    kind = Kind.Fixed;
                else
                    // Anything with a container inside counts as a chest.
                    kind = prefab.GetComponentInChildren<Container>() != null ? Kind.Chest : Kind.Building;
                // Every outcome, Other included, is stored per prefab hash and never cleared, so
                // each prefab is looked up in the scene only once.
                Kinds[hash] = kind;
            }
            return kind;
        }

        private sealed class Target { public ZDO Zdo; public long Owner; }

        private enum Kind { Other, Building, Chest, Vehicle, Fixed }

        private static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();

        private static readonly int HasFieldsPiece = StringExtensionMethods.GetStableHashCode("HasFieldsPiece");
        private static readonly int PieceCanBeRemoved = StringExtensionMethods.GetStableHashCode("Piece.m_canBeRemoved");
    }
}
