using System.Linq;
using UnityEngine;

namespace PELLANOR.Aerodynamics.Airfoils
{
    /// <summary>
    /// Defines a 3D plane. Geometry uses clockwise winding order
    /// (point A is over D if they have same X coordinate and point B is over C if the have same x coordinate).
    /// </summary>
    [System.Serializable]
    public struct FinitePlane
    {
        /// <summary>
        /// Position of the finite plane vertex A.
        /// </summary>
        [SerializeField]
        public Vector3 a;

        /// <summary>
        /// Position of the finite plane vertex B.
        /// </summary>
        [SerializeField]
        public Vector3 b;

        /// <summary>
        /// Position of the finite plane vertex C.
        /// </summary>
        [SerializeField]
        public Vector3 c;

        /// <summary>
        /// Position of the finite plane vertex D.
        /// </summary>
        [SerializeField]
        public Vector3 d;

        #region Functions

        /// <summary>
        /// Position of the finite plane vertex A in world space.
        /// </summary>
        public Vector3 A(AirfoilTransform transform)
        {
            return transform.TransformPoint(a);
        }

        public void SetA(AirfoilTransform transform, Vector3 value)
        {
            a = transform.InverseTransformPoint(value);
            a.y = 0f;
        }

        /// <summary>
        /// Position of the finite plane vertex B in world space.
        /// </summary>
        public Vector3 B(AirfoilTransform transform)
        {
            return transform.TransformPoint(b);
        }

        public void SetB(AirfoilTransform transform, Vector3 value)
        {
            b = transform.InverseTransformPoint(value);
            b.y = 0f;
        }

        /// <summary>
        /// Position of the finite plane vertex C in world space.
        /// </summary>
        public Vector3 C(AirfoilTransform transform)
        {
            return transform.TransformPoint(c);
        }

        public void SetC(AirfoilTransform transform, Vector3 value)
        {
            c = transform.InverseTransformPoint(value);
            c.y = 0f;
        }

        /// <summary>
        /// Position of the finite plane vertex D in world space.
        /// </summary>
        public Vector3 D(AirfoilTransform transform)
        {
            return transform.TransformPoint(d);
        }

        public void SetD(AirfoilTransform transform, Vector3 value)
        {
            d = transform.InverseTransformPoint(value);
            d.y = 0f;
        }

        /// <summary>
        /// Forward vector of the finite plane in world space.
        /// </summary>
        public Vector3 Forward(AirfoilTransform transform)
        {
            return transform.Forward;
        }

        /// <summary>
        /// Right vector of the finite plane in world space.
        /// </summary>
        public Vector3 Right(AirfoilTransform transform)
        {
            return transform.Right;
        }

        /// <summary>
        /// Normal vector of the finite plane in world space.
        /// </summary>
        public Vector3 Normal(AirfoilTransform transform)
        {
            return transform.Up;
        }

        /// <summary>
        /// Area of the finite plane.
        /// </summary>
        public float Area {
            get { return FindArea(a, b, c, d); }
        }

        /// <summary>
        /// Center position of the finite plane.
        /// </summary>
        public Vector3 center {
            get { return FindCenter(a, b, c, d); }
        }

        public Vector3 Center(AirfoilTransform t)
        {
            return t.TransformPoint(center);
        }

        public FinitePlane(AirfoilTransform t, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            this.a = a;
            this.b = b;
            this.c = c;
            this.d = d;
        }

        /// <summary>
        /// Validates the geometry of the plane so that:
        /// 1. z coordinate of A is above that of D.
        /// 2. x coordinate of A is below that of B.
        /// 3. x coordinate of B is above that of A.
        /// 4. z coordinate of B is above that of C.
        /// 5. x coordinate of C is above that of D.
        /// 6. z coordinate of C is below that of B.
        /// 7. x coordinate of D is below that of C.
        /// 8. z coordinate of D is below that of A.
        /// </summary>
        public void ValidateA(float margin = 0.01f)
        {
            if (a.z < d.z + margin)
                a.z = d.z + margin;
            if (a.x > b.x - margin)
                a.x = b.x - margin;
        }

        public void ValidateB(float margin = 0.01f)
        {
            if (b.x < a.x + margin)
                b.x = a.x + margin;
            if (b.z < c.z + margin)
                b.z = c.z + margin;
        }

        public void ValidateC(float margin = 0.01f)
        {
            if (c.x < d.x + margin)
                c.x = d.x + margin;
            if (c.z > b.z - margin)
                c.z = b.z - margin;
        }

        public void ValidateD(float margin = 0.01f)
        {
            if (d.x > c.x - margin)
                d.x = c.x - margin;
            if (d.z > a.z - margin)
                d.z = a.z - margin;
        }

        /// <summary>
        /// Validates all points.
        /// </summary>
        public void ValidateABCD(float margin = 0.01f)
        {
            ValidateA(margin);
            ValidateB(margin);
            ValidateC(margin);
            ValidateD(margin);
        }

        /// <summary>
        /// Returns the width of the finite plane along its right vector.
        /// </summary>
        public float GetWidthAlongRight(AirfoilTransform t)
        {
            return (Vector3.Project(A(t) - B(t), Right(t)).magnitude);
        }

        /// <summary>
        /// Computes the best fit plane out of given points.
        /// </summary>
        /// <param name="planeCenter">Center of the plane.</param>
        /// <param name="planeNormal">Normal of the plane.</param>
        /// <param name="points">Points define the plane</param>
        public static void FindBestFittingPlane(out Vector3 planeCenter, out Vector3 planeNormal, ref Vector3[] points)
        {
            OrthogonalPlaneFit fit = new OrthogonalPlaneFit(points.ToList());
            planeCenter = fit.Origin;
            planeNormal = fit.Normal.normalized;
        }

        public void SetToUnitPlane(AirfoilTransform t)
        {
            a = new Vector3(-0.5f, 0, 0.5f);
            b = new Vector3(0.5f, 0, 0.5f);
            c = new Vector3(0.5f, 0, -0.5f);
            d = new Vector3(-0.5f, 0, -0.5f);
        }

        /// <summary>
        /// Calculates the area of a quad.
        /// </summary>
        public static float FindArea(Vector3 A, Vector3 B, Vector3 C, Vector3 D)
        {
            return TriArea(A, B, D) + TriArea(B, C, D);
        }

        public static float TriArea(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            Vector3 a, b;
            a.x = p2.x - p1.x;
            a.y = p2.y - p1.y;
            a.z = p2.z - p1.z;
            b.x = p3.x - p1.x;
            b.y = p3.y - p1.y;
            b.z = p3.z - p1.z;
            Vector3 cross = Vector3.Cross(a, b);
            float magnitude = Mathf.Sqrt(cross.x * cross.x + cross.y * cross.y + cross.z * cross.z);
            return magnitude * 0.5f;
        }

        /// <summary>
        /// Calculates the center point of a quad.
        /// </summary>
        public static Vector3 FindCenter(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            if (a == d)
                return (a + b + c) / 3f;
            return (a + b + c + d) / 4f;
        }

        public void DrawGizmos(AirfoilTransform aT, Color lineColor, bool drawLabels = true)
        {
        }
        #endregion
    }
}
