using UnityEngine;
using UnityEngine.EventSystems;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// Cursor3D class is a cursor object in 3D space used for the boat's Autonav input.
    /// </summary>
    public class Cursor3D : MonoBehaviour
    {
        [SerializeField]
        private float cursorHeight = 15f;

        void Awake()
        {

        }

        private void OnDestroy()
        {

        }

        // Update is called once per frame
        void Update()
        {
            if (UIVirtualInput.dragging)
            {
                return;
            }

            transform.position = Mouse3D.position + Vector3.up * cursorHeight;
        }
    }
}
