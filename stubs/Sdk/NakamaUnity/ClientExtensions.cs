// Stands in for nakama-unity's ClientExtensions.NewSocket and UnitySocket (the Unity add-ons of the Nakama client,
// served by no registry): a socket from the NakamaClient package on its own WebSocketStdlibAdapter; with
// useMainThread the adapter's events (connected, closed, errors, messages) reach the socket, and so the game's
// handlers, on the main thread in the frame loop, as nakama-unity's UnitySocket delivers them.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nakama
{
    public static class ClientExtensions
    {
        public static ISocket NewSocket(this IClient client, bool useMainThread = false)
        {
            ISocketAdapter threadedAdapter = new WebSocketStdlibAdapter();
            return Socket.From(client, useMainThread ? new UnitySocket(threadedAdapter) : threadedAdapter);
        }
    }

    /// <summary>Posts the wrapped adapter's events to the main thread's context (the one it was made on).</summary>
    internal sealed class UnitySocket : ISocketAdapter
    {
        private readonly ISocketAdapter _adapter;
        private readonly SynchronizationContext _mainThread = SynchronizationContext.Current;

        public event Action Connected;
        public event Action<string> Closed;
        public event Action<Exception> ReceivedError;
        public event Action<ArraySegment<byte>> Received;

        public bool IsConnected => _adapter.IsConnected;
        public bool IsConnecting => _adapter.IsConnecting;

        public UnitySocket(ISocketAdapter adapter)
        {
            if (_mainThread == null) throw new InvalidOperationException("NewSocket(useMainThread: true) must be called on the main thread");
            _adapter = adapter;
            adapter.Connected += () => Dispatch(() => Connected?.Invoke());
            adapter.Closed += reason => Dispatch(() => Closed?.Invoke(reason));
            adapter.ReceivedError += e => Dispatch(() => ReceivedError?.Invoke(e));
            adapter.Received += buffer =>
            {
                byte[] message = buffer.ToArray(); // the segment is only the adapter's until this handler returns
                Dispatch(() => Received?.Invoke(new ArraySegment<byte>(message)));
            };
        }

        public Task ConnectAsync(Uri uri, int timeout) => _adapter.ConnectAsync(uri, timeout);
        public Task CloseAsync() => _adapter.CloseAsync();
        public Task SendAsync(ArraySegment<byte> buffer, bool reliable = true, CancellationToken canceller = default)
            => _adapter.SendAsync(buffer, reliable, canceller);

        private void Dispatch(Action action) => _mainThread.Post(_ => action(), null);
    }
}
