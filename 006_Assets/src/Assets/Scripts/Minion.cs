using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// Marks its entity as a minion of an owner car: the minion's gun fires and aims as the owner's does (mgGun).
    /// </summary>
    public class Minion : MonoBehaviour
    {
        public mgCar ownerCar;

        private void Awake()
        {
            PlayerEntity entity = GetComponent<PlayerEntity>();
            if (entity)
            {
                entity.minion = this;
                entity.isMinion = true;
            }
        }
    }
}
