// Stand-in for the game program's part in the authority jobs: respawning, world keys, and other players joining
// the host and typing into their own consoles.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        private readonly Dictionary<string, ZNetPeer> _peers = new Dictionary<string, ZNetPeer>(StringComparer.OrdinalIgnoreCase);

        partial void AddAuthorityCommands()
        {
            AddCommand("respawn", a => Respawn());
            AddCommand("globalkey", a => { ZoneSystem.instance.m_globalKeysEnums.Add((GlobalKeys)Enum.Parse(typeof(GlobalKeys), a[1])); Tick(1); });
            AddCommand("join", a => Join(a[1], a.Length > 2 && a[2] == "admin"));
            AddCommand("as", a => { _peers[a[1]].m_rpc.m_remote.Invoke("RemoteCommand", string.Join(" ", a, 2, a.Length - 2)); Tick(1); });
        }

        /// <summary>The dead player is taken away and a new one spawns, as at the bed.</summary>
        public void Respawn()
        {
            Player old = Player;
            Vector3 at = old.transform.position;
            ZNetScene.instance.Destroy(old.gameObject);
            Tick(1);
            SpawnPlayer(at);
            Tick(1);
        }

        /// <summary>Another player connects: a peer with its own platform id and a character in the world.</summary>
        public void Join(string name, bool admin)
        {
            var socket = new PeerSocket("Steam_7656119" + (_peers.Count + 2).ToString("0000000000"));
            var peer = new ZNetPeer(socket) { m_uid = Utils.GenerateUID(), m_playerName = name };
            ZDO character = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Player.transform.position + Vector3.right * 2f, Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            character.SetOwner(peer.m_uid);
            character.Set(ZDOVars.s_playerID, (long)(1000 + _peers.Count));
            character.Set(ZDOVars.s_playerName, name);
            peer.m_characterID = character.m_uid;
            // The joining player's own end of the connection: what the server sends to the peer arrives there.
            var client = new ZRpc { m_remote = peer.m_rpc };
            peer.m_rpc.m_remote = client;
            client.Register<string>("RemotePrint", (rpc, text) => HostLog.Print("[console " + name + "] " + text));
            WatchSpellFx(name, client);
            if (admin) ZNet.instance.m_adminList.Add(socket.GetHostName());
            ZNet.instance.OnNewConnection(peer);
            _peers[name] = peer;
            HostLog.Print("[join] " + name + " (" + socket.GetHostName() + (admin ? ", admin" : "") + ")");
            Tick(1);
        }

        private sealed class PeerSocket : ISocket
        {
            private readonly string _host;
            public PeerSocket(string host) { _host = host; }
            public string GetHostName() => _host;
        }
    }
}
