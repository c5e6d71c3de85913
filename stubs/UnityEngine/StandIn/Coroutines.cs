// Stand-in for Unity's engine: the coroutine scheduler and Invoke/InvokeRepeating, on the simulated clock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class Coroutine
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal bool m_Done;
        internal StandIn.Coroutines.Phase m_Phase;
        internal double m_ResumeAt;
        internal int m_YieldFrame;
        internal object m_WaitFor;
    }
}

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        public enum Phase { Update, FixedUpdate, EndOfFrame }

        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName = null)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        public static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.m_Owner == owner) Finish(routine);
        }

        public static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_Running.Where(c => c.m_Owner == owner && c.m_Root == routine).ToList()) Finish(co);
        }

        public static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in s_Running.Where(c => c.m_Owner == owner && c.m_MethodName == methodName).ToList()) Finish(co);
        }

        public static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Running.Where(c => c.m_Owner == owner).ToList()) Finish(co);
        }

        public static void Clear() => s_Running.Clear();

        private static void Finish(Coroutine co)
        {
            co.m_Done = true;
            s_Running.Remove(co);
        }

        /// <summary>Resumes every coroutine whose wait ends in this phase.</summary>
        public static void Resume(Phase phase)
        {
            foreach (Coroutine co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                if (!co.m_Owner || !co.m_Owner.gameObject.activeInHierarchy) { Finish(co); continue; }
                if (co.m_Phase != phase || !Ready(co)) continue;
                Step(co);
            }
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.m_WaitFor)
            {
                case WaitForSeconds _: return Time.s_Time + 1e-6 >= co.m_ResumeAt;
                case Coroutine other: return other.m_Done;
                case AsyncOperation op: return op.isDone;
                default: return co.m_Phase == Phase.Update ? Time.frameCount > co.m_YieldFrame : true;
            }
        }

        private static void Step(Coroutine co)
        {
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex)
                {
                    Finish(co);
                    Engine.ReportException(ex);
                    return;
                }
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                co.m_WaitFor = y;
                co.m_YieldFrame = Time.frameCount;
                co.m_Phase = Phase.Update;
                switch (y)
                {
                    case WaitForSeconds w:
                        co.m_ResumeAt = Time.s_Time + w.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.m_Phase = Phase.EndOfFrame;
                        return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) co.m_WaitFor = null;
                        return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    // WaitForFixedUpdate is not singled out in this stub: it falls here, keeps
                    // Phase.Update and resumes in the next frame's Update, unlike Unity, which
                    // resumes it after the next physics step.
                    default:
                        return;
                }
            }
        }
    }

    internal static class Invokes
    {
        private sealed class Entry
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Due;
            public float Repeat;
        }

        private static readonly List<Entry> s_Entries = new List<Entry>();

        public static void Add(MonoBehaviour owner, string method, float time, float repeat)
            => s_Entries.Add(new Entry { Owner = owner, Method = method, Due = Time.s_Time + Math.Max(0, time), Repeat = repeat });

        public static void Cancel(MonoBehaviour owner, string method) => s_Entries.RemoveAll(e => e.Owner == owner && (method == null || e.Method == method));

        public static void Clear() => s_Entries.Clear();

        public static void Run()
        {
            foreach (Entry e in s_Entries.OrderBy(e => e.Due).ToList())
            {
                if (!s_Entries.Contains(e) || e.Due > Time.s_Time + 1e-6) continue;
                if (!e.Owner) { s_Entries.Remove(e); continue; }
                if (e.Repeat > 0) e.Due += e.Repeat;
                else s_Entries.Remove(e);
                if (!e.Owner.isActiveAndEnabled && e.Repeat > 0) continue;
                if (!Messages.Call(e.Owner, e.Method))
                    Debug.LogError("Trying to Invoke method: " + e.Owner.GetType().Name + "." + e.Method + " couldn't be called.");
            }
        }
    }
}
