/*
 * Serves one accepted TCP connection with two background threads. The writer drains a blocking
 * queue of ready-made frames onto the stream. The reader performs the Hello handshake, joins the
 * player to GameServer, then routes each incoming frame to a server callback by its first byte.
 * Start must run after construction. Both loops, queue overflow and SendReject all end in Close,
 * which runs its shutdown body only once and reports to the server.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
namespace ChaosArena {
public class ClientConn {
    public TcpClient Tcp;
    public Stream Stream;
    public string IP = "";
    public string Name = "";
    public ushort PlayerId;
    /// <summary>
    /// Set only inside Close under _closeLock; the loops and Enqueue read it without locking, so
    /// they may see the change a moment late.
    /// </summary>
    public bool Closed;
    public bool Joined;
    private readonly object _writeLock = new object();
    private readonly object _closeLock = new object();
    private readonly GameServer _server;
    private readonly BlockingCollection<byte[]> _outQueue;
    private Thread _writerThread;
    private Thread _readerThread;

    public ClientConn(GameServer server, TcpClient tcp) {
        _server = server;
        Tcp = tcp;
        Tcp.NoDelay = true;
        _outQueue = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>());
        // An IPv4-mapped IPv6 address loses its seven-character prefix, so the plain IPv4 form is
        // kept; any failure while reading the endpoint leaves "?".
        try { IP = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address.ToString(); if (IP.StartsWith("::ffff:")) IP = IP.Substring(7); } catch { IP = "?"; }
        Stream = tcp.GetStream();
    }

    public void Start() {
        _writerThread = new Thread(WriterLoop) { IsBackground = true };
        _writerThread.Start();
        _readerThread = new Thread(ReaderLoop) { IsBackground = true };
        _readerThread.Start();
    }

    public void Enqueue(byte[] frame) {
        if (Closed) return;
        // More than 400 unsent frames means the client is not reading fast enough, so the
        // connection is dropped instead of letting the queue grow; an Add that throws after
        // CompleteAdding is swallowed.
        if (_outQueue.Count > 400) { Close("клиент не успевает читать"); return; }
        try { _outQueue.Add(frame); } catch { }
    }

    public void SendReject(string reason) {
        byte[] f = Wire.Frame((byte)MsgType.Reject, w => Proto.WriteString(w, reason));
        Enqueue(f);
        // Gives the writer thread time to send the reject frame: once Close marks the connection
        // closed, the writer stops and any frames still queued are dropped.
        Thread.Sleep(150);
        Close("отказ");
    }

    private void WriterLoop() {
        try {
            // Blocks until a frame arrives or CompleteAdding is called, which ends the loop; a
            // write error also ends it, and both paths go through Close.
            foreach (byte[] frame in _outQueue.GetConsumingEnumerable()) {
                if (Closed) break;
                lock (_writeLock) { Stream.Write(frame, 0, frame.Length); }
            }
        } catch { } finally { Close("ошибка отправки"); }
    }

    private void ReaderLoop() {
        try {
            byte[] hello = Wire.ReadFrame(Stream);
            // A Hello body holds the nick, the skin bytes and, only if bytes remain, a token
            // string; a missing, too short or wrong first frame is rejected.
            if (hello == null || hello.Length < 2 || hello[0] != (byte)MsgType.Hello) { SendReject("первое сообщение должно быть Hello"); return; }
            string nick; byte[] skin; string token = "";
            using (var r = new BinaryReader(new MemoryStream(hello, 1, hello.Length - 1))) { nick = Proto.ReadString(r); skin = Proto.ReadBytes(r); if (r.BaseStream.Position < r.BaseStream.Length) token = Proto.ReadString(r); }

            string accountLogin = Auth.Verify(token);                      // вошел на сайте → это его аккаунт
            if (accountLogin == null) {
                if (!Auth.AllowGuests) { SendReject(string.IsNullOrEmpty(token) ? "Нужна регистрация: войди в лобби на сайте" : "Сессия истекла или не принята сервером — войди заново"); return; }
            }
            // гостевой режим — без входа; пометка не даёт выдать себя за аккаунт
            if (string.IsNullOrEmpty(accountLogin)) accountLogin = "Гость " + nick;
            // A false result from Join ends the reader, and the finally block then closes the
            // connection.
            if (!_server.Join(this, accountLogin, skin)) return;

            while (!Closed) {
                byte[] f = Wire.ReadFrame(Stream);
                if (f == null) break;
                if (f.Length == 0) continue;
                switch ((MsgType)f[0]) {
                    // Input is the type byte, buttons, signed x and y bytes and a float aim at
                    // offset 4, read in machine byte order; shorter frames and unknown types are
                    // ignored.
                    case MsgType.Input: if (f.Length >= 8) { byte buttons = f[1]; sbyte x = (sbyte)f[2], y = (sbyte)f[3]; float aim = BitConverter.ToSingle(f, 4); _server.OnInput(this, buttons, x, y, aim); } break;
                    case MsgType.BanReq: if (f.Length >= 3) { ushort id = BitConverter.ToUInt16(f, 1); _server.OnBanRequest(this, id); } break;
                    case MsgType.Chat: if (f.Length > 1) { string txt; using (var r = new BinaryReader(new MemoryStream(f, 1, f.Length - 1))) txt = Proto.ReadString(r); _server.OnChat(this, txt); } break;
                    case MsgType.Ready: _server.OnReady(this); break;
                    case MsgType.SetMode: if (f.Length >= 2) _server.OnSetMode(this, f[1]); break;
                    case MsgType.Leave: Close("вышел сам"); return;
                }
            }
        } catch { } finally { Close("соединение потеряно"); }
    }

    public void Close(string why) {
        // reader and writer can both end at once: only one of them closes
        lock (_closeLock) { if (Closed) return; Closed = true; }
        try { _outQueue.CompleteAdding(); } catch { }
        try { Tcp.Close(); } catch { }
        // Reached only once per connection, so the server sees the first reason given.
        _server.OnConnClosed(this, why);
    }
}
}
