// Part of the stand-in for Unity's engine: UnityEngine.Ray.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public partial struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin
        {
            get => m_Origin;
            set => m_Origin = value;
        }

        /// <summary>Always unit length (normalized when set), as in Unity.</summary>
        public Vector3 direction
        {
            get => m_Direction;
            set => m_Direction = value.normalized;
        }

        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "Origin: {0}, Dir: {1}", m_Origin, m_Direction);
    }
}
