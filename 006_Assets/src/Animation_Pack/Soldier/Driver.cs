using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor
{
    /// <summary>
    /// The client soldier's way into and out of cars (mgSoldier adds it for the client). The enter/exit key takes
    /// the nearest free car within enterCarDist, or leaves the car it drives. It changes seats here at once through
    /// CarManager and tells the master through the car's NetCar (enterCar/exitCar → RPCenterCar/RPCexitCar), which
    /// seats the soldier on the other clients too.
    /// </summary>
    public class Driver : MonoBehaviour
    {
        public KeyCode enterExitKey = KeyCode.E;
        public float enterCarDist = 6f;
        private mgSoldier soldier;

        private void Awake()
        {
            soldier = GetComponent<mgSoldier>();
        }

        private void Update()
        {
            Player player = soldier.player;
            if (player == null || !player.isClient || !soldier.isAlive || GameplayInputGate.IsBlockedForCurrentGame)
                return;
            if (!Input.GetKeyDown(enterExitKey))
                return;
            if (player.isInCar)
            {
                if (player.canExitCar)
                    clientExitCar(false);
            }
            else if (CarManager.s)
            {
                mgCar car = CarManager.s.getNearestFreeCar(soldier.tf.position, enterCarDist);
                if (car)
                    clientEnterCar(car);
            }
        }

        public void clientEnterCar(mgCar car)
        {
            Player player = soldier.player;
            if (!CarManager.s.insertPlayer(car.netID, player.photonID))
                return;
            NetCar netCar = netCarOf(car);
            if (netCar)
                netCar.enterCar(car);
            if (!car.carCam || !car.carCam.inited)
            {
                car.carCam = car.tf.GetComponent<CarCam>();
                car.carCam.init();
            }
            Game.s.cam.transform.parent = null;
            car.carCam.startCam();
        }

        public void clientExitCar(bool carIsExploding)
        {
            Player player = soldier.player;
            mgCar car = player.drivingCar;
            if (!car)
                return;
            NetCar netCar = netCarOf(car);
            if (netCar)
                netCar.exitCar(car, carIsExploding);
            CarManager.s.exitPlayer(car.netID, player.photonID, carIsExploding);
        }

        private NetCar netCarOf(mgCar car)
        {
            NetCar netCar = car.GetComponent<NetCar>();
            return netCar ? netCar : soldier.player.GetComponent<NetCar>();
        }
    }
}
