/*
 * Length-prefixed framing over a stream: each frame is a four-byte length followed by that many
 * body bytes. ReadFrame builds on ReadExact to return one whole body or null, and Frame produces
 * outgoing frames through Proto.Framed.
 */
using System;
using System.IO;
namespace ChaosArena {
// Frame types from the client, and the server's refusal.
public enum MsgType : byte { Hello = 1, Input = 2, BanReq = 3, Leave = 4, SetMode = 5, Ready = 6, Chat = 7, Reject = 21 }

public static class Wire {
    /// <summary>
    /// Loops because Read may return fewer bytes than asked for. It returns false on end of stream
    /// or any read exception, leaving buf partly filled.
    /// </summary>
    public static bool ReadExact(Stream s, byte[] buf, int count) {
        int got = 0;
        while (got < count) {
            int n;
            try { n = s.Read(buf, got, count - got); } catch { return false; }
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    public static byte[] ReadFrame(Stream s) {
        byte[] head = new byte[4];
        if (!ReadExact(s, head, 4)) return null;
        // The length is decoded in the machine's byte order, as BitConverter does.
        int len = BitConverter.ToInt32(head, 0);
        // A zero, negative or over-262144 length returns null without reading the body. The stream
        // is then left just after the four length bytes.
        if (len <= 0 || len > 262144) return null;
        byte[] body = new byte[len];
        if (!ReadExact(s, body, len)) return null;
        return body;
    }

    public static byte[] Frame(byte msgType, Action<BinaryWriter> body) {
        var framed = new Proto.Framed(msgType, 512);
        // The writer is handed to body, if one is given, before Finish builds the result.
        if (body != null) body(framed.Writer);
        return framed.Finish();
    }
}
}
