/*
 * Runs one client session against the game server. Connect opens either a TCP socket or a
 * WebSocket stream, sends a Hello frame and reads a welcome or reject reply; on success it starts
 * a background thread running ReaderLoop. That thread decodes incoming frames into the latest
 * snapshot, a bounded effects queue and the roster, and raises every event from its own thread.
 * _stateLock guards the data shared with callers, while the Send* methods write through SendRaw
 * under _sendLock. Send* calls have effect only after Connect succeeds, and the session ends on
 * Dispose or when the link breaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace ChaosArena
{
    // Клиентский сеанс: подключение, отдельный поток приёма, событийная модель
    // для Form (ничего UI не трогает — всё через события).
    public class GameClient : IDisposable
    {
        public string Host = "", Name = "", Error = "";
        public int Port;
        public byte[] Avatar;
        public ushort MyId;
        public bool Connected;
        public GameMode Mode;
        /// <summary>
        /// Map and respawn-area sizes start from the World defaults and are replaced by the four
        /// floats in the server's welcome reply.
        /// </summary>
        public float MainW = World.ChaosW, MainH = World.ChaosH, RespW = World.RespW, RespH = World.RespH;
        public readonly List<Proto.RosterEntry> Roster = new List<Proto.RosterEntry>();

        TcpClient _tcp;
        Stream _stream;
        Thread _readerThread;
        /// <summary>
        /// _sendLock serialises every write to _stream, so frames from different threads never
        /// interleave; _stateLock guards _latest, _fxQueue and Roster between the reader thread and
        /// callers.
        /// </summary>
        readonly object _sendLock = new object();
        readonly object _stateLock = new object();
        /// <summary>
        /// Volatile because the reader thread, the senders and Dispose set and test it from
        /// different threads.
        /// </summary>
        volatile bool _closed;

        Snapshot _latest;
        readonly List<Fx> _fxQueue = new List<Fx>();

        public event Action<Snapshot> OnSnapshot;     // из потока приёма
        public event Action<string, string> OnChatLine;
        public event Action<string> OnDisconnected;
        public event Action OnRosterChanged;
        public string Token = "";                    // регистрация/вход
        public string RoomId = "";                   // приватная комната ("" = лобби)
        public bool ForceTps;
        public bool UseWebSocket;                    // кадры гоняются через WebSocket
        public int WsPort = 443;                     // порт WebSocket-шлюза
        public string WsPath = "";                   // путь ws-upgrade; "" = авто (/ws либо /ws/<порт>)

        public Snapshot Latest
        {
            get { lock (_stateLock) return _latest; }
            set { lock (_stateLock) _latest = value; }
        }

        // забирает накопленные эффекты (вызывать из UI-потока)
        public List<Fx> TakeFx()
        {
            lock (_stateLock)
            {
                // Returns null rather than an empty list when nothing is queued, so callers must
                // check for null. Otherwise the caller gets its own copy and the queue is emptied
                // in the same locked step, so no effect is handed out twice.
                if (_fxQueue.Count == 0) return null;
                var copy = new List<Fx>(_fxQueue);
                _fxQueue.Clear();
                return copy;
            }
        }

        public Proto.RosterEntry FindRoster(ushort id)
        {
            // Linear scan under the state lock; the first entry with a matching id wins, and null
            // means the id is not in the current roster.
            lock (_stateLock) { for (int i = 0; i < Roster.Count; i++) if (Roster[i].Id == id) return Roster[i]; }
            return null;
        }

        public bool Connect(string host, int port, string name, byte[] avatar)
        {
            Host = host; Port = port; Name = name; Avatar = avatar;
            try
            {
                if (UseWebSocket)
                {
                    // With no explicit WsPath, port 7777 maps to /ws and any other port to
                    // /ws/<port>, so port 7778 gives /ws/7778. The WebSocket itself connects to
                    // WsPort, not to port.
                    string path = string.IsNullOrEmpty(WsPath)
                        ? (port == 7777 ? "/ws" : "/ws/" + port) : WsPath;
                    _stream = new WsStream(host, WsPort, path, 6000);
                    // Failures while setting these timeouts are ignored, and the stream then keeps
                    // whatever timeouts it already has.
                    try { _stream.ReadTimeout = 8000; _stream.WriteTimeout = 4000; } catch { }
                }
                else
                {
                    _tcp = new TcpClient(AddressFamily.InterNetwork);
                    _tcp.NoDelay = true;
                    // BeginConnect plus a 5-second wait bounds the connect time; on timeout
                    // Connect returns false and the finally block disposes the half-open client.
                    var ar = _tcp.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(5000)) { Error = "Не удалось подключиться за 5 секунд: " + host + ":" + port; return false; }
                    _tcp.EndConnect(ar);
                    _stream = _tcp.GetStream();
                    _stream.ReadTimeout = 8000;
                    _stream.WriteTimeout = 4000;
                }
                // Hello carries name, avatar and token in that order; a null Token is sent as an
                // empty string.
                byte[] hello = Wire.Frame((byte)MsgType.Hello, w => { Proto.WriteString(w, name); Proto.WriteBytes(w, avatar); Proto.WriteString(w, Token ?? ""); });
                lock (_sendLock) _stream.Write(hello, 0, hello.Length);

                // This wait is bounded by the 8-second ReadTimeout set above.
                byte[] resp = Wire.ReadFrame(_stream);
                if (resp == null || resp.Length < 1) { Error = "Сервер не ответил"; return false; }
                if (resp[0] == (byte)MsgType.Reject)
                {
                    using (var r = new BinaryReader(new MemoryStream(resp, 1, resp.Length - 1))) Error = Proto.ReadString(r);
                    return false;
                }
                // Any first byte other than Reject or 20 is refused, and the unexpected code is
                // put into Error.
                if (resp[0] != 20) { Error = "Неизвестный ответ сервера (код " + resp[0] + ")"; return false; }
                using (var r = new BinaryReader(new MemoryStream(resp, 1, resp.Length - 1)))
                {
                    // Welcome payload order: ushort id, int32 protocol version, mode byte, then
                    // main width, main height, respawn width and respawn height as floats.
                    MyId = r.ReadUInt16();
                    int proto = r.ReadInt32();
                    // The server must report this protocol version. Any other value aborts before a
                    // session starts.
                    if (proto != Proto.Version) { Error = "Несовпадение версий протокола"; return false; }
                    Mode = (GameMode)r.ReadByte();
                    MainW = r.ReadSingle(); MainH = r.ReadSingle(); RespW = r.ReadSingle(); RespH = r.ReadSingle();
                }
                // The read timeout is lifted only after the handshake, so the reader thread can
                // wait indefinitely between frames.
                _stream.ReadTimeout = Timeout.Infinite;
                // Connected must be true before returning, because the finally block disposes
                // whenever it is false.
                Connected = true;
                _closed = false;
                // A background thread, so it does not keep the process alive on exit.
                _readerThread = new Thread(ReaderLoop); _readerThread.IsBackground = true; _readerThread.Start();
                return true;
            }
            catch (Exception ex) { Error = "Ошибка подключения: " + ex.Message; return false; }
            // a failed handshake leaves nothing open
            finally { if (!Connected) Dispose(); }
        }

        void ReaderLoop()
        {
            // Default reason passed to OnDisconnected; a Reject frame replaces it with the
            // server's text.
            string deathReason = "соединение закрыто";
            try
            {
                while (!_closed)
                {
                    byte[] f = Wire.ReadFrame(_stream);
                    // A null frame ends the loop. An empty frame is skipped, and first bytes not
                    // matched below are ignored.
                    if (f == null) break;
                    if (f.Length < 1) continue;
                    switch (f[0])
                    {
                        case 22:
                            using (var r = new BinaryReader(new MemoryStream(f, 1, f.Length - 1)))
                            {
                                // Each snapshot is a fresh object, so a reference taken from
                                // Latest or OnSnapshot is not changed by later frames.
                                var s = new Snapshot();
                                Proto.ReadSnapshot(r, s);
                                Latest = s;
                                OnSnapshot?.Invoke(s);
                            }
                            break;
                        case 23:
                            using (var r = new BinaryReader(new MemoryStream(f, 1, f.Length - 1)))
                            {
                                // New effects are appended, and past 500 entries the oldest are
                                // dropped: 620 queued entries lose the first 120, keeping the
                                // newest 500.
                                lock (_stateLock) { Proto.ReadFx(r, _fxQueue); if (_fxQueue.Count > 500) _fxQueue.RemoveRange(0, _fxQueue.Count - 500); }
                            }
                            break;
                        case 25:
                            using (var r = new BinaryReader(new MemoryStream(f, 1, f.Length - 1)))
                            {
                                string who = Proto.ReadString(r), txt = Proto.ReadString(r);
                                OnChatLine?.Invoke(who, txt);
                            }
                            break;
                        case 24:
                            using (var r = new BinaryReader(new MemoryStream(f, 1, f.Length - 1)))
                            {
                                var list = new List<Proto.RosterEntry>();
                                Proto.ReadRoster(r, list);
                                // The roster is parsed into a separate list first and then swapped
                                // in under the lock, so FindRoster never sees a half-read roster.
                                lock (_stateLock) { Roster.Clear(); Roster.AddRange(list); }
                                OnRosterChanged?.Invoke();
                            }
                            break;
                        case (byte)MsgType.Reject:
                            // A Reject only records its reason; the loop keeps reading until the
                            // stream ends or fails.
                            using (var r = new BinaryReader(new MemoryStream(f, 1, f.Length - 1))) deathReason = Proto.ReadString(r);
                            break;
                    }
                }
            }
            catch { /* разрыв сети */ }
            finally
            {
                // Flags are cleared before OnDisconnected fires, so handlers see the client as
                // disconnected and Send* calls become no-ops.
                Connected = false;
                _closed = true;
                // over WebSocket there is no TcpClient here, only the stream
                try { if (_tcp != null) _tcp.Close(); else _stream.Close(); } catch { }
                OnDisconnected?.Invoke(deathReason);
            }
        }

        public void SendInput(byte flags, sbyte mx, sbyte my, float aim)
        {
            if (!Connected || _closed) return;     // без шума при разрыве
            // Input frame layout: flags byte, two signed movement bytes, then a float aim.
            byte[] f = Wire.Frame((byte)MsgType.Input, w =>
            {
                w.Write(flags); w.Write(mx); w.Write(my); w.Write(aim);
            });
            SendRaw(f);
        }

        public void SendChat(string text)
        {
            if (!Connected || _closed || string.IsNullOrEmpty(text)) return;
            byte[] f = Wire.Frame((byte)MsgType.Chat, w => Proto.WriteString(w, text));
            SendRaw(f);
        }

        public void SendReady()
        {
            if (!Connected || _closed) return;
            // Ready carries no payload, only the message type.
            byte[] f = Wire.Frame((byte)MsgType.Ready, w => { });
            SendRaw(f);
        }

        public void SendSetMode(byte sel)     // смена режима игры
        {
            if (!Connected || _closed) return;
            byte[] f = Wire.Frame((byte)MsgType.SetMode, w => w.Write(sel));
            SendRaw(f);
        }

        public void SendBan(ushort targetId)
        {
            if (!Connected || _closed) return;
            // Carries only the target's ushort id.
            byte[] f = Wire.Frame((byte)MsgType.BanReq, w => w.Write(targetId));
            SendRaw(f);
        }

        void SendRaw(byte[] frame)
        {
            // A write failure marks the session closed instead of throwing, so later Send* calls
            // return early; a null stream is skipped.
            try { lock (_sendLock) { if (_stream == null) return; _stream.Write(frame, 0, frame.Length); } }
            catch { _closed = true; Connected = false; }
        }

        public void Dispose()
        {
            try
            {
                if (_stream != null)
                {
                    // A Leave frame is sent as a farewell before closing. Errors are ignored
                    // because the link may already be gone.
                    byte[] f = Wire.Frame((byte)MsgType.Leave, null);
                    lock (_sendLock) _stream.Write(f, 0, f.Length);
                }
            }
            catch { }
            _closed = true;
            Connected = false;
            // Closing the TcpClient also closes its stream, so the stream is closed directly only
            // in the WebSocket case.
            try { if (_tcp != null) _tcp.Close(); else if (_stream != null) _stream.Close(); } catch { }
        }
    }
}
