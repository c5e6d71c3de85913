/*
 * Runs the in-match pause menu. Update toggles it on Escape, backtick or F1, and every show or
 * hide goes through setVisible. setVisible switches the button and player-info panels, opens or
 * closes a modal scope, sets the cursor and, if pauseTime is set, freezes time. Start wires the
 * buttons, first cloning Continue into a Restart button when none is assigned. Most actions hide
 * the menu before calling into Game or GameManager. The backwards-steering preference is loaded
 * from PlayerPrefs in Awake and written back on each toggle.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Zalritor.UI.Modal;
using static mgExtensions;

namespace Zalritor
{
    [RequireComponent(typeof(GraphicsPanel))]
    public class PauseMenuPanel : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only while it still points at this instance.
        /// </summary>
        public static PauseMenuPanel s;

        public bool pauseTime;
        /// <summary>
        /// Captured once in Start when pauseTime is set. Hiding the menu always restores this
        /// value, so a timeScale set elsewhere while the menu is hidden is replaced on the next
        /// close.
        /// </summary>
        float origTimeScale = 1;

        [NonSerialized, Space(15)]
        public bool isVisible;

        public GameObject btnsPanel;

        [Space(15)]
        public Button btnContinue;
        public Button btnRestart;
        public Button btnGraphics;
        public Button btnSwitchTeam;
        public Button btnSelfDestruct;
        public Button btnSteeringInvert;
        public Button btnLobby;
        public Button btnReport;

        GraphicsPanel graphicsPanel;
        ReportPanel reportPanel;
        /// <summary>
        /// Held while the menu is shown; setVisible uses IsTop to refuse hiding while another modal
        /// sits above it.
        /// </summary>
        UiModalScope modalScope = null;

        [Header("Player Info Panel")]
        public GameObject playerInfoPanel;
        public Slider slider_XP;
        public Text tLevel, tNeed, tXP;

        /// <summary>
        /// Copied from the graphics button's active state in Awake; when false, Start adds no
        /// graphics listeners at all.
        /// </summary>
        [NonSerialized]
        public bool graphicsControlEnabled;

        void Awake()
        {
            s = this;

            graphicsPanel = GetComponent<GraphicsPanel>();
            reportPanel = GetComponent<ReportPanel>();
            graphicsControlEnabled = btnGraphics.gameObject.activeSelf;

            // PlayerPrefs returns 0 for a missing key, so the setting starts as not inverted until
            // the button is first pressed.
            GameData.s.settings.invertBackwardsSteering = (PlayerPrefs.GetInt("invertBackwardsSteering") > 0);
            updateSteeringPrefUI();
            print("invertBackwardsSteering : "+ GameData.s.settings.invertBackwardsSteering.ToString());
        }

        void Start()
        {
            if (pauseTime)
                origTimeScale = Time.timeScale;


            if (graphicsControlEnabled)
            {
                btnGraphics.onClick.AddListener(() =>
                {
                    showGraphicsPanel(true);
                });
                graphicsPanel.OnClose.AddListener(() =>
                {
                    showGraphicsPanel(false);
                });
            }

            if (btnReport)
                btnReport.onClick.AddListener(() =>
                {
                    showReportPanel(true);
                });

            reportPanel.OnClose.AddListener(() =>
            {
                showReportPanel(false);
            });

            btnContinue.onClick.AddListener(() =>
            {
                setVisible(false);
            });

            // Must run before the btnRestart check below so that a cloned button also receives the
            // restartMatch listener.
            EnsureRestartButton();

            if (btnRestart)
                btnRestart.onClick.AddListener(restartMatch);

            if (btnSwitchTeam)
                btnSwitchTeam.onClick.AddListener(() => switchTeam());

            if (btnSelfDestruct)
                btnSelfDestruct.onClick.AddListener(() =>
                {
                    selfDestroy();
                });

            if (btnSteeringInvert)
                btnSteeringInvert.onClick.AddListener(invertSteering);

            btnLobby.onClick.AddListener(() =>
            {
                quitMatch();
            });


            SetLobbyButtonLabel("Quit Match");
            // Team stats changes re-evaluate whether switching team is allowed.
            Game.s.OnTeamStatsChanged.AddListener(HandleTeamStatsChanged);
        }

        void HandleTeamStatsChanged()
        {
            // There is no client before a team is chosen, so the button is left as it is.
            if (!Game.s.hasClient)
                return;


            // Switching is only enabled when the other team is the weaker one; for example, a Blue
            // client gets an interactable button only if GetWeakerTeam returns Red. A disabled
            // button also gets a blank label.
            if (Game.isMultiplayer && btnSwitchTeam)
            {
                // (disable switch team btn if no weaker team exists right now)
                if (Game.s.client.teamNameEnum == TeamName.Blue)
                    btnSwitchTeam.interactable = GameManager.s.GetWeakerTeam(Game.s.client.teamNameEnum) == TeamName.Red;
                else
                    btnSwitchTeam.interactable = GameManager.s.GetWeakerTeam(Game.s.client.teamNameEnum) == TeamName.Blue;


                btnSwitchTeam.GetComponentInChildren<Text>(true).text = btnSwitchTeam.interactable ? "Switch Team" : "";
            }
        }



        void invertSteering()
        {
            bool invert = !GameData.s.settings.invertBackwardsSteering;
            GameData.s.settings.invertBackwardsSteering = invert;
            // Stored as 1 or 0 to match the greater-than-zero read in Awake.
            PlayerPrefs.SetInt("invertBackwardsSteering", invert?1:0);
            print("SET invertBackwardsSteering=" + PlayerPrefs.GetInt("invertBackwardsSteering").ToString());
            updateSteeringPrefUI();
        }

        void updateSteeringPrefUI()
        {
            if (btnSteeringInvert)
                btnSteeringInvert.GetComponentInChildren<Text>(true).text = "Steering " + (GameData.s.settings.invertBackwardsSteering ? "Inverted" : "Normal");
        }

        /// <summary>
        /// The graphics panel and the button list are shown one at a time, never together.
        /// </summary>
        void showGraphicsPanel(bool toggle)
        {
            btnsPanel.SetActive(!toggle);
            graphicsPanel.panel.SetActive(toggle);
        }

        void showReportPanel(bool toggle)
        {
            btnsPanel.SetActive(!toggle);
            reportPanel.panel.SetActive(toggle);

            // Closing the report panel hides the whole pause menu rather than returning to the
            // button list.
            if (toggle)
                reportPanel.showMainPanel();
            else
                setVisible(false);
        }

        /// <summary>
        /// Differs from gotoLobby only in passing true to LeaveRoom.
        /// </summary>
        void switchTeam()
        {
            setVisible(false);
            GameManager.s.LeaveRoom(true);
        }

        void selfDestroy()
        {
            setVisible(false);
            Game.s.client.selfDestroy();
        }

        void gotoLobby()
        {
            setVisible(false);
            GameManager.s.LeaveRoom(false);
        }

        void quitMatch()
        {
            gotoLobby();
        }

        /// <summary>
        /// Hides first, so the menu closes even when no restart happens. The restart then needs
        /// Battle state and, inside a multiplayer room, the master client; the same test decides
        /// the button's visibility in setVisible.
        /// </summary>
        void restartMatch()
        {
            setVisible(false);

            if (Game.s == null || GameManager.s == null)
                return;

            if (Game.s.gameState != GameState.Battle)
                return;

            if (Game.isMultiplayer && PhotonNetwork.inRoom && !PhotonNetwork.isMasterClient)
                return;

            Game.s.beginNextRound();
        }

        /// <summary>
        /// Clones Continue only when no Restart button is assigned and both Continue and the
        /// buttons panel exist. The clone takes Continue's parent and sits directly after it in
        /// sibling order.
        /// </summary>
        void EnsureRestartButton()
        {
            if (btnRestart != null || btnContinue == null || btnsPanel == null)
                return;

            btnRestart = Instantiate(btnContinue, btnContinue.transform.parent);
            btnRestart.name = "BtnRestart";
            btnRestart.transform.SetSiblingIndex(btnContinue.transform.GetSiblingIndex() + 1);
            SetButtonLabel(btnRestart, "Restart");
        }

        static void SetButtonLabel(Button button, string label)
        {
            if (button == null)
                return;

            var text = button.GetComponentInChildren<Text>(true);
            if (text)
                text.text = label;
        }

        void SetLobbyButtonLabel(string label)
        {
            SetButtonLabel(btnLobby, label);
        }

        public void OpenPauseMenu()
        {
            setVisible(true);
        }

        public void ReturnToLobby()
        {
            gotoLobby();
        }

        /// <summary>
        /// Hiding is ignored while the modal scope is not on top, so Escape cannot close the menu
        /// from under a nested modal. An existing scope is reused unless it is already closed, and
        /// Continue is passed as its third argument when present.
        /// </summary>
        void setVisible(bool _bool)
        {
            if (!_bool && modalScope != null && !modalScope.IsTop)
                return;

            isVisible = _bool;
            Game.s.pauseMenuVisible = isVisible;

            btnsPanel.SetActive(isVisible);
            playerInfoPanel.SetActive(isVisible);

            if (isVisible)
            {
                if (modalScope == null || modalScope.IsClosed)
                    modalScope = UiModalScope.Open(gameObject, UiModalScope.FindUnderlyingCanvasGroups(gameObject), btnContinue != null ? btnContinue.gameObject : null);
            }
            else if (modalScope != null && modalScope.Close())
            {
                modalScope = null;
            }


            // Resets the current entity's gun on opening.
            if (isVisible)
            {
                if (Game.s.hasClient)
                {
                    if (Game.s.client.curEntity.gun)
                        Game.s.client.curEntity.gun.reset();
                }


                updatePlayerInfoPanel();

                if (btnRestart)
                {
                    var canRestart = Game.s.gameState == GameState.Battle && (!Game.isMultiplayer || !PhotonNetwork.inRoom || PhotonNetwork.isMasterClient);
                    btnRestart.gameObject.SetActive(canRestart);
                    btnRestart.interactable = canRestart;
                }
            }
            else
            {
                // Closing hides both sub-panels, so the next open starts at the button list.
                graphicsPanel.panel.SetActive(false);
                reportPanel.panel.SetActive(false);
            }


            Game.s.setCursor(isVisible);

            // Time stops only while the menu is visible, and only if pauseTime is set.
            if (pauseTime)
                Time.timeScale = isVisible ? 0 : origTimeScale;
        }

        void OnDestroy()
        {
            if (modalScope != null && modalScope.Close())
                modalScope = null;
            if (s == this)
                s = null;
        }

        void updatePlayerInfoPanel()
        {
            #region get info

            // Uses the in-room client's XP when there is one, otherwise the logged-in profile
            // value.
            int xp = Game.s.hasClient ? Game.s.client.curXP : phpLogin.curXP;   // (no client yet: before the team choice, or no room)
            int xpLevel = Game.calcLevel(xp);

            int neededXP_forLevel = Game.calcXPNeededForLevel(xpLevel);
            int neededXP_forNextLevel = Game.calcXPNeededForLevel(xpLevel + 1);

            // Example: if the level's threshold is 100, the next is 250 and xp is 160, then need
            // is 90, inBetween is 60, range is 150 and the slider shows 0.4.
            int neededXP_forNextLevel_fromExact = Mathf.FloorToInt(neededXP_forNextLevel - xp);
            int inBetweenXP = xp - neededXP_forLevel;
            int rangeOfXP = neededXP_forNextLevel - neededXP_forLevel;

            #endregion

            #region set visuals
            // The "#,#" format renders zero as an empty string, hence the explicit "0" on the next
            // line.
            string lvlStr = xpLevel.ToString("#,#");
            if (xpLevel == 0) lvlStr = "0";
            tLevel.text = "Level: " + lvlStr;
            string curXPstr = "0";
            // Scaling by xpCoef affects only the displayed numbers; the level and the slider use
            // raw XP.
            if (xp > 0)
                curXPstr = Mathf.FloorToInt(xp * Game.xpCoef).Commas();
            tXP.text = "XP: " + curXPstr;
            tNeed.text = "Need: " + Mathf.FloorToInt(neededXP_forNextLevel_fromExact * Game.xpCoef).Commas();

            if (slider_XP)
            {
                slider_XP.gameObject.SetActive(true);
                slider_XP.value = inBetweenXP / (float)rangeOfXP;
            }

            #endregion
        }

        /// <summary>
        /// Each key press flips the visibility, though hiding can still be refused by the modal
        /// guard in setVisible.
        /// </summary>
        void Update()
        {
            // show menu when user presses backtick, tilde, esc, or F1
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown("`") || Input.GetKeyDown(KeyCode.F1))
                setVisible(!isVisible);
        }

    }
}
