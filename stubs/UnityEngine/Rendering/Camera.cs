// Stand-in for Unity's engine: Camera. Nothing is drawn; it holds its settings and projects like Unity's pinhole
// camera onto the screen (Screen.width x Screen.height pixels, origin bottom-left; camera space looks down -z).
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        private float? m_Aspect;

        /// <summary>The first enabled camera tagged "MainCamera", as Unity's.</summary>
        public static Camera main
        {
            get
            {
                foreach (Object o in Engine.FindObjects(typeof(Camera), false))
                    if (o is Camera c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;

        /// <summary>Width over height of the screen unless a script set it.</summary>
        public float aspect
        {
            get => m_Aspect ?? (float)Screen.width / Screen.height;
            set => m_Aspect = value;
        }

        /// <summary>World to camera space: the camera's unscaled transform inverted, z flipped (OpenGL convention).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
                return m;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect, depth = farClipPlane - nearClipPlane;
                return new Matrix4x4
                {
                    m00 = 1f / w, m11 = 1f / h, m22 = -2f / depth, m23 = -(farClipPlane + nearClipPlane) / depth, m33 = 1f,
                };
            }
        }

        /// <summary>Viewport coordinates (0..1 across the screen) and, in z, the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Math.Abs(clip.w) < 1e-7f ? 1e-7f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }

        /// <summary>The ray from the near plane through a screen pixel.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float x = pos.x / Screen.width * 2f - 1f, y = pos.y / Screen.height * 2f - 1f;
            Transform t = transform;
            if (orthographic)
            {
                Vector3 local = new Vector3(x * orthographicSize * aspect, y * orthographicSize, nearClipPlane);
                return new Ray(t.position + t.rotation * local, t.rotation * Vector3.forward);
            }
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            Vector3 dir = t.rotation * new Vector3(x * tan * aspect, y * tan, 1f);
            return new Ray(t.position + dir * nearClipPlane, dir);
        }
    }
}
