using UnityEngine;
using UnityEngine.AI;

namespace Zalritor
{
    /// <summary>
    /// Walks a bot soldier with its NavMeshAgent toward its target (its BotBrain's, else the client), re-aiming
    /// every repathInterval; after a respawn, or whenever the bot is off the NavMesh, it puts the bot on its nearest point.
    /// </summary>
    public class NavMeshController : MonoBehaviour
    {
        public float repathInterval = 0.5f;
        public float placeSearchDist = 100f;
        private NavMeshAgent agent;
        private mgSoldier soldier;
        private float nextRepathTime;

        private void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            soldier = GetComponent<mgSoldier>();
        }

        private void Update()
        {
            if (!agent.enabled || soldier.player == null || !soldier.isAlive || Time.time < nextRepathTime)
                return;
            nextRepathTime = Time.time + repathInterval;
            PlayerEntity target = soldier.botBrain != null ? soldier.botBrain.target : null;
            if (target == null && Game.s.hasClient)
                target = Game.s.client.curEntity;
            if (target != null && target.isAlive && !agent.SetDestination(target.tf.position))
                placeOnNearestNavMeshPoint();   // off the NavMesh (a spawn in the air): back onto it, the next path starts there
        }

        // While it walks the bot, the agent carries the body (no gravity pulling it off the NavMesh).
        private void OnEnable()
        {
            GetComponent<Rigidbody>().isKinematic = true;
        }

        private void OnDisable()
        {
            GetComponent<Rigidbody>().isKinematic = false;
        }

        public void placeOnNearestNavMeshPoint()
        {
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, placeSearchDist, NavMesh.AllAreas))
                agent.Warp(hit.position);
        }
    }
}
