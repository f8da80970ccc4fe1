using System;
using System.IO;

using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Elralix.Admin
{
    /// <summary>
    /// The command channel of Elralix modules (see AdminProtocol.cs). Every module that wants
    /// to be reachable calls Register with its protocol module name, its verbs for help and a
    /// handler: it runs on the server main thread after the request has been checked — admin
    /// only, server only — and returns the reply. The module that registers first becomes the
    /// owner: it serves the RPCs for all Elralix modules, while every other module only
    /// registers its handler.
    ///
    /// Besides the RPC, each module may poll a command file in the config folder (CheckFile).
    /// </summary>
    internal static class AdminChannel
    {
        /// <summary>
        /// New peers get the request RPC within about a second of their connection appearing in the
        /// peer list.
        /// </summary>
        private const float ScanSeconds = 1f;
        private const float DenialLogSeconds = 30f;
        /// <summary>
        /// Connections whose ZRpc already carries the request handler, so each connection registers
        /// it only once.
        /// </summary>
        private static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();
        /// <summary>
        /// Time of the last logged refusal per connection, read by LogThrottled and pruned together
        /// with Registered.
        /// </summary>
        private static readonly Dictionary<ZRpc, float> LastDenial = new Dictionary<ZRpc, float>();

        private static ManualLogSource _log;
        private static bool _owner;
        private static bool _announced;
        private static float _nextScan;

        /// <summary>Called by every module from its Awake; the first register also claims the owner role.</summary>
        public static void Register(string module, string[] verbs,
                                    Func<string, string, string, string> handler, ManualLogSource log)
        {
            // The last module to register supplies the logger this assembly's channel writes to.
            _log = log;
            if (AdminRegistry.Shared.Register(module, verbs, handler))
                log.LogWarning("Админ-канал: модуль " + module + " зарегистрирован повторно — обработчик заменён.");

            // Only the owner hooks peers. A module that loses the claim is still served, because
            // the owner dispatches through the shared table.
            if (AdminRegistry.Shared.ClaimOwner(typeof(AdminChannel).Assembly.GetName().Name))
                _owner = true;
        }

        /// <summary>Every module calls this each frame. The owner scans for new peers once a second.</summary>
        public static void Tick()
        {
            // Clients, non-owners and frames before the next scan return at once. _nextScan starts
            // at 0, so the first eligible frame scans.
            if (!_owner || ZNet.instance == null || !ZNet.instance.IsServer() || Time.realtimeSinceStartup < _nextScan)
                return;

            // Advanced before Scan runs, so a throwing Scan is retried a second later, not every
            // frame.
            _nextScan = Time.realtimeSinceStartup + ScanSeconds;
            try { Scan(); }
            catch (Exception e) { _log.LogError("Админ-канал: ошибка: " + e); }
        }

        private static void Scan()
        {
            // Logged on the first scan rather than in Register, so the list includes modules that
            // registered after the owner.
            if (!_announced)
            {
                _announced = true;
                _log.LogInfo("Админ-канал: владелец " + AdminRegistry.Shared.Owner +
                             ", модули: " + string.Join(", ", AdminRegistry.Shared.Modules().ToArray()) + ".");
            }

            HashSet<ZRpc> live = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_rpc == null)
                    continue;

                live.Add(peer.m_rpc);
                if (Registered.Add(peer.m_rpc))
                    peer.m_rpc.Register<ZPackage>(AdminProtocol.RequestRpc, OnRequest);
            }

            // Departed connections are dropped, so neither set keeps dead ZRpc objects or keeps
            // growing.
            Registered.RemoveWhere(r => !live.Contains(r));
            // The keys are copied first, because removing from a Dictionary while enumerating it
            // throws.
            foreach (ZRpc r in new List<ZRpc>(LastDenial.Keys))
                if (!live.Contains(r)) LastDenial.Remove(r);
        }

        private static void OnRequest(ZRpc rpc, ZPackage pkg)
        {
            // Stays 0 when the package fails before the id is read; the Invalid reply then carries
            // id 0.
            int id = 0;
            AdminReply reply;
            try
            {
                int protocol = pkg.ReadInt();
                id = pkg.ReadInt();
                string module = pkg.ReadString();
                string line = pkg.ReadString();
                // Handle returns null for a peer that is missing or not ready, and then no reply
                // is sent.
                reply = Handle(rpc, protocol, module, line);
            }
            catch (Exception e)
            {
                // A player leaving mid-request is not a protocol failure: stay silent for
                // peers that are already gone.
                ZNetPeer gone = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
                if (gone == null || !gone.IsReady()) return;
                LogThrottled(rpc, "Админ-канал: неверный запрос от " +
                                 AdminProtocol.ForLog(gone.m_playerName) + ": " + AdminProtocol.ForLog(e.Message));
                // The sender only learns the request was invalid; the exception text goes to the
                // throttled log.
                reply = new AdminReply(AdminProtocol.Invalid, "неверный запрос");
            }

            if (reply == null)
                return;

            ZPackage answer = new ZPackage();
            // Reply layout: version, the request's id, code, text, in the order the client reads
            // them.
            answer.Write(AdminProtocol.Version);
            answer.Write(id);
            answer.Write(reply.Code);
            answer.Write(AdminProtocol.Truncate(reply.Text));
            rpc.Invoke(AdminProtocol.ReplyRpc, answer);
        }

        // A peer that keeps sending refused requests is logged at most once per 30 s.
        private static void LogThrottled(ZRpc rpc, string message)
        {
            float now = Time.realtimeSinceStartup;
            float last;
            // The first refusal is always logged; later ones only after DenialLogSeconds.
            // Suppressed entries do not move the timer.
            if (!LastDenial.TryGetValue(rpc, out last) || now - last >= DenialLogSeconds)
            {
                LastDenial[rpc] = now;
                _log.LogWarning(message);
            }
        }

        // The server always re-checks: only admins may change the world.
        private static AdminReply Handle(ZRpc rpc, int protocol, string module, string line)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
            if (peer == null || !peer.IsReady()) return null;

            // Format checks come before the admin check, so a malformed request gets Invalid even
            // from a non-admin.
            AdminReply bad = AdminProtocol.Check(protocol, module, line);
            if (bad != null) return bad;

            string who = AdminProtocol.ForLog(peer.m_playerName);
            string endpoint = AdminProtocol.ForLog(peer.m_socket.GetHostName());
            string text = AdminProtocol.ForLog(AdminProtocol.Shown(module, line));
            // Admin rights alone are not enough: a peer with no character in the world is refused
            // too.
            bool noChar = peer.m_characterID.IsNone();
            if (noChar || !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
            {
                LogThrottled(rpc, "Админ-канал: отказано " + who + " (" + endpoint + "): " + text);
                return new AdminReply(AdminProtocol.Denied,
                    noChar ? "отказано: персонаж не в мире (ещё не вошёл или погиб)" : "отказано: нужны права администратора");
            }

            Exception error;
            // Dispatch catches handler exceptions and returns them through error. The handler sees
            // the player name and host name as the admin's identity.
            AdminReply reply = AdminRegistry.Shared.Dispatch(module, line, peer.m_playerName, peer.m_socket.GetHostName(), out error);
            if (error != null)
                _log.LogError("Админ-канал: " + who + " (" + endpoint + ") → " + text + ": " +
                              AdminProtocol.ForLog(error.Message) + Environment.NewLine + error.StackTrace);
            else
                _log.LogInfo("Админ-канал: " + who + " (" + endpoint + ") → " + text + ": " +
                             AdminProtocol.ForLog(AdminProtocol.FirstLine(reply.Text)));
            return reply;
        }

        /// <summary>Module command file polling. Logs only what was there.</summary>
        public static void CheckFile(string guid, string logPrefix, Func<string, string, string, string> handler)
        {
            // The file is <guid>.command in the BepInEx config folder. A missing file is the usual
            // case and returns quietly.
            string path = Path.Combine(Paths.ConfigPath, guid + ".command");
            if (!File.Exists(path))
                return;

            string line;
            try
            {
                line = File.ReadAllText(path).Trim();
                // Deleted right after reading so the command runs once. If the delete throws, the
                // command is not run and the file is read again on the next poll.
                File.Delete(path);
            }
            catch (Exception e)
            {
                _log.LogWarning(logPrefix + ": файл команды не прочитан: " + e.Message);
                return;
            }

            _log.LogInfo(logPrefix + ": команда «" + AdminProtocol.ForLog(line) + "».");
            try
            {
                // Runs with "файл команд" as the admin name and an empty id. A multi-line reply is
                // folded into one log line. _log comes from Register, so a module must register
                // before it polls.
                _log.LogInfo(logPrefix + ": " + handler(line, "файл команд", "").Replace("\n", "; "));
            }
            catch (Exception e)
            {
                _log.LogError(logPrefix + ": ошибка команды: " + e);
            }
        }
    }
}
