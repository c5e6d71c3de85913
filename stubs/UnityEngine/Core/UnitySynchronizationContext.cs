// Stand-in for Unity's engine: UnitySynchronizationContext, the main thread's SynchronizationContext. As in Unity,
// what is posted to it (an awaiting script's continuation) runs on the main thread in the frame loop, after Update
// and the coroutines; the player installs it on the thread that runs the frames.
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private static UnitySynchronizationContext s_Context;

        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State, ManualResetEventSlim Done)> m_Queue =
            new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();
        private readonly int m_MainThreadId = Thread.CurrentThread.ManagedThreadId;

        /// <summary>A fresh context on the calling thread (work queued for an earlier player is dropped).</summary>
        internal static void InitializeSynchronizationContext()
        {
            s_Context = new UnitySynchronizationContext();
            SetSynchronizationContext(s_Context);
        }

        /// <summary>Runs what was posted before this call; work posted meanwhile waits for the next frame.</summary>
        internal static void ExecuteTasks()
        {
            UnitySynchronizationContext context = s_Context;
            if (context == null) return;
            for (int n = context.m_Queue.Count; n > 0 && context.m_Queue.TryDequeue(out var work); n--)
            {
                try { work.Callback(work.State); }
                catch (System.Exception ex) { StandIn.Engine.ReportException(ex); }
                finally { work.Done?.Set(); }
            }
        }

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state, null));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == m_MainThreadId)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            m_Queue.Enqueue((d, state, done));
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}
