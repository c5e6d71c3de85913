/*
 * Works out the aerodynamic lift, drag and pitching moment of one quad section of a parent airfoil
 * and applies them to the parent's rigidbody on each physics substep. The constructor, or a later
 * Initialize call, derives the section's local aerodynamic and drag centres, area and average
 * chord. OnPrePhysicsSubstep samples world-space centres, axes and stream velocity once. It also
 * folds in a linked control surface's deflection. Each OnPhysicsSubstep then advances that
 * snapshot by the given position and rotation deltas, evaluates the profile curves at the angle of
 * attack and adds the forces. Wind from SetWindVelocity is added to the stream velocity in both
 * steps.
 */
using System;
using UnityEngine;

namespace PELLANOR.Aerodynamics.Airfoils
{
    /// <summary>
    /// Defines a single airfoil section. Airfoil main node is composed of multiple airfoil sections.
    /// </summary>
    [Serializable]
    public class AirfoilSection
    {
        /// <summary>
        /// Air density.
        /// </summary>
        public const float Rho = 1.28f;

        public string name = "Airfoil Section";

        /// <summary>
        /// Finite plane of this airfoil section.
        /// </summary>
        public FinitePlane fPlane;
        public Vector3 aerodynamicCenter;
        public Vector3 dragCenter;
        public Airfoil controlAirfoil;
        /// <summary>
        /// -1 means no linked control section; see ControlAirfoilSection for the range check.
        /// </summary>
        public int controlAirfoilSectionIndex = -1;

        /// <summary>
        /// Main control airfoil to which this airfoil is attached.
        /// </summary>
        public Airfoil parentAirfoil;

        /// <summary>
        /// Subsection index.
        /// </summary>
        public int subIndex = -1;
        public float aoa;
        public float cd;
        public float cl;
        public float cm;
        public float liftMagnitude;
        public float dragMagnitude;
        public float momentMagnitude;
        public Vector3 liftForce;
        public Vector3 dragForce;
        public Vector3 momentTorque;
        
        private float controlAngle;
        /// <summary>
        /// The deflection angle, in degrees, that a control surface adds to this section's axes. It
        /// is set in OnPrePhysicsSubstep and read at the start of the next one.
        /// </summary>
        private float _alpha;

        public float area;
        public float chordLength;
        /// <summary>
        /// The combined chord of this section plus its deflected control section, used only to
        /// widen _totalArea.
        /// </summary>
        private float _totalChordLength;

        public AirfoilTransform aT;
        private Vector3 _streamVel;
        private Vector3 _streamVelNorm;
        private float _streamVelMag;
        private Vector3 _AC;
        private Vector3 _DC;
        private Vector3 _Forward;
        private Vector3 _Right;
        private Vector3 _Up;
        private Vector3 _windVelocity;
        /// <summary>
        /// Set to false by OnPrePhysicsSubstep when the airflow is too slow, which makes every
        /// OnPhysicsSubstep until the next pre-step return at once.
        /// </summary>
        private bool _runPhysicsStep = true;
        private float _totalArea;
        private AirfoilSection _controlAirfoilSection;

        public AirfoilSection()
        {
        }

        /// <summary>
        /// aT and parentAirfoil are assigned here and again inside Initialize, so later
        /// re-initialization from a parent alone gives the same state.
        /// </summary>
        public AirfoilSection(string name, Airfoil parentAirfoil, FinitePlane fPlane, int subIndex = -1)
        {
            this.name = name;
            this.parentAirfoil = parentAirfoil;
            this.fPlane = fPlane;
            this.subIndex = subIndex;
            aT = parentAirfoil.aTransform;
            Initialize(parentAirfoil);
        }

        public AirfoilSection ControlAirfoilSection
        {
            get
            {
                // Returns null when no control airfoil is linked or when the index falls outside
                // its sections list, so callers need only one null check.
                if (controlAirfoil == null)
                    return null;
                if (controlAirfoilSectionIndex < 0 || controlAirfoil.sections.Count <= controlAirfoilSectionIndex)
                    return null;
                return controlAirfoil.sections[controlAirfoilSectionIndex];
            }
        }

