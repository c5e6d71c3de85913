using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor
{
    /// <summary>
    /// A soldier's grenades: the client throws one with its key toward its aim and the others see it thrown
    /// (mgNetPlayer.clientShowThrowGrenade → RPCshowThrowGrenade → tryThrowGrenade). A grenade is a shell
    /// (mgProjectile) lobbed from the throw point, one per throwDelay.
    /// </summary>
    public class GrenadeThrower : MonoBehaviour
    {
        public GameObject grenadePrefab;
        public Transform throwPoint;
        public float throwDelay = 2f;
        public float lobUp = 0.3f;
        public KeyCode throwKey = KeyCode.G;
        private mgSoldier soldier;
        private float timeOfLastThrow = float.NegativeInfinity;

        private void Awake()
        {
            soldier = GetComponentInParent<mgSoldier>();
            soldier.grenadeThrower = this;
        }

        private void Update()
        {
            Player player = soldier.player;
            if (player == null || !player.isClient || player.isInCar || GameplayInputGate.IsBlockedForCurrentGame)
                return;
            if (Input.GetKeyDown(throwKey) && tryThrowGrenade() && Game.isMultiplayer)
                player.netPlayer.clientShowThrowGrenade();
        }

        public bool tryThrowGrenade()
        {
            if (!grenadePrefab || !soldier.isAlive || Time.time - timeOfLastThrow < throwDelay)
                return false;
            timeOfLastThrow = Time.time;
            Transform from = throwPoint ? throwPoint : soldier.tf;
            Vector3 dir = ((soldier.gun.aimPos - from.position).normalized + Vector3.up * lobUp).normalized;
            GameObject obj = Instantiate(grenadePrefab, from.position, Quaternion.LookRotation(dir));
            mgProjectile grenade = obj.GetComponent<mgProjectile>();
            grenade.doDamage = soldier.player.isClient || soldier.player.isBot;
            grenade.fire(soldier.player, obj, false, dir);
            return true;
        }
    }
}
