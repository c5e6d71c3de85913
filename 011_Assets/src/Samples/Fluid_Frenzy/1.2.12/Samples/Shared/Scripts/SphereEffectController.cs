/*
 * Holds an optional particle emitter whose emission Start turns off and EnableEmitter switches on
 * or off. Subclasses that override Start have to call base.Start to keep it off at first.
 */
using UnityEngine;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// This class manages emitter setup and enabling / disabling.
    /// </summary>
    public class SphereEffectController : MonoBehaviour
    {
        public ParticleSystem emitter;

        private ParticleSystem.EmissionModule emission;

        public virtual void Start()
        {
            if (this.emitter)
            {
                var emission = this.emitter.emission;
                emission.enabled = false;
            }
        }

        public void EnableEmitter(bool enabled)
        {
            if (this.emitter)
            {
                var emission = this.emitter.emission;
                emission.enabled = enabled;
            }
        }
    }
}
