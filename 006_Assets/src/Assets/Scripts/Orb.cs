using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// An orb left where an entity died (PlayerEntity.deathOrbPrefab). Near the client's entity it flies to it and is
    /// sucked in (PlayerEntity.suckOrb), giving back health and turbo; unclaimed, it fades after lifeTime.
    /// </summary>
    public class Orb : MonoBehaviour
    {
        public float replenishHealth = 5f;
        public float replenishTurbo = 5f;
        public float suckDist = 40f;
        public float suckSpeed = 60f;
        public float pickupDist = 2f;
        public float lifeTime = 20f;
        private Game g;

        private void Start()
        {
            g = Game.s;
            Destroy(gameObject, lifeTime);
        }

        private void Update()
        {
            if (!g.hasClient)
            {
                return;
            }
            PlayerEntity entity = g.client.curEntity;
            if (entity == null || !entity.isAlive)
            {
                return;
            }
            Vector3 toEntity = entity.tf.position - transform.position;
            float dist = toEntity.magnitude;
            if (dist <= pickupDist)
            {
                entity.suckOrb(this);
                Destroy(gameObject);
            }
            else if (dist <= suckDist)
            {
                transform.position += toEntity / dist * Mathf.Min(dist, suckSpeed * Time.deltaTime);
            }
        }
    }
}
