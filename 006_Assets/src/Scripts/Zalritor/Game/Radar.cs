using UnityEngine;

namespace Zalritor
{
    /// <summary>The HUD radar; hidden while the local vehicle is frozen.</summary>
    public class Radar : MonoBehaviour
    {
        public static Radar s;

        void Awake()
        {
            s = this;
        }

        public void setVisible(bool visible)
        {
            foreach (Transform child in transform) child.gameObject.SetActive(visible);
        }
    }
}
