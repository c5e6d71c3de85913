using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Zalritor.Core;
using Zalritor.Core.Keys;

namespace Zalritor
{
    /// <summary>
    /// The match core, one per scene (placed first, so the scene's scripts find <see cref="s"/> in their
    /// Awake): the local client and the other players, the round state machine and clock, the team
    /// scores (kept in the room properties by the master client), XP saving, the world's data
    /// (water, planet, race paths, camera) and the HUD messages.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class Game : MonoBehaviour
    {
        public static Game s;

        #region static: build, account, match options

        public static string displayVersion = "1.0.2";
        public static string gameVersion = displayVersion;
        public static bool isWebBuild => Application.platform == RuntimePlatform.WebGLPlayer;
        /// <summary>Build index of the last scene before the maps (Preload, Lobby, Garage).</summary>
        public static int offsetLevelNum = 2;

        public static bool isSinglePlayer;
        public static bool netOff;
        /// <summary>A map scene played on its own with the test player placed in it (no lobby, no room).</summary>
        public static bool inEditorTestMapMode;
        public static bool isMultiplayer => !isSinglePlayer && !netOff;
        public static PlayMode playMode = PlayMode.Arena;
        public static ArenaMode arenaMode = ArenaMode.CaptureTheFlag;

        public static string login = "";
        public static int curRank;
        public static int curPlayerLevel;
        /// <summary>The chosen vehicle: 1-based index into settings.carPrefabs, 0 = none chosen.</summary>
        public static int chosenCarNum;

        // race phases (NetCar/GameManagerRace): free roam, the race, then kill-all
        public const int kPhaseFreeRoam = 0, kPhaseKillAll = 2;
        public static int chosenPhase = 1;
        public static int rankCount;
        public static int curMapLevelNum => GameData.s != null ? Array.IndexOf(GameData.s.settings.maps, GameData.s.curMapInfo) + 1 : 0;
        public static int totalRacers => s != null ? s.getAllPlayers().Count : 0;

        // upgrades: indices into the per-car upgrade list (phpLogin.getUpgradesList)
        public const int kSpeed = 0, kGunDamage = 1, kGunRecharge = 2, kShield = 3, kShieldRecharge = 4, kTurbo = 5, kTurboRecharge = 6;
        public const int totalUpgrades = 7;
        public static bool upgradesEnabled => GameData.s != null && GameData.s.settings.hasGarage;

        /// <summary>XP is shown multiplied by this.</summary>
        public static float xpCoef = 1;
        public static float xpEarnedForKillingFlagHolderCoef = 2;

        public static event Action<GameState> OnGameStateChanged;

        public static int calcLevel(int xp)
        {
            if (xp <= 0 || GameData.s == null || GameData.s.settings.calcLevelDivider <= 0) return 0;
            return Mathf.FloorToInt(Mathf.Sqrt(xp) / GameData.s.settings.calcLevelDivider);
        }

        public static int calcXPNeededForLevel(int level)
        {
            float root = level * (GameData.s != null ? GameData.s.settings.calcLevelDivider : 0);
            return Mathf.CeilToInt(root * root);
        }

        public static int calcXPNeededForNextLevel()
        {
            return calcXPNeededForLevel(calcLevel(phpLogin.xp) + 1);
        }

        /// <summary>Bucks to raise an upgrade from this level to the next.</summary>
        public static int costForUpgrade(int level)
        {
            return (level + 1) * GameData.s.settings.bucksPerLevel;
        }

        /// <summary>m:ss, or the whole seconds left when showMinutes is false.</summary>
        public static string getClockTxt(float secs, bool showMinutes = true)
        {
            int whole = Mathf.Max(0, Mathf.CeilToInt(secs));
            return showMinutes ? (whole / 60) + ":" + (whole % 60).ToString("00") : whole.ToString();
        }

        public static Vector3 getRndVector(float mag)
        {
            return new Vector3(UnityEngine.Random.Range(-mag, mag), UnityEngine.Random.Range(-mag, mag), UnityEngine.Random.Range(-mag, mag));
        }

        /// <summary>A detached copy of the transform (a new GameObject at the same pose).</summary>
        public static Transform dupTrans(Transform tf)
        {
            return tf.Copy();
        }

        public static void setCursorHover(bool hovering)
        {
            Cursor.SetCursor(hovering && s != null ? s.cursorHoverTexture : null, Vector2.zero, CursorMode.Auto);
        }

        #endregion

        #region players

        Player _client;
        public List<Player> otherPlayers = new List<Player>();
        /// <summary>The player placed in a map scene to test it offline (see startTestPlayer).</summary>
        public Player editorTestPlayerObj;

        public Player client { get { return _client; } set { _client = value; } }
        public bool hasClient => _client != null;

        public GameManager gameManager => GameManager.s != null ? GameManager.s : GameManagerRace.s;

        public void addOtherPlayer(Player player)
        {
            if (player != null && player != _client && !otherPlayers.Contains(player)) otherPlayers.Add(player);
        }

        public void removeOtherPlayer(Player player)
        {
            otherPlayers.Remove(player);
        }

        /// <summary>The client first, then the other players (humans and bots) still in the scene.</summary>
        public List<Player> getAllPlayers()
        {
            otherPlayers.RemoveAll(p => p == null);
            var all = new List<Player>();
            if (hasClient) all.Add(_client);
            all.AddRange(otherPlayers);
            return all;
        }

        /// <summary>Makes the scene's test player the local client of an offline match on this map.</summary>
        public void startTestPlayer()
        {
            isSinglePlayer = true;
            inEditorTestMapMode = true;
            Player p = editorTestPlayerObj;
            if (string.IsNullOrEmpty(p.nickname)) p.nickname = phpLogin.formNickname.Length > 0 ? phpLogin.formNickname : "Tester";
            p.init(true, 1, 1, p.teamName, chosenCarNum, false);
        }

        public Player[] getOtherHumanPlayers()
        {
            return getAllPlayers().Where(p => p != _client && !p.isBot).ToArray();
        }

        public Player getPlayerWithActorID(int actorID)
        {
            return getAllPlayers().FirstOrDefault(p => p.actorID == actorID && !p.isBot);
        }

        public Player getPlayerWithPhotonID(int photonID)
        {
            return getAllPlayers().FirstOrDefault(p => p.photonID == photonID);
        }

        /// <summary>The players of the other team than the given player's.</summary>
        public Player[] getTeamEnemies(Player player)
        {
            return getAllPlayers().Where(p => p != player && !string.IsNullOrEmpty(p.teamName) && p.teamName != player.teamName).ToArray();
        }

        /// <summary>The entity carrying the flag of the given team, if any.</summary>
        public PlayerEntity getTeamFlagger(string teamName)
        {
            Flag flag = FlagManager.s != null ? FlagManager.s.getFlagNamed(teamName) : null;
            return flag != null ? flag.ownerPentity : null;
        }

        #endregion

        #region round state

        public GameState gameState = GameState.None;
        public bool gameActive;
        public bool paused;

        public double curTimeLeft;
        public double prevTimeLeft;
        public double beganTimeLeft;
        public double elapsedTime;
        public float startTime;
        public double startTimeRaceCountdown;
        public int countdownToNextRound;

        public int teamRedKills, teamBlueKills, teamRedFlags, teamBlueFlags, teamRedGoals, teamBlueGoals;
        public string winningTeam = "";
        public Base winningBase;
        public bool flagCapturesDropBothFlags;
        public float flagCapturedSecs = 3;
        public UnityEvent OnTeamStatsChanged = new UnityEvent();

        bool roundEnded;

        /// <summary>Starts the round (called each time the clock starts); nothing when it runs already.</summary>
        public void startFirstRound()
        {
            if (gameState == GameState.Battle) return;
            roundEnded = false;
            startGameState(GameState.Battle);
        }

        /// <summary>Enters a state at once; a Results state then shows the results and, after them,
        /// begins the next round.</summary>
        public IEnumerator setGameState(GameState newGameState)
        {
            startGameState(newGameState);
            if (newGameState != GameState.Results || gameManager == null) yield break;
            yield return null;   // the caller stages the results rows first (GameManager.startClient, endRound)
            yield return gameManager.showResults(resultsMsg());
        }

        public void startGameState(GameState newGameState)
        {
            gameState = newGameState;
            gameActive = newGameState == GameState.Battle || newGameState == GameState.Racing || newGameState == GameState.FlagCaptured
                || newGameState == GameState.GoalWon;
            if (hasClient && _client.netPlayer != null && isMultiplayer && PhotonNetwork.room != null)
                _client.netPlayer.updateGameStateRoomProp(newGameState);
            OnGameStateChanged?.Invoke(newGameState);
        }

        /// <summary>The clock ran out: decide the winner, rank the players and show the results.</summary>
        public void endRound()
        {
            if (roundEnded) return;
            roundEnded = true;
            winningTeam = leadingTeam();
            winningBase = winningTeam == "red" ? Base.red : winningTeam == "blue" ? Base.blue : null;
            if (gameManager != null) gameManager.sortThePlayerList();
            StartCoroutine(setGameState(GameState.Results));
        }

        /// <summary>After the results: save the round's XP, zero the scores and counters, send everybody
        /// back to their base and restart the clock.</summary>
        public void beginNextRound()
        {
            saveClientXP();
            resetMatchScores();
            if (gameManager != null)
            {
                gameManager.resetAllPlayerBattleProps();
                gameManager.ResetRoundResultRoster();
            }
            winningTeam = "";
            winningBase = null;
            if (FlagManager.s != null && FlagManager.s.flagRed != null && FlagManager.s.flagBlue != null)
                FlagManager.s.dropAllFlags("next round");
            foreach (Player player in getAllPlayers())
                if ((player.isClient || player.isBot) && player.curEntity != null) player.curEntity.beginNextRound();

            beganTimeLeft = curTimeLeft = Application.isEditor ? GameData.s.settings.editorTimePerRound : GameData.s.settings.totalTimePerRound;
            elapsedTime = 0;
            startTime = Time.time;
            if (isMultiplayer && PhotonNetwork.isMasterClient && PhotonNetwork.room != null)
            {
                PhotonNetwork.room.CustomProperties["curTimeLeft"] = curTimeLeft;
                PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.CustomProperties);
            }
            roundEnded = false;
            startGameState(GameState.Battle);
            if (gameManager != null && hasClient && !isSinglePlayer) gameManager.StartCoroutine("startCountdown");
        }

