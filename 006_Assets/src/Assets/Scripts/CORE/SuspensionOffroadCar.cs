using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// The suspension part of an offroad car (OffroadCarController looks it up beside itself). The wheel colliders
    /// carry the springs, so it adds nothing at run time.
    /// </summary>
    public class SuspensionOffroadCar : MonoBehaviour
    {
    }
}
