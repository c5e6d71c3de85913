using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// A soldier's guns as one view shows them (mgSoldier keeps one for its own first-person view and one for the
    /// others' view). It holds one copy of each gun of the container; the current one is shown and is the soldier's
    /// mgGun controller. The client's gun changes go to the others through mgNetPlayer.changeGun.
    /// </summary>
    public class Gunventory : MonoBehaviour
    {
        public GunController currentGun { get; private set; }
        private GunController[] guns = new GunController[0];
        private mgSoldier soldier;

        public void init(mgSoldier _soldier, GunventoryContainer container)
        {
            soldier = _soldier;
            if (guns.Length == 0)
            {
                guns = new GunController[container.guns.Length];
                for (int i = 0; i < guns.Length; i++)
                {
                    GameObject gunObj = Instantiate(container.guns[i], transform);
                    gunObj.SetActive(false);
                    guns[i] = gunObj.GetComponent<GunController>();
                }
            }
            selectGun(0);
        }

        public void changeGun(int gunID)
        {
            if (gunID < 0 || gunID >= guns.Length || guns[gunID] == currentGun)
                return;
            selectGun(gunID);
            if (soldier.player.isClient && Game.isMultiplayer)
                soldier.player.netPlayer.changeGun(gunID);
        }

        private void selectGun(int gunID)
        {
            if (gunID >= guns.Length)
                return;
            if (currentGun)
                currentGun.gameObject.SetActive(false);
            currentGun = guns[gunID];
            currentGun.gameObject.SetActive(true);
            mgGun gun = soldier.gun;
            if (gun)
            {
                gun.curGunController = currentGun;
                if (currentGun.firePoint)
                    gun.firePoint = currentGun.firePoint;
            }
        }
    }
}