        /// <summary>A team captured the flag: count it, send the flags home, fireworks at the scoring
        /// team's base, a short pause, then the battle goes on.</summary>
        public void flagCaptured(PlayerEntity capturer)
        {
            if (capturer == null || capturer.player == null) return;
            capturer.player.flagsWon++;
            winningBase = capturer.player.teamNameEnum == TeamName.Blue ? Base.blue : Base.red;
            if (capturer.flagAttached != null) capturer.flagAttached.drop("Captured by " + capturer.player.nickname);
            if (flagCapturesDropBothFlags && FlagManager.s != null && FlagManager.s.flagRed != null && FlagManager.s.flagBlue != null)
                FlagManager.s.dropAllFlags("flag captured");
            Transform fireworks = winningBase != null ? winningBase.transform.Find("Fireworks") : null;
            if (fireworks != null) fireworks.gameObject.SetActive(true);
            StartCoroutine(flagCapturedPause());
        }

        IEnumerator flagCapturedPause()
        {
            startGameState(GameState.FlagCaptured);
            yield return new WaitForSeconds(flagCapturedSecs);
            if (gameState == GameState.FlagCaptured) startGameState(GameState.Battle);
        }

        string leadingTeam()
        {
            int red, blue;
            if (GameData.s.settings.isSoccarGame) { red = teamRedGoals; blue = teamBlueGoals; }
            else if (teamRedFlags != teamBlueFlags) { red = teamRedFlags; blue = teamBlueFlags; }
            else { red = teamRedKills; blue = teamBlueKills; }
            return red > blue ? "red" : blue > red ? "blue" : "";
        }

