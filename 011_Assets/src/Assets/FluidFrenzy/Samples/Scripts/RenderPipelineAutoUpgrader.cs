/*
 * Empty component marked to run in edit mode; holds no state.
 */
using UnityEngine;

namespace FluidFrenzy.Samples
{
    [ExecuteInEditMode]
    public class RenderPipelineAutoUpgrader : MonoBehaviour
    {
    }
}
