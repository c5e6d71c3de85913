/*
 * Draws one fading wake patch behind a boat or other entity. Awake makes it fully transparent, and
 * setParent must run right after spawning because it assigns tf, which FixedUpdate scales. Each
 * physics step grows the patch by 0.5%, fades it in over the first second and out afterwards, and
 * destroys it after 3 seconds.
 */
using UnityEngine;

namespace Zalritor
{
    internal class WakeSeg : MonoBehaviour
    {
        private Transform tf;
        private PlayerEntity boat;
        private float fadeIn;
        private new Renderer renderer;
        private float scaleCoef = 1.005f;
        private float fadeCoef = 0.98f;
        private float timeAlive;
        private float timeout = 3f;

        private void Awake()
        {
            renderer = gameObject.GetComponent<Renderer>();
            renderer.material.color = new Color(renderer.material.color.r, renderer.material.color.g,
                renderer.material.color.b, 0f);
        }

        public void setParent(PlayerEntity _boat)
        {
            tf = transform;
            boat = _boat;
            var startScale = 3f + boat.curVelMag * 0.08f;
            // The size grows with speed and shrinks with height above water: a speed of 10 gives
            // 3.8, and 1 unit above the water makes it 2.8; below 0.1 the patch is removed.
            startScale += -(boat.tf.position.y - Game.s.waterY);
            if (startScale < 0.1f)
            {
                Destroy(gameObject);
                return;
            }

            // Vehicles with float tires always get scale 5.
            if (_boat.isVehicle && (_boat as mgCar).hasFloatTires)
            {
                tf.localScale = Vector3.one * 5f;
            }
            else
            {
                tf.localScale = new Vector3(startScale, startScale, startScale);
            }
        }

        private void FixedUpdate()
        {
            timeAlive += Time.fixedDeltaTime;
            tf.localScale *= scaleCoef;
            // Alpha equals the elapsed time for the first second, then falls by 2% each step.
            if (timeAlive <= 1f)
            {
                renderer.material.color = new Color(renderer.material.color.r, renderer.material.color.g,
                    renderer.material.color.b, timeAlive);
            }
            else
            {
                renderer.material.color = new Color(renderer.material.color.r, renderer.material.color.g,
                    renderer.material.color.b, renderer.material.color.a * fadeCoef);
            }

            if (timeAlive > timeout)
            {
                Destroy(gameObject);
            }
        }
    }
}
