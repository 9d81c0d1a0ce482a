using Godot;
using QubeQraft.Mobs;
using QubeQraft.World;
using System.Collections.Generic;

namespace QubeQraft.Net
{
    // NetSync — combined ENet host/client for a QubeQraft world. Runs alongside the World like MobManager.
    //
    // Authority model: the HOST's simulation is the single source of truth. A client sends its pose to the host; the
    // host renders an AVATAR per peer, re-broadcasts every peer's state so everyone sees everyone, applies a client's
    // block edit through the World API, and shares its saved world so a joiner spawns at the right spot.
    public partial class NetSync : Node
    {
        /// <summary>
        /// Peer id 1 is the ENet server's id, so this starts out as the host; a client replaces it
        /// with its own id once connected.
        /// </summary>
        private int _localId = 1;

        private readonly System.Collections.Generic.Dictionary<int, RemoteAvatar> _avatars = new(); // other peers, by peer id
        private readonly System.Collections.Generic.Dictionary<int, Godot.Vector3> _peerPositions = new(); // each peer's live position
        private readonly System.Collections.Generic.Dictionary<int, string> _peerOutfits = new(); // each peer's outfit so a JOINER that arrives after a peer outfits sees them already wearing it
        private readonly System.Collections.Generic.HashSet<int> _creativePeers = new(); // peers currently in creative mode — host-tracked + relayed
        /// <summary>
        /// Keys are the host's mob ids, so a client's shapes line up with host mobs by id alone.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, MobAvatar> _mobAvatars = new(); // mobs, by the host's mob id — replicated to clients as plain shapes (no AI on a client)
        /// <summary>
        /// A peer stays here only until it finishes joining; the stored connect time in
        /// milliseconds lets the host tell how long it has been waiting.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, ulong> _pendingPeers = new(); // host side: a peer that connected but hasn't finished joining yet — peerId -> connect time-ms
        /// <summary>
        /// A connected peer that is still pending is never in this set, so it gets no world, mob or
        /// state replicas.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _validatedPeers = new(); // host side: peers that finished joining and are allowed to receive world/mob/state replicas
        private readonly System.Collections.Generic.Dictionary<int, string> _peerIdentities = new(); // host side: peer id -> the peer's identity string
        /// <summary>
        /// Keyed by the ENet peerId of this session, so a peer that reconnects under a new id is no
        /// longer in this set.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _adminPeers = new(); // peers (by their CURRENT ENet peerId) that authenticated as admins this session
        private readonly System.Collections.Generic.Dictionary<int, string> _peerNames = new(); // peer -> display name
        private readonly System.Collections.Generic.Dictionary<int, string> _adminPlayerList = new(); // client-side: peer -> label from the most recent player list a server pushed to us
        private readonly HashSet<int> _godPeers = new(); private readonly HashSet<int> _flyPeers = new(); private readonly HashSet<int> _noclipPeers = new(); // host-tracked per-peer cheat states
        // Peers flagged invisible; host-tracked.
        private readonly HashSet<int> _invisiblePeers = new();
        // Peers hidden by an operator (their avatar isn't shown on other clients); host-tracked.
        private readonly HashSet<int> _hiddenPeers = new();
        // Per-peer player class key, mirrored on the host.
        private readonly Dictionary<int, string> _peerClasses = new();
        // Per-peer dimension, host-tracked.
        private readonly Dictionary<int, int> _peerDimensions = new();
        /// <summary>
        /// Filled only on clients; the host keeps no entries here.
        /// </summary>
        private readonly Dictionary<int, GroundItem> _groundItems = new(); // clients only: host's GroundItemId -> the visible pickup

        // ── Cheat menu callbacks (applied to the local player) ──
        private void CheatHeal()
        {
            // No null check here, unlike the god, fly and no-clip toggles, so this needs a local
            // player to exist.
            _localPlayer.AdminHeal();
        }

        private void CheatKill()
        {
            _localPlayer.AdminKill();
        }

        /// <summary>
        /// The second argument is always false on this path; the null-conditional makes the call a
        /// no-op when no local player exists.
        /// </summary>
        private void CheatSetGod(bool on) // God mode
        {
            _localPlayer?.SetGod(on, false);
        }

        private void CheatSetFly(bool on)             // Flying
        {
            _localPlayer?.SetFly(on);
        }

        private void CheatSetNoclip(bool on)           // No-clip
        {
            _localPlayer?.SetNoclip(on);
        }

        private void CheatLevelUp()
        {
            _localPlayer.CheatLevelUp();
        }

        private void CheatGiveTestGear()
        {
            _localPlayer.CheatGiveTestGear();
        }
        /// <summary>
        /// Exits the whole process with status code 0.
        /// </summary>
        private void QuitGame() => GetTree().Quit(0);
    }
}
