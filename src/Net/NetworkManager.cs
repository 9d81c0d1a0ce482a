/*
 * Sets up Godot networking for a game session: NetworkManager.Start reads the session kind, builds
 * an ENet peer as server or client from GameConfig settings, and installs it on the given
 * MultiplayerApi.
 */
using Godot;
using QubeQraft.Core;

namespace QubeQraft.Net
{
    public partial class NetSync : Node
    {
    }

    public static class NetworkManager
    {
        // Configure the MultiplayerApi for the chosen session: host a server,
        // connect as a client, or stay single-player (no multiplayer peer).
        public static bool Start(SessionKind kind, MultiplayerApi mp)
        {
            switch (kind)
            {
                case SessionKind.SinglePlayer:
                    return true;
                case SessionKind.Host:
                // Host and dedicated server share one setup: listen on GameConfig.Port and accept
                // up to GameConfig.MaxPlayers clients.
                case SessionKind.DedicatedServer:
                {
                    var peer = new ENetMultiplayerPeer();
                    Error err = peer.CreateServer(GameConfig.Port, GameConfig.MaxPlayers);
                    if (err != Error.Ok)
                    {
                        GD.PushError($"Failed to create server on port {GameConfig.Port}: {err}");
                        return false;
                    }
                    // The peer is installed only after creation succeeds, so a failed start leaves
                    // mp's current peer untouched.
                    mp.MultiplayerPeer = peer;
                    GD.Print($"Server listening on port {GameConfig.Port}.");
                    return true;
                }
                case SessionKind.Client:
                {
                    var peer = new ENetMultiplayerPeer();
                    // Ok means the connection attempt began, not that it completed, which is why
                    // the log says "Connecting".
                    Error err = peer.CreateClient(GameConfig.Address, GameConfig.Port);
                    if (err != Error.Ok)
                    {
                        GD.PushError($"Failed to connect to {GameConfig.Address}:{GameConfig.Port}: {err}");
                        return false;
                    }
                    mp.MultiplayerPeer = peer;
                    GD.Print($"Connecting to {GameConfig.Address}:{GameConfig.Port} ...");
                    return true;
                }
                default:
                    // Unlisted session kinds fail without changing mp.
                    return false;
            }
        }
    }
}
