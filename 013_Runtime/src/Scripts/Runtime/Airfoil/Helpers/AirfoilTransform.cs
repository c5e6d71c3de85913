using System;
using UnityEngine;

namespace PELLANOR.Aerodynamics.Airfoils
{
    /// <summary>
    /// Custom transform class for airfoil profiles.
    /// Has similar interface to Unity's Transform and Quaternion classes (Position, Rotation, Forward, etc.)
    /// </summary>
    [Serializable]
    public class AirfoilTransform
    {
        /// <summary>
        /// For efficiency, you can cache and store the Transform component your object is attached to by setting this field.
        /// </summary>
        public Transform transform;

        #region PRIVATE FIELDS

        private Matrix4x4 _localToWorldMatrix;
        private Matrix4x4 _worldToLocalMatrix;

        [SerializeField] private Vector3 _localPosition = Vector3.zero;

        [SerializeField] private Quaternion _localRotation = Quaternion.identity;

        #endregion

        /// <summary>
        /// Default constructor that does not require external setup.
        /// You most likely want to initialize it using the Initialize method.
        /// </summary>
        public AirfoilTransform()
        {
        }

        /// <summary>
        /// Constructor. Initializes the objects with the specified transform.
        /// </summary>
        public AirfoilTransform(Transform t)
        {
            transform = t;
        }

        #region Public Methods

        /// <summary>
        /// Position of the finite plane relative to the airfoil node's origin.
        /// </summary>
        public Vector3 localPosition {
            get { return _localPosition; }
            set
            {
                _localPosition = value;
                UpdateTRSMatrix();
            }
        }

        /// <summary>
        /// Rotation of the finite plane relative to the airfoil node's origin.
        /// </summary>
        public Quaternion localRotation {
            get { return _localRotation; }
            set
            {
                _localRotation = value;
                UpdateTRSMatrix();
            }
        }

        /// <summary>
        /// The world space position of the finite plane. Universal to all finite planes.
        /// </summary>
        public Vector3 Position {
            get { return transform.TransformPoint(_localPosition); }
            set { _localPosition = transform.InverseTransformPoint(value); }
        }

        /// <summary>
        /// The world rotation of the finite plane.
        /// </summary>
        public Quaternion Rotation {
            get { return transform.rotation * _localRotation; }
            set { _localRotation = Quaternion.Inverse(transform.rotation) * value; }
        }

        /// <summary>
        /// The world forward vector of the finite plane.
        /// </summary>
        public Vector3 Forward {
            get { return Rotation * Vector3.forward; }
            set { Rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 Right {
            get { return Rotation * Vector3.right; }
            set { Rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 Up {
            get { return Rotation * Vector3.up; }
            set { Rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        /// <summary>
        /// Initializes the airfoil transform.
        /// </summary>
        public void Initialize(Transform t)
        {
            transform = t;
            UpdateTRSMatrix();
        }

        /// <summary>
        /// Required when changing the local position or rotation of the object.
        /// </summary>
        public void UpdateTRSMatrix()
        {
            _localToWorldMatrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one) *
                                  Matrix4x4.TRS(_localPosition, _localRotation.normalized, Vector3.one);
            _worldToLocalMatrix = _localToWorldMatrix.inverse;
        }

        /// <summary>
        /// Transform a point from airfoil local to world space.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            return _localToWorldMatrix.MultiplyPoint3x4(point);
        }

        /// <summary>
        /// Transform a point from world to airfoil local space.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            return _worldToLocalMatrix.MultiplyPoint3x4(point);
        }

        public Vector3 TransformDirection(Vector3 value)
        {
            return TransformVector(value).normalized;
        }

        public Vector3 InverseTransformDirection(Vector3 value)
        {
            return InverseTransformVector(value).normalized;
        }

        public Vector3 TransformVector(Vector3 value)
        {
            return Rotation * value;
        }

        public Vector3 InverseTransformVector(Vector3 value)
        {
            return Quaternion.Inverse(Rotation) * value;
        }

        #endregion
    }
}
