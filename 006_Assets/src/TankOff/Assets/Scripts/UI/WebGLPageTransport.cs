/*
 * Bridges talk to React pages through a loopback WebSocket relay that OnEnable binds on the first
 * free port of a small range and OnDisable tears down. Background threads accept pages, answer
 * their handshakes and read their frames, then push connection notices and finished text messages
 * onto one concurrent queue. Update drains that queue on the main thread. A connection makes every
 * live bridge resend its state, and a message goes to the bridges registered under its session.
 * Outgoing frames from SendFrame are written to every page, and a page whose write fails is
 * dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Zalritor.QA;

namespace Zalritor.UI
{
    /// <summary>
    /// The UI bridges' link to the React page. On desktop the page (in the UWB browser, or
    /// any browser pointed at the desktop UI server) connects to a loopback WebSocket relay,
    /// <c>ws://127.0.0.1:&lt;RelayPort&gt;</c>: bridge frames go out to every connected page,
    /// and the page's <c>unity.ui.command</c> / <c>unity.ui.event</c> messages come in and are
    /// handed, on the main thread, to the bridge registered for their <c>params.session</c>
    /// (every bridge when the message names none). A page that connects gets every bridge's
    /// full state on the next publish.
    ///
    /// Not the renderer bridge's transport (Brarivia.RendererBridge.Transport.WebGLPageTransport).
    /// </summary>
    public sealed class WebGLPageTransport : MonoBehaviour
    {
        public static WebGLPageTransport s;

        private const string LogTag = "[UI-RELAY]";
        // The window right after the desktop UI server's 8734..8749.
        private const int PreferredRelayPort = 8750;
        /// <summary>
        /// Ports 8750 through 8765 are tried in order, 16 in all.
        /// </summary>
        private const int RelayPortRange = 16;

        /// <summary>
        /// A list rather than a dictionary: Register keeps each bridge at most once, but several
        /// bridges may share one session id and all of them receive that session's messages.
        /// </summary>
        private readonly List<KeyValuePair<string, UiBridgeBase>> _bridges = new List<KeyValuePair<string, UiBridgeBase>>();
        private EditorUiWsRelay _relay;

        /// <summary>The relay's loopback port, or null while it is not bound.</summary>
        public int? RelayPort
        {
            get { return _relay != null ? _relay.Port : (int?)null; }
        }

        private void Awake()
        {
            s = this;
        }

        /// <summary>
        /// The guard stops a second relay while one runs; OnDisable clears _relay, so a later
        /// enable binds again, possibly on a different port.
        /// </summary>
        private void OnEnable()
        {
            if (_relay != null) return;
            _relay = EditorUiWsRelay.Start(PreferredRelayPort, RelayPortRange);
            if (_relay == null)
            {
                Debug.LogWarning(LogTag + " no free loopback port in [" + PreferredRelayPort + ".."
                    + (PreferredRelayPort + RelayPortRange - 1) + "]; the page cannot connect.");
            }
            else
            {
                Debug.Log(LogTag + " listening on ws://127.0.0.1:" + _relay.Port);
            }
        }

        /// <summary>
        /// Disposing sends each page a close frame and stops the listener, so pages must reconnect
        /// after the component is re-enabled.
        /// </summary>
        private void OnDisable()
        {
            _relay?.Dispose();
            _relay = null;
        }

        private void OnDestroy()
        {
            // The reference check keeps a newer instance's registration when an older one is
            // destroyed later.
            if (ReferenceEquals(s, this)) s = null;
        }

        private void Update()
        {
            if (_relay == null) return;
            // Every queued item is drained each frame, so bridges are only touched from the main
            // thread.
            while (_relay.TryTake(out bool connected, out string message))
            {
                if (connected)
                {
                    // A connection notice carries no message. The resend goes through SendFrame to
                    // every page, so pages already connected receive the full state again too.
                    foreach (KeyValuePair<string, UiBridgeBase> entry in LiveBridges()) entry.Value.ResendAll();
                }
                else
                {
                    Route(message);
                }
            }
        }

        internal void Register(string sessionId, UiBridgeBase bridge)
        {
            // Removing first moves a bridge that registers again under another session instead of
            // listing it twice.
            Unregister(bridge);
            _bridges.Add(new KeyValuePair<string, UiBridgeBase>(sessionId, bridge));
        }

        internal void Unregister(UiBridgeBase bridge)
        {
            _bridges.RemoveAll(e => ReferenceEquals(e.Value, bridge));
        }

        /// <summary>Sends one frame to every connected page.</summary>
        internal void SendFrame(string json)
        {
            _relay?.Broadcast(json);
        }

        /// <summary>
        /// The raw JSON string, not the parsed object, is what bridges receive; parsing here only
        /// reads the session. A parse failure is logged and the message is dropped.
        /// </summary>
        private void Route(string json)
        {
            SimpleJson message;
            try
            {
                message = SimpleJson.Parse(json);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(LogTag + " dropped a malformed page message: " + ex.Message);
                return;
            }
            if (message == null) return;
            string session = message.GetObject("params")?.GetString("session");
            foreach (KeyValuePair<string, UiBridgeBase> entry in LiveBridges())
            {
                // A message without params.session reaches every bridge. Otherwise keys are
                // compared exactly, so a bridge registered with a null session only gets
                // session-less messages.
                if (session != null && entry.Key != session) continue;
                entry.Value.Deliver(json);
            }
        }

        /// <summary>
        /// Pruning removes bridges whose Unity objects were destroyed. The copy lets Deliver or
        /// ResendAll register or unregister bridges while the caller iterates.
        /// </summary>
        private List<KeyValuePair<string, UiBridgeBase>> LiveBridges()
        {
            _bridges.RemoveAll(e => e.Value == null);
            return new List<KeyValuePair<string, UiBridgeBase>>(_bridges);
        }

        /// <summary>
        /// Loopback RFC 6455 server on <see cref="WsFrameCodec"/>: a thread accepts, one thread per
        /// page reads its frames; text messages (reassembled from fragments) and connections are
        /// queued for the main thread; frames out are written to every page.
        /// </summary>
        private sealed class EditorUiWsRelay : IDisposable
        {
            private const int MaxMessageBytes = 16 * 1024 * 1024;
            private const int MaxHandshakeBytes = 16 * 1024;
            /// <summary>
            /// A page that stops reading makes a write throw after two seconds instead of blocking
            /// the main thread's Broadcast indefinitely; the failed Send then drops it.
            /// </summary>
            private const int SendTimeoutMs = 2000;

            private readonly TcpListener _listener;
            private readonly List<Page> _pages = new List<Page>();
            /// <summary>
            /// Connected=true entries have a null Message; Connected=false entries hold one
            /// complete text message.
            /// </summary>
            private readonly ConcurrentQueue<(bool Connected, string Message)> _inbound = new ConcurrentQueue<(bool, string)>();
            /// <summary>
            /// Volatile so the accept and reader threads see Dispose's flag without a lock.
            /// </summary>
            private volatile bool _disposed;

            public int Port { get; }

            private EditorUiWsRelay(TcpListener listener, int port)
            {
                _listener = listener;
                Port = port;
                // Background threads do not keep the process alive at exit.
                new Thread(AcceptLoop) { IsBackground = true, Name = "TankOffUiRelay-Accept" }.Start();
            }

            /// <summary>
            /// A SocketException from Start means the port is taken, so the next is tried. For
            /// example, with 8750 busy the relay binds 8751, and null comes back only when all 16
            /// ports fail.
            /// </summary>
            public static EditorUiWsRelay Start(int preferredPort, int portRange)
            {
                for (int port = preferredPort; port < preferredPort + portRange; port++)
                {
                    try
                    {
                        var listener = new TcpListener(IPAddress.Loopback, port);
                        listener.Start();
                        return new EditorUiWsRelay(listener, port);
                    }
                    catch (SocketException)
                    {
                        // port in use, try the next
                    }
                }
                return null;
            }

            public bool TryTake(out bool connected, out string message)
            {
                // On an empty queue item is default, so connected is false, message is null and
                // false is returned.
                bool got = _inbound.TryDequeue(out var item);
                connected = item.Connected;
                message = item.Message;
                return got;
            }

            public void Broadcast(string json)
            {
                // The frame is encoded once and the same bytes go to every page.
                byte[] frame = WsFrameCodec.EncodeTextFrame(json);
                Page[] pages;
                // Broadcast writes to a snapshot, so reader threads adding or dropping pages
                // cannot disturb the loop.
                lock (_pages) pages = _pages.ToArray();
                foreach (Page page in pages)
                {
                    if (!page.Send(frame)) Drop(page);
                }
            }

            /// <summary>
            /// Dispose's Stop makes AcceptTcpClient throw; the flag then ends the loop. Other
            /// failures pause 100 ms so a persistent error does not spin the thread.
            /// </summary>
            private void AcceptLoop()
            {
                while (!_disposed)
                {
                    try
                    {
                        TcpClient tcp = _listener.AcceptTcpClient();
                        new Thread(() => Serve(tcp)) { IsBackground = true, Name = "TankOffUiRelay-Page" }.Start();
                    }
                    catch
                    {
                        if (!_disposed) Thread.Sleep(100);
                    }
                }
            }

            /// <summary>
            /// Runs on one thread per page. The steps are: read the handshake, answer it, list the
            /// page, queue the connection, then read frames until the page closes.
            /// </summary>
            private void Serve(TcpClient tcp)
            {
                Page page = null;
                try
                {
                    tcp.SendTimeout = SendTimeoutMs;
                    NetworkStream stream = tcp.GetStream();
                    string request = ReadHandshake(stream);
                    // The key is null when the Origin is not loopback or the request carries no
                    // WebSocket key; both get a 400 and the socket is closed.
                    string key = IsLoopbackOrigin(request) ? WsFrameCodec.ExtractWebSocketKey(request) : null;
                    if (key == null)
                    {
                        byte[] refusal = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(refusal, 0, refusal.Length);
                        tcp.Close();
                        return;
                    }
                    byte[] accept = Encoding.ASCII.GetBytes(WsFrameCodec.BuildHandshakeResponse(key));
                    stream.Write(accept, 0, accept.Length);

                    page = new Page(tcp, stream);
                    lock (_pages) _pages.Add(page);
                    // The page is added before its notice is queued, so the resend that notice
                    // triggers already reaches it.
                    _inbound.Enqueue((true, null));
                    ReadMessages(page, stream);
                }
                catch (IOException)
                {
                    // the page went away
                }
                catch (ObjectDisposedException)
                {
                    // the relay closed
                }
                finally
                {
                    // Every exit, including an oversized message or a close frame, removes the
                    // page and closes its socket.
                    if (page != null) Drop(page);
                    else tcp.Close();
                }
            }

            /// <summary>
            /// Bytes are read one at a time so nothing past the blank line is consumed, and frames
            /// sent right after the handshake stay in the stream for ReadMessages. Reading stops at
            /// 16 KiB or at end of stream, returning whatever arrived.
            /// </summary>
            private static string ReadHandshake(NetworkStream stream)
            {
                var request = new StringBuilder();
                var one = new byte[1];
                while (request.Length < MaxHandshakeBytes && stream.Read(one, 0, 1) == 1)
                {
                    request.Append((char)one[0]);
                    if (request.Length >= 4 && request[request.Length - 1] == '\n' && request.ToString(request.Length - 4, 4) == "\r\n\r\n")
                        break;
                }
                return request.ToString();
            }

            // A browser page may connect only when it was served from this machine; clients that send no Origin are allowed.
            private static bool IsLoopbackOrigin(string request)
            {
                foreach (string line in request.Split(new[] { "\r\n" }, StringSplitOptions.None))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0 || !line.Substring(0, colon).Trim().Equals("Origin", StringComparison.OrdinalIgnoreCase)) continue;
                    Uri origin;
                    if (!Uri.TryCreate(line.Substring(colon + 1).Trim(), UriKind.Absolute, out origin)) return false;
                    return origin.IsLoopback;
                }
                return true;
            }

            /// <summary>
            /// Bytes accumulate in buffer and every complete frame at its front is decoded; the
            /// undecoded tail is then shifted to index 0 before more is read.
            /// </summary>
            private void ReadMessages(Page page, NetworkStream stream)
            {
                byte[] buffer = new byte[8192];
                int count = 0;
                var message = new MemoryStream();
                while (!_disposed)
                {
                    while (count >= 2)
                    {
                        // FIN is read from the raw first byte, since the decoder does not return
                        // it.
                        bool fin = (buffer[0] & 0x80) != 0;
                        // An incomplete frame breaks out to read more bytes.
                        if (!WsFrameCodec.TryDecodeFrame(buffer, count, out WsFrameCodec.WsOpcode opcode, out byte[] payload, out int used))
                            break;
                        Buffer.BlockCopy(buffer, used, buffer, 0, count - used);
                        count -= used;
                        switch (opcode)
                        {
                            case WsFrameCodec.WsOpcode.Text:
                            case WsFrameCodec.WsOpcode.Continuation:
                                message.Write(payload, 0, payload.Length);
                                // A message above 16 MiB ends the connection.
                                if (message.Length > MaxMessageBytes) return;
                                if (fin)
                                {
                                    // GetBuffer avoids a copy; its array can be longer than the
                                    // data, hence the explicit length.
                                    _inbound.Enqueue((false, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)));
                                    message.SetLength(0);
                                }
                                break;
                            // Ping payloads are echoed in a pong. Binary and pong frames match no
                            // case and are discarded.
                            case WsFrameCodec.WsOpcode.Ping:
                                page.Send(WsFrameCodec.EncodePongFrame(payload));
                                break;
                            case WsFrameCodec.WsOpcode.Close:
                                page.Send(WsFrameCodec.EncodeCloseFrame());
                                return;
                        }
                    }
                    // A full buffer with no complete frame doubles, 8192 to 16384 and so on. Once
                    // it holds 16 MiB (8192 × 2048) and is still full, the connection is ended.
                    if (count == buffer.Length)
                    {
                        if (buffer.Length >= MaxMessageBytes) return; // a frame larger than any UI message
                        Array.Resize(ref buffer, buffer.Length * 2);
                    }
                    int read = stream.Read(buffer, count, buffer.Length - count);
                    // Zero bytes means the page closed its side.
                    if (read <= 0) return;
                    count += read;
                }
            }

            private void Drop(Page page)
            {
                lock (_pages) _pages.Remove(page);
                page.Close();
            }

            public void Dispose()
            {
                // The flag is set first so the accept and reader loops exit when Stop and the
                // closes make their blocking calls throw.
                _disposed = true;
                try
                {
                    _listener.Stop();
                }
                catch
                {
                    // already stopped
                }
                Page[] pages;
                lock (_pages) pages = _pages.ToArray();
                foreach (Page page in pages)
                {
                    page.Send(WsFrameCodec.EncodeCloseFrame());
                    Drop(page);
                }
            }

            private sealed class Page
            {
                private readonly TcpClient _tcp;
                private readonly NetworkStream _stream;

                public Page(TcpClient tcp, NetworkStream stream)
                {
                    _tcp = tcp;
                    _stream = stream;
                }

                public bool Send(byte[] frame)
                {
                    // Locking the page serializes main-thread broadcasts with the reader thread's
                    // pong and close frames, so their bytes never interleave on the stream.
                    lock (this)
                    {
                        try
                        {
                            _stream.Write(frame, 0, frame.Length);
                            return true;
                        }
                        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
                        {
                            return false;
                        }
                    }
                }

                public void Close()
                {
                    lock (this) _tcp.Close();
                }
            }
        }
    }
}
