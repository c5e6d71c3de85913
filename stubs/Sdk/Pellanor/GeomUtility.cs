// Stands in for the PELLANOR plugin's GeomUtility (Common.Utility): the geometry helpers the airfoils call.
using UnityEngine;

namespace PELLANOR.Common.Utility
{
    public static class GeomUtility
    {
        /// <summary>
        /// The point at chordFraction along the mid-span chord of the quad a-b-c-d, where a-b is the leading edge
        /// and d-c the trailing edge (0 at the leading edge, 1 at the trailing edge).
        /// </summary>
        public static Vector3 FindChordLine(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float chordFraction)
        {
            Vector3 leading = (a + b) * 0.5f;
            Vector3 trailing = (d + c) * 0.5f;
            return leading + (trailing - leading) * chordFraction;
        }

        /// <summary>
        /// Whether p lies in the triangle a-b-c (in its plane), with every barycentric weight allowed to fall
        /// below 0 by tolerance.
        /// </summary>
        public static bool PointInTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 p, float tolerance)
        {
            Vector3 v0 = b - a, v1 = c - a, v2 = p - a;
            float d00 = Vector3.Dot(v0, v0);
            float d01 = Vector3.Dot(v0, v1);
            float d11 = Vector3.Dot(v1, v1);
            float d20 = Vector3.Dot(v2, v0);
            float d21 = Vector3.Dot(v2, v1);
            float denominator = d00 * d11 - d01 * d01;
            if (Mathf.Abs(denominator) < 1e-12f)
            {
                return false;
            }

            float v = (d11 * d20 - d01 * d21) / denominator;
            float w = (d00 * d21 - d01 * d20) / denominator;
            float u = 1f - v - w;
            return u >= -tolerance && v >= -tolerance && w >= -tolerance;
        }
    }
}
