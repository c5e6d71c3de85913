/*
 * When a collider enters the trigger, a client or bot player is turned to face pointAt and sent
 * horizontally toward that point at a fixed speed.
 */
using UnityEngine;

namespace Zalritor
{
    public class WallReverse : MonoBehaviour
    {
        public Transform pointAt;

        void OnTriggerEnter (Collider col)
        {
            Vector3 fakeNormal = (pointAt.position - col.transform.position).normalized;
            // The height is zeroed after normalizing, so a height difference shrinks the push: (0,
            // 0.8, 0.6) becomes (0, 0, 0.6), which gives a speed of 78 rather than 130.
            fakeNormal.y = 0;
            PlayerEntity playerEntity = col.transform.root.GetComponent<PlayerEntity>();

            if (playerEntity)
                if (playerEntity.player.isClient || playerEntity.player.isBot)
                {
                    playerEntity.tf.LookAt(pointAt.position);
                    playerEntity.rb.linearVelocity = 130f * fakeNormal;
                }
        }
    }
}
