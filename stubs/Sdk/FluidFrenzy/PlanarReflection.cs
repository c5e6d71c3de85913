// Stands in for FluidFrenzy's PlanarReflection (FluidFrenzy 1.2.12, not on any registry): renders the reflection
// of the fluid surface at the height sampled under heightSampleTransform. Nothing is rendered: it holds the setting.
using UnityEngine;

namespace FluidFrenzy
{
    public class PlanarReflection : MonoBehaviour
    {
        /// <summary>The object under which the fluid height for the reflection plane is sampled.</summary>
        public GameObject heightSampleTransform;
    }
}