        public Vector3 AerodynamicCenter {
            // Uses the matrix that AirfoilTransform.UpdateTRSMatrix last built, so it can lag
            // behind a transform that moved since then.
            get { return aT.TransformPoint(aerodynamicCenter); }
        }

        public Vector3 DragCenter {
            get { return aT.TransformPoint(dragCenter); }
        }

        public void Initialize(Airfoil parentAirfoil)
        {
            this.parentAirfoil = parentAirfoil;
            aT = parentAirfoil.aTransform;
            aerodynamicCenter = PELLANOR.Common.Utility.GeomUtility.FindChordLine(
                fPlane.a, fPlane.b, fPlane.c, fPlane.d,
                parentAirfoil.aerodynamicCenterChordPosition
            );
            dragCenter = PELLANOR.Common.Utility.GeomUtility.FindChordLine(
                fPlane.a, fPlane.b, fPlane.c, fPlane.d,
                parentAirfoil.dragCenterChordPosition
            );
            area = fPlane.Area;
            // Average chord is the mean of the A–D and B–C edge lengths. For example, edges of 1.0
            // and 0.6 give 0.8.
            chordLength = ((fPlane.a - fPlane.d).magnitude + (fPlane.b - fPlane.c).magnitude) * 0.5f;
            _runPhysicsStep = true;
        }

        public void OnPrePhysicsSubstep(float t, float dt)
        {
            _AC = AerodynamicCenter;
            _DC = DragCenter;
            // Stream velocity is the rigidbody's velocity at the aerodynamic centre plus the wind
            // velocity.
            _streamVel = parentAirfoil.targetNRigidbody.GetPointVelocity(_AC) + _windVelocity;
            _streamVelNorm = _streamVel.normalized;
            _streamVelMag = _streamVel.magnitude;

            // Below 0.1 the forces, lift coefficient and magnitudes are zeroed and every following
            // substep is skipped. cd and cm keep their last values.
            if (_streamVelMag < 0.1f)
            {
                cl = 0f;
                momentTorque = dragForce = liftForce = Vector3.zero;
                liftMagnitude = dragMagnitude = momentMagnitude = 0f;
                _runPhysicsStep = false;
                return;
            }
            _runPhysicsStep = true;
            // The rotation uses _alpha and _Right as stored by the previous call, because both are
            // reassigned only later. A new control angle therefore changes the axes one pre-step
            // later.
            Quaternion controlSurfaceRotation = Quaternion.AngleAxis(_alpha, _Right);
            _Up = controlSurfaceRotation * aT.Up;
            _Right = aT.Right;
            _Forward = controlSurfaceRotation * aT.Forward;
            _controlAirfoilSection = ControlAirfoilSection;

            // By default the total area is just this sections' area
            _totalArea = area;

            // If this airfoil has a control airfoil section attached we need to calculate how much area it "steers"
            // in addition to its area
            if (_controlAirfoilSection != null)
            {
                controlAngle = controlAirfoil.controlAngle;
                // a is the part of this chord not covered by the control section, and b is the
                // control chord.
                float a = chordLength - _controlAirfoilSection.chordLength;

                // Warn user if chord length is larger than that of its parent airfoil
                // At some reasonable angles this chord case will break because of that
                if (a < 0)
                {
                    Debug.LogWarning("Control airfoil chord length is larger than airfoil chord length. Make sure that the airfoil overlaps the control airfoil.");
                    a = 0.01f;
                }
                float b = _controlAirfoilSection.chordLength;
                // Law of cosines for the combined chord. For chord 1 and control chord 0.3: at 0°
                // it gives 0.7 + 0.3 = 1.0, and at 90° it gives √(0.49 + 0.09) ≈ 0.76.
                _totalChordLength = Mathf.Sqrt(a * a + b * b + 2 * a * b * Mathf.Cos(controlAngle * Mathf.Deg2Rad));
                // Alpha calculated using control section as hypothenuse (good approximation at small alphas)
                _alpha = Mathf.Atan2(Mathf.Sin(controlAngle * Mathf.Deg2Rad) * _controlAirfoilSection.chordLength, chordLength) * Mathf.Rad2Deg;
                // The span is taken from the A–B edge, so the area grows with the combined chord,
                // not with this section's own area.
                _totalArea = _totalChordLength * (fPlane.a - fPlane.b).magnitude;
            }
        }