        string resultsMsg()
        {
            return winningTeam == "red" ? "Red Team Wins!" : winningTeam == "blue" ? "Blue Team Wins!" : "It's a Draw!";
        }

        #endregion

        #region team scores

        public void addTeamKill(TeamName team)
        {
            if (team == TeamName.Red) teamRedKills++;
            else teamBlueKills++;
            updateTeamStats();
        }

        public void addTeamGoal(TeamName team, Player scorer = null)
        {
            if (team == TeamName.Red) teamRedGoals++;
            else teamBlueGoals++;
            if (scorer != null) inform("GOAL! " + scorer.nickname + " scored for " + team + "!", 3);
            updateTeamStats();
        }

        /// <summary>Refreshes the HUD and, on the master client, the room's score properties (which
        /// late joiners and the lobby read).</summary>
        public void updateTeamStats()
        {
            if (CanvasGame.s != null) CanvasGame.s.updateStats();
            if (isMultiplayer && PhotonNetwork.isMasterClient && PhotonNetwork.room != null)
            {
                var props = PhotonNetwork.room.CustomProperties;
                props["redKills"] = teamRedKills;
                props["blueKills"] = teamBlueKills;
                props["redFlags"] = teamRedFlags;
                props["blueFlags"] = teamBlueFlags;
                if (GameData.s.settings.isSoccarGame)
                {
                    props["redGoals"] = teamRedGoals;
                    props["blueGoals"] = teamBlueGoals;
                }
                PhotonNetwork.room.SetCustomProperties(props);
            }
            OnTeamStatsChanged.Invoke();   // after the room's scores it reads (PauseMenuPanel through GameManager.GetWeakerTeam)
        }

