using UnityEngine;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// This class manages the transform of the provided sphere and updates the shader displacement performed when the sphere makes contact with the grass.
    /// </summary>
    public class GrassSphereController : SphereEffectController
    {
        public Material material;

        private Vector3 lastPosition;

        private Vector3 velocity;

        public override void Start()
        {
            base.Start();
            this.lastPosition = transform.position;
        }

        private void Update()
        {
            Vector3 position = transform.position;
            Vector3 worldSpaceChange = position - this.lastPosition;

            this.velocity *= Mathf.Max(0.0f, 1.0f - 10.0f * Time.deltaTime);
            this.velocity += worldSpaceChange;

            this.material.SetVector("_WorldSpaceChange", this.velocity);
            this.lastPosition = position;
        }
    }
}
