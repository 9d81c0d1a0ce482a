using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using QubeQraft.Core;
using QubeQraft.Player;
using QubeQraft.World;
using QubeQraft.Crafting;
using QubeQraft.Rules;
using QubeQraft.Claims;
using QubeQraft.Mobs;
using QubeQraft.Parties;
using QubeQraft.Persistence;
using System.Text.Json;
using System.Text.Json.Serialization;
using QubeQraft.Quests;

namespace QubeQraft.Net
{
    public partial class NetSync : Node
    {
        // Edit-reach distance. The honest local player's raycast caps at
        // PlayerController.REACH (5 m); the server allows a little extra
        // for eye-offset / collider lag so we don't reject real hits.
        // Anything beyond this from the claimed camera position is
        // rejected.
        private const float MaxEditReach = 9.0f;

        private World.World _world;
        private bool _networked;
        private bool _hasRenderer;
        // Set true once this side may send: at once on the server, on connect on a client.
        private bool _canSend;
        private QubeQraft.Player.Player _localPlayer;
        /// <summary>Client-side: the local player node, so the server can be asked
        /// to restore its saved position (position is client-authoritative).</summary>
        public void SetLocalPlayer(QubeQraft.Player.Player player) { _localPlayer = player; }
		private QubeQraft.Mobs.MobManager _mobs;
		public void SetMobManager(QubeQraft.Mobs.MobManager mobs) { _mobs = mobs; }
		/// <summary>Tick ms deadline while a client waits for the server's world;
        /// 0 once the handshake arrived (or before connecting). Catches a wrong
        /// address whose ENet handshake never ran, which Godot reports neither as
        /// a connection failure nor as a success.</summary>
        private ulong _joinDeadlineMs;

        /// <summary>Fired when a networked client fails to connect or the server
        /// goes away, so the pause menu can drop the dead remote session.</summary>
        public Action ConnectionLost;
        private QubeQraft.Parties.PartyManager _party;
        private QubeQraft.Claims.ClaimManager _claims;
		private QubeQraft.World.ChestStore _chests;
        public void SetChestStore(QubeQraft.World.ChestStore chests) { _chests = chests; }
        private QubeQraft.World.SignStore _signs;
        public void SetSignStore(QubeQraft.World.SignStore signs) { _signs = signs; }
		private QubeQraft.Rules.WorldRuleset _ruleset;

		public void SetPartyManager(QubeQraft.Parties.PartyManager party) { _party = party; }
        public void SetClaimManager(QubeQraft.Claims.ClaimManager claims) { _claims = claims; }
        public void SetRuleset(QubeQraft.Rules.WorldRuleset ruleset) { _ruleset = ruleset; }
        // Chat invite reach: generous, just stops someone inviting the whole world.
        private const float PartyInviteRange = 14.0f;
        // Share range for party xp/buffs.
        private const float PartyShareRange = 45.0f;
        /// <summary>Last known position of every player, by peer id.</summary>
        public IEnumerable<KeyValuePair<int, Vector3>> PlayerPositions() => _peerPositions;
        public IEnumerable<KeyValuePair<int, Vector3>> PlayerPositionsInDim(int dim)
        {
            foreach (var kv in _peerPositions) if (DimOf(kv.Key) == dim) yield return kv;
        }

        /// <summary>True on the server, or when playing without a network.</summary>
        public bool IsHost => !_networked || Multiplayer.IsServer();

        // A connecting peer must pass the version handshake within this window
        // of the connection, or it is dropped (see _pendingPeers).
        private const ulong VersionGraceMs = 6000;
        /// <summary>Network protocol version; a client with another one is rejected.</summary>
        public const int NetProtocol = 1;

        public Action SaveAll;
        public Action StopServer;
        public Action<long, string> ResetWorld;
        public Action EnterBuilderMode;
        public QubeQraft.UI.BossBarView BossBar;
        private const float BossBarRange = 26.0f;
        private const int MaxHitDamage = 5000;
        private const float MaxHitRange = 48.0f;

        public void Setup(World.World world, bool networked, bool hasRenderer, bool isServer)
        {
            _world = world;
            _networked = networked;
            _hasRenderer = hasRenderer;
            if (!networked)
            {
                _canSend = true;
                // Offline play uses id 1, the server's id, so checks such as IsAdmin treat the
                // local player as host.
                _localId = 1;
                return;
            }

            Multiplayer.PeerConnected += OnPeerConnected;
            Multiplayer.PeerDisconnected += OnPeerDisconnected;
            Multiplayer.ConnectedToServer += OnConnectedToServer;
            Multiplayer.ServerDisconnected += OnServerDisconnected;
            Multiplayer.ConnectionFailed += OnConnectionFailed;
            _localId = isServer ? 1 : 0; // real value set on connect
            _canSend = isServer; // server broadcasts its own world; client waits for connect
            // A client gets 12 s to receive an active world before _Process gives up and raises
            // ConnectionLost.
            if (!isServer) _joinDeadlineMs = Time.GetTicksMsec() + 12000;
        }