        public void resetMatchScores()
        {
            teamRedKills = teamBlueKills = teamRedFlags = teamBlueFlags = teamRedGoals = teamBlueGoals = 0;
            if (isMultiplayer && PhotonNetwork.isMasterClient && PhotonNetwork.room != null)
            {
                foreach (var zero in MatchScoreReset.BuildZeroedRoomProps(GameData.s.settings.isSoccarGame))
                    PhotonNetwork.room.CustomProperties[zero.Key] = zero.Value;
            }
            updateTeamStats();
        }

        #endregion

        #region XP

        public bool savingData { get; private set; }
        string savedMatchId;

        /// <summary>Saves the XP the client earned (doubled for the winning team, as the results show).
        /// A result the room server sent for this client (Tier3MatchResult) is reported with its matchId.</summary>
        public void saveClientXP()
        {
            if (!hasClient || _client.savedClientXP) return;
            _client.savedClientXP = true;
            int earned = _client.getXPearned();
            int kills = _client.killsWon, deaths = _client.deathsDone, flags = _client.flagsWon, goals = _client.goalsWon;
            string matchId = null;
            if (!string.IsNullOrEmpty(Tier3MatchResult.MatchId) && Tier3MatchResult.MatchId != savedMatchId
                && Tier3MatchResult.ActorNumber == _client.actorID)
            {
                matchId = savedMatchId = Tier3MatchResult.MatchId;
                earned = Tier3MatchResult.XpDelta;
                kills = Tier3MatchResult.Kills; deaths = Tier3MatchResult.Deaths; flags = Tier3MatchResult.Flags; goals = Tier3MatchResult.Goals;
            }
            if (winningTeam.Length > 0 && winningTeam == _client.teamName) earned *= 2;
            if (earned <= 0 && matchId == null) return;
            WWWForm form = xpForm(phpLogin.curXP + earned, earned);
            form.AddField("kills", kills);
            form.AddField("deaths", deaths);
            form.AddField("flags", flags);
            form.AddField("goals", goals);
            if (matchId != null) form.AddField("matchId", matchId);
            saveXP(form, null);
        }

        public void updateAndSaveClientXP(int newXP, Action onSaved)
        {
            saveXP(xpForm(newXP, newXP - phpLogin.curXP), onSaved);
        }

        WWWForm xpForm(int newXP, int earned)
        {
            phpLogin.curXP = newXP;
            phpLogin.updateXPstats();
            var form = new WWWForm();
            form.AddField("loginName", phpLogin.formLogin.Length > 0 ? phpLogin.formLogin : phpLogin.loggedWithIP);
            form.AddField("scoreKey", phpLogin.scoreKey);
            form.AddField("xp", newXP);
            form.AddField("xpEarned", earned);
            return form;
        }

        void saveXP(WWWForm form, Action onSaved)
        {
            if (!phpLogin.logged || string.IsNullOrEmpty(phpLogin.URL_playerUpdate))
            {
                onSaved?.Invoke();   // offline: kept locally only
                return;
            }
            StartCoroutine(postXP(form, onSaved));
        }

        IEnumerator postXP(WWWForm form, Action onSaved)
        {
            savingData = true;
            var www = UnityWebRequest.Post(phpLogin.URL_playerUpdate, form);
            yield return www.SendWebRequest();
            savingData = false;
            if (www.hasError() || www.text().Trim() != "ok")
                Debug.LogError("Game: saving XP failed: " + (www.error ?? www.text()));
            else
                onSaved?.Invoke();
            www.Dispose();
        }

        #endregion

        #region world

        public Paths paths;
        public Planet planet;
        public bool hasPlanet => planet != null;
        /// <summary>The water level (the y of the scene's "Water" object); far below when there is none.</summary>
        public float waterY = -100000;
        public bool worldHasWater;
        public bool isSlowerOffroad;
        public float slowerOffroadCoef = 0.98f;
        public float superTurboCoef = 2;
        public int unlockLevel => curMapLevelNum;
        public float distBetweenBases => Base.red != null && Base.blue != null ? Vector3.Distance(Base.red.pos, Base.blue.pos) : 0;

        Camera _cam;
        public Camera cam
        {
            get { if (_cam == null) _cam = Camera.main; return _cam; }
            set { _cam = value; }
        }
        public CarCam carCam => CarCam.s;

        public bool isPlayLevel => GameData.s != null && GameData.s.hasMap(SceneManager.GetActiveScene().name);
        public bool isInLobby => SceneManager.GetActiveScene().name == "Lobby";
        public bool isInGarage => SceneManager.GetActiveScene().name == "Garage";

