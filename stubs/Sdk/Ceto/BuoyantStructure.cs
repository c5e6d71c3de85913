// Stand-in for the Ceto ocean asset's BuoyantStructure (a body floating on Ceto's ocean). Plain: it only tells
// whether the body is below the sea level, y = 0 (the asset samples its ocean's waves there).
using UnityEngine;

namespace Ceto
{
    public class BuoyantStructure : MonoBehaviour
    {
        public bool isInWater => transform.position.y < 0f;
    }
}
