using System;
using System.Text;
using Godot;
using QubeQraft.Core;

namespace QubeQraft.Net
{
    /// <summary>
    /// LAN server advertiser. A listen server binds a UDP socket on
    /// GameConfig.Port + 1; any client on the same network that broadcasts the
    /// query gets back the server name, occupancy and port. This is what makes
    /// two instances on one machine (or on a LAN) join automatically — no IP
    /// needed.
    /// </summary>
    public sealed partial class ServerDiscovery : Node
    {
        /// <summary>
        /// Exact request payload; any packet whose UTF-8 text differs even by whitespace is ignored
        /// without a reply.
        /// </summary>
        public const string Query = "QQ?";
        public const string ReplyPrefix = "QQ!";

        private PacketPeerUdp _udp;
        private Func<int> _playerCount;
        private string _name;

        /// <summary>
        /// Discovery always sits one port above the game port, so server and probe must agree on
        /// GameConfig.Port; with 7777 the query goes to 7778.
        /// </summary>
        public static int PortFor(int gamePort) => gamePort + 1;

        public void Start(string serverName, Func<int> playerCount)
        {
            _name = string.IsNullOrWhiteSpace(serverName) ? "Qubelands Server" : serverName.Trim();
            _playerCount = playerCount;
            _udp = new PacketPeerUdp();
            Error err = _udp.Bind(PortFor(GameConfig.Port));
            if (err != Error.Ok)
            {
                GD.PushWarning($"ServerDiscovery: could not bind UDP {PortFor(GameConfig.Port)}: {err}");
                // A failed bind leaves discovery off for this run; _Process then does nothing and
                // the game itself still hosts.
                _udp = null;
            }
        }

        public override void _Process(double delta)
        {
            if (_udp == null)
                return;
            // Drains every queued packet each frame so a burst of queries cannot back up behind
            // the one-per-frame rate.
            while (_udp.GetAvailablePacketCount() > 0)
            {
                byte[] data = _udp.GetPacket();
                if (Encoding.UTF8.GetString(data) != Query)
                    continue;
                // Reply straight back to whoever asked (client knows our IP).
                _udp.SetDestAddress(_udp.GetPacketIP(), _udp.GetPacketPort());
                int players = _playerCount?.Invoke() ?? 0;
                // Field order is name|players|max|port, read by index in ServerProbe.TryParse; a
                // name containing '|' shifts the later fields.
                string reply = $"{ReplyPrefix}|{_name}|{players}|{GameConfig.MaxPlayers}|{GameConfig.Port}";
                _udp.PutPacket(Encoding.UTF8.GetBytes(reply));
            }
        }

        public override void _ExitTree()
        {
            _udp?.Close();
            _udp = null;
        }
    }
}
