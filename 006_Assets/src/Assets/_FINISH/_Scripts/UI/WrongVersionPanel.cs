/*
 * Shows a blocking version panel in one of two forms. HandleWrongVersion tells the player an
 * update is required and shows a download button. HandleForcedUpdate hides that button and shows
 * progress fed by ForcedUpdateController.OnProgress events, bringing the button back if the update
 * reports failure. Both set the button label and link to the newest version and open a
 * UiModalScope over the panel, focusing the button when one exists; pressing the button quits the
 * app half a second later.
 */
using UnityEngine;
using UnityEngine.UI;
using Zalritor.Net;
using Zalritor.UI.LinksWebGL;
using Zalritor.UI.Modal;

namespace Zalritor {

    public class WrongVersionPanel : MonoBehaviour {
        public static WrongVersionPanel s;
        public GameObject panelObj;
        public Text infoTxt;
        public Button downloadBtn;
        public Link link;
        public Image progressFill;
        public Text progressTxt;
        private UiModalScope requiredUpdateModalScope;

        void Awake() {
            s = this;

            downloadBtn.onClick.AddListener(() => {
                Invoke("CloseApp", 0.5f);
            });
        }

        void OnEnable() {
            // Subscribed only while enabled, so progress events that arrive while the component is
            // disabled are not shown; OnDisable also closes the modal.
            ForcedUpdateController.OnProgress += OnUpdateProgress;
        }

        void OnDisable() {
            ForcedUpdateController.OnProgress -= OnUpdateProgress;
            CloseRequiredUpdateModal();
        }

        public void HandleWrongVersion(int thisVersion, int newestVersion, string fullGameURL) {
            panelObj.SetActive(true);
            infoTxt.text = "A required update is available.\nYou are on version: " + thisVersion;
            ConfigureDownloadButton(newestVersion, fullGameURL);

            if (downloadBtn) {
                downloadBtn.gameObject.SetActive(true);
            }
            OpenRequiredUpdateModal();
        }

        /// <summary>
        /// Resets the fill to empty and the status to "Starting..." so progress from an earlier run
        /// does not show.
        /// </summary>
        public void HandleForcedUpdate(int thisVersion, int newestVersion, string fullGameURL) {
            panelObj.SetActive(true);
            infoTxt.text = "Updating Tank Off to version " + newestVersion + "...\n" +
                           "Please wait — the game will restart automatically.";
            ConfigureDownloadButton(newestVersion, fullGameURL);

            if (downloadBtn) {
                downloadBtn.gameObject.SetActive(false);
            }
            if (progressFill) {
                progressFill.fillAmount = 0f;
            }
            if (progressTxt) {
                progressTxt.text = "Starting...";
            }

            OpenRequiredUpdateModal();
        }

        /// <summary>
        /// Labels the button with the newest version, e.g. "Download v42" for 42, and points the
        /// link at the full game URL; each part is skipped when unassigned.
        /// </summary>
        private void ConfigureDownloadButton(int newestVersion, string fullGameURL) {
            if (downloadBtn) {
                Text btnLabel = downloadBtn.GetComponentInChildren<Text>();
                if (btnLabel) {
                    btnLabel.text = "Download v" + newestVersion;
                }
            }
            if (link) {
                link.url = fullGameURL;
            }
        }

        /// <summary>
        /// Progress outside 0 to 1 is clamped for the fill, so 1.3 fills it completely. On Failed
        /// the status text replaces the info text, and focus is kept inside the modal.
        /// </summary>
        private void OnUpdateProgress(ForcedUpdateController.UpdateState state, float progress01, string status) {
            if (progressFill) {
                progressFill.fillAmount = Mathf.Clamp01(progress01);
            }
            if (progressTxt) {
                progressTxt.text = status;
            }
            if (state == ForcedUpdateController.UpdateState.Failed) {
                // Show the manual download button so the user has an escape hatch
                infoTxt.text = "Update failed.\n" + status;
                if (downloadBtn) {
                    downloadBtn.gameObject.SetActive(true);
                }
                requiredUpdateModalScope?.MaintainFocus();
            }
        }

        /// <summary>
        /// A scope that is still open is only refocused, so calling both handlers in turn keeps a
        /// single scope.
        /// </summary>
        private void OpenRequiredUpdateModal() {
            if (requiredUpdateModalScope != null && !requiredUpdateModalScope.IsClosed) {
                requiredUpdateModalScope.MaintainFocus();
                return;
            }

            requiredUpdateModalScope = UiModalScope.Open(
                panelObj,
                UiModalScope.FindUnderlyingCanvasGroups(panelObj),
                downloadBtn ? downloadBtn.gameObject : null);
        }

        /// <summary>
        /// The reference is dropped only once Close succeeds or the scope reports itself closed;
        /// otherwise it is kept.
        /// </summary>
        private void CloseRequiredUpdateModal() {
            if (requiredUpdateModalScope == null) {
                return;
            }
            if (requiredUpdateModalScope.Close() || requiredUpdateModalScope.IsClosed) {
                requiredUpdateModalScope = null;
            }
        }

        private void CloseApp() {
            Application.Quit();
        }
    }
}
