/*
 * Listens on the beacon port for broadcast messages and keeps the latest one per advertised game,
 * so a lobby can list LAN sessions. A background thread parses each datagram into a LanSession
 * keyed by sender address and game port. Fresh returns sessions heard within the last four seconds
 * and drops the rest. Sessions is shared between that thread and callers, so all access goes
 * through Lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
namespace ChaosArena {
/// <summary>
/// Host comes from the sender's IP address, not from the message text.
/// </summary>
public class LanSession { public string Name = "", Host = ""; public int Port; public int Players, MaxPlayers; public DateTime LastSeen = DateTime.UtcNow; public string ModeHint = ""; }
public class LanScanner : IDisposable {
    private UdpClient _udp;
    private Thread _thread;
    private volatile bool _run;
    public readonly Dictionary<string, LanSession> Sessions = new Dictionary<string, LanSession>();
    public readonly object Lock = new object();
    public bool Start(int beaconPort) {
        // ReuseAddress lets more than one listener bind the same port on one machine. Any setup
        // failure returns false, and no thread is started.
        try { _udp = new UdpClient(); _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); _udp.Client.Bind(new IPEndPoint(IPAddress.Any, beaconPort)); _udp.EnableBroadcast = true; } catch { return false; }
        _run = true; _thread = new Thread(Loop) { IsBackground = true }; _thread.Start();
        return true;
    }
    private void Loop() {
        var any = new IPEndPoint(IPAddress.Any, 0);
        while (_run) {
            try {
                // Receive blocks until a datagram arrives. Closing the socket in Dispose makes it
                // throw, and since _run is then false the loop ends.
                byte[] data = _udp.Receive(ref any);
                string s = Encoding.UTF8.GetString(data);
                string[] p = s.Split('|');
                // The fields used are name at index 2, port at 3, players at 4 and maximum at 5.
                // The second field is not checked, and short or foreign messages are skipped.
                if (p.Length < 6 || p[0] != "CHAOSARENA") continue;
                var ss = new LanSession();
                // A non-numeric field makes int.Parse throw, and the catch discards the whole
                // packet.
                ss.Name = p[2]; ss.Host = any.Address.ToString(); ss.Port = int.Parse(p[3]); ss.Players = int.Parse(p[4]); ss.MaxPlayers = int.Parse(p[5]); ss.LastSeen = DateTime.UtcNow;
                // Repeated broadcasts from the same game overwrite the same key, which refreshes
                // LastSeen.
                lock (Lock) Sessions[ss.Host + ":" + ss.Port] = ss;
            } catch { }
        }
    }
    public List<LanSession> Fresh() {
        var res = new List<LanSession>();
        var dead = new List<string>();
        lock (Lock) {
            foreach (var kv in Sessions) {
                // LanBeacon sends once per second, so a session disappears from the result after
                // roughly four missed messages.
                if ((DateTime.UtcNow - kv.Value.LastSeen).TotalSeconds > 4.0) dead.Add(kv.Key); else res.Add(kv.Value);
            }
            for (int i = 0; i < dead.Count; i++) Sessions.Remove(dead[i]);
        }
        return res;
    }
    public void Dispose() { _run = false; try { if (_udp != null) _udp.Close(); } catch { } }
}
}
