/*
 * Drives the in-game HUD canvas and exposes itself through the static s for other scripts. Awake
 * finds or builds a controls overlay and keeps it hidden. init then decides from onboarding state
 * whether to show it, shows the version, sets which score texts are visible, wires the fullscreen
 * button and starts slowUpdate once a second. updateStats copies the team goals, kills or flags
 * from Game into the texts and pushes them through GameUIBridge. The team choice runs from
 * showChooseTeam to chooseTeam: the first stores a callback and a timestamp and opens a modal
 * scope, and the second closes the scope and hands the team name to the stored callback.
 */
using Zalritor.Core.Keys;
using Zalritor.UI;
using Zalritor.UI.Modal;
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor
{
    public class CanvasGame : MonoBehaviour
    {
        /// <summary>
        /// Signature of the callback that chooseTeam hands the picked team name to.
        /// </summary>
        public delegate void onChooseTeam(string teamName);

        /// <summary>
        /// Filled from this same GameObject in Awake, not from the inspector.
        /// </summary>
        [HideInInspector] public PlayerInfoSidebarPanel infotags;
        public GameObject healthBar;
        public RectTransform healthRect;
        [Space(10)] public GameObject panelBlackCover;
        public GameObject centeredReticle;
        public GameObject carDash;
        public GameObject panelMoreGames;
        public GameObject panelTeamInfo;
        /// <summary>
        /// The controls overlay, either found among the children or built by
        /// EnsureInstructionsPanel; init alone decides whether it shows.
        /// </summary>
        GameObject panelInst;

        public Button bFullscreen;

        [Space(10)] public GameObject flagIconBluePrefab;
        public GameObject flagIconRedPrefab;

        [Space(10)] public Text ammoTxt;
        public Text txtFlagsRed;
        public Text txtFlagsBlue;
        public Text txtKillsRed;
        public Text txtKillsBlue;
        public Text txtGoalsRed;
        public Text txtGoalsBlue;

        [Space(10)] public Text txtClock;
        public Text txtAltitude;
        public Text tVersion;
        public Text tFPS;
        public Text tInfoCenter;
        public Text tXPmsg;

        [Space(10)] public GameObject dbPanel;
        public Text dbLogTxt;

        public Text pingTxt;

        public GameObject chooseTeamPanel;
        /// <summary>
        /// Set by showChooseTeam and called by chooseTeam once a pick is accepted.
        /// </summary>
        onChooseTeam onChooseTeamCallback;
        /// <summary>
        /// Scope of the open team-choice modal; null while no modal is held.
        /// </summary>
        UiModalScope chooseTeamModalScope;

        Game g;
        /// <summary>
        /// Assigned in both Awake and init, so the instance that ran either most recently is the
        /// current one.
        /// </summary>
        public static CanvasGame s;
        /// <summary>
        /// Time.unscaledTime when the team panel opened; -1 means the stray-submit guard is off.
        /// </summary>
        float chooseTeamShownAt = -1f;

        /// <summary>
        /// Flag counts belong only to Capture the Flag.
        /// </summary>
        public static bool ShouldShowCtfTeamStats(ArenaMode arenaMode)
        {
            return arenaMode == ArenaMode.CaptureTheFlag;
        }

        public static bool ShouldShowTeamKills(bool isSoccar)
        {
            return !isSoccar;
        }

        /// <summary>
        /// Both conditions must hold, so a soccar match in CaptureTheFlag mode still hides the flag
        /// counts.
        /// </summary>
        public static bool ShouldShowTeamFlags(bool isSoccar, ArenaMode arenaMode)
        {
            return !isSoccar && ShouldShowCtfTeamStats(arenaMode);
        }

        void Awake()
        {
            s = this;
            g = Game.s;

            // find or create the instructions panel defensively so scenes that
            // were saved before the panel was added still get a controls overlay.
            InstructionsPanel serializedPanel = gameObject.GetComponentInChildren<InstructionsPanel>(true);
            // The search includes inactive children, so a panel saved as disabled is still found
            // before a new one is built.
            if (serializedPanel) panelInst = serializedPanel.gameObject;
            if (!panelInst) panelInst = EnsureInstructionsPanel();
            // Hidden here in every case; init shows it only when OnboardingState asks for it.
            if (panelInst) panelInst.SetActive(false);

            infotags = GetComponent<PlayerInfoSidebarPanel>();

            // hide immediately if fullscreen btn not to show
            if (!g.fullscreenBtnEnabled) bFullscreen.gameObject.SetActive(false);
        }

        /// <summary>
        /// instantiate a minimal controls overlay when the serialized one is missing
        /// so levels without prefab wiring still get onboarding coverage.
        /// </summary>
        GameObject EnsureInstructionsPanel()
        {
            // build the panel root with the InstructionsPanel component already attached.
            GameObject root = new GameObject("Panel_Instructions",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(InstructionsPanel));
            // With worldPositionStays false the RectTransform values below apply directly in the
            // canvas's local space.
            root.transform.SetParent(transform, false);

            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            // A 520 by 180 box, anchored and pivoted at the canvas center and lifted 40 units
            // above it.
            rootRect.sizeDelta = new Vector2(520f, 180f);
            rootRect.anchoredPosition = new Vector2(0f, 40f);

            Image rootImage = root.GetComponent<Image>();
            rootImage.color = new Color(0.05f, 0.05f, 0.10f, 0.82f);
            // The backing image does not take pointer raycasts, so it does not catch clicks meant
            // for what lies under it.
            rootImage.raycastTarget = false;

            // build a child text node so the overlay shows controls at a glance.
            GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(root.transform, false);

            RectTransform textRect = textGo.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // Insets the text 16 units left and right and 12 top and bottom, so in the 520x180
            // panel the text gets a 488x156 area.
            textRect.offsetMin = new Vector2(16f, 12f);
            textRect.offsetMax = new Vector2(-16f, -12f);

            Text txt = textGo.GetComponent<Text>();
            // Built at runtime with no font asset assigned, so the font comes from Unity's
            // built-in resources.
            txt.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            txt.fontSize = 18;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = Color.white;
            // Needed for the <b> tag in the text to render as bold.
            txt.supportRichText = true;
            txt.text = "<b>CONTROLS</b>\nWASD — drive   |   Mouse — aim\nLeft click — shoot   |   Esc — pause\n\nPress any movement key or click to dismiss";

            return root;
        }

        /// <summary>
        /// show/hide various canvas elements based on players progression.
        /// </summary>
        public void init(GameManager gameManager = null)
        {
            // s and g are set again here, so init also works on an instance whose Awake ran before
            // Game.s existed.
            s = this;
            g = Game.s;

            if (panelInst && OnboardingState.ShouldShowControlsOverlay) panelInst.SetActive(true);

            // show the running version of the client.
            if (tVersion)
                tVersion.text = "v" + Game.displayVersion;

            // The clock starts out blank until something writes to it.
            txtClock.text = "";

            // Visibility is settled before any values arrive, so texts for the wrong mode never
            // show.
            ApplyScoreboardVisibility();
            ApplyHudDiagnosticsVisibility();

            // if the fullscreen button is supposed to be there and we are not fullscreen
            // show the web version of the menu.
            // hide the fullscreen button if we're in the app or already in fullscreen mode.
            if (g.fullscreenBtnEnabled && !Screen.fullScreen)
            {
                // The listener is only added when the button can be used; in every other case the
                // button is hidden instead.
                bFullscreen.onClick.AddListener(() => setFullScreen());
            }
            else
            {
                bFullscreen.gameObject.SetActive(false);
            }

            // more live updates on the state of the screen
            InvokeRepeating("slowUpdate", 0f, 1f);

            // Makes sure a bridge exists so that updateStats has somewhere to publish.
            GameUIBridge.EnsureInScene();
        }

        public void showChooseTeam(onChooseTeam onChooseTeamCallback)
        {
            chooseTeamPanel.SetActive(true);
            this.onChooseTeamCallback = onChooseTeamCallback;
            // Unscaled time, so the guard still works while timeScale is 0.
            chooseTeamShownAt = Time.unscaledTime;
            OpenChooseTeamModal();
        }

        public void chooseTeam(string teamName)
        {
            // guard against the triggering Return key release registering a
            // stray submit / pointer-click on the freshly opened panel button.
            if (chooseTeamShownAt >= 0f && Time.unscaledTime - chooseTeamShownAt < 0.25f)
            {
                // Example: panel shown at 10.0 s; a call at 10.1 s (0.1 < 0.25) is dropped and one
                // at 10.3 s is accepted.
                print("chooseTeam ignored (panel just opened, stray submit guard): " + teamName);
                return;
            }

            print("chooseTeam: " + teamName);
            // Turns the guard off until the panel is shown again.
            chooseTeamShownAt = -1f;
            CloseChooseTeamModal();
            chooseTeamPanel.SetActive(false);
            // Runs only after the modal has closed and the panel is hidden.
            onChooseTeamCallback(teamName);
        }

        private void OpenChooseTeamModal()
        {
            // A scope that is still open only gets focus back, so a second scope is never stacked
            // on it.
            if (chooseTeamModalScope != null && !chooseTeamModalScope.IsClosed)
            {
                chooseTeamModalScope.MaintainFocus();
                return;
            }

            // The first Button found, inactive ones included, gets the initial selection; with
            // none, the selection is null.
            Button firstButton = chooseTeamPanel.GetComponentInChildren<Button>(true);
            chooseTeamModalScope = UiModalScope.Open(
                chooseTeamPanel,
                UiModalScope.FindUnderlyingCanvasGroups(chooseTeamPanel),
                firstButton ? firstButton.gameObject : null,
                true
            );
        }

        private void OnDestroy()
        {
            // Releases any modal scope still held when the canvas goes away.
            CloseChooseTeamModal();
        }

        private void CloseChooseTeamModal()
        {
            if (chooseTeamModalScope == null)
                return;

            // The scope is cleared when Close reports success or the scope is already closed;
            // otherwise it is kept so a later call can close it.
            if (chooseTeamModalScope.Close() || chooseTeamModalScope.IsClosed)
                chooseTeamModalScope = null;
        }

        void slowUpdate()
        {
            // Shows the button again each second while windowed, so it comes back after the player
            // leaves fullscreen.
            if (g.fullscreenBtnEnabled && !Screen.fullScreen) // add a fullscreen button if we're not in the app
                bFullscreen.gameObject.SetActive(true);
            ApplyHudDiagnosticsVisibility();
        }

        void ApplyHudDiagnosticsVisibility()
        {
            bool showDiagnostics = OnboardingState.ShouldShowHudDiagnostics;
            // With diagnostics off, both texts are hidden and their values are left as they were.
            if (tFPS) tFPS.gameObject.SetActive(showDiagnostics);
            if (pingTxt) pingTxt.gameObject.SetActive(showDiagnostics);

            if (showDiagnostics && Framerate.s != null && tFPS)
                tFPS.text = Mathf.RoundToInt(Framerate.s.fpsAvg) + "";

            // Ping is shown only while in a Photon room.
            if (showDiagnostics && PhotonNetwork.room != null && pingTxt)
                pingTxt.text = PhotonNetwork.GetPing() + "";
        }

        public void setFullScreen()
        {
            g.applyPlayerPreferredScreenResolutionToFullScreen();
            // Hidden at once; slowUpdate shows it again if the screen is still not fullscreen a
            // second later.
            bFullscreen.gameObject.SetActive(false);
        }

        //esc toggle
        public void userPressedEsc()
        {
            // Frees the cursor before Game restores its visible state.
            Cursor.lockState = CursorLockMode.None;
            g.setCursor(true);
        }


        public void showPanelTeamInfo(bool _bool)
        {
            panelTeamInfo.SetActive(_bool);
        }

        public void showHealthBar(bool b)
        {
            healthBar.SetActive(b);
        }

        /// <summary>
        /// poll the game logic state and update the scoreboard UI
        /// </summary>
        public virtual void updateStats()
        {
            // Visibility is applied again on each update, so a mode change takes effect without
            // calling init again.
            ApplyScoreboardVisibility();

            // A soccar game writes only goals; any other game writes kills, plus flags only in
            // CaptureTheFlag.
            if (GameData.s.settings.isSoccarGame)
            {
                txtGoalsRed.text = g.teamRedGoals + "";
                txtGoalsBlue.text = g.teamBlueGoals + "";
            }
            else
            {
                txtKillsRed.text = g.teamRedKills + "";
                txtKillsBlue.text = g.teamBlueKills + "";

                if (ShouldShowCtfTeamStats(Game.arenaMode))
                {
                    txtFlagsRed.text = g.teamRedFlags + "";
                    txtFlagsBlue.text = g.teamBlueFlags + "";
                }
            }

            // Publishing is skipped when no bridge instance exists.
            if (GameUIBridge.s)
                GameUIBridge.s.PublishNow();
        }

        void ApplyScoreboardVisibility()
        {
            // Checked for null, so missing game data counts as a non-soccar game.
            bool isSoccar = GameData.s != null
                && GameData.s.settings != null
                && GameData.s.settings.isSoccarGame;
            bool showKills = ShouldShowTeamKills(isSoccar);
            bool showFlags = ShouldShowTeamFlags(isSoccar, Game.arenaMode);

            // Soccar shows goals only, CTF shows kills and flags, and any other mode shows kills
            // only.
            SetScoreTextActive(txtKillsRed, showKills);
            SetScoreTextActive(txtKillsBlue, showKills);
            SetScoreTextActive(txtFlagsRed, showFlags);
            SetScoreTextActive(txtFlagsBlue, showFlags);
            SetScoreTextActive(txtGoalsRed, isSoccar);
            SetScoreTextActive(txtGoalsBlue, isSoccar);
        }

        static void SetScoreTextActive(Text text, bool active)
        {
            // Unassigned texts are skipped, so a scene can leave any of the six out.
            if (text)
                text.gameObject.SetActive(active);
        }

        public void UpdateAltitude(float altitude)
        {
            // round altitude to integer and format with commas
            if (txtAltitude)
                txtAltitude.text = mgExtensions.Commas(Mathf.RoundToInt(altitude));
        }
    }
}
