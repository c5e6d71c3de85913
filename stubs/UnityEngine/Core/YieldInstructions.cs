// Stand-in for Unity's engine: what coroutines yield (waits are resolved by the simulated clock).
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_WaitUntil;
        public WaitForSecondsRealtime(float time) { m_WaitUntil = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_WaitUntil;
    }

    /// <summary>A running coroutine, as StartCoroutine returns it; yielding it waits for its end.</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal Coroutine() { }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        private bool m_IsDone;
        public bool isDone
        {
            get => m_IsDone;
            internal set
            {
                if (m_IsDone || !value) return;
                m_IsDone = true;
                progress = 1f;
                completed?.Invoke(this);
            }
        }
        public float progress { get; internal set; }
        /// <summary>
        /// Only handlers added before isDone turns true are ever called. Unity calls a handler
        /// added after completion at once.
        /// </summary>
        public event System.Action<AsyncOperation> completed;
    }
}
