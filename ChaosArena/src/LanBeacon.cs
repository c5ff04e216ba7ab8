/*
 * Advertises a hosted game on the local network by broadcasting a one-line UTF-8 text message over
 * UDP once a second from a background thread. The message carries the session name, game port,
 * current player count and World.MaxPlayers, separated by '|'. Start opens the socket and thread;
 * Dispose stops the loop and closes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
namespace ChaosArena {
public class LanBeacon : IDisposable {
    private UdpClient _udp;
    private Thread _thread;
    private volatile bool _run;
    private readonly int _gamePort, _beaconPort;
    private readonly string _name;
    private readonly Func<int> _count;
    public LanBeacon(int gamePort, int beaconPort, string sessionName, Func<int> playerCount) { _gamePort = gamePort; _beaconPort = beaconPort; _name = Sanitize(sessionName); _count = playerCount; }
    /// <summary>
    /// Removes '|', CR and LF so the name cannot break the field layout, and keeps at most 28
    /// characters. For example, "a|b" becomes "ab", while null, empty or fully stripped input
    /// becomes the default name.
    /// </summary>
    public static string Sanitize(string s) { if (string.IsNullOrEmpty(s)) return "ХАОС-АРЕНА"; var sb = new StringBuilder(); for (int i = 0; i < s.Length && sb.Length < 28; i++) { char ch = s[i]; if (ch == '|' || ch=='\n' || ch=='\r') continue; sb.Append(ch); } return sb.Length == 0 ? "ХАОС-АРЕНА" : sb.ToString(); }
    public void Start() { _udp = new UdpClient(); _udp.EnableBroadcast = true; _run = true; _thread = new Thread(Loop) { IsBackground = true }; _thread.Start(); }
    private void Loop() {
        var dest = new IPEndPoint(IPAddress.Broadcast, _beaconPort);
        while (_run) {
            try {
                // A throwing player-count callback is reported as 0 players rather than stopping
                // the broadcast.
                int count = 0; try { count = _count(); } catch { }
                string msg = "CHAOSARENA|2|" + _name + "|" + _gamePort + "|" + count + "|" + World.MaxPlayers;
                byte[] data = Encoding.UTF8.GetBytes(msg);
                _udp.Send(data, data.Length, dest);
            } catch { }
            Thread.Sleep(1000);
        }
    }
    /// <summary>
    /// Clearing _run ends the loop after its current sleep. A Send on the already closed socket in
    /// that window is caught.
    /// </summary>
    public void Dispose() { _run = false; try { if (_udp != null) _udp.Close(); } catch { } }
}
}