        public override void _Process(double delta)
        {
            // Join watchdog: fail if nothing valid arrived in time.
            if (_joinDeadlineMs != 0 && (_world == null || !_world.Active)
                && Time.GetTicksMsec() > _joinDeadlineMs)
            {
                // Cleared before invoking so ConnectionLost is raised once, not on every frame
                // after the deadline.
                _joinDeadlineMs = 0;
                GD.PushWarning("Join timed out — no world from server (wrong address?).");
                ConnectionLost?.Invoke();
            }
            // Drop peers whose version handshake did not arrive in time.
            var peers = _pendingPeers;
            if (peers.Count > 0 && Multiplayer.IsServer())
            {
                var now = Time.GetTicksMsec();
                List<int> expired = null;
                foreach (var kv in peers)
                    if (now > kv.Value) (expired ??= new List<int>()).Add(kv.Key);
                if (expired != null)
                {
                    foreach (var id in expired)
                    {
                        _pendingPeers.Remove(id);
                        GD.Print($"Dropping peer {id}: no version handshake within grace window.");
                        Multiplayer.MultiplayerPeer?.DisconnectPeer(id);
                    }
                }
            }
        }

        private void OnConnectionFailed()
        {
            _canSend = false;
            _joinDeadlineMs = 0;
            ConnectionLost?.Invoke();
        }

        // === Connection lifecycle

        private void OnPeerConnected(long id)
        {
            if (!Multiplayer.IsServer()) return;
            var ip = PeerIp((int)id);
            // Only the IP is known at connect time; the identity arrives with the handshake, so
            // ServerCheckVersion checks the ban list again with both.
            var banReason = BanList.BannedReason(ip, null);
            if (banReason != null)
            {
                GD.Print($"Refusing banned IP {ip} (peer {id}): {banReason}.");
                // The reason is sent before the disconnect so the client can show why it was
                // refused.
                RpcId((int)id, "ClientBanned", banReason);
                Multiplayer.MultiplayerPeer?.DisconnectPeer((int)id);
                return;
            }
            // Grace deadline for the version handshake. A peer connecting at tick 10000 ms is
            // dropped by _Process once the clock passes 16000 ms unless ServerCheckVersion arrives
            // first.
            _pendingPeers[(int)id] = Time.GetTicksMsec() + VersionGraceMs;
        }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void RequestWorld()
        {
            // Peers that have not passed the version handshake get nothing.
            if (Multiplayer.IsServer() && _validatedPeers.Contains(Multiplayer.GetRemoteSenderId()))
                SendWorldTo(Multiplayer.GetRemoteSenderId());
        }

        /// <summary>Seed + theme, then the saved delta, then claims and
        /// outfits — the full handshake a joiner needs to render the right
        /// world. Shared by RequestWorld and the version handshake, which
        /// sends the world with its approval.</summary>
        private void SendWorldTo(long id)
        {
            // InitClient goes first so the client builds the world from seed and theme before the
            // saved edits are applied on top of it.
            RpcId(id, "InitClient", _world.Seed, (int)_world.Theme);
            _world.EditsSnapshot(out var lpos, out var lbid, out var lleaf, out var lP);
            // LoadEdits is skipped when there are no edits. The four arrays are parallel, one
            // entry per edited position.
            if (lpos.Length > 0)
                RpcId(id, "LoadEdits", lpos, lbid, lleaf, lP);
            if (_claims != null)
            {
                SerializeClaims(out var cd, out var cp);
                RpcId(id, "ClientReceiveClaims", cd, cp);
            }
            RpcId(id, "ClientReceiveWorldMeta", WorldMetaStore.ToJson(WorldMetaStore.Current));
            foreach (var kv in _peerOutfits)
                RpcId(id, "ClientSetOutfit", kv.Key, kv.Value);
            // A rejoining player resumes where they left off (a missing/corrupt
            // save just leaves them at the normal spawn).
            if (_peerNames.TryGetValue((int)id, out var spawnName) && !string.IsNullOrEmpty(spawnName))
            {
                var save = PlayerStateSave.Load(GameConfig.WorldName, spawnName);
                if (save.Valid && save.Dimension == 0) RpcId(id, "ClientSpawnAt", save.Pos.X, save.Pos.Y, save.Pos.Z);
            }
        }