        public int cFrame, cFrameFixed;

        #endregion

        #region input, cursor and screen

        public bool pauseMenuVisible;
        public bool isChatFocused;
        public Texture2D cursorHoverTexture;
        public bool fullscreenBtnEnabled => isWebBuild;
        public float sfxVol => PlayerPrefs.GetFloat(PlayerPrefsKeys.SfxVol, 1f);

        public Resolution[] screenResolutions => Screen.resolutions;

        public int playerPreferredScreenResolutionIndexPlusOne =>
            PlayerPrefs.GetInt(PlayerPrefsKeys.ScreenResIndex(GameData.s.settings.title), screenResolutions.Length);

        public void setPlayerPreferredScreenResolutionIndex(int indexPlusOne)
        {
            PlayerPrefs.SetInt(PlayerPrefsKeys.ScreenResIndex(GameData.s.settings.title), indexPlusOne);
        }

        public void applyPlayerPreferredScreenResolutionToFullScreen()
        {
            Resolution[] all = screenResolutions;
            if (all.Length == 0) return;
            Resolution res = all[Mathf.Clamp(playerPreferredScreenResolutionIndexPlusOne - 1, 0, all.Length - 1)];
            Screen.SetResolution(res.width, res.height, true);
        }

        public void setCursor(bool visible)
        {
            Cursor.visible = visible;
            Cursor.lockState = visible ? CursorLockMode.None : CursorLockMode.Locked;
        }

        public void setChosenCarNum(int carNum)
        {
            chosenCarNum = carNum;
            PlayerPrefs.SetInt(PlayerPrefsKeys.CarChoiceNum, carNum);
            phpLogin.updateXPstats();   // the bucks left are the chosen car's (its upgrades); republishes the garage
        }

        #endregion

        #region messages

        Coroutine informRoutine, informBottomRoutine;

        /// <summary>A message in the middle of the HUD for a few seconds.</summary>
        public void inform(string msg, float secs = 3)
        {
            print("inform: " + msg);
            if (CanvasGame.s != null && CanvasGame.s.tInfoCenter)
                showFor(CanvasGame.s.tInfoCenter, msg, secs, ref informRoutine);
        }

        /// <summary>A message at the bottom of the HUD for a few seconds.</summary>
        public void informBottom(string msg, float secs)
        {
            print("informBottom: " + msg);
            if (CanvasGame.s != null && CanvasGame.s.tXPmsg)
                showFor(CanvasGame.s.tXPmsg, msg, secs, ref informBottomRoutine);
        }

        /// <summary>The damage the client just took, at the bottom of the HUD.</summary>
        public void informDmg(float dmg, Vector3 pos, Vector3 vel)
        {
            informBottom(Mathf.RoundToInt(dmg) + " HP", 1);
        }

        void showFor(UnityEngine.UI.Text txt, string msg, float secs, ref Coroutine routine)
        {
            if (routine != null) StopCoroutine(routine);
            txt.text = msg;
            txt.enabled = true;
            routine = StartCoroutine(clearAfter(txt, msg, secs));
        }

        IEnumerator clearAfter(UnityEngine.UI.Text txt, string msg, float secs)
        {
            yield return new WaitForSeconds(secs);
            if (txt && txt.text == msg) txt.text = "";
        }

        #endregion

        void Awake()
        {
            s = this;
            if (chosenCarNum == 0) chosenCarNum = PlayerPrefs.GetInt(PlayerPrefsKeys.CarChoiceNum, 0);
            // No room server (the offline provider): the map plays as a single-player match with the scene's test
            // player, as GameManager.doStart plays a map tested on its own.
            if (isPlayLevel && NetworkProvider.Current is NoOpProvider)
            {
                netOff = true;
                if (editorTestPlayerObj != null) editorTestPlayerObj.gameObject.SetActive(true);
            }
        }

        void Start()
        {
            if (isPlayLevel) playMode = GameManagerRace.s != null ? PlayMode.Race : PlayMode.Arena;
            GameObject water = GameObject.Find("Water");
            if (water != null)
            {
                worldHasWater = true;
                waterY = water.transform.position.y;
            }
            if (planet == null) planet = FindObjectOfType<Planet>();
        }

        void Update()
        {
            cFrame++;
            // the race clock runs on from the countdown's start (finish times are measured on it)
            if (gameState == GameState.Racing) elapsedTime = (isSinglePlayer ? Time.time : PhotonNetwork.time) - startTimeRaceCountdown;
        }

        void FixedUpdate()
        {
            cFrameFixed++;
        }

        void OnDestroy()
        {
            if (s == this) s = null;
        }
    }
}
