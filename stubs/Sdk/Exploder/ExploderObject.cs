// Stand-in for the Exploder asset's ExploderObject (shatters meshes into flying pieces). Plain: scripts only hold a
// reference to it, so it does nothing.
using UnityEngine;

namespace Exploder
{
    public class ExploderObject : MonoBehaviour
    {
    }
}
