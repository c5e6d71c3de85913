/*
 * Each frame, while its soldier is a live local client on foot and gameplay input isn't blocked,
 * it polls the number keys and passes the matching slot to the soldier's Gunventory.
 */
using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor
{
    /// <summary>The client soldier's gun choice: number key N takes gun N of the Gunventory.</summary>
    public class weaponselector : MonoBehaviour
    {
        private mgSoldier soldier;

        private void Awake()
        {
            soldier = GetComponentInParent<mgSoldier>();
        }

        private void Update()
        {
            Player player = soldier.player;
            if (player == null || !player.isClient || player.isInCar || !soldier.isAlive || GameplayInputGate.IsBlockedForCurrentGame)
                return;
            // Alpha1 + i covers keys 1 to 9 as indices 0 to 8, because the KeyCode digits are
            // consecutive; key 0 is not read.
            for (int i = 0; i < 9; i++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + i))
                    soldier.gunventory.changeGun(i);
            }
        }
    }
}
