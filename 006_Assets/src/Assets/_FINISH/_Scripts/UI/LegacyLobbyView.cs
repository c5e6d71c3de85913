/*
 * Drives the pre-match lobby screen. It wires the tab, fullscreen, quit and back buttons, fills a
 * resolution dropdown, and shows the player's nickname, level, rank and XP from the static
 * phpLogin state. Start picks one of two paths from phpLogin.logged: init blanks and hides the
 * player panels, while showLobby reveals them and opens the Chat tab. Every tab change goes
 * through setTab, which forwards the name to MainMenu.s and then restyles the tab buttons.
 * Nickname edits pass through PlayerNicknameService, which stores accepted names, and this view
 * only mirrors the result.
 */
using Zalritor.Net;
using Zalritor.Net.Nakama;
using Zalritor.UI;
using Zalritor.UI.Chat;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Zalritor {
    public class LegacyLobbyView : MonoBehaviour {
        /// <summary>
        /// Set in Awake, so it points to whichever instance woke last; SplashUI.s reads it through
        /// a cast.
        /// </summary>
        public static LegacyLobbyView Current { get; private set; }
        public GameObject canvasSingleplayer;
        public GameObject panel_PlayerInfo, panel_Tabs, countryFlagDisplay;
        public GameObject inputField_NewNickname;
        public Button bEditNickname;
        public Slider slider_XP;
        public GameObject panel_RoomListing, panel_leaders, panel_news, panel_createRoom;
        public GameObject roomBtnPrefab;
        public Transform roomBtnsParentTF;
        public GameObject leaderBtnPrefab;
        public Transform leaderBtnsParentTF;
        public Sprite btnActiveSprite, btnOffSprite;
        public Button bLobby, bFind, bLeaders, bNews, bSingleplayer, bMultiplayer, bFullscreen, bBack, bQuit, bRegisterIDNET, bLoginIDNET, bPlayAsGuest;
        public GameObject imgInstructions, loadingObj;
        public Text tProg, tNickname, tLevel, tXP, tNeed, tRank, tLobbyNicknames, tabTextColor, newNicknameField, tVersion, playersRoomsTxt, newsText;
        /// <summary>
        /// Text colour for unselected tab labels, taken from tabTextColor in Start or white when
        /// that is unassigned; setTab restores every tab label to it.
        /// </summary>
        Color origTxtColor;
        /// <summary>
        /// Last raw text read from the nickname field in newNicknameFieldOnChange.
        /// </summary>
        string assignNickname = "";
        public Text dbText;
        /// <summary>
        /// Formats a resolution as width x height for the dropdown labels, e.g. 1920 and 1080 give
        /// "1920x1080".
        /// </summary>
        string ResToString(Resolution res) {
            return res.width + "x" + res.height;
        }
        protected virtual void Awake() {
            Current = this;
        }
        protected virtual void Start() {
            
            // While Game.s.isInGarage is set, Start returns before any listener, dropdown option
            // or repeating check is set up.
            if (Game.s.isInGarage) {
                return;
            }
            g = Game.s;
            if (tabTextColor) {
                origTxtColor = tabTextColor.color;
            }
            else {
                origTxtColor = Color.white;
            }
            
            tVersion.text = "v" + Game.displayVersion;

            bBack.onClick.AddListener(() => {
                phpLogin.logout();
            });
            if (bQuit) {
                bQuit.onClick.AddListener(() => {
                    Application.Quit();
                });
            }

            bLobby.onClick.AddListener(() => { setTab("Lobby"); });
            bFind.onClick.AddListener(() => { setTab("Find"); });
            bLeaders.onClick.AddListener(() => { setTab("Leaders"); });
            if (bNews) {
                bNews.onClick.AddListener(() => { setTab("News"); });
            }
            if (bMultiplayer) {
                bMultiplayer.onClick.AddListener(() => { setTab("Singleplayer"); });
                bSingleplayer.onClick.AddListener(() => { setTab("Multiplayer"); });
            }
            // The fullscreen button only gets a listener when fullscreen is enabled and the window
            // is not already full screen, and it hides itself after applying the preferred
            // resolution. Otherwise it is hidden here, and slowUpdate may show it again later.
            if (Game.s.fullscreenBtnEnabled && !Screen.fullScreen) {
                bFullscreen.onClick.AddListener(() => {
                    g.applyPlayerPreferredScreenResolutionToFullScreen();
                    bFullscreen.gameObject.SetActive(false);
                });
            }
            else {
                bFullscreen.gameObject.SetActive(false);
            }

            if (g == null) {
                return;
            }
            // Each resolution becomes one option; assigning value inside the loop leaves the last
            // index selected until the stored preference below replaces it.
            for (int i = 0; i < g.screenResolutions.Length; i++) {
                ResolutionD.options.Add(new Dropdown.OptionData(ResToString(g.screenResolutions[i])));
                ResolutionD.value = i;
            }

            // Registered after the options are filled, so building the list writes no preference;
            // the assignment below does fire it when it changes the selection.
            ResolutionD.onValueChanged.AddListener((int index) => {
                updateResolutionPref();
            });

            // The stored preference is index plus one, so zero means nothing was stored; e.g. a
            // stored 3 selects option index 2.
            if (g.playerPreferredScreenResolutionIndexPlusOne > 0) {
                ResolutionD.value = g.playerPreferredScreenResolutionIndexPlusOne - 1;
            }
            else {
                Debug.LogError("OOPS! playerPreferredScreenResolutionIndexPlusOne is ZERO!");
            }

            // Passing true includes inactive children, so buttons on hidden panels also get the
            // hover cursor handler.
            Button[] btnCompArr = gameObject.GetComponentsInChildren<Button>(true);
            foreach (Button btn in btnCompArr) {
                btn.gameObject.AddComponent<PointerEventsController>();
            }

            inputField_NewNickname.GetComponent<InputField>().characterLimit = GameData.s.settings.nicknameMaxChars;
            if (phpLogin.logged == false) {
                init();
            }
            else {
                showLobby();
            }
            // slowUpdate runs at once and then every second for the life of this component.
            InvokeRepeating("slowUpdate", 0.0f, 1.0f);
            updateUI();
        }
        public Dropdown ResolutionD;
        Game g;
        /// <summary>
        /// Clamps the dropdown index into the resolution list, stores it plus one, and applies it
        /// right away only in full screen; windowed mode keeps its current size.
        /// </summary>
        void updateResolutionPref() {
            int newRes = Mathf.Clamp(ResolutionD.value, 0, g.screenResolutions.Length - 1);
            g.setPlayerPreferredScreenResolutionIndex(newRes + 1);
            if (Screen.fullScreen)
                g.applyPlayerPreferredScreenResolutionToFullScreen();
        }
        /// <summary>
        /// Appends a line to the on-screen debug text when one is assigned, and always prints it to
        /// the console as well.
        /// </summary>
        public void showdbTxt(string txt) {
            if (dbText) {
                dbText.text += "\n" + txt;
            }
            print(txt);
        }
        /// <summary>
        /// Brings the fullscreen button back once the window has left full screen.
        /// </summary>
        void slowUpdate() {
            if (Game.s.fullscreenBtnEnabled && !Screen.fullScreen) {
                bFullscreen.gameObject.SetActive(true);
            }
        }
        public void userPressedEsc() {
            Cursor.lockState = CursorLockMode.None;
            Game.s.setCursor(true);
        }

        /// <summary>
        /// Blanks the lobby for a player who is not logged in: every panel is hidden, the stat
        /// texts are cleared, and the nickname editor returns to its closed state with an empty
        /// field.
        /// </summary>
        public void init() {
            panel_PlayerInfo.SetActive(false);
            panel_Tabs.SetActive(false);
            panel_RoomListing.SetActive(false);
            panel_leaders.SetActive(false);
            panel_news.SetActive(false);
            panel_createRoom.SetActive(false);

            tNickname.text = "";
            tLevel.text = "";
            tRank.text = "";
            tXP.text = "";
            inputField_NewNickname.SetActive(false);
            bEditNickname.gameObject.SetActive(true);
            inputField_NewNickname.GetComponent<InputField>().text = "";
            if (phpLogin.logged == false) {
                tLobbyNicknames.text = "";
                if (bQuit) {
                    bQuit.gameObject.SetActive(true);
                }
            }
        }
        public void restoreCursor() {
            Game.s.setCursor(true);
        }
        /// <summary>
        /// Runs on each edit of the nickname field. A rejected name empties the field and puts back
        /// the stored phpLogin.formNickname. An accepted one writes the cleaned text back into the
        /// field and shows the adjusted name, which PlayerNicknameService has already saved.
        /// </summary>
        public void newNicknameFieldOnChange() {
            assignNickname = inputField_NewNickname.GetComponent<InputField>().text;
            NicknamePolicyResult nicknamePolicyResult = PlayerNicknameService.Apply(assignNickname);
            if (!nicknamePolicyResult.Accepted) {
                inputField_NewNickname.GetComponent<InputField>().text = "";
                tNickname.text = phpLogin.formNickname;
                return;
            }
            inputField_NewNickname.GetComponent<InputField>().text = nicknamePolicyResult.CleanedInput;
            tNickname.text = nicknamePolicyResult.AdjustedValue;
        }

        /// <summary>
        /// Only closes the editor; the name itself was already applied by newNicknameFieldOnChange.
        /// </summary>
        public void submitNickname() {
            inputField_NewNickname.SetActive(false);
            bEditNickname.gameObject.SetActive(true);
        }

        /// <summary>
        /// Same policy path as newNicknameFieldOnChange, but for a value supplied from outside. A
        /// rejected value leaves the field untouched, and the field may be unassigned.
        /// </summary>
        public void ApplyNicknameValue(string raw) {
            NicknamePolicyResult nicknamePolicyResult = PlayerNicknameService.Apply(raw);
            if (!nicknamePolicyResult.Accepted) {
                tNickname.text = phpLogin.formNickname;
                return;
            }
            if (inputField_NewNickname != null) {
                inputField_NewNickname.GetComponent<InputField>().text = nicknamePolicyResult.CleanedInput;
            }
            tNickname.text = nicknamePolicyResult.AdjustedValue;
        }

        /// <summary>
        /// When logged in, the player panels appear, and a guest name is allocated if the nickname
        /// is still unassigned; otherwise all panels are hidden. In both cases the lobby button
        /// gets UI focus and the Chat tab opens, which highlights bLobby because setTab has no case
        /// for Chat.
        /// </summary>
        public void showLobby() {
            if (phpLogin.logged) {
                panel_PlayerInfo.SetActive(true);
                panel_Tabs.SetActive(true);
                if (countryFlagDisplay) {
                    countryFlagDisplay.SetActive(true);
                }
                if (GuestNickname.IsUnassigned(phpLogin.formNickname)) {
                    phpLogin.formNickname = GuestNickname.Allocate();
                }
            }
            else {
                panel_PlayerInfo.SetActive(false);
                panel_Tabs.SetActive(false);
                panel_RoomListing.SetActive(false);
                panel_leaders.SetActive(false);
                panel_news.SetActive(false);
                countryFlagDisplay.SetActive(false);
            }
            (FindObjectOfType(typeof(EventSystem)) as EventSystem).SetSelectedGameObject(bLobby.gameObject);
            setTab("Chat");
        }
        public void openURL(string url) {
            Application.OpenURL(url);
        }
        /// <summary>
        /// All tab buttons first get the off sprite, MainMenu.s switches the content, and then the
        /// matching button gets the active sprite and a white label. "Lobby", "Chat", "PlayAsGuest"
        /// and any unknown name fall back to bLobby, and "PlayAsGuest" also starts guest play.
        /// </summary>
        void setTab(string tabName) {
            if (btnOffSprite) {
                bLobby.GetComponent<Image>().sprite = btnOffSprite;
                bFind.GetComponent<Image>().sprite = btnOffSprite;
                bLeaders.GetComponent<Image>().sprite = btnOffSprite;
                if (bNews) {
                    bNews.GetComponent<Image>().sprite = btnOffSprite;
                }
            }
            MainMenu.s.setTab(tabName);
            Button whichBtn = bLobby;
            switch (tabName) {
                case "Find":
                    whichBtn = bFind;
                    break;
                case "Leaders":
                    whichBtn = bLeaders;
                    break;
                case "News":
                    whichBtn = bNews;
                    break;
                case "Singleplayer":
                    whichBtn = bSingleplayer;
                    bSingleplayer.gameObject.SetActive(true);
                    bMultiplayer.gameObject.SetActive(false);
                    canvasSingleplayer.SetActive(true);
                    break;
                case "Multiplayer":
                    whichBtn = bMultiplayer;
                    bSingleplayer.gameObject.SetActive(false);
                    bMultiplayer.gameObject.SetActive(true);
                    canvasSingleplayer.SetActive(false);
                    break;
                case "PlayAsGuest":
                    phpLogin.s.playAsGuest();
                    break;
            }
            if (btnActiveSprite) {
                whichBtn.GetComponent<Image>().sprite = btnActiveSprite;
            }
            // Every Text under panel_Tabs goes back to origTxtColor before the chosen label turns
            // white, so labels there lose any earlier highlight.
            Text[] txtCompArr = panel_Tabs.transform.GetComponentsInChildren<Text>();
            foreach (Text txt in txtCompArr) {
                txt.color = origTxtColor;
            }
            // Expects the chosen button to have a child object named "Text".
            whichBtn.transform.Find("Text").GetComponent<Text>().color = new Color(1.0f, 1.0f, 1.0f);
            MainMenu.s.updateGUI();
        }
        public void createRoom(int mapIndex) {
            MainMenu.s.createRoom(mapIndex);
        }
        /// <summary>
        /// Refreshes the player info panel from phpLogin. When a quit button exists and nobody is
        /// logged in, it only shows that button and returns, leaving the stats as they were.
        /// </summary>
        public void updateUI() {
            if (bQuit) {
                if (!phpLogin.logged) {
                    bQuit.gameObject.SetActive(true);
                    return;
                }
                else {
                    bQuit.gameObject.SetActive(false);
                }
            }
            panel_PlayerInfo.SetActive(true);
            tNickname.text = phpLogin.formNickname;
            // The "#,#" format renders zero as an empty string, hence the explicit "0"; 1234 gives
            // "1,234".
            string lv = phpLogin.curLevel.ToString("#,#");
            if (phpLogin.curLevel == 0) {
                lv = "0";
            }
            tLevel.text = "Level: " + lv;
            tRank.text = "Rank: " + phpLogin.curRank.Commas();
            // The XP shown is raw XP scaled by Game.xpCoef and floored; zero or less shows "0".
            int stat_xp = Mathf.FloorToInt(phpLogin.xp);
            string stat_display_xp = "0";
            if (stat_xp > 0) {
                stat_display_xp = Mathf.FloorToInt(stat_xp * Game.xpCoef).Commas();
            }
            tXP.text = "XP: " + stat_display_xp;
            // Need is the XP still missing for the next level, scaled the same way.
            int stat_xpNeeded = Mathf.FloorToInt(phpLogin.xpNeeded - phpLogin.xp);
            tNeed.text = "Need: " + Mathf.FloorToInt(stat_xpNeeded * Game.xpCoef).Commas();
            // The slider shows progress within the current level: with a level base of 1000,
            // xpNeeded 1500 and xp 1200, it is 200 / 500 = 0.4.
            int levelXPBase = Game.calcXPNeededForLevel(phpLogin.curLevel);
            int xpIntoLevel = phpLogin.xp - levelXPBase;
            int xpRange = phpLogin.xpNeeded - levelXPBase;
            if (slider_XP) {
                slider_XP.gameObject.SetActive(true);
                slider_XP.value = (float)xpIntoLevel / (float)xpRange;
            }
        }
    }
}
