/*
 * Finds game servers by sending the ServerDiscovery query over UDP and turning replies of the form
 * prefix|name|players|max|port into ServerInfo values. Begin must run first: it opens the socket
 * and starts the listen window, and Ping and ScanLan do nothing without it. Each frame, _Process
 * drains waiting packets, raises Result for each reply that parses, and then counts down the
 * window. When the window runs out it closes the socket and raises Finished.
 */
using System;
using System.Text;
using Godot;
using QubeQraft.Core;

namespace QubeQraft.Net
{
    /// <summary>
    /// Finds LAN game servers via broadcast (or a manually-entered IP falls
    /// back to a direct query). Runs on the main menu browser.
    /// </summary>
    public sealed partial class ServerProbe : Node
    {
        public struct ServerInfo
        {
            public string Ip;
            public int GamePort;
            public string Name;
            public int Players;
            public int Max;
        }

        public Action<ServerInfo> Result;
        public Action Finished;

        private PacketPeerUdp _udp;
        private double _timeLeft;

        /// <summary>Start a scan: listen for ~2 s, collecting replies.</summary>
        public void Begin(double listenSeconds = 2.0)
        {
            _udp = new PacketPeerUdp();
            // Port 0 lets the OS pick a free local port. If binding fails, Finished fires at once
            // so the caller is not left waiting.
            if (_udp.Bind(0) != Error.Ok)
            {
                _udp = null;
                Finished?.Invoke();
                return;
            }
            _udp.SetBroadcastEnabled(true);
            _timeLeft = listenSeconds;
        }

        /// <summary>Direct query a specific address (for a server not on this LAN).</summary>
        public void Ping(string address, int gamePort)
        {
            // Ignored before Begin or after the window has closed, because _udp is null then.
            if (_udp == null || string.IsNullOrWhiteSpace(address))
                return;
            _udp.SetDestAddress(address.Trim(), ServerDiscovery.PortFor(gamePort));
            _udp.PutPacket(Encoding.UTF8.GetBytes(ServerDiscovery.Query));
        }

        public void ScanLan()
        {
            if (_udp == null)
                return;
            // The limited broadcast address reaches only the local segment. It assumes servers
            // listen on this client's own GameConfig.Port plus one.
            _udp.SetDestAddress("255.255.255.255", ServerDiscovery.PortFor(GameConfig.Port));
            _udp.PutPacket(Encoding.UTF8.GetBytes(ServerDiscovery.Query));
        }

        public override void _Process(double delta)
        {
            if (_udp == null)
                return;
            while (_udp.GetAvailablePacketCount() > 0)
            {
                string msg = Encoding.UTF8.GetString(_udp.GetPacket());
                // Read just after GetPacket so the address belongs to that packet; the reply text
                // carries no IP.
                string ip = _udp.GetPacketIP();
                if (TryParse(msg, ip, out ServerInfo info))
                    Result?.Invoke(info);
            }

            // Example: a 2.0 s window at 60 fps closes after about 120 frames, and replies
            // arriving later are dropped.
            _timeLeft -= delta;
            if (_timeLeft <= 0)
            {
                _udp.Close();
                _udp = null;
                Finished?.Invoke();
            }
        }

        private static bool TryParse(string msg, string ip, out ServerInfo info)
        {
            info = default;
            if (string.IsNullOrEmpty(msg) || !msg.StartsWith(ServerDiscovery.ReplyPrefix))
                return false;
            string[] parts = msg.Split('|');
            if (parts.Length < 5)
                return false;
            info.Ip = ip;
            info.Name = parts[1];
            // A number that fails to parse stays 0 instead of rejecting the reply.
            int.TryParse(parts[2], out info.Players);
            int.TryParse(parts[3], out info.Max);
            int.TryParse(parts[4], out info.GamePort);
            return true;
        }

        public override void _ExitTree()
        {
            _udp?.Close();
            _udp = null;
        }
    }
}
