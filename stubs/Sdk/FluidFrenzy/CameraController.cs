// Stands in for the FluidFrenzy samples' CameraController (FluidFrenzy 1.2.12 sample scripts, not in the
// repository): the base of the sample cameras CameraManager switches on and off.
using UnityEngine;

namespace FluidFrenzy.Samples
{
    public abstract class CameraController : MonoBehaviour
    {
    }
}