        /// <summary>Client: put the local player (and their persisted state)
        /// where this server last saved them, and keep that position as their
        /// stored one.</summary>
        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ClientSpawnAt(float x, float y, float z)
            => _localPlayer?.RestoreSpawn(x, y, z);
        /// <summary>Persist every connected player's last position. Server-side,
        /// call on shutdown so a player leaving right before the host stops (Esc →
        /// Wróć do Menu, then a minigame entry stops the server) is still saved —
        /// PeerDisconnected only fires if the peer closes while the server runs.</summary>
        public void SaveAllPlayerPositions()
        {
            if (!Multiplayer.IsServer()) return;
            // The host's own entry (_localId) is skipped. A peer with no known dimension is saved
            // as dimension 0.
            foreach (var kv in _peerNames)
                if (kv.Key != _localId && !string.IsNullOrEmpty(kv.Value)
                    && _peerPositions.TryGetValue(kv.Key, out var p))
                    PlayerStateSave.Save(GameConfig.WorldName, kv.Value,
                        p, _peerDimensions.TryGetValue(kv.Key, out var dm) ? dm : 0);
        }

        /// <summary>
        /// Flat layout for the wire: 9 ints per claim (id, owner, dimension, min xyz, max xyz) and
        /// 4 ints per post (dimension, xyz). Two claims give 18 ints. LoadReplica must read with
        /// the same strides.
        /// </summary>
        private void SerializeClaims(out int[] claimData, out int[] postData)
        {
            var cd = new List<int>();
            foreach (var c in _claims.All)
            {
                cd.Add(c.Id); cd.Add(c.OwnerPeer); cd.Add(c.Dimension);
                cd.Add(c.Min.X); cd.Add(c.Min.Y); cd.Add(c.Min.Z);
                cd.Add(c.Max.X); cd.Add(c.Max.Y); cd.Add(c.Max.Z);
            }
            var pd = new List<int>();
            foreach (var (dim, post) in _claims.AllPostsWithDim())
            {
                pd.Add(dim); pd.Add(post.X); pd.Add(post.Y); pd.Add(post.Z);
            }
            claimData = cd.ToArray(); postData = pd.ToArray();
        }

        public void BroadcastClaims()
        {
            // No-op offline, on clients, or without a claim manager.
            if (!_networked || !Multiplayer.IsServer() || _claims == null) return;
            SerializeClaims(out var cd, out var pd);
            Rpc("ClientReceiveClaims", cd, pd);
        }

        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ClientReceiveClaims(int[] claimData, int[] postData)
        {
            _claims?.LoadReplica(claimData, postData);
        }

        /// <summary>Client: the server's world meta; its safe zones replace this world's.</summary>
        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ClientReceiveWorldMeta(string json)
        {
            WorldMetaStore.Current = WorldMetaStore.FromJson(json);
            // Existing zones are cleared first so zones from the previously loaded world do not
            // remain. A null zone list counts as empty.
            SafeZoneDb.ClearWorldZones();
            foreach (var z in WorldMetaStore.Current.Zones ?? new()) SafeZoneDb.RegisterWorldZone(z);
            // Redraws the boundary view for the replaced zone set.
            GetParent()?.GetNodeOrNull<SafeZoneBoundaryView>("SafeZones")?.Rebuild();
        }
        private void OnPeerDisconnected(long id)
        {
            // Save this player's last position so rejoining resumes them.
            if (Multiplayer.IsServer() && _peerNames.TryGetValue((int)id, out var n)
                && !string.IsNullOrEmpty(n) && _peerPositions.TryGetValue((int)id, out var p))
                PlayerStateSave.Save(GameConfig.WorldName, n,
                    p, _peerDimensions.TryGetValue((int)id, out var pdim) ? pdim : 0);
            // The rest of the party sees it shrink.
            DoLeave((int)id);
            _pendingPeers.Remove((int)id);
            _validatedPeers.Remove((int)id);
            _adminPeers.Remove((int)id);
            _peerNames.Remove((int)id);
            _peerIdentities.Remove((int)id);
            // Called after the peer left _adminPeers and _peerNames, so the departing peer is
            // neither sent the roster nor listed in it.
            RefreshAdminPlayers();
            _godPeers.Remove((int)id);
            _flyPeers.Remove((int)id);
            _noclipPeers.Remove((int)id);
            _invisiblePeers.Remove((int)id);
            _hiddenPeers.Remove((int)id);
            _peerPositions.Remove((int)id);
            _peerDimensions.Remove((int)id);
            _peerOutfits.Remove((int)id);
            _peerClasses.Remove((int)id);
            _creativePeers.Remove((int)id);
            // The avatar node is freed together with its dictionary entry.
            if (_avatars.Remove((int)id, out var a)) a.QueueFree();
        }

