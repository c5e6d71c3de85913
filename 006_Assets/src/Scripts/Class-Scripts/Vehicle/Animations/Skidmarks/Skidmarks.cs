/*
 * Watches one wheel's ground contact and, when forward or sideways slip reaches m_SlipLimit, emits
 * tyre smoke through WheelEffects and plays skid audio. Otherwise it stops the audio and ends the
 * trail. The static flag and owner let only one wheel at a time hold the skid sound.
 */
using UnityEngine;


namespace Zalritor {
    // ============================================================================
    public class Skidmarks : MonoBehaviour {
        public float skidmarkWidth = 1f;


        public int maxMarks = 64;
        public float groundOffset = 0.02f;
        public float minDistance = 1f;
        public float addVelocityPos = 0.05f;
        [SerializeField]
        private float m_SlipLimit;

        /// <summary>
        /// Shared by all wheels: true while some wheel owns the skid sound.
        /// </summary>
        public static bool PlayingAudio;
        private static Skidmarks s_AudioOwner;

        public WheelCollider wheelCol;
        public bool isMudWater;

        public Material mat;

        private int indexShift;
        private int numMarks;
        private Mesh mesh;
        private GameObject meshObj;


        /// <summary>
        /// Cached transform
        /// </summary>
        private Transform tf;

        private Transform worldTF;

        private int cframe;

        private Vector3 prevPos;

        private PlayerEntity car;

        WheelEffects wheelFX;

        bool updated;
        #region life cycle callbacks

        // Use this for initialization
        private void Awake() {
            tf = transform;
            car = transform.root.GetComponent<PlayerEntity>();

            if( !wheelCol ) {
                wheelCol = GetComponent<WheelCollider>();
            }
            wheelFX = GetComponent<WheelEffects>();
            // A wheel without a collider disables the component, so FixedUpdate never runs for it.
            if (wheelCol == null) {
                enabled = false;
            }



        }

        private void Start() {

            // Maps with skidmarks turned off remove only this component.
            if (!GameData.s.curMapInfo.skidmarksEnabled) {
                Destroy(this);
                return;
            }


        }

        private void FixedUpdate() {
            WheelHit wheelHit;
            wheelCol.GetGroundHit(out wheelHit);


            // Slip in either direction at or above the limit counts as skidding, and the step ends
            // here.
            if (Mathf.Abs(wheelHit.forwardSlip) >= m_SlipLimit || Mathf.Abs(wheelHit.sidewaysSlip) >= m_SlipLimit) {
                wheelFX.EmitTyreSmoke();

                // This wheel takes over the sound when none is claimed, when the owner is gone or
                // when the owner's audio has stopped.
                if (!PlayingAudio || s_AudioOwner == null || !s_AudioOwner.wheelFX.PlayingAudio) {
                    wheelFX.PlayAudio();
                    PlayingAudio = true;
                    s_AudioOwner = this;
                }
                return;
            }

            // mark the wheel as finished with skidding

            if (PlayingAudio && wheelFX.PlayingAudio) {
                wheelFX.StopAudio();
                PlayingAudio = false;
            }
            wheelFX.EndSkidTrail();
        }

        #endregion
    }
}
