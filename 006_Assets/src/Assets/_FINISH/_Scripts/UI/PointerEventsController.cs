/*
 * Turns Game's hover cursor on as the pointer enters this object and off as it leaves, unless its
 * Selectable is non-interactable; with no Selectable, both events switch it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Zalritor {
    public class PointerEventsController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        Selectable btn;
	    void Start () {
            btn = GetComponent<Selectable> ();
	    }
        public void OnPointerEnter(PointerEventData eventData) {
			if (btn == null || btn.IsInteractable())
				Game.setCursorHover(true);
        }
        public void OnPointerExit(PointerEventData eventData) {
			if (btn == null || btn.IsInteractable())
				Game.setCursorHover(false);
        }
    }
}
