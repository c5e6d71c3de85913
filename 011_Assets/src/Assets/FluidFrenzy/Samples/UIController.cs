/*
 * Runs the sample's tab panel. It slides the panel in or out, shows the info tab that matches the
 * platform, and maps the mouse wheel to brush size. The selected tab's name is kept in a static
 * field, so a later instance in the same run can bring that tab back to the front.
 */
using UnityEngine;
using UnityEngine.UI;

namespace FluidFrenzy.Samples
{
    public class UIController : MonoBehaviour
    {
        /// <summary>
        /// Static, so it outlives this instance. It stays null until SetActiveTab is first called.
        /// </summary>
        private static string       activeTab;

        [SerializeField]
        private RectTransform       m_TabContainer;

        [SerializeField]
        private Slider              m_BrushSizeSlider;

        [SerializeField]
        private AppController        m_AppController;

        [SerializeField]
        private RectTransform       m_InfoTabDesktop;

        [SerializeField]
        private RectTransform       m_InfoTabWebGL;

        private void Awake()
        {
            // Toggles the panel once from the position it was given in the scene.
            OpenCloseUI();

            m_InfoTabWebGL.gameObject.SetActive(Application.platform == RuntimePlatform.WebGLPlayer);
            m_InfoTabDesktop.gameObject.SetActive(Application.platform != RuntimePlatform.WebGLPlayer);

            if (!string.IsNullOrEmpty(activeTab))
            {
                // Find looks up a direct child by name. SetAsLastSibling makes it draw last, which
                // puts it on top of the other tabs.
                var otherRect = m_TabContainer.Find(activeTab);
                if (otherRect && otherRect.TryGetComponent(out RectTransform rect))
                {
                    rect.SetAsLastSibling();
                }
            }
        }

        private void OnDestroy()
        {
        }

        private void Update()
        {
            // The step scales with (1 + value), so larger brushes change faster. For example,
            // value 10 with a wheel reading of 0.1 adds 1.1.
            m_BrushSizeSlider.value += (1.0f + m_BrushSizeSlider.value) * 0.1f * Input.GetAxis("Mouse ScrollWheel");
        }

        public void OpenCloseUI()
        {
            // Any nonzero position snaps the panel to zero. From zero, it slides left by its own
            // width.
            if (m_TabContainer.anchoredPosition != Vector2.zero)
                m_TabContainer.anchoredPosition = Vector2.zero;
            else
                m_TabContainer.anchoredPosition = new Vector2(-m_TabContainer.rect.width, 0.0f);
        }

        public void SetActiveTab(RectTransform rect)
        {
            activeTab = rect.name;
        }
    }
}
