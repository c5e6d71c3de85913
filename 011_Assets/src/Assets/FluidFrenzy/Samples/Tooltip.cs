/*
 * Shows a tooltip panel while the pointer is over this UI element and keeps it beside the mouse.
 * Start caches the panel's RectTransform and its child InputField, then hides the panel. Pointer
 * enter shows the panel and writes tooltipText into the input field; pointer exit hides it. Update
 * moves the panel every frame while it is active and clamps it so it stays on screen.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace FluidFrenzy.Samples
{
    public class Tooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public GameObject tooltipElement;

        public string tooltipText;

        private Camera        m_mainCam;
        private RectTransform m_tooltipRect;
        private InputField    m_inputField;

        private void Start()
        {
            m_mainCam = Camera.main;

            m_tooltipRect = tooltipElement.GetComponent<RectTransform>();

            m_inputField = tooltipElement.GetComponentInChildren<InputField>();

            if (tooltipElement != null)
            {
                tooltipElement.SetActive(false);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (tooltipElement != null)
            {
                tooltipElement.SetActive(true);
                // The text is set on every enter, so several Tooltip components can share one
                // panel, each writing its own text.
                m_inputField.text = tooltipText;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (tooltipElement != null)
            {
                tooltipElement.SetActive(false);
            }
        }

        public void Update()
        {
            if (tooltipElement.activeInHierarchy)
            {
                // Keep tooltip on the screen
                Vector3 lowerLeftCorner  = new Vector3(0.0f, 0.0f, 0.0f);
                Vector3 upperRightCorner = new Vector3(Screen.width, Screen.height, 0.0f);

                // The target point is one panel width to the right of the mouse and half a panel
                // height below it.
                Vector3 position = new Vector3(Input.mousePosition.x + m_tooltipRect.rect.width, Input.mousePosition.y - m_tooltipRect.rect.height / 2, 0.0f);
                // The clamp treats the position as the rect's centre. For example, a 200-wide
                // panel on a 1920-wide screen has its x kept between 100 and 1820, so no edge
                // leaves the screen.
                m_tooltipRect.transform.position  = new Vector3(Mathf.Clamp(position.x, lowerLeftCorner.x + m_tooltipRect.rect.width / 2, upperRightCorner.x - m_tooltipRect.rect.width / 2),
                                                        Mathf.Clamp(position.y, lowerLeftCorner.y + m_tooltipRect.rect.height / 2, upperRightCorner.y - m_tooltipRect.rect.height / 2),
                                                        transform.position.z);
            }
        }
    }
}
