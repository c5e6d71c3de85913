using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalritor.QA
{
    /// <summary>
    /// Pure, host-independent WebSocket (RFC 6455) framing helpers, kept free of any
    /// socket or Unity wiring so the handshake and framing can be unit-tested offline
    /// with known inputs and nothing but the .NET runtime available
    /// (System.Security.Cryptography.SHA1 + Convert.ToBase64String + Encoding).
    /// </summary>
    public static class WsFrameCodec
    {
        public enum WsOpcode : byte
        {
            Continuation = 0x0,
            Text = 0x1,
            Binary = 0x2,
            Close = 0x8,
            Ping = 0x9,
            Pong = 0xA
        }

        public const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>
        /// Computes the Sec-WebSocket-Accept value for a client's Sec-WebSocket-Key per
        /// RFC 6455 §4.2.2: Base64-encode the SHA-1 hash of the client key concatenated
        /// with the fixed GUID.
        /// </summary>
        public static string ComputeAcceptKey(string secWebSocketKey)
        {
            if (secWebSocketKey == null) throw new ArgumentNullException(nameof(secWebSocketKey));
            using (var sha1 = SHA1.Create())
            {
                byte[] combined = Encoding.ASCII.GetBytes(secWebSocketKey.Trim() + HandshakeGuid);
                byte[] hash = sha1.ComputeHash(combined);
                return System.Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Pulls the Sec-WebSocket-Key header value out of a raw HTTP request (case-
        /// insensitive header name match, per RFC 6455 §4.1/§4.2.1). Returns null if the
        /// request has no non-empty Sec-WebSocket-Key.
        /// </summary>
        public static string ExtractWebSocketKey(string httpRequest)
        {
            if (string.IsNullOrEmpty(httpRequest)) return null;
            var lines = httpRequest.Split(new[] { '\n' }, StringSplitOptions.None);
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd('\r');
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var name = line.Substring(0, colon).Trim();
                if (!name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) continue;
                var value = line.Substring(colon + 1).Trim();
                return value.Length > 0 ? value : null;
            }
            return null;
        }

        /// <summary>
        /// Builds the raw HTTP/1.1 101 Switching Protocols response reply for a given
        /// client key. Terminated by CRLF CRLF, per RFC 6455 §4.2.2.
        /// </summary>
        public static string BuildHandshakeResponse(string secWebSocketKey)
        {
            return "HTTP/1.1 101 Switching Protocols\r\n" +
                   "Upgrade: websocket\r\n" +
                   "Connection: Upgrade\r\n" +
                   "Sec-WebSocket-Accept: " + ComputeAcceptKey(secWebSocketKey) + "\r\n" +
                   "\r\n";
        }

        /// <summary>
        /// Encodes an unmasked server->client text frame (FIN=1, opcode=0x1), which per
        /// RFC 6455 §5.1 a server MUST send unmasked. Payload >125 bytes uses the
        /// 16-bit extended length form (126 + 2 bytes); beyond 65535 bytes the
        /// 64-bit extended form (127 + 8 bytes) is used.
        /// </summary>
        public static byte[] EncodeTextFrame(string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text ?? string.Empty);
            return EncodeFrame(WsOpcode.Text, payload);
        }

        public static byte[] EncodePongFrame(byte[] pingPayload)
        {
            return EncodeFrame(WsOpcode.Pong, pingPayload ?? Array.Empty<byte>());
        }

        public static byte[] EncodeCloseFrame()
        {
            return EncodeFrame(WsOpcode.Close, Array.Empty<byte>());
        }

        private static byte[] EncodeFrame(WsOpcode opcode, byte[] payload)
        {
            int len = payload.Length;
            int headerSize = len < 126 ? 2 : (len <= 65535 ? 4 : 10);
            byte[] frame = new byte[headerSize + len];
            frame[0] = (byte)(0x80 | (byte)opcode); // FIN=1, no RSV bits, our opcode.
            if (len < 126)
            {
                frame[1] = (byte)len; // Mask bit is 0 (server->client never masks).
            }
            else if (len <= 65535)
            {
                frame[1] = 126;
                frame[2] = (byte)((len >> 8) & 0xFF);
                frame[3] = (byte)(len & 0xFF);
            }
            else
            {
                frame[1] = 127;
                ulong l = (ulong)len;
                for (int i = 0; i < 8; i++)
                {
                    frame[2 + i] = (byte)((l >> (8 * (7 - i))) & 0xFF);
                }
            }
            Buffer.BlockCopy(payload, 0, frame, headerSize, len);
            return frame;
        }

        /// <summary>
        /// Decodes one complete client->server frame from the front of <paramref name="buffer"/>.
        /// Returns false if there aren't enough bytes yet (caller should keep reading).
        /// A masked payload is unmasked before it is returned.
        /// </summary>
        public static bool TryDecodeFrame(byte[] buffer, int count, out WsOpcode opcode, out byte[] payload, out int frameLength)
        {
            opcode = WsOpcode.Continuation;
            payload = null;
            frameLength = 0;
            if (buffer == null || count < 2) return false;

            opcode = (WsOpcode)(buffer[0] & 0x0F);
            bool masked = (buffer[1] & 0x80) != 0;
            long len = buffer[1] & 0x7F;
            int idx = 2;
            if (len == 126)
            {
                if (count < idx + 2) return false;
                len = (buffer[idx] << 8) | buffer[idx + 1];
                idx += 2;
            }
            else if (len == 127)
            {
                if (count < idx + 8) return false;
                ulong l = 0;
                for (int i = 0; i < 8; i++)
                {
                    l = (l << 8) | buffer[idx + i];
                }
                if (l > int.MaxValue) return false; // Refuse absurdly large frames outright.
                len = (long)l;
                idx += 8;
            }

            byte[] maskKey = null;
            if (masked)
            {
                if (count < idx + 4) return false;
                maskKey = new byte[4];
                Buffer.BlockCopy(buffer, idx, maskKey, 0, 4);
                idx += 4;
            }

            if (count < idx + len) return false;

            payload = new byte[len];
            Buffer.BlockCopy(buffer, idx, payload, 0, (int)len);
            if (masked)
            {
                for (int i = 0; i < payload.Length; i++)
                {
                    payload[i] = (byte)(payload[i] ^ maskKey[i % 4]);
                }
            }
            frameLength = idx + (int)len;
            return true;
        }
    }
}
