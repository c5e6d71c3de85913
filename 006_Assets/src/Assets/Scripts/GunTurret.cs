/*
 * Drives a tank turret's visible aim: each step it yaws the turret and pitches its shaft toward
 * the mgGun's aim position, easing toward it unless the gun is panning. It then clamps shaft
 * pitch, keeps this object at the fire point and eases recoil offsets back to rest. recoilTurret
 * kicks the gun tip and turret backward, and the per-step code returns them. HitInfo pairs a
 * relative position with a velocity.
 */
using UnityEngine;

namespace Zalritor
{
    public class GunTurret : MonoBehaviour
    {
        public GameObject fireBlastPrefab; // Pew!
        public Transform aimDummyTF;
        [System.NonSerialized]
        public GameObject turretObj;
        [System.NonSerialized]
        public GameObject shaftObj;
        GameObject gunTipObj;
        /// <summary>
        /// Rest z of the gun tip, read in Start; un-retracting eases back toward it.
        /// </summary>
        float gunTipZ;
        public float retractZ = .5f;
        public float unRetractSpeed = 2f;
        public float shaftClampXrot = 13f;
        /// <summary>
        /// Rest local position of the turret, read in Start, which the turret drifts back to after
        /// recoil.
        /// </summary>
        Vector3 turretIdlePos;
        Transform tf;
        mgGun gun;
        /// <summary>
        /// Static, so it is shared by every turret: it picks whether TraverseStep runs in Update or
        /// in FixedUpdate, never both.
        /// </summary>
        public static bool useFixedPhase;

        void Start()
        {
            tf = transform;
            gun = GetComponent<mgGun>();

            // The turret, shaft and tip references are set only when the parent has a "Turret"
            // child; TraverseStep and recoilTurret need that hierarchy.
            if (tf.parent.Find("Turret"))
            { // Tank mesh part
                turretObj = tf.parent.Find("Turret").gameObject;
                shaftObj = turretObj.transform.Find("Shaft").gameObject;
                gunTipObj = shaftObj.transform.Find("GunTip").gameObject;
                gunTipZ = gunTipObj.transform.localPosition.z;
                turretIdlePos = turretObj.transform.localPosition;
            }
        }

        void Update()
        {
            if( useFixedPhase ) return;
            TraverseStep();
        }

        void FixedUpdate()
        {
            if( ! useFixedPhase ) return;
            TraverseStep();
        }   

        void TraverseStep()
        {
            // Move turret and gun
            if( ! gun.isEnabled ) return; // No input? Leave gun to idly aim by physics alone.

            // Preserve pre-LookAt orientation. (Quaternion a = the prev state; Slerp step it next frame.)
            Quaternion a = turretObj.transform.localRotation;
            // Turret, x-fixed
            turretObj.transform.LookAt(gun.aimPos);
            // No immediate snapping if autopanning (among other) is on
            if( ! gun.isPanning )
                turretObj.transform.localRotation = Quaternion.Slerp(a, turretObj.transform.localRotation, gun.speedRotClient * Time.deltaTime);
            // No x-rots ever
            turretObj.transform.localEulerAngles = new Vector3(0f, turretObj.transform.localEulerAngles.y, 0f);

            // Same thing is repeated for shaft.
            a = shaftObj.transform.localRotation;
            shaftObj.transform.LookAt(gun.aimPos);
            if( ! gun.isPanning )
                shaftObj.transform.localRotation = Quaternion.Slerp(a, shaftObj.transform.localRotation, gun.speedRotClient * Time.deltaTime);
            shaftObj.transform.localEulerAngles = new Vector3(shaftObj.transform.localEulerAngles.x, 0f, 0f);

            // Y-clamp shaft
            if (shaftObj.transform.localEulerAngles.x > shaftClampXrot && shaftObj.transform.localEulerAngles.x < 180)
            {
                // Euler x reads 0–360, so angles above 180 are negative pitch and stay; only
                // values between the clamp and 180 are capped, e.g. 20 becomes 13.
                shaftObj.transform.localEulerAngles = new Vector3(shaftClampXrot,
                    shaftObj.transform.localEulerAngles.y,
                    shaftObj.transform.localEulerAngles.z);
            }

            // Origin the transform itself to fire point.
            tf.position = gun.firePoint.transform.position;

            // Un-retract the gun tip
            Vector3 gunTipLocalPos = gunTipObj.transform.localPosition;
            // At 60 fps with unRetractSpeed 2, the factor is 1/60·2·0.7 ≈ 0.023, closing about
            // 2.3% of the gap per frame.
            if (gunTipLocalPos.z < gunTipZ)
            {
                gunTipLocalPos.z = Mathf.Lerp(gunTipLocalPos.z, gunTipZ, Time.deltaTime * unRetractSpeed * .7f);
                gunTipObj.transform.localPosition = gunTipLocalPos;
            }
            // Same easing without the 0.7 factor, about 3.3% of the gap per frame at 60 fps.
            turretObj.transform.localPosition = Vector3.Lerp(turretObj.transform.localPosition, turretIdlePos, Time.deltaTime * unRetractSpeed);
        }

        /// <summary>
        /// Sets the tip z to -retractZ outright rather than as an offset, and moves the turret back
        /// 2·retractZ along its own z axis.
        /// </summary>
        public void recoilTurret()
        {
            // Nested objs
            gunTipObj.transform.localPosition = new Vector3(gunTipObj.transform.localPosition.x, gunTipObj.transform.localPosition.y, -retractZ);

            turretObj.transform.Translate(0f, 0f, -retractZ * 2f);
        }
    }

    public class HitInfo
    {
        public Vector3 relativePos, velocity;

        public HitInfo(Vector3 relativePos, Vector3 velocity)
        {
            this.relativePos = relativePos;
            this.velocity = velocity;
        }
    }
}
