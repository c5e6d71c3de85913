using UnityEngine;

namespace Zalritor
{
    /// <summary>The scene's streamed media (music and ambience sources under the "StreamBundle" object);
    /// killed when the player leaves the room.</summary>
    public class StreamBundle : MonoBehaviour
    {
        public void kill()
        {
            Destroy(gameObject);
        }
    }
}
