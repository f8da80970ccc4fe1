// Stand-in for the game's world loading: builds ZNet, ZDOMan, ZNetScene, ZoneSystem, WorldGenerator
// and ZRoutedRpc from a plain world file, one item a line (see README, "The world file").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class WorldFile
{
    /// <summary>An object within this many zones (a square) of a player's character is loaded by that player.</summary>
    public const int LoadedZones = 2;

    public static void Load(string text)
    {
        ZNet.instance = new ZNet();
        ZDOMan.instance = new ZDOMan();
        ZNetScene.instance = new ZNetScene();
        ZoneSystem.instance = new ZoneSystem();
        WorldGenerator.instance = new WorldGenerator();
        ZRoutedRpc.instance = new ZRoutedRpc();
        int number = 0;
        foreach (string raw in text.Split('\n'))
        {
            number++;
            string[] w = raw.Split('#')[0].Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            try { Item(w); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                throw new FormatException("world file, line " + number + ": " + raw.Trim(), e);
            }
        }
        ZoneSystem.instance.LocationsGenerated = true;

        // Whatever stands near a player's character is loaded by that player's client.
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null) continue;
            Vector2s near = ZoneSystem.GetZone(character.GetPosition());
            for (int x = near.x - LoadedZones; x <= near.x + LoadedZones; x++)
                for (int y = near.y - LoadedZones; y <= near.y + LoadedZones; y++)
                    foreach (ZDO zdo in ZDOMan.instance.ObjectsIn(new Vector2s(x, y)))
                    {
                        // Ownership is set only here, once at load, and where two players' squares
                        // overlap, the later peer in the list wins. In the game the server keeps
                        // moving ownership as players come and go.
                        zdo.SetOwner(peer.m_uid);
                        ZNetScene.instance.m_instances[zdo] = new ZNetView();
                    }
        }
    }

    private static void Item(string[] w)
    {
        switch (w[0])
        {
            case "world":
                ZNet.instance.m_worldName = w[1];
                break;
            case "time":
                ZNet.instance.m_netTime = Number(w[1]);
                break;
            case "zones":
                var biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), w[5], true);
                for (int x = (int)Number(w[1]); x <= (int)Number(w[3]); x++)
                    for (int y = (int)Number(w[2]); y <= (int)Number(w[4]); y++)
                        ZoneSystem.instance.AddGenerated(new Vector2s(x, y), biome);
                break;
            case "location":
                var position = new Vector3((float)Number(w[2]), 0f, (float)Number(w[3]));
                ZoneSystem.instance.m_locationInstances[ZoneSystem.GetZone(position)] = new ZoneSystem.LocationInstance
                {
                    m_location = new ZoneSystem.ZoneLocation { m_prefab = new ZoneSystem.PrefabReference { Name = w[1] } },
                    m_position = position,
                    m_placed = true,
                };
                break;
            case "prefab":
                var prefab = new GameObject(w[1]);
                foreach (string word in w.Skip(2).Where(c => c != "fixed"))
                {
                    Type type = typeof(ZNet).Assembly.GetType(word);
                    if (type == null || !typeof(Component).IsAssignableFrom(type))
                        throw new FormatException("unknown component " + word);
                    prefab.components.Add((Component)Activator.CreateInstance(type));
                }
                if (w.Contains("fixed")) prefab.GetComponent<Piece>().m_canBeRemoved = false;
                ZNetScene.instance.m_prefabs[w[1].GetStableHashCode()] = prefab;
                break;
            case "object":
                ZDO zdo = ZDOMan.instance.CreateZDO(new Vector3((float)Number(w[2]), (float)Number(w[3]), (float)Number(w[4])), w[1].GetStableHashCode());
                foreach (string pair in w.Skip(5))
                {
                    string[] kv = pair.Split(new[] { '=' }, 2);
                    if (double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        zdo.m_numbers[kv[0].GetStableHashCode()] = (long)value;
                    else
                        zdo.m_strings[kv[0].GetStableHashCode()] = kv[1];
                }
                break;
            case "player":
                ZDO body = ZDOMan.instance.CreateZDO(new Vector3((float)Number(w[2]), 0f, (float)Number(w[3])), "Player".GetStableHashCode());
                body.m_numbers[ZDOVars.s_playerID] = (long)Number(w[4]);
                Peer(w[1], w.Length > 5 && w[5] == "admin").m_characterID = body.m_uid;
                break;
            case "peer":
                Peer(w[1], w.Length > 2 && w[2] == "admin");
                break;
            default:
                throw new FormatException("unknown item " + w[0]);
        }
    }

    private static ZNetPeer Peer(string name, bool admin)
    {
        var peer = new ZNetPeer { m_playerName = name, m_socket = new ZSocket(name), m_uid = 100 + ZNet.instance.m_peers.Count };
        ZNet.instance.m_peers.Add(peer);
        if (admin) ZNet.instance.m_adminList.Add(name);
        return peer;
    }

    private static double Number(string text)
    {
        return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
