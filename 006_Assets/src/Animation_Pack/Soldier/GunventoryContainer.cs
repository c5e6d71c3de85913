using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// The guns a soldier carries, in gun-id order (each a prefab with a GunController). Both of the soldier's
    /// Gunventories, the first-person one and the one others see, are stocked from it.
    /// </summary>
    public class GunventoryContainer : MonoBehaviour
    {
        public GameObject[] guns;
    }
}
