using System.IO;
using System.Reflection;
using BepInEx;
using Elralix.Admin;
using UnityEngine;
using WorldRenewal;

namespace Example
{
    /// <summary>
    /// The dedicated server's part: loads the world, creates the plug-in and calls its Awake, runs
    /// frames (Update) and shutdown (OnDestroy), and passes admins' requests to the handler that the
    /// admin channel registered on the peer's connection.
    /// </summary>
    public sealed class Host
    {
        private readonly Plugin _plugin;
        private int _nextId = 1;

        public Host(string world, string configDir)
        {
            Directory.CreateDirectory(configDir);
            Paths.ConfigPath = configDir;
            WorldFile.Load(world);
            _plugin = new Plugin();
            Call("Awake");
        }

        /// <summary>One frame: the clocks move on 1 s, then Update.</summary>
        public void Frame()
        {
            Time.time += 1f;
            Time.realtimeSinceStartup += 1f;
            ZNet.instance.m_netTime += 1;
            Call("Update");
        }

        public void Stop() { Call("OnDestroy"); }

        /// <summary>The peer sends a request; the reply package it gets back, or null when none came.</summary>
        public AdminReply Request(string peerName, string module, string line)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_playerName == peerName);
            if (peer == null) return null;
            ZPackage request = new ZPackage();
            request.Write(AdminProtocol.Version);
            request.Write(_nextId++);
            request.Write(module);
            request.Write(line);
            int sent = peer.m_rpc.Sent.Count;
            peer.m_rpc.Receive(AdminProtocol.RequestRpc, request);
            for (int i = sent; i < peer.m_rpc.Sent.Count; i++)
            {
                if (peer.m_rpc.Sent[i].Key != AdminProtocol.ReplyRpc) continue;
                ZPackage answer = new ZPackage(((ZPackage)peer.m_rpc.Sent[i].Value[0]).GetArray());
                answer.ReadInt();
                answer.ReadInt();
                int code = answer.ReadInt();
                return new AdminReply(code, answer.ReadString());
            }
            return null;
        }

        private void Call(string method)
        {
            typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);
        }
    }
}
