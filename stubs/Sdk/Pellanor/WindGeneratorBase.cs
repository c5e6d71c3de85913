// Stands in for the PELLANOR Aerodynamics plugin's WindGeneratorBase: the scene's wind, one at a time
// (Instance is the last one enabled, null when there is none). As the airfoils use it, the wind velocity is added
// to a point's velocity to give its velocity through the air: it points where the wind comes from.
using UnityEngine;

namespace PELLANOR.Aerodynamics.Environment
{
    public class WindGeneratorBase : MonoBehaviour
    {
        public static WindGeneratorBase Instance;

        [Tooltip("    Wind in world space [m/s], pointing where it comes from (a wind from +z is (0, 0, speed)).")]
        public Vector3 windVelocity;

        public virtual Vector3 GetWindVelocity()
        {
            return windVelocity;
        }

        private void OnEnable()
        {
            Instance = this;
        }

        private void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
