// Stand-in for Unity's UI package: whether the mouse pointer is over the UI, the question the event system's
// raycasters answer (screen-space overlay canvases: a RectTransform's position is in screen pixels).
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public partial class EventSystem
    {
        /// <summary>Whether the mouse is over an active Graphic that is a raycast target under a GraphicRaycaster.</summary>
        public bool IsPointerOverGameObject()
        {
            Vector3 mouse = Input.mousePosition;
            foreach (Graphic g in FindObjectsOfType<Graphic>())
            {
                if (!g.raycastTarget || !(g.transform is RectTransform rt) || !g.GetComponentInParent<GraphicRaycaster>()) continue;
                Rect r = rt.rect;
                Vector3 p = rt.position;
                if (mouse.x >= p.x + r.x && mouse.x <= p.x + r.x + r.width && mouse.y >= p.y + r.y && mouse.y <= p.y + r.y + r.height) return true;
            }
            return false;
        }
    }
}