        public void OnPhysicsSubstep(Vector3 positionDelta, Quaternion rotationDelta, float t, float dt, int i)
        {
            if (_runPhysicsStep == false)
                return;
            // Positions and axes are moved by the deltas instead of read again from the transform,
            // so each substep builds on the pre-step snapshot.
            _AC += positionDelta;
            _DC += positionDelta;
            _Forward = rotationDelta * _Forward;
            _Right = rotationDelta * _Right;
            _Up = rotationDelta * _Up;
            _streamVel = parentAirfoil.targetNRigidbody.GetPointVelocity(_AC) + _windVelocity;
            _streamVelNorm = _streamVel.normalized;
            _streamVelMag = _streamVel.magnitude;
            // The signed angle from the flow to the forward axis around the right axis is negated.
            // The % 180 maps ±180 to 0.
            aoa = -Vector3.SignedAngle(_streamVelNorm, _Forward, _Right) % 180f;

            // This term is 0.5·ρ·v²·S, with the area already in it. At 50 it gives 0.5 × 1.28 ×
            // 2500 = 1600 times _totalArea.
            var dynamicPressure = _streamVelMag * _streamVelMag * 0.5f * _totalArea * Rho;

            // Lift
            var liftDir = Vector3.Cross(_streamVelNorm, _Right).normalized;
            // Lift is perpendicular to both the flow and the span axis, and its size is scaled by
            // the parent's and the profile's lift multipliers.
            cl = parentAirfoil.airfoilProfile.clCurve.Evaluate(aoa);
            liftMagnitude = dynamicPressure
                            * cl
                            * parentAirfoil.liftCoefficient
                            * parentAirfoil.airfoilProfile.clCoefficient;

            // Drag
            var dragDir = -_streamVelNorm;
            cd = parentAirfoil.airfoilProfile.cdCurve.Evaluate(aoa);
            dragMagnitude = dynamicPressure
                            * cd
                            * parentAirfoil.dragCoefficient
                            * parentAirfoil.airfoilProfile.cdCoefficient;

            // Torque
            var torqueDir = _Right;
            cm = parentAirfoil.airfoilProfile.cmCurve.Evaluate(aoa);
            momentMagnitude = cm * dynamicPressure * chordLength;
            momentMagnitude *= parentAirfoil.momentCoefficient * parentAirfoil.airfoilProfile.cmCoefficient;

            // Compute vectors
            liftForce = liftDir * liftMagnitude;
            // Drag always acts directly against the stream direction.
            dragForce = dragDir * dragMagnitude;
            momentTorque = torqueDir * momentMagnitude;

            // Apply forces
             parentAirfoil.targetNRigidbody.AddForceAtPosition(liftForce, _AC, true);
             parentAirfoil.targetNRigidbody.AddForceAtPosition(dragForce, _DC, true);
            
            // Torque
            Vector3 force = momentMagnitude * 0.5f * _Forward;
            // The moment is applied as a couple: two opposite forces of half the moment along
            // forward, one unit above and below the centre along aT.Up. Their net force is zero.
            Vector3 ac = _AC;
            Vector3 up = aT.Up;
            parentAirfoil.targetNRigidbody.AddForceAtPosition(force, ac + up, true);
            parentAirfoil.targetNRigidbody.AddForceAtPosition(-force, ac - up, true);
        }

        public void OnPostPhysicsSubstep(float t, float dt)
        {
        }

        /// <summary>
        /// The value is kept until replaced and is added to the rigidbody point velocity in every
        /// pre-step and substep.
        /// </summary>
        public void SetWindVelocity(Vector3 vel)
        {
            _windVelocity = vel;
        }

        public void DrawGizmos()
        {
            
        }
    }
}
