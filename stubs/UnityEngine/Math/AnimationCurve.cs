// Part of the stand-in for Unity's engine: UnityEngine.AnimationCurve and Keyframe (Hermite curve, clamped outside its keys).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public partial struct Keyframe
    {
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;

        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0f;
            m_OutTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }

    [Serializable]
    public sealed partial class AnimationCurve
    {
        // Kept sorted by time.
        private readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve()
        {
        }

        /// <summary>A copy of the keys; setting replaces them all.</summary>
        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys.Clear();
                if (value == null) return;
                m_Keys.AddRange(value.OrderBy(k => k.time));   // stable
            }
        }

        public int length => m_Keys.Count;

        public Keyframe this[int index] => m_Keys[index];

        /// <summary>Adds the key in time order; returns its index, or -1 when a key already sits at that time.</summary>
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < m_Keys.Count && m_Keys[i].time < key.time) i++;
            if (i < m_Keys.Count && m_Keys[i].time == key.time) return -1;
            m_Keys.Insert(i, key);
            return i;
        }

        /// <summary>The curve's value at <paramref name="time"/>: cubic Hermite on the keys' tangents, the end values outside.</summary>
        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0) return 0f;
            if (n == 1 || time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;

            int hi = 1;
            while (m_Keys[hi].time < time) hi++;
            Keyframe k0 = m_Keys[hi - 1], k1 = m_Keys[hi];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            // An infinite tangent makes the segment constant (Unity's "Constant" tangent).
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;

            float t = (time - k0.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
            return (2f * t3 - 3f * t2 + 1f) * k0.value
                 + (t3 - 2f * t2 + t) * m0
                 + (-2f * t3 + 3f * t2) * k1.value
                 + (t3 - t2) * m1;
        }
    }
}
