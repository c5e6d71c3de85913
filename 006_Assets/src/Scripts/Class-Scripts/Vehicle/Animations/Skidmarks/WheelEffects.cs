using UnityEngine;

namespace Zalritor {
    /// <summary>
    /// One wheel's skid effects (as on the Standard Assets car): a puff of tyre smoke at the contact
    /// patch, the skid sound, and a skid trail that follows the wheel while it slides and is left on
    /// the ground when the slide ends. Skidmarks drives it from the wheel's slip.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class WheelEffects : MonoBehaviour {
        public Transform skidTrailPrefab;
        public ParticleSystem skidParticles;
        public float skidTrailLife = 10f;

        private AudioSource audioSource;
        private WheelCollider wheelCol;
        private Transform skidTrail;

        /// <summary>This wheel's skid sound is on (Skidmarks stops it on the wheel that started it).</summary>
        public bool PlayingAudio { get; private set; }

        private void Awake() {
            audioSource = GetComponent<AudioSource>();
            wheelCol = GetComponent<WheelCollider>();
            if (skidParticles == null)
                skidParticles = transform.root.GetComponentInChildren<ParticleSystem>();
        }

        public void EmitTyreSmoke() {
            Vector3 contact = transform.position - transform.up * wheelCol.radius;
            if (skidParticles) {
                skidParticles.transform.position = contact;
                skidParticles.Emit(1);
            }
            if (skidTrail == null && skidTrailPrefab) {
                skidTrail = Instantiate(skidTrailPrefab, contact, transform.rotation);
                skidTrail.SetParent(transform, true);
            }
        }

        public void PlayAudio() {
            audioSource.Play();
            PlayingAudio = true;
        }

        public void StopAudio() {
            audioSource.Stop();
            PlayingAudio = false;
        }

        public void EndSkidTrail() {
            if (skidTrail == null)
                return;
            skidTrail.SetParent(null, true);
            Destroy(skidTrail.gameObject, skidTrailLife);
            skidTrail = null;
        }
    }
}