        /// <summary>Client: once connected, send the version handshake, ask for
        /// the world and replay the chosen class.</summary>
        private void OnConnectedToServer()
        {
            // The real peer id is only known once connected; until then a client's _localId stays
            // 0.
            _localId = Multiplayer.GetUniqueId();
            _canSend = true;
            // Sent in this order so the handshake reaches the server before RequestWorld.
            // RequestWorld is ignored for a peer that has not been validated yet.
            RpcId(1, "ServerCheckVersion", NetProtocol, "43a427c · 2026-07-13 11:41",
                GameConfig.CharacterName, ClientIdentity.Get());
            RpcId(1, "RequestWorld");
            if (!string.IsNullOrEmpty(_localClassKey)) RpcId(1, "ServerReportClass", _localClassKey);
        }

        /// <summary>Server: a joiner's version handshake. Checks bans by IP and
        /// identity, then the protocol; an accepted peer gets the world.</summary>
        [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ServerCheckVersion(int clientProtocol, string clientVersion, string name, string identity)
        {
            if (!Multiplayer.IsServer()) return;
            var id = Multiplayer.GetRemoteSenderId();
            // Name and identity are stored before the ban check so the log line can label the
            // peer, and so the identity can be checked.
            _peerNames[id] = (name ?? "").Trim();
            _peerIdentities[id] = (identity ?? "").Trim();
            var banReason = BanList.BannedReason(PeerIp(id), _peerIdentities[id]);
            if (banReason != null)
            {
                GD.Print($"Rejecting peer {id} ({PeerLabel(id)}): banned — {banReason}.");
                _pendingPeers.Remove(id);
                RpcId(id, "ClientBanned", banReason);
                Multiplayer.MultiplayerPeer?.DisconnectPeer(id);
                return;
            }
            // Only an exact protocol match is accepted; any other value is rejected and
            // disconnected.
            if (clientProtocol == NetProtocol)
            {
                _pendingPeers.Remove(id);
                _validatedPeers.Add(id);
                // Validation happens before SendWorldTo, so a following RequestWorld from this
                // peer is also honoured.
                SendWorldTo(id);
                RefreshAdminPlayers();
                return;
            }
            GD.Print($"Rejecting peer {id}: protocol {clientProtocol} != server {NetProtocol} (build klienta '{clientVersion}').");
            _pendingPeers.Remove(id);
            RpcId(id, "ClientVersionRejected", "43a427c · 2026-07-13 11:41");
            Multiplayer.MultiplayerPeer?.DisconnectPeer(id);
        }

        /// <summary>Client: the server refused us for a ban.</summary>
        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ClientBanned(string reason)
        {
            GameConfig.JoinError = "Masz bana na tym serwerze.\nPowód: " + reason;
            ConnectionLost?.Invoke();
        }

        /// <summary>Remote address of a peer, or null when not on ENet.</summary>
        private string PeerIp(int peer)
        {
            // Any multiplayer peer other than ENet yields null, and so does an unknown peer id.
            if (Multiplayer.MultiplayerPeer is ENetMultiplayerPeer enet)
            {
                var packetPeer = enet.GetPeer(peer);
                if (packetPeer != null) return packetPeer.GetRemoteAddress();
            }
            return null;
        }

        /// <summary>Client: the server refused our game version.</summary>
        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ClientVersionRejected(string serverVersion)
        {
            GameConfig.JoinError = "Twoja wersja gry jest nieaktualna.\nZaktualizuj grę, aby grać na oficjalnym serwerze.\n"
                + $"(serwer: {serverVersion} · ty: 43a427c · 2026-07-13 11:41)";
            ConnectionLost?.Invoke();
        }

        public int LocalId => _localId;
		public IEnumerable<MobAvatar> MobAvatars => _mobAvatars.Values;
        /// <summary>Client: this player's class key; replayed on (re)connect.</summary>
        private string _localClassKey;

        /// <summary>
        /// Peer 1 is the server and is always an admin.
        /// </summary>
        public bool IsAdmin(int peer) => peer == 1 || _adminPeers.Contains(peer);
        public event Action<bool> AdminAuthResult;
        public event Action<string> AdminReplyReceived;
        /// <summary>True on a network client that has not yet been verified as an
        /// admin — the UI asks for the password before offering the panel.</summary>
        public bool NeedsAdminAuth => _networked && !Multiplayer.IsServer();
        /// <summary>Client: send the local admin password off for server validation.</summary>
        public void SendAdminAuth(string password)
        {
            if (!_networked || Multiplayer.IsServer()) return;
            RpcId(1, "ServerAdminAuth", password);
        }
        /// <summary>Run an admin command line — local on the host, an RPC on
        /// a client. The admin check happens server-side (ServerRunCommand).</summary>
        public void SendAdminCommand(string line)
        {
            // The host runs the command directly as peer 1 and gets the reply without an RPC.
            if (Multiplayer.IsServer()) { AdminReplyReceived?.Invoke(RunAdminCommand(1, line)); return; }
            if (!_networked) return;
            RpcId(1, "ServerRunCommand", line);
        }
        /// <summary>Each joiner tells the host its character name, and the host
        /// pairs it with the peer id.</summary>
        [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ServerReportName(string name)
        {
            if (Multiplayer.IsServer())
                _peerNames[Multiplayer.GetRemoteSenderId()] = (name ?? "").Trim();
        }

        /// <summary>Client asks the server to verify the admin password. A peer
        /// that succeeds is added to _adminPeers and gets the roster via
        /// RefreshAdminPlayers.</summary>
        [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ServerAdminAuth(string password)
        {
            if (!Multiplayer.IsServer()) return;
            var id = (int)Multiplayer.GetRemoteSenderId();
            var granted = AdminAuth.Verify(password);
            if (granted)
            {
                _adminPeers.Add(id);
                GD.Print($"Admin granted to peer {id} ({PeerLabel(id)}).");
                RefreshAdminPlayers();
            }
            else GD.Print($"Admin DENIED for peer {id} ({PeerLabel(id)}).");
            // The verdict is sent back whether or not the password matched.
            RpcId(id, "ClientAdminResult", granted);
        }

        /// <summary>Client: re-enables (or re-disables) the panel based on the
        /// server's verdict — only granted sessions ever get the panel.</summary>
        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ClientAdminResult(bool granted) => AdminAuthResult?.Invoke(granted);

        public event Action AdminPlayerListChanged;

        /// <summary>Every peer that has reported a name this session, with that
        /// name. Server: its own table; client: the roster it was broadcast.</summary>
        public IReadOnlyDictionary<int, string> AdminKnownPlayers =>
            _networked && Multiplayer.IsServer() ? _peerNames : _adminPlayerList;

        /// <summary>Pushes the current roster to every admin client; the host's
        /// own panel redraws when AdminPlayerListChanged fires.</summary>
        private void RefreshAdminPlayers()
        {
            if (!Multiplayer.IsServer()) return;
            // Raised before the admin check so the host's panel updates even when no remote admin
            // is connected.
            AdminPlayerListChanged?.Invoke(); // covers the host's own client-side copy
            if (_adminPeers.Count == 0) return;
            // ids and names are parallel arrays, matched by index.
            var ids = new int[_peerNames.Count];
            var names = new string[_peerNames.Count];
            int i = 0;
            foreach (var kv in _peerNames) { ids[i] = kv.Key; names[i] = kv.Value; i++; }
            foreach (var admin in _adminPeers)
                RpcId(admin, "ClientPlayerList", ids, names);
        }

        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ClientPlayerList(int[] ids, string[] names)
        {
            _adminPlayerList.Clear();
            // Stops at the shorter array if the two lengths differ.
            for (int i = 0; i < ids.Length && i < names.Length; i++)
                _adminPlayerList[ids[i]] = names[i];
            AdminPlayerListChanged?.Invoke();
        }

        /// <summary>Admin runs a line command. Only the host and peers that
        /// passed ServerAdminAuth are allowed.</summary>
        [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ServerRunCommand(string line)
        {
            if (!Multiplayer.IsServer()) return;
            var from = (int)Multiplayer.GetRemoteSenderId();
            if (!IsAdmin(from))
            {
                RpcId(from, "ClientAdminReply", "Brak uprawnień (nie jesteś adminem).");
                return;
            }
            var reply = RunAdminCommand(from, line);
            // An empty reply is not sent.
            if (!string.IsNullOrEmpty(reply)) RpcId(from, "ClientAdminReply", reply);
        }

        /// <summary>Server's reply to an admin command (reliable; sender-only).</summary>
        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        public void ClientAdminReply(string text) => AdminReplyReceived?.Invoke(text);
    }
}
