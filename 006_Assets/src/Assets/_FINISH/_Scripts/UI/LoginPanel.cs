/*
 * Runs the login overlay. A mode switch decides which of the connecting, login and new-account
 * panels are visible, and the buttons hand off to phpLogin.s to start a login, a registration or a
 * guest session. While the panel is active it holds a UiModalScope so focus stays inside it,
 * moving focus to the input that suits the current mode. A lost network connection reopens the
 * panel in Connecting mode.
 */
using Zalritor.UI;
using Zalritor.UI.Modal;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Zalritor {
    public class LoginPanel : MonoBehaviour {
        public static LoginPanel s;

        public GameObject
            panelInfoBox,
            panelLogin,
            panelNewAccount;

        public Button
            btnRegister,
            btnLogin,
            btnPlayAsGuest;

        public InputField
            inputNickname;

        public Button
            btnCancelNewAccount,
            btnCreateNewAccount;

        public GameObject
            panelInputLogin,
            panelInputPass;

        public InputField
            inputLogin,
            inputPass;

        public Text
            txtInfo;

        public GameObject
            lockFormsObj;

        bool started;
        LoginPanelMode currentMode = LoginPanelMode.None;
        UiModalScope loginModalScope;

        void Awake() {
            s = this;
            // Subscribed in Awake and removed only in OnDestroy, so the panel still reacts to
            // disconnects while disabled.
            NetworkStatus.onStatusChange += showPanelIfNotLogged;
        }

        /// <summary>
        /// Only the NotConnected status acts here. It turns on the panel's background image and
        /// info box and switches to Connecting mode, which hides every input panel.
        /// </summary>
        void showPanelIfNotLogged(NetStatus newNetStatus) {
            if (newNetStatus == NetStatus.NotConnected) {
                GetComponent<Image>().enabled = true;
                panelInfoBox.SetActive(true);
                SetMode(LoginPanelMode.Connecting);
            }
        }

        void OnDestroy() {
            NetworkStatus.onStatusChange -= showPanelIfNotLogged;
            CloseLoginModal();
        }

        /// <summary>
        /// Passwords shorter than this are refused before phpLogin is called; a four-character
        /// password shows the prompt instead of logging in.
        /// </summary>
        int minPasswordLength = 5;

        void Start() {
            btnLogin.onClick.AddListener(() => {
                // Both login and account creation check the length of phpLogin.formPassword rather
                // than the input field, and both end in startLogin.
                if (phpLogin.formPassword.ToCharArray().Length < minPasswordLength) {
                    phpLogin.s.formText = "Please enter your Password!";
                }
                else
                    phpLogin.s.startLogin();
            });
            btnRegister.onClick.AddListener(() => {
                SetMode(LoginPanelMode.NewAccount);
            });
            btnCancelNewAccount.onClick.AddListener(() => {
                SetMode(LoginPanelMode.Login);
            });
            btnCreateNewAccount.onClick.AddListener(() => {
                if (phpLogin.formPassword.ToCharArray().Length < minPasswordLength) {
                    phpLogin.s.formText = "PROBLEM!\nPassword must be at least " + minPasswordLength + " characters!";
                }
                else
                    phpLogin.s.startLogin();
            });
            btnPlayAsGuest.onClick.AddListener(() => {
                phpLogin.s.playAsGuest();
            });
            // The started flag keeps OnEnable from opening the modal before Start has wired the
            // buttons on first activation; after that, each re-enable reopens it.
            started = true;
            OpenLoginModal();
        }

        void OnEnable() {
            if (started) {
                OpenLoginModal();
            }
        }

        void OnDisable() {
            CloseLoginModal();
        }

        public enum LoginPanelMode {
            None,
            Connecting,
            Login,
            NewAccount,
        }

        /// <summary>
        /// Clears the password field on every switch, toggles the panels for the mode, and updates
        /// phpLogin's guiMode and prompt text; None changes no panels. It then opens or refreshes
        /// the modal and moves focus to the mode's input.
        /// </summary>
        public void SetMode(LoginPanelMode newMode) {
            currentMode = newMode;
            inputPass.text = "";
            switch (newMode) {
                case LoginPanelMode.Connecting:
                    panelInputLogin.SetActive(false);
                    panelInputPass.SetActive(false);
                    panelLogin.SetActive(false);
                    panelNewAccount.SetActive(false);
                    break;
                case LoginPanelMode.Login:
                    panelLogin.SetActive(true);
                    panelInputLogin.SetActive(true);
                    panelInputPass.SetActive(true);
                    panelNewAccount.SetActive(false);
                    phpLogin.s.guiMode = "login";
                    phpLogin.s.formText = "Please Login or Create an Account";
                    break;
                case LoginPanelMode.NewAccount:
                    panelLogin.SetActive(false);
                    panelNewAccount.SetActive(true);
                    phpLogin.s.guiMode = "newAccount";
                    phpLogin.s.formText = "Enter a new Login and Password.";
                    break;
                case LoginPanelMode.None:
                    break;
            }

            OpenLoginModal();
            loginModalScope?.MoveFocus(FocusTargetForCurrentMode());
        }

        /// <summary>
        /// Login mode focuses the login field and NewAccount the nickname field. Any other mode, or
        /// an unassigned field, falls back to the panel itself.
        /// </summary>
        GameObject FocusTargetForCurrentMode() {
            if (currentMode == LoginPanelMode.Login && inputLogin) {
                return inputLogin.gameObject;
            }
            if (currentMode == LoginPanelMode.NewAccount && inputNickname) {
                return inputNickname.gameObject;
            }
            return gameObject;
        }

        /// <summary>
        /// Does nothing while the panel is inactive in the hierarchy. An open scope is reused and
        /// only refocused, so repeated calls never stack scopes.
        /// </summary>
        void OpenLoginModal() {
            if (!gameObject.activeInHierarchy) {
                return;
            }
            if (loginModalScope != null && !loginModalScope.IsClosed) {
                loginModalScope.MoveFocus(FocusTargetForCurrentMode());
                return;
            }
            loginModalScope = UiModalScope.Open(
                gameObject,
                UiModalScope.FindUnderlyingCanvasGroups(gameObject),
                FocusTargetForCurrentMode());
        }

        /// <summary>
        /// The reference is dropped only once Close succeeds or the scope reports itself closed;
        /// otherwise it is kept.
        /// </summary>
        void CloseLoginModal() {
            if (loginModalScope == null) {
                return;
            }
            if (loginModalScope.Close() || loginModalScope.IsClosed) {
                loginModalScope = null;
            }
        }

        /// <summary>
        /// Return triggers the login button's handler in every mode, including new-account mode.
        /// </summary>
        void Update() {
            if (Input.GetKeyDown(KeyCode.Return)) {
                btnLogin.onClick.Invoke();
            }
        }
    }
}
