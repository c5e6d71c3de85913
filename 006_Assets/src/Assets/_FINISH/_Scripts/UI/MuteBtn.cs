/*
 * Drives a Button that toggles mute: it shows offSprite while muted and onSprite otherwise, seeds
 * that state from the saved volume preference, and follows AudioToggle's shared mute event so
 * several buttons stay in step.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor {
    public class MuteBtn : MonoBehaviourInit {
        public Sprite onSprite, offSprite;
        public AudioSource playOnStart;

        private Button muteBtn;
        private bool curMutePref;

        protected override void Init() {
            muteBtn = GetComponent<Button>();
            muteBtn.onClick.AddListener(() => {
                ToggleMute();
            });

            // A stored volume of exactly -1 marks the muted state.
            curMutePref = PlayerPrefs.GetFloat(AudioToggle.prefKey_AudioVol) == -1.0f;
            UpdateMutePref(curMutePref);
            AudioToggle.OnMutePrefUpdated.AddListener(UpdateMutePref);
        }

        private void OnDestroy() {
            // Unsubscribe so the static event does not call into a destroyed button.
            AudioToggle.OnMutePrefUpdated.RemoveListener(UpdateMutePref);
        }

        private void Start() {
            if (playOnStart) {
                StartCoroutine(DoPlayOnStart());
            }
        }

        private IEnumerator DoPlayOnStart() {
            yield return new WaitForEndOfFrame();
            playOnStart.Play();
        }
        
        private void ToggleMute() {
            // Volume above zero means audio is on, so clicking yields mute true.
            bool currentlyMuted = AudioListener.volume > 0.0f;
            UpdateMutePref(currentlyMuted);

            AudioToggle.s.UpdateMutePref(curMutePref);
        }

        void UpdateMutePref(bool mutePref) {
            muteBtn.image.sprite = mutePref ? offSprite : onSprite;
            curMutePref = mutePref;
        }
    }
}
