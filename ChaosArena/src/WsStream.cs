/*
 * Opens a TCP connection, performs the WebSocket upgrade handshake, and then exposes the
 * connection as a plain Stream. The constructor sends the upgrade request, reads the response head
 * byte by byte, and checks both the status and Sec-WebSocket-Accept. Read parses frame headers,
 * answers ping and close frames itself, and hands out data payloads across frame boundaries. Write
 * and the pong reply both go through Send, which builds a whole masked frame in memory and writes
 * it under one lock.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ChaosArena
{
    // Клиентский WebSocket (RFC 6455) поверх TCP: кадры игры идут через шлюз сайта.
    // Write шлёт каждый вызов одним бинарным кадром, Read отдаёт байты полезной нагрузки подряд.
    public class WsStream : Stream
    {
        /// <summary>
        /// The handshake appends this fixed string to the client key before the SHA-1 hash, as RFC
        /// 6455 prescribes for Sec-WebSocket-Accept.
        /// </summary>
        const string Guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        readonly TcpClient _tcp;
        readonly NetworkStream _net;
        /// <summary>
        /// Keeps whole frames from interleaving on the socket, because Read may send a pong or a
        /// close reply while another thread is writing.
        /// </summary>
        readonly object _writeLock = new object();
        readonly RandomNumberGenerator _rnd = RandomNumberGenerator.Create();
        long _left;            // байт нагрузки текущего кадра, ещё не отданных
        byte[] _mask;          // маска текущего кадра (сервер обычно не маскирует)
        long _maskPos;
        bool _closed;

        public WsStream(string host, int port, string path, int timeoutMs)
        {
            _tcp = new TcpClient(AddressFamily.InterNetwork);
            _tcp.NoDelay = true;
            // Connecting asynchronously and waiting on the handle lets the same timeoutMs bound
            // the connect. The timeout message uses integer seconds, so 2500 ms reads as 2.
            var ar = _tcp.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
            {
                _tcp.Close();
                throw new IOException("WebSocket-шлюз " + host + ":" + port + " не ответил за " + timeoutMs / 1000 + " с");
            }
            _tcp.EndConnect(ar);
            _net = _tcp.GetStream();
            _net.ReadTimeout = timeoutMs;
            _net.WriteTimeout = timeoutMs;

            // The key is 16 random bytes in Base64, 24 characters long. The accept check below
            // hashes exactly this string.
            byte[] nonce = new byte[16];
            _rnd.GetBytes(nonce);
            string key = Convert.ToBase64String(nonce);
            string req = "GET " + path + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n";
            byte[] rb = Encoding.ASCII.GetBytes(req);
            _net.Write(rb, 0, rb.Length);

            string[] lines = ReadHead().Split(new[] { "\r\n" }, StringSplitOptions.None);
            string status = lines[0];
            string[] parts = status.Split(' ');
            // A status line such as "HTTP/1.1 101 Switching Protocols" splits so that parts[1] is
            // "101". Any other answer, such as a 502, is thrown with the whole status line in the
            // message.
            if (parts.Length < 2 || parts[1] != "101") { _tcp.Close(); throw new IOException("WebSocket-шлюз ответил: " + status); }
            string want;
            using (var sha = SHA1.Create()) want = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + Guid)));
            string got = "";
            // Header names are compared without regard to case. If Sec-WebSocket-Accept appears
            // more than once, the last value wins.
            foreach (string l in lines)
            {
                int c = l.IndexOf(':');
                if (c > 0 && l.Substring(0, c).Trim().Equals("Sec-WebSocket-Accept", StringComparison.OrdinalIgnoreCase)) got = l.Substring(c + 1).Trim();
            }
            if (got != want) { _tcp.Close(); throw new IOException("WebSocket-шлюз не подтвердил ключ: " + status); }
        }

        // заголовок ответа до пустой строки, побайтно — чтобы не съесть начало первого кадра
        string ReadHead()
        {
            var sb = new StringBuilder();
            // A 16384-character cap ends an endless head. A socket that closes early also throws,
            // quoting only the first line received.
            while (sb.Length < 4 || sb.ToString(sb.Length - 4, 4) != "\r\n\r\n")
            {
                int b = _net.ReadByte();
                if (b < 0 || sb.Length > 16384) throw new IOException("WebSocket-шлюз оборвал ответ: " + sb.ToString().Split('\r')[0]);
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Keeps looping until a data frame with payload is pending. Control frames and empty
            // data frames are consumed here and never reach the caller.
            while (_left == 0)
            {
                if (_closed) return 0;
                byte[] head = new byte[2];
                if (!Wire.ReadExact(_net, head, 2)) { _closed = true; return 0; }
                // The FIN bit is not checked, and any opcode below 8 counts as data. Payloads of
                // consecutive frames therefore join into one byte stream.
                int op = head[0] & 0x0F;
                long len = head[1] & 0x7F;
                // A value of 126 means a 2-byte big-endian length follows, and 127 means an 8-byte
                // one. For example, bytes 0x01 0x2C give 300.
                if (len >= 126)
                {
                    byte[] ext = new byte[len == 126 ? 2 : 8];
                    if (!Wire.ReadExact(_net, ext, ext.Length)) { _closed = true; return 0; }
                    len = 0;
                    foreach (byte x in ext) len = (len << 8) | x;
                }
                // Mask state is reset for each frame. _maskPos then carries across partial reads,
                // so later chunks of the same frame use the right key byte.
                _mask = null; _maskPos = 0;
                if ((head[1] & 0x80) != 0)
                {
                    _mask = new byte[4];
                    if (!Wire.ReadExact(_net, _mask, 4)) { _closed = true; return 0; }
                }
                if (op >= 8)
                {
                    // управляющий кадр: нагрузка не больше 125 байт, читаем целиком
                    byte[] body = new byte[len];
                    if (!Wire.ReadExact(_net, body, body.Length)) { _closed = true; return 0; }
                    Unmask(body, 0, body.Length);
                    // A close frame ends the stream, and its first two body bytes (the status
                    // code) are echoed back. A failed echo is ignored, since Read returns 0 either
                    // way.
                    if (op == 8) { _closed = true; try { Send(8, body, 0, Math.Min(2, body.Length)); } catch { } return 0; }
                    // A ping is answered with a pong carrying the same body, then the loop reads
                    // the next frame.
                    if (op == 9) Send(10, body, 0, body.Length);
                    continue;
                }
                _left = len;
            }
            // Never asks for more than the current frame still holds, so the next frame header
            // stays unread on the socket.
            int n = _net.Read(buffer, offset, (int)Math.Min(count, _left));
            if (n <= 0) { _closed = true; return 0; }
            Unmask(buffer, offset, n);
            _left -= n;
            return n;
        }

        void Unmask(byte[] b, int off, int n)
        {
            if (_mask == null) return;
            // Masking is an XOR with the 4-byte key cycling by position, so the same call both
            // masks and unmasks.
            for (int i = 0; i < n; i++) b[off + i] ^= _mask[_maskPos++ & 3];
        }

        public override void Write(byte[] buffer, int offset, int count) { Send(2, buffer, offset, count); }

        // кадр клиента всегда маскирован; под одной блокировкой с pong из Read
        void Send(int op, byte[] data, int offset, int count)
        {
            // The capacity covers the largest head: 2 bytes, 8 extended-length bytes and the
            // 4-byte mask.
            var f = new MemoryStream(count + 14);
            // 0x80 sets FIN, so every call sends one complete frame.
            f.WriteByte((byte)(0x80 | op));
            // The 0x80 on the length byte marks the payload as masked. For example, 300 bytes give
            // 0xFE, 0x01, 0x2C.
            if (count < 126) f.WriteByte((byte)(0x80 | count));
            else if (count <= 0xFFFF) { f.WriteByte(0x80 | 126); f.WriteByte((byte)(count >> 8)); f.WriteByte((byte)count); }
            else { f.WriteByte(0x80 | 127); for (int s = 56; s >= 0; s -= 8) f.WriteByte((byte)((long)count >> s)); }
            byte[] key = new byte[4];
            _rnd.GetBytes(key);
            f.Write(key, 0, 4);
            for (int i = 0; i < count; i++) f.WriteByte((byte)(data[offset + i] ^ key[i & 3]));
            // GetBuffer may return an array longer than the frame, so only Length bytes are
            // written.
            lock (_writeLock) _net.Write(f.GetBuffer(), 0, (int)f.Length);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanTimeout { get { return true; } }
        public override int ReadTimeout { get { return _net.ReadTimeout; } set { _net.ReadTimeout = value; } }
        public override int WriteTimeout { get { return _net.WriteTimeout; } set { _net.WriteTimeout = value; } }
        /// <summary>
        /// Nothing is buffered, because each Send has already written its frame.
        /// </summary>
        public override void Flush() { }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _tcp.Close();
            base.Dispose(disposing);
        }
    }
}
