/*
 * Publishes the scene's GarageUI as a static instance. On Awake it forces the canvas back to
 * screen-space overlay with no camera, resets and disables its CanvasGroup, and reactivates the
 * upgrades panel. exitToLobby records a tracking action and loads the Lobby scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalritor
{
    public class GarageUI : MonoBehaviour
    {
        public static GarageUI s;

        [Header("GarageUI")]
        [Tooltip("Native upgrades panel hidden while leaving the Garage scene.")]
        public GameObject upgradesPanel;
        [Tooltip("Loading overlay shown while transitioning away from the Garage scene.")]
        public GameObject loadingObj;

        protected void Awake()
        {
            // The garage nav canvas reads GarageUI.s.upgradesPanel to hide the panel before a map
            // loads.
            s = this;
            RepairCanvasPresentation();
        }

        void RepairCanvasPresentation()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null)
            {
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.worldCamera = null;
            }

            var canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
                // The group is reset before being disabled, so it shows fully visible and
                // interactive if it is enabled again.
                canvasGroup.enabled = false;
            }

            if (upgradesPanel != null)
                upgradesPanel.SetActive(true);
        }

        public void exitToLobby()
        {
            // This stops only the coroutines started on this component.
            StopAllCoroutines();

            PlayerActionTracking.s.AddAction(PlayerActionTracking.ActionType.ClickedReturnToLobbyFromGarage);
            SceneManager.LoadScene("Lobby");
        }
    }
}
