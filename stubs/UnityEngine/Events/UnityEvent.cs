// Stand-in for Unity's engine: UnityEngine.Events (UnityEvent and UnityAction; anyone can Invoke them).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        /// <summary>A copy with the same listeners (Instantiate keeps an event's wired listeners).</summary>
        internal UnityEventBase CopyWithListeners()
        {
            var copy = (UnityEventBase)System.Activator.CreateInstance(GetType());
            copy.CopyFrom(this);
            return copy;
        }

        internal abstract void CopyFrom(UnityEventBase source);
    }

    [System.Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_Calls = new List<UnityAction>();
        /// <summary>
        /// Every listener, including those added with AddListener, is copied. In Unity only
        /// persistent listeners set in the Inspector survive Instantiate; listeners added with
        /// AddListener do not.
        /// </summary>
        internal override void CopyFrom(UnityEventBase source) => m_Calls.AddRange(((UnityEvent)source).m_Calls);
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        public void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke()
        {
            foreach (UnityAction call in m_Calls.ToArray()) call();
        }
    }

    [System.Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        internal override void CopyFrom(UnityEventBase source) => m_Calls.AddRange(((UnityEvent<T0>)source).m_Calls);
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_Calls.ToArray()) call(arg0);
        }
    }
}
