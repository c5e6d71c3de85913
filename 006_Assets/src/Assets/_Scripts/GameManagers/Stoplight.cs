/*
 * Runs the start-of-race lights. The race manager calls startFlagGirl once six seconds of
 * countdown are left, and starts the startCountdown coroutine at three seconds. The coroutine
 * steps the static cCount through four ticks, lighting red, yellow, then green with matching
 * sounds, and then destroys the stoplight. FixedUpdate reads the same counter: it lowers the
 * lights while they count and slides them away once green is on.
 */
using UnityEngine;
using System.Collections;

namespace Zalritor
{
    public class Stoplight : MonoBehaviour
    {
        public bool isActive;
        public bool isFlagGirlActive;
        public float countTime = 2f;

        public AudioClip snd_ignition;
        public AudioClip snd_Count;
        public AudioClip snd_Go;
        public AudioClip snd_Gunshot;

        public Light redLight;
        public Light yellowLight;
        public Light greenLight;

        AudioSource snd;

        public GameObject FlagGirl;
        public GameObject FlagGirlBody;
        public GameObject FlagStick;

        /// <summary>
        /// Static, so every Stoplight shares it. Awake resets it to 0, and startCountdown advances
        /// it.
        /// </summary>
        public static int cCount;  // 1,2,3,4

        Game g;


        void Awake()
        {
            g = Game.s;
            cCount = 0; 

            if (FlagGirlBody) {
                FlagGirlBody.SetActive(false);
                FlagStick.SetActive(false);
            }
        }

        public void startFlagGirl()
        {
            isFlagGirlActive = true; // it is FALSE in the Unity GUI 
            if (FlagGirl != null) {
                Transform tfFlagGirl = FlagGirl.transform;
                // The figure keeps its own height, so only its ground position follows the client
                // car: 9 units ahead and 4 to the left.
                float originalHeight = tfFlagGirl.position.y;

                // from client car facing forward MOVE 9 meters
                tfFlagGirl.position = g.client.tf.position + ( g.client.tf.forward * 9) - (g.client.tf.right * 4);
                // restore original height
                tfFlagGirl.position = new Vector3(tfFlagGirl.position.x, originalHeight, tfFlagGirl.position.z);


                FlagGirlBody.SetActive(true);
                FlagStick.SetActive(true);
                FlagGirl.GetComponent<Animation>().Play(); // default animation
            }
        }

        public IEnumerator startCountdown()
        {
            print("stoplight:startCountdown!");
            isActive = true;

            Light[] lights = { redLight, yellowLight, greenLight };

            foreach (Light l in lights)
                l.gameObject.SetActive(false);

            // A new AudioSource is added each time the coroutine runs. Doppler is off so the count
            // sounds keep their pitch.
            snd = this.gameObject.AddComponent<AudioSource>();
            snd.dopplerLevel = 0;

            // The post-increment tests the old value, so the body runs with cCount at 1, 2, 3 and
            // 4. Ticks 1 and 2 play the count sound (tick 1 also plays ignition), tick 3 plays go
            // and the gunshot, and tick 4 only waits before die.
            while (cCount++ < 4)
            {
                if (cCount == 1) snd.PlayOneShot(snd_ignition, g.sfxVol);
                if (cCount < 3) snd.PlayOneShot(snd_Count, g.sfxVol);
                else if (cCount == 3)
                {
                    snd.PlayOneShot(snd_Go, g.sfxVol);
                    snd.PlayOneShot(snd_Gunshot, g.sfxVol);
                }

                if (cCount < 4)
                {
                    // Tick n lights lights[n-1] and turns off the light before it, so green
                    // replaces yellow at tick 3.
                    lights[cCount - 1].gameObject.SetActive(true);
                    if (cCount > 1) lights[cCount - 2].gameObject.SetActive(false);
                }

                yield return new WaitForSeconds(countTime);
            }

            // destroy ourself and child object FlagGirl
            die();

        }  // startCountdown()

        void die()
        {
            // The flag figure is removed one second later.
            if (FlagGirl) Destroy(FlagGirl.gameObject, 1);
            Destroy(this.gameObject);
        }

        void FixedUpdate()
        {
            if (!isActive) return;  // don't inch down if we aren't active yet!

            // From green on, the lights move back along their own z each physics step. Before
            // that, they sink 0.1 per step until their local y reaches 0.
            if (cCount >= 3) {
                transform.Translate(0, 0, -0.1f);
            } else {
                if (transform.localPosition.y > 0) {
                    transform.Translate(0, -0.1f, 0);
                }
            }

        }  // FixedUpdate()


    }  // Stoplight
}
