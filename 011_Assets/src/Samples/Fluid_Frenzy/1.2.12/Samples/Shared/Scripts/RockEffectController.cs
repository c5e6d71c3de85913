using UnityEngine;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// This class manages the rotation of the sphere and enabling of the emitter based upon interaction with Fluid Frenzy.
    /// </summary>
    public class RockEffectController : SphereEffectController
    {
        public Transform sphere;

        void Awake()
        {
            // COMPAT: Disable particle system if on WebGL platform
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                var particleSystems = base.GetComponentsInChildren<ParticleSystem>();
                foreach (var ps in particleSystems)
                {
                    ps.gameObject.SetActive(false);
                }
            }
        }

        private void Update()
        {
            sphere.Rotate(Vector3.one, Time.deltaTime * 30.0f);
        }
    }
}
