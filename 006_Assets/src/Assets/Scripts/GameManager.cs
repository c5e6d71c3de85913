/*
 * Runs a networked team match on Photon (PUN). It creates or joins a room, seeding the room's
 * custom properties when hosting, then starts the game, and either shows a team picker or places a
 * late joiner on the weaker team. startClient spawns the local player, publishes its stats in
 * myProps and takes clock and scores from the room. While the master client publishes the round
 * time left each second, other clients read it. The round ends when the time reaches zero, results
 * rows are built from per-player snapshots, and a countdown leads into the next round. LeaveRoom
 * runs only once, then reloads the scene or goes to the lobby.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;
using Zalritor.Core.Keys;
using Zalritor.Core.Math;
using Zalritor.Core.Net;
using Zalritor.Net;
using Zalritor.SOA;


namespace Zalritor
{

    /// <summary>
    /// Derives from Photon.PunBehaviour so PUN can call its room and connection callbacks. Awake
    /// adds this object to PhotonNetwork.SendMonoMessageTargets so those messages reach it. The set
    /// is cleared again on leaving for the lobby and on disconnect.
    /// </summary>
    public class GameManager : Photon.PunBehaviour
    {

public bool isRecording;


// Game GameManager Vars..................
[System.NonSerialized]
public bool leavingRoom;
public Transform spawnsParent;
public Terrain spawnTerrain;
/// <summary>
/// doStart instantiates the element at ClientData.chosenMapID - 1, so map IDs count from 1: map ID
/// 1 uses element 0.
/// </summary>
public GameObject[] mapManagers;
public GameObject playerPrefab;
/// <summary>
/// When true, startClient overrides Game.chosenCarNum from the team name: "blue" gives 1, any other
/// team gives 2.
/// </summary>
public bool assignEntityChoiceByTeamChoice = false;
/// <summary>
/// Invoked once at the end of each startGame call, after the enemies and base positions are set.
/// </summary>
public UnityEvent OnGameStarted = new UnityEvent();
/// <summary>
/// Team given to the editor test player and to the single-player Arena/Defend client in doStart.
/// </summary>
public TeamName singlePlayerTeam = TeamName.Red;
/// <summary>
/// Set in startClient to the local client's drivingCar. A Jet car takes the aircraft-carrier spawn
/// path.
/// </summary>
[System.NonSerialized]
public mgCar car;
[System.NonSerialized]
public BotManager botManager;
/// <summary>
/// sndCountGetReady is played once, at sndCountGetReadyVol, when countdownToNextCarRound begins its
/// 3-2-1 count.
/// </summary>
[Space(10)]
[SerializeField]
AudioClip sndCountGetReady;
[SerializeField]
float sndCountGetReadyVol=0.2f;

    /// <summary>
    /// Cached from Game.s in doAwake. Nearly every method reads it, so Awake must have run before
    /// they are called.
    /// </summary>
    internal Game g;

    /// <summary>
    /// Set to this instance in Awake, so it refers to the most recently awakened GameManager.
    /// </summary>
    public static GameManager s;


internal GameObject photon;
/// <summary>
/// The local player's Photon custom properties. startClient creates the table. setMyCustomProp and
/// resetMyBattleProps change single keys and resend the whole table, so in multiplayer they need
/// startClient to have run first.
/// </summary>
internal ExitGames.Client.Photon.Hashtable myProps;


/// <summary>
/// Last values passed to informXPEarned. The type "Kill" shows the amount without a prefix.
/// </summary>
public int curInformXP;
string curInformType="Kill";

/// <summary>
/// Last countdown value shown by slowPhotonUpdate. The inactivity warning is printed only when the
/// whole-second value changes.
/// </summary>
internal    float prevLogoutCountdown;
/// <summary>
/// Seconds without activity before the logout countdown starts. A player is logged out, or other
/// humans are kicked, at this value plus 10 seconds.
/// </summary>
internal    float inactivityLogout=180.0f;
internal    float logoutCountdown=10f;




/// <summary>
/// Live Player objects ordered by PlayerCompare in sortThePlayerList. ResetRoundResultRoster sets
/// it to null.
/// </summary>
internal    Player[] sortedPlayerList;
/// <summary>
/// Keyed by actorID, so remembering the same actor again overwrites the earlier snapshot. Entries
/// stay until ResetRoundResultRoster, so a player who left mid-round can still appear in the
/// results.
/// </summary>
private readonly Dictionary<int, ResultPlayerSnapshot> resultPlayerSnapshots =
    new Dictionary<int, ResultPlayerSnapshot>();
/// <summary>
/// Base spawn index read from the room in startGame. A value of 0 on both teams leaves the bases
/// where the scene placed them.
/// </summary>
internal    int basePosNum_red;
internal int basePosNum_blue;
/// <summary>
/// Built only by sortThePlayerList, one row per snapshot ordered by xpEarned. It is null before the
/// first sort and after ResetRoundResultRoster, and showResults logs an error in that case.
/// </summary>
internal    ExitGames.Client.Photon.Hashtable[] sortedPlayerListResults;//  Hashtable format:            "name","flags","kills","deaths","goals","xp","total"

[System.NonSerialized]
public int totalEnemiesKilled;

[SerializeField]
public Camera cam;
internal double prevRankTime=999999;
internal int totalBots=5;
    /// <summary>
    /// Set by OnCreatedRoom and OnJoinedRoom and cleared by OnLeftRoom. The second phase of
    /// connectToRoom polls it.
    /// </summary>
    private bool enteredRoom = false;
    /// <summary>
    /// Becomes true on OnApplicationQuit and false again whenever the component is enabled.
    /// </summary>
    public  bool isShuttingDown;

    /// <summary>
    /// Set when connectToRoom starts and cleared in OnJoinedRoom once the room is really entered.
    /// </summary>
    internal bool attemptingRoomConnection;
    internal float attemptingRoomConnectionSecs;
    /// <summary>
    /// Applies to both waiting phases of connectToRoom, measured from the coroutine's start, not
    /// separately per phase.
    /// </summary>
    internal float attemptingRoomConnectionTimeout=20f;
/// <summary>
/// Static, so listeners stay subscribed across scene loads until they remove themselves.
/// sortThePlayerList invokes it with the finished result rows.
/// </summary>
public static UnityEvent<ExitGames.Client.Photon.Hashtable[]> OnRoundResultsSet = new UnityEvent<ExitGames.Client.Photon.Hashtable[]>();
	/// <summary>
	/// Gates the end of the round in startCountdown. The master sets it on every tick. A client
	/// sets it only after reading a time left above zero, so a stale or missing 0 cannot end the
	/// round early.
	/// </summary>
	[System.NonSerialized]
	public bool masterClientIsReady;

    // Universal Time
    private double serverTimeOfLostFocus;
    /// <summary>
    /// Kept so a new loss of focus can stop the previous timeout coroutine before starting a fresh
    /// one.
    /// </summary>
    private Coroutine handleLostAppFocusCoroutine;
    /// <summary>
    /// handleLostAppFocus loops while this is false. Regaining focus only flips it, which ends that
    /// loop.
    /// </summary>
    private bool appHasFocus = true;

	#region color stuff

	public static Color clr_brightRed = new Color(1, 0.4f, 0.4f);
	public static Color clr_brightBlue = new Color(0.4f, 0.4f, 1f);

	#endregion

	#region properties

	/// <summary>
	/// Active scene name. It is used for the "Lobby" check, the room's levelName property and the
	/// netVersion lookup.
	/// </summary>
	public string sceneName => SceneManager.GetActiveScene().name;

	#endregion

/// <summary>
/// Static copy of g.winningTeam, taken each time sortThePlayerList runs.
/// </summary>
public static string winningTeam="";

/// <summary>
/// Last flag-owner strings seen by OnPhotonCustomRoomPropertiesChanged. An empty string means no
/// owner, and the logs show it as "BASE".
/// </summary>
private string prev_flagOwner_blue = "";
private string prev_flagOwner_red = "";
/// <summary>
/// Time of the last accepted ClientWonFlag. Captures within 5 seconds of it are ignored.
/// </summary>
private float timeOfPrevClientWonFlag;

/// <summary>
/// Stores a copy of a human player's round stats under their actorID. Null players, bots and
/// non-positive actor IDs are skipped, so the results never show bots.
/// </summary>
public void RememberPlayerForResults(Player player)
{
    if (player == null || player.isBot || player.actorID <= 0)
    {
        return;
    }

    // For a remote player, the latest broadcast stats are read first so the snapshot matches what
    // that player published, not stale local fields.
    if (!player.isClient && player.netPlayer != null)
    {
        player.netPlayer.readBattleResultProps();
    }

    resultPlayerSnapshots[player.actorID] = ResultPlayerSnapshot.From(player);
}

/// <summary>
/// Clears every stored snapshot and both result arrays, so the next results start from an empty
/// roster.
/// </summary>
public void ResetRoundResultRoster()
{
    resultPlayerSnapshots.Clear();
    sortedPlayerListResults = null;
    sortedPlayerList = null;
}

/// <summary>
/// Empty virtual hook. Subclasses may override it to react to car info updates.
/// </summary>
public virtual void updateCarInfo(PlayerEntity _car)
{
}


	#region ___GAME STATE____

	/// <summary>
	/// Only increments totalEnemiesKilled. The killed player's data is not read.
	/// </summary>
	public void playerKilledEnemy(Player enemyKilled)
	{
		totalEnemiesKilled++;
	}


    /// <summary>
    /// Chooses how the local player gets a team after joining. A solo player in a room still in
    /// state None sees the picker. Anyone joining a room past None, or with others present, is
    /// auto-assigned.
    /// </summary>
    void startChooseTeam()
    {
            Game.s.setCursor(true);//  make sure cursor is on, sometimes its not since its frozen in singleplayer..

            print("PhotonNetwork.room.PlayerCount=" + PhotonNetwork.room.PlayerCount.ToString());
            var curGameState = PhotonNetwork.room.CustomProperties["curGameState"];
            // The room state counts as "late" only when curGameState is a boxed int other than
            // None. A missing or non-int value counts as not late.
            bool isLateJoin = curGameState is int && (int)curGameState != (int)GameState.None;

            // Skip the team picker whenever the room state is already past None or others are in the room.
            // The joiner then pilots the team that is currently trailing.
            if (!isLateJoin && PhotonNetwork.room.PlayerCount <= 1)
            {
                // First / solo player in the room: show the manual picker.
                CanvasGame.s.showChooseTeam(startClient);
            }
            else
            {
                // Wait for the curGameState sync before assigning, so the red/blue score is read
                // from CustomProperties instead of racing the first room sync.
                StartCoroutine(startClientWhenRoomStateReady());
            }
    }

    /// <summary>
    /// Polls the room's curGameState every frame for up to 8 seconds so GetWeakerTeam reads the
    /// real score instead of the initial zeros. It stops silently if the room disappears.
    /// </summary>
    System.Collections.IEnumerator startClientWhenRoomStateReady()
    {
        float waited = 0f;
        const float maxWaitSeconds = 8f;
        // Wait until the room's curGameState custom property reflects something past None, so
        // GetWeakerTeam() reads the actual in-progress score.
        while (waited < maxWaitSeconds)
        {
            if (PhotonNetwork.room == null) yield break;
            var s = PhotonNetwork.room.CustomProperties["curGameState"];
            if (s is int && (int)s != (int)GameState.None) break;
            // Counts unscaled time so a paused or slowed timeScale does not stretch the wait.
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        // If the state never got past None, proceed anyway so the player still enters the match.
        if (waited >= maxWaitSeconds)
        {
            print("startClientWhenRoomStateReady: curGameState stayed None after " + maxWaitSeconds.ToString() + "s — proceeding so startClient can handle it.");
        }
        // Blue is the default when the teams are tied. The team name is lowercased to match the
        // teamName strings other players publish.
        startClient(GetWeakerTeam(TeamName.Blue).ToString().ToLower());
    }

    /// <summary>
    /// Team selector for joiners. Compares the two teams on flags and kills stored in the room
    /// CustomProperties, on the player count and on the summed levels of the other players, and
    /// returns the team that is currently weaker.
    /// Returns `defaultTeam` if every signal is tied.
    /// </summary>
    public TeamName GetWeakerTeam(TeamName defaultTeam)
    {
        // The result stays at defaultTeam unless the weighted sum below is non-zero.
        TeamName result = defaultTeam;
        var p = PhotonNetwork.room.CustomProperties;

        object obj;
        // Missing or non-int room scores count as 0, so a room without these keys compares as all
        // ties.
        int redFlags = ((obj = p["redFlags"]) is int) ? (int)obj : 0;
        int blueFlags = ((obj = p["blueFlags"]) is int) ? (int)obj : 0;
        int redKills = ((obj = p["redKills"]) is int) ? (int)obj : 0;
        int blueKills = ((obj = p["blueKills"]) is int) ? (int)obj : 0;

        int redPlayers = 0, bluePlayers = 0;
        int redLevelSum = 0, blueLevelSum = 0;
        // Only other players are counted. The local player has no team yet at this point.
        foreach (var player in PhotonNetwork.otherPlayers)
        {
            // Players whose teamName is missing or neither "red" nor "blue" match neither branch
            // and are left out of the counts.
            var t = (string)player.CustomProperties["teamName"];
            // xp is stored as a string and converted to a level with Game.calcLevel. A missing xp
            // counts as level 0.
            int level = player.CustomProperties["xp"] != null
                ? Game.calcLevel(int.Parse((string)player.CustomProperties["xp"]))
                : 0;
            if (t == TeamName.Red.ToString().ToLower())
            {
                redPlayers++;
                redLevelSum += level;
            }
            else if (t == TeamName.Blue.ToString().ToLower())
            {
                bluePlayers++;
                blueLevelSum += level;
            }
        }

        // Level gap is weighted lightly so an all-veteran roster doesn't dominate a brand-new-player roster.
        float levelDelta = (redLevelSum - blueLevelSum) / 50f; // ~1 point per 50 levels
        int killDelta = redKills - blueKills;
        int flagDelta = redFlags - blueFlags;
        int playerDelta = redPlayers - bluePlayers;
        // Positive means red is ahead. Example: levels 60 vs 10 gives 1, players 2 vs 2 gives 0,
        // flags 3 vs 1 gives 2×2=4, kills 10 vs 14 gives -4/2=-2. The total is 1+0+4-2=3, so Blue
        // is returned as weaker.
        float totalDelta = levelDelta + playerDelta * 2 + flagDelta * 2 + killDelta / 2f;

        if (totalDelta != 0)
        {
            // A negative total means red trails, so Red is chosen. An exact 0.0 keeps defaultTeam.
            result = (totalDelta < 0) ? TeamName.Red : TeamName.Blue;
        }
        // else: tied — keep defaultTeam unchanged.
        return result;
    }

    public override void OnConnectedToMaster()
    {
		Debug.Log("OnConnectedToMaster() was called by PUN. Now this client is connected and could join a room.");
		// The QA event raiser is optional and notified only if it exists.
		if (Zalritor.QA.GameEventRaiser.s != null) Zalritor.QA.GameEventRaiser.s.RaiseConnectedToMaster();
    }

    /// <summary>
    /// Only reports whether Tier3MatchResult accepted and staged the dictionary. Nothing else here
    /// reads the staged result.
    /// </summary>
    public void OnMatchResultColyseus(Dictionary<string, object> dict)
    {
        print(Tier3MatchResult.TryParseStore(dict)
            ? "[Tier3] matchResult staged: matchId=" + Tier3MatchResult.MatchId + " xpDelta=" + Tier3MatchResult.XpDelta
            : "[Tier3] matchResult rejected (malformed/incomplete) — score POST falls through to legacy.");
    }


    public override void OnJoinedLobby()
	{
		Debug.Log("OnJoinedLobby(). This client is connected and does get a room-list, which gets stored as PhotonNetwork.GetRoomList().");
    }

	#region PUN Callbacks
    public override void OnCreatedRoom()
    {
        // Marks the room as entered so connectToRoom's second waiting phase can finish.
        enteredRoom = true;
        print("OnCreatedRoom() : " + PhotonNetwork.room);
    }
    
    /// <summary>
    /// Called by PUN, or forced by connectToRoom when the room exists but the callback has not yet
    /// come. It does the room setup only when enabled, in multiplayer and not already leaving.
    /// </summary>
    public override void OnJoinedRoom()
    {
        enteredRoom = true;

        print("OnJoinedRoom() : " + PhotonNetwork.room);
        if (!enabled)
        {
            print(this + " is not enabled!");
        }
        else if (Game.isSinglePlayer)
        {
            print("WARNING: OnJoinedRoom() > Game.isSinglePlayer=" + Game.isSinglePlayer);
        }
        else
        {
            // A join that completes after LeaveRoom began is answered with another leave instead
            // of starting the game.
            if (leavingRoom)
            {

                print("WARNING: OnJoinedRoom() : already leaving!");
                LeaveRoom();
            }
            else
            {
                if (Application.isEditor)
                {
                    print(PhotonNetwork.room.CustomProperties);
                }
                // Ends the "attempting" state that connectToRoom started.
                attemptingRoomConnection = false;

                // On a play level the game is started first. Team choice follows, except in Race
                // mode, which handles its own entry.
                if (g.isPlayLevel)
                {
                    startGame();
                    if (Game.playMode != PlayMode.Race)
                        startChooseTeam();
                }
                else
                {
                    print("WARNING: is NOT PlayLevel .. so Leaving Room to try again...!");
                    // Any other scene cannot host a match, so the room is left and the code goes
                    // to the lobby.
                    LeaveRoom(false);
                }
                if (Zalritor.QA.GameEventRaiser.s != null) Zalritor.QA.GameEventRaiser.s.RaiseJoinedRoom();
                var photonRoom = PhotonNetwork.room;
                if (photonRoom != null)
                {
                    // The invite payload marks the room joinable only while it is open and has
                    // fewer players than its maximum.
                    BrowserEventManager.Instance.OnRoomJoinedForInvite.Raise(new RoomJoinedPayload
                    {
                        roomName = photonRoom.name,
                        isJoinable = photonRoom.IsOpen && photonRoom.playerCount < photonRoom.maxPlayers
                    });
                }
            }
        }
    } 

    public override void OnLeftRoom()
	{
        // Cleared so a later connectToRoom waits for a fresh join.
        enteredRoom = false;
        if (Zalritor.QA.GameEventRaiser.s != null) Zalritor.QA.GameEventRaiser.s.RaiseLeftRoom();
        BrowserEventManager.Instance.OnRoomLeftForInvite.Raise();
	}


    /// <summary>
    /// Only the master client writes the roster, so a new master rebuilds it at once. A departed
    /// master's stale list would otherwise stay in the lobby.
    /// </summary>
    public override void OnMasterClientSwitched(PhotonPlayer newMaster)
    {
			// Only the new master client rewrites the lobby roster.
			if (PhotonNetwork.isMasterClient && PhotonNetwork.room != null)
			{
				roomNicknames_updateForLobby();
			}
    }

	#endregion


    protected void Awake()
    {
        s = this;
        cam = Camera.main;
        // Photon send rates are set to 5 per second for both sending and serialization.
        PhotonNetwork.sendRate = 5;
        PhotonNetwork.sendRateOnSerialize = 5;
        doAwake();
        // The target set may be null after a previous scene cleared it, so it is recreated before
        // this object is added.
        if (PhotonNetwork.SendMonoMessageTargets == null)
        {
            PhotonNetwork.SendMonoMessageTargets = new HashSet<GameObject>();
        }
        PhotonNetwork.SendMonoMessageTargets.Add(gameObject);
    }

    /// <summary>
    /// Caches Game.s and pauses all audio on play levels. Nothing in this class unpauses it.
    /// </summary>
    protected void doAwake()
    {
        g = Game.s;
        if (g.isPlayLevel)
        {
            AudioListener.pause = true;
        }
    }

    // Use this for initialization
    void Start()
    {
        doStart();
    }

    void OnApplicationQuit()
    {
        isShuttingDown = true;
    }

    void OnEnable()
    {
        isShuttingDown = false;
    }

    /// <summary>
    /// Virtual so subclasses can replace the start sequence. It handles the editor test player, the
    /// map manager, the bot-debug mode, the single-player/offline paths, and otherwise begins the
    /// room connection.
    /// </summary>
    public virtual void doStart()
    {
        print("GameManager.doStart()");

        // An active editor test player is started and given a team at once, before any network
        // setup.
        if (Game.s.editorTestPlayerObj && Game.s.editorTestPlayerObj.gameObject.GetActive())
        {
            Game.s.startTestPlayer();
            startClient(singlePlayerTeam.ToString());
        }

        
        // Only the map manager for the chosen map is created, by 1-based map ID.
        if (mapManagers.Length > 0)
        {
            Instantiate(mapManagers[ClientData.chosenMapID - 1]);
        }

        botManager = BotManager.s;
		// Bot debug mode stops here with no room connection and no game start.
		if (botManager && botManager.dbMode)
		{
			return;
		}

		if (g.isPlayLevel && g.client)
		{
			// Offline and single-player games never connect to a room. Arena/Defend in editor
			// test-map mode spawns bots and starts the game. Otherwise, Arena/Defend only assigns
			// the client to singlePlayerTeam, and other modes do nothing more.
			if (Game.netOff || Game.isSinglePlayer)
			{
				if (Game.playMode == PlayMode.Arena || Game.playMode == PlayMode.Defend)
				{
					if (Game.inEditorTestMapMode)
					{
							if (botManager)
								botManager.startSpawnBots();
							
						startGame(); // starts the first round and raises OnGameStarted (the flags go to their bases)
						return;
					}
					else
					{
						g.client.assignTeam(singlePlayerTeam);
					}
				}
				return;
			}
		}
		// Reaching this in the lobby scene would try to join a room from the menu, so it only
		// logs.
		if (sceneName == "Lobby")
        {
            print("We are still in lobby!  Aborting!");
        }
        else
        {
			if (SuperChat.s != null) SuperChat.s.startRemoveLobbyPlayer();
	        if (!(this is GameManagerRace)) StartCoroutine(connectToRoom()); // the race connects with its own room props (GameManagerRace.Start)
        }
    }

    /// <summary>
    /// Builds the room options when hosting, then retries once per second to connect, create or
    /// join until a room exists. It then waits for OnCreatedRoom or OnJoinedRoom. Either phase
    /// gives up after attemptingRoomConnectionTimeout seconds and leaves for the lobby.
    /// </summary>
    internal IEnumerator connectToRoom()
    {

        attemptingRoomConnection = true;
        float startTime = Time.time;

        RoomOptions roomOptions=null;
        // Only the host needs room options. A joiner keeps them null because JoinRoom takes just
        // the room name.
        if (GameData.s.choices.isHost)
        {
            int maxPlayers = GameData.s.settings.maxPlayersPerRoom;

            string roomNicknames = "";
            string roomLogins = "";

            ExitGames.Client.Photon.Hashtable roomProps = new ExitGames.Client.Photon.Hashtable();
            // The roster strings start empty. roomNicknames_updateForLobby fills them on the
            // master.
            roomProps.Add("roomNicknames", roomNicknames);
            roomProps.Add("roomLogins", roomLogins);
            roomProps.Add("levelName", sceneName);

            // Collect the display ids already used by listed rooms and pick a free one.
            var usedDisplayIds = new System.Collections.Generic.HashSet<int>();
            foreach (var existing in PhotonNetwork.GetRoomList())
            {
                // The display IDs of rooms in the current lobby list are gathered so PickDisplayId
                // can avoid them.
                var existingId = RoomIdGenerator.CoerceDisplayId(existing.CustomProperties["displayId"]);
                if (existingId != null) usedDisplayIds.Add(existingId.Value);
            }
            roomProps.Add("displayId", RoomIdGenerator.PickDisplayId(usedDisplayIds));

            roomProps.Add("minLevel", GameData.s.choices.chosenRoomMinLevel);
            roomProps.Add("maxLevel", GameData.s.choices.chosenRoomMaxLevel);

            // A private room gets a fixed netVersion instead of the map's own.
            if (GameData.s.choices.chosePrivateRoom)
            {
                print("MainMenu.chosenRoomIsPrivate!!!");
                roomProps.Add("netVersion", 999999);
            }
            else
            {
                // The map's netVersion is chosen by whether the room has a minimum level above 0.
                int netVersion = GameData.s.getMapInfo(sceneName).GetNetVersion(GameData.s.choices.chosenRoomMinLevel > 0);
                roomProps.Add("netVersion", netVersion);
            }


            // All scores start at 0 and the state at None. GetWeakerTeam, startClient and
            // startChooseTeam read these keys, and startClient unboxes them without a null check.
            roomProps.Add("blueKills", 0);
            roomProps.Add("redKills", 0);
            if (GameData.s.settings.isSoccarGame)
            {
                roomProps.Add("blueGoals", 0);
                roomProps.Add("redGoals", 0);
            }

            roomProps.Add("blueFlags", 0);
            roomProps.Add("redFlags", 0);

            roomProps.Add("flagOwner_red", "");
            roomProps.Add("flagOwner_blue", "");

            roomProps.Add("curTimeLeft", 0.0);
            roomProps.Add("curGameState", (int)GameState.None);
            roomProps.Add("createdByLevel", phpLogin.curLevel);
            roomProps.Add("flagCapturesDropBothFlags", g.flagCapturesDropBothFlags);

			int numBasePosSpawns = 0;
            // The spawn-marker parent is looked up under both "basePos" and "BasePos".
            GameObject basePos = GameObject.Find("basePos");
			if (basePos == null)
			{
				basePos = GameObject.Find("BasePos");
			}
			if (basePos)
            {
                numBasePosSpawns = basePos.transform.childCount / 2; // two spawn points per point, one each for red and blue (for example: "BaseTeam-blue-pos1"
            }
            // The int overload of Random.Range excludes its upper bound, so 12 children give 6
            // points and a pick from 1 to 6. With no markers, Range(1,1) returns 1.
            int basePosNum = UnityEngine.Random.Range(1, numBasePosSpawns + 1); // so 1,2,3,4,5,or 6
            roomProps.Add("basePosNum_red", basePosNum);
            // Both teams share the same index, so each uses its own marker of that pair.
            roomProps.Add("basePosNum_blue", basePosNum);

            int flagPosNum_red = FlagManager.s.GetFlagPosNum(TeamName.Red);
            print("Create Room FlagPosNum Red: " + flagPosNum_red);

            int flagPosNum_blue = FlagManager.s.GetFlagPosNum(TeamName.Blue);
            print("Create Room FlagPosNum Blue: " + flagPosNum_blue);

            roomProps.Add("flagPosNum_red", flagPosNum_red);
            roomProps.Add("flagPosNum_blue", flagPosNum_blue);

            if (GameData.s.settings.isSoccarGame)
            {
                roomProps.Add("SoccarBallToucher", 0);
            }

            // Only these keys are visible in the lobby room list. The other properties are visible
            // only inside the room.
            List<string> lobbyProperties = new List<string>
{
                "levelName",
                "displayId",
                "roomNicknames",
                "roomLogins",
                "minLevel",
                "maxLevel",
                "netVersion",
                "curGameState", // Active / Finished / None
                "createdByLevel",
                "timeOfDay"
            };
            string[] lobbyPropertiesArray = lobbyProperties.ToArray();
            // The max player count is cast to byte, so only values 0 to 255 survive unchanged.
            roomOptions = new RoomOptions() {
				CustomRoomProperties = roomProps,
				CustomRoomPropertiesForLobby = lobbyPropertiesArray,
				MaxPlayers = (byte)maxPlayers
			};
        }

        // Each pass waits 1 second, so the timeout is checked about once per second.
        while (PhotonNetwork.room == null)
        {
            attemptingRoomConnectionSecs = Time.time-startTime;

			// The connection state is shown unless it is a lobby state, which would flash during
			// normal joining.
			if (!PhotonNetwork.connectionStateDetailed.ToString().ToLower().Contains("lobby"))
            {
                CanvasGame.s.tInfoCenter.text = PhotonNetwork.connectionStateDetailed.ToString();
            }

			if (Time.time-startTime > attemptingRoomConnectionTimeout)
			{
				CanvasGame.s.tInfoCenter.text = "Unable to connect";
				LeaveRoom(false);
				yield break;
			}


            // A lost connection is re-established and the loop tries again on its next pass.
            if (!PhotonNetwork.connected)
            {
                print("Not Connected...");
                PhotonNetwork.ConnectUsingSettings(Game.gameVersion);
                CanvasGame.s.tInfoCenter.text += "Reconnecting to Photon...";
            }
            else if (PhotonNetwork.room == null)
            {

                if (GameData.s.choices.isHost)
                {
                    // A true result means the create request went out. The loop breaks and the
                    // second phase waits for the room callback.
                    bool isRoomCreated = PhotonNetwork.CreateRoom(GameData.s.chosenRoomName, roomOptions, TypedLobby.Default); // leave this.
                    print("CreateRoom result=" + isRoomCreated);
                    if (isRoomCreated)
                    {
                        break;
                    }
                }
                else
                {
                    // A joiner waits until Photon is ready before asking. JoinRoom is repeated
                    // every second while no room exists.
                    while (!PhotonNetwork.connectedAndReady)
                    {
                        yield return null;
                    }
                    PhotonNetwork.JoinRoom(GameData.s.chosenRoomName);
                }
            }
            yield return new WaitForSeconds(1f);
        }

        while (!enteredRoom)
        {
			string readyText = GameData.s.choices.isHost? "OnCreatedRoom" : "OnJoinedRoom";
			Debug.Log("Waiting for " + readyText);
			Debug.Log("Connection State:" + PhotonNetwork.connectionStateDetailed +"  Time:" + (Time.time - startTime));
			// If the room is up and connected but no callback arrived, OnJoinedRoom is run
			// directly. It sets enteredRoom, which ends this loop.
			if (PhotonNetwork.room != null &&
			    PhotonNetwork.connectionState == ConnectionState.Connected)
			{
				Debug.Log("Forcing OnJoinedRoom()..");
				OnJoinedRoom();
			}
			else if (Time.time - startTime > attemptingRoomConnectionTimeout) // the created room never came (no room server)
			{
				CanvasGame.s.tInfoCenter.text = "Unable to connect";
				LeaveRoom(false);
				yield break;
			}
			else
			{
				yield return new WaitForSeconds(1f);
			}
        }

        // The status text is cleared only after the room was actually entered.
        CanvasGame.s.tInfoCenter.text = ""; // clear the text since we got into the room correctly..
    }


    /// <summary>
    /// Spawns and configures the local player once a team is known. It publishes the player's
    /// properties, places the entity, sets up the camera and enemies, and starts the round clock.
    /// The master starts the clock fresh, while a joiner takes time, scores and game state from the
    /// room.
    /// </summary>
    public virtual void startClient(string chooseTeamName)//  RUN THIS WHEN WE ARE IN A ROOM AND WE CHOOSE OUR TEAM!
    {
        // Re-entry guard: only ever spawn the local client once.
        if (g.hasClient && !Game.isSinglePlayer) // the single-player test player is the client already (Game.startTestPlayer)
        {
            print("startClient() IGNORED — local client already spawned (re-entry guard). team=" + chooseTeamName);
            return;
        }

        // With no garage and no car chosen, the team decides the car as well: blue gives 1, red
        // gives 2.
        if (assignEntityChoiceByTeamChoice || (!GameData.s.settings.hasGarage && Game.chosenCarNum == 0))
        {
            Game.chosenCarNum = (chooseTeamName.ToLower() == "blue" ? 1 : 2);
        }

        chooseTeamName = chooseTeamName.ToLower();
        print("startClient()  chooseTeamName=" + chooseTeamName);
        // A fresh table on every call. The counters are strings "0" because other clients read
        // them back as text.
        myProps = new ExitGames.Client.Photon.Hashtable();
        myProps.Add("teamName", chooseTeamName);
        myProps.Add("xpEarned", "0");
        myProps.Add("killsWon", "0");
        myProps.Add("deathsDone", "0");
        if (GameData.s.settings.isSoccarGame)
            myProps.Add("goalsWon", "0");
        myProps.Add("flagsWon", "0"); //

        myProps.Add("xp", phpLogin.curXP.ToString());
        // The login falls back to loggedWithIP when no form login was entered, and to "" if that
        // is null too.
        myProps.Add("login", (phpLogin.formLogin.Length > 0 ? phpLogin.formLogin : phpLogin.loggedWithIP) ?? "");
        myProps.Add("nickname", phpLogin.formNickname ?? "");
        myProps.Add("upgrades", phpLogin.getUpgradesTxt());
        myProps.Add("drivingCarID", "0");
        myProps.Add("chosenCarNum", Game.chosenCarNum.ToString());
        myProps.Add("isBot", "0");

		// avatarConfig is added only when an avatar preference key is set.
		if (MTAvatar.prefName.Length > 0)
		{
			myProps.Add("avatarConfig", PlayerPrefs.GetString(MTAvatar.prefName));
		}

            if (Game.isMultiplayer)
            {
                PhotonNetwork.player.SetCustomProperties(myProps);

                // The network copy first appears 20 units behind and 20 above the camera. Its real
                // position is set below from the spawn transform.
                PhotonNetwork.Instantiate(playerPrefab.name,
                    cam.transform.position - cam.transform.forward * 20f + cam.transform.up * 20f,
                                                              cam.transform.rotation, 0);
            }
        if (CanvasGame.s)
        {
            CanvasGame.s.init();
        }

        g.client.assignTeam(chooseTeamName);
        car = g.client.drivingCar;
		if (car && car.pentityType == PentityType.Jet)
		{
			car.jetParams.aircraftCarrier.init(car);
		}
		else
		{
            Transform spawnTF;
            // A new transform is made to copy the spawn pose. In single player it is the entity's
            // own current pose, otherwise the team home base's spawn point.
            if (Game.isSinglePlayer)
            {
                spawnTF = new GameObject("spawnTF").transform;
                spawnTF.match(g.client.curEntity.tf);
                g.client.curEntity.initPos(spawnTF);
			}
            else
            {
                spawnTF = new GameObject("spawnTF").transform;
                spawnTF.match(g.client.curEntity.homeBase.spawnTF);
                g.client.curEntity.initPos(spawnTF);
			}
		}

        // The entity leaves freeze mode only after it has been positioned.
        g.client.curEntity.stopFreezeMode();

        // The car camera is fetched and started only when it is missing or not yet initialised.
        if (g.client.isInCar)
        {
            CanvasGame.s.carDash.SetActive(g.client.isInCar);
            if (!g.client.curEntity.carCam || !g.client.curEntity.carCam.inited)
            {
                g.client.curEntity.carCam = g.client.curEntity.tf.GetComponent<CarCam>();
                g.client.curEntity.carCam.init();
                g.client.curEntity.carCam.startCam();
            }
        }

        // Enemies are assigned again here because the local client exists only now. In startGame
        // it may not have existed yet.
        assignEnemiesOfLocalPlayer();

        // The master's startCountdown measures elapsed round time from this value.
        g.startTime = Time.time;
        if (Game.isSinglePlayer)
        {
            return;
        }
        if (PhotonNetwork.isMasterClient)
        {
            g.curTimeLeft = Application.isEditor ? GameData.s.settings.editorTimePerRound : GameData.s.settings.totalTimePerRound;
            g.beganTimeLeft = Application.isEditor ? GameData.s.settings.editorTimePerRound : GameData.s.settings.totalTimePerRound;
            // The local table is edited first and then the whole table is sent with
            // SetCustomProperties so other clients receive it.
            PhotonNetwork.room.CustomProperties["curTimeLeft"] = g.curTimeLeft;

            g.resetMatchScores();

            print("UPDATE Time Room Prop");
            PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.CustomProperties);
            startClock();
        }
        else
        {
            // curTimeLeft is unboxed as double, matching the 0.0 the host and startCountdown
            // write.
            if (PhotonNetwork.room.CustomProperties["curTimeLeft"] != null)
            {
                g.beganTimeLeft = (double)PhotonNetwork.room.CustomProperties["curTimeLeft"];
            }
            else
            { 
				// Clients should first receive the timeLeft prop when masterClient synchs their room's timeLeft.
				g.beganTimeLeft = Application.isEditor ? GameData.s.settings.editorTimePerRound : GameData.s.settings.totalTimePerRound;
			}
            g.curTimeLeft = g.beganTimeLeft;

            // The score keys are unboxed directly, so this relies on the host having created them
            // in connectToRoom.
            g.teamBlueKills = (int)PhotonNetwork.room.CustomProperties["blueKills"]; // update score to what its supposed to be
            g.teamRedKills = (int)PhotonNetwork.room.CustomProperties["redKills"];
            if (GameData.s.settings.isSoccarGame)
            {
                g.teamBlueGoals = (int)PhotonNetwork.room.CustomProperties["blueGoals"]; // update goals to what its supposed to be
                g.teamRedGoals = (int)PhotonNetwork.room.CustomProperties["redGoals"];
            }
            g.teamBlueFlags = (int)PhotonNetwork.room.CustomProperties["blueFlags"]; // update flags to what its supposed to be
            g.teamRedFlags = (int)PhotonNetwork.room.CustomProperties["redFlags"];

            g.updateTeamStats();
            

            print("JOING MODE: room CustomProperties: GameState: " + (GameState)(PhotonNetwork.room.CustomProperties["curGameState"]));

            // A joiner in Battle starts the clock. In None it leaves. In any other state it adopts
            // that state, and in Results it also builds the result rows the popup needs.
            if ((GameState)(PhotonNetwork.room.CustomProperties["curGameState"]) == GameState.Battle)
            {
                startClock();
            }
            else
            {

                GameState curGameState = (GameState)(PhotonNetwork.room.CustomProperties["curGameState"]);
                print("curRoomMode=" + curGameState);
                if (curGameState == GameState.None)
                {
                    print("WARNING ROOM MODE IS NOTHING!");
                    LeaveRoom(false);
                    return; // left the room (the count of its players below would throw)
                }
                else
                {
                    StartCoroutine(g.setGameState((GameState)(PhotonNetwork.room.CustomProperties["curGameState"])));

					// Joining during the "results" gameState activates the results popup...
					if (g.gameState == GameState.Results)
					{
						sortThePlayerList();
					}

                }
            }
        }


        print("PhotonNetwork.room.PlayerCount=" + PhotonNetwork.room.PlayerCount);
        // Bots are spawned only when the local player is alone in the room.
        if (botManager && PhotonNetwork.room.PlayerCount <= 1)
        {
            print("startClient() > PhotonNetwork.room.PlayerCount<=1 so spawnBots()");
            botManager.startSpawnBots();
        }
       
    }

    /// <summary>
    /// Searches the scene for every PlayerEntity and has each player other than the local client
    /// mark itself as an enemy. Entities without a player are skipped.
    /// </summary>
    void assignEnemiesOfLocalPlayer()
    {

        PlayerEntity[] allPlayers = GameObject.FindObjectsOfType<PlayerEntity>();
        foreach (PlayerEntity p in allPlayers)
        {
			var player = p.player;
            if (player && player != g.client)
            {
                player.assignIsEnemy();
            }
        }
    }

    /// <summary>
    /// Virtual start-of-match setup. It assigns enemies and starts the optimizer's late coroutine.
    /// In Arena it applies the room's flag rule and random base positions. In single player it
    /// starts the first round, and it always ends by invoking OnGameStarted.
    /// </summary>
    public virtual void startGame()
    {
		print("GameManager:StartGame");
        
        assignEnemiesOfLocalPlayer();


        var cityGlowOptimizer = GetComponent<Optimizer>();
        if (cityGlowOptimizer)
        {
            // The coroutine runs on the optimizer component, so it stops if that component is
            // disabled, not this one.
            cityGlowOptimizer.StartCoroutine(cityGlowOptimizer.LateStartOptimizer ());
        }
        // Base positions are only set from the room in Arena mode.
        if (Game.playMode == PlayMode.Arena)
        {

        if (Game.isMultiplayer)
        {
            if (PhotonNetwork.room.CustomProperties["flagCapturesDropBothFlags"] != null)
            {
                g.flagCapturesDropBothFlags = (bool)PhotonNetwork.room.CustomProperties["flagCapturesDropBothFlags"];
            }
        }
       // ******* Randomize Base Spawns *********
        if (Game.isMultiplayer && PhotonNetwork.room.CustomProperties["basePosNum_red"] != null && GameObject.Find("BaseTeam-blue-pos1") != null)
        {
            this.basePosNum_red = (int)PhotonNetwork.room.CustomProperties["basePosNum_red"];
            this.basePosNum_blue = (int)PhotonNetwork.room.CustomProperties["basePosNum_blue"];
        }

        // Index N moves each base to the marker "BaseTeam-blue-posN" or "BaseTeam-red-posN". For
        // example, 3 uses the "-pos3" markers.
        if (basePosNum_red > 0 || basePosNum_blue > 0)
        {
            Base.blue.tf.position = GameObject.Find("BaseTeam-blue-pos" + basePosNum_blue).transform.position;
            Base.blue.tf.rotation = GameObject.Find("BaseTeam-blue-pos" + basePosNum_blue).transform.rotation;

            Base.red.tf.position = GameObject.Find("BaseTeam-red-pos" + basePosNum_red).transform.position;
            Base.red.tf.rotation = GameObject.Find("BaseTeam-red-pos" + basePosNum_red).transform.rotation;
        }
        }
        // In multiplayer the first round starts from startCountdown instead.
        if (Game.isSinglePlayer)
        {
            g.startFirstRound();
        }

        // LETS EXTERNALS KNOW THAT THE GAME HAS STARTED
        OnGameStarted.Invoke();
    }

    /// <summary>
    /// Starts the round timer and the once-a-second housekeeping. Each call starts another pair of
    /// coroutines.
    /// </summary>
    public void startClock()
    { StartCoroutine(startCountdown());
        StartCoroutine(slowPhotonUpdate());
    }

    /// <summary>
    /// Runs every second while connected and acts only during Battle. It counts down the local
    /// player's idle logout and kicks other humans idle for more than inactivityLogout + 10
    /// seconds.
    /// </summary>
    System.Collections.IEnumerator slowPhotonUpdate()
    {
        while (PhotonNetwork.connected)
        {
            if (g.gameState == GameState.Battle)
            {
                {
                    if (PhotonNetwork.room != null)
                    {
// LOGOUT TIMER  *********** LOGOUT TIMER ************************************
                        if (g.client && Time.time - g.client.timeOfLastActivity > inactivityLogout)
                        {
                            // With the 180-second default, 185 idle seconds give ceil(190-185)=5
                            // and show "logged out in:5". At 190 seconds or more the value drops
                            // to 0 or below and LeaveRoom runs.
                            logoutCountdown = Mathf.CeilToInt(inactivityLogout + 10 - (Time.time - g.client.timeOfLastActivity));
                            if (logoutCountdown != prevLogoutCountdown)
                            {
                                if (logoutCountdown > 0)
                                {
                                    g.informBottom("[INACTIVE] You will be logged out in:" + logoutCountdown, 2);
                                }
                                else
                                {
                                    LeaveRoom(false);
                                }
                                prevLogoutCountdown = logoutCountdown;
                            }
                        }

                        // Each other human idle longer than inactivityLogout + 10 seconds is
                        // kicked through their netPlayer.
                        for (int i = 0; i < g.getOtherHumanPlayers().Length; i++)
                        {
                            Player playerAway = g.getOtherHumanPlayers()[i];
                            if (Time.time - playerAway.timeOfLastActivity > inactivityLogout + 10f)
                            {
                                playerAway.netPlayer.kickPlayer();
                            }
                        }

                    } // PhotonNetwork.room !=null
                    else
                    {
                        db.p("WARNING:  PhotonNetwork.room is NULL!");
                    }
                } // gameState=='battle'
            }
            yield return new WaitForSeconds(1);
        }

        // The loop ends on disconnect. If no room remains, the cause is recorded unless an earlier
        // callback already set one, and the client leaves.
        if (Game.isMultiplayer)
        {
            if (PhotonNetwork.room == null)
            {
                print("WARNING:  PhotonNetwork.room is NULL!");
                if (phpLogin.disconnectCause.Length == 0)
                {
                    phpLogin.disconnectCause = "Lost Room Connection";
                }
                LeaveRoom(false);
            }
        }
    }
/// <summary>
/// True while countdownToNextCarRound is counting 3-2-1.
/// </summary>
public bool countingToNextRound	{ get; private set; }


    public void startCountdownToNextCarRound()
    {
        StartCoroutine(countdownToNextCarRound());
    }


    /// <summary>
    /// Waits until a local client exists, then freezes its car and moves the camera to it. It
    /// counts 3-2-1 once per second, switches to Battle if needed, and unfreezes the client's and
    /// every bot's car.
    /// </summary>
    System.Collections.IEnumerator countdownToNextCarRound()
    {
        print("countdownToNextCarRound");
        countingToNextRound = true;

        while (!g.hasClient)
        {
            yield return new WaitForSeconds(1f);
        }
        g.client.drivingCar.startFreezeMode();
        g.carCam.moveCamToCar();

        int cCountdown = 3;
        global::Audio.Play(sndCountGetReady, sndCountGetReadyVol);
        while (cCountdown > 0)
        {
            CanvasGame.s.tInfoCenter.text = cCountdown.ToString();
           yield return new WaitForSeconds(1f);
           cCountdown--;
        }

        countingToNextRound = false;
        CanvasGame.s.tInfoCenter.text = "";
        if (g.gameState!=GameState.Battle)
        {
            g.startGameState(GameState.Battle);
        }
        g.client.drivingCar.stopFreezeMode();
        foreach (Player bot in BotManager.s.bots)
        {
            bot.drivingCar.stopFreezeMode();
        }
    }

    /// <summary>
    /// Waits for the local client, starts the first round, then ticks once per second while in a
    /// room. The master writes the time left and clients read it. When a ready clock reaches 0, the
    /// round ends once and the coroutine stops, so the next round needs startClock again.
    /// </summary>
    IEnumerator startCountdown()
    {
        while (!Game.s.hasClient)
        {
            db.p("waiting for client..");
            yield return new WaitForSeconds(0.5f);
        }
        g.startFirstRound();
        if (g.client.isInCar)
        {
            g.carCam.moveCamToCar();
        }
        while ((PhotonNetwork.connected && PhotonNetwork.room != null))
        {
            if (PhotonNetwork.isMasterClient)
            {
                masterClientIsReady = true;

                g.elapsedTime = Time.time - g.startTime;
                // For example, beganTimeLeft 300, startTime 10 and the current time 130 give
                // elapsed 120 and 180 seconds left.
                g.curTimeLeft = g.beganTimeLeft - g.elapsedTime;
                PhotonNetwork.room.CustomProperties["curTimeLeft"] = g.curTimeLeft;
                PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.CustomProperties);
            }
            else
            {
                if (PhotonNetwork.room.CustomProperties["curTimeLeft"] == null)  // happens if Clients get into a room before the masterClient
                {
                    print("WARNING: CustomProperties[curTimeLeft]==null !!!  (RESETING to 0.0)");
                    PhotonNetwork.room.CustomProperties["curTimeLeft"] = 0.0;
                    PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.CustomProperties);
                }
                g.curTimeLeft = (double)PhotonNetwork.room.CustomProperties["curTimeLeft"];
                if (g.curTimeLeft > 0)
                {
					masterClientIsReady = true;
				}
            }
			// The round ends only if the clock was marked ready. The flag is then reset so the
			// next clock must become ready again.
			if (masterClientIsReady && g.curTimeLeft <= 0)
            {
                CanvasGame.s.txtClock.text = "";
                g.curTimeLeft = 0;
                g.endRound();
                masterClientIsReady = false;
                break;
            }
            // Clock shows the round time left and is cleared once it reaches 0.
            if (g.curTimeLeft <= 0)
            {
                CanvasGame.s.txtClock.text = "";
            }
            else
            {
                // Positive time is formatted for the clock text. Zero or less clears it.
                CanvasGame.s.txtClock.text = Game.getClockTxt((float)g.curTimeLeft);
            }

            g.prevTimeLeft = g.curTimeLeft;
            yield return new WaitForSeconds(1);
        }
    }

	#endregion
	#region Application Focus
	/// <summary>
	/// Losing focus restarts the timeout coroutine. Regaining focus only sets the flag, which lets
	/// the running coroutine end.
	/// </summary>
	void OnApplicationFocus(bool hasFocus)
    {
        appHasFocus = hasFocus;

		print("OnApplicationFocus: hasFocus = " + hasFocus);
        if (!appHasFocus)
        {
            if (handleLostAppFocusCoroutine != null)
            {
                StopCoroutine(handleLostAppFocusCoroutine);
            }

            handleLostAppFocusCoroutine = StartCoroutine(handleLostAppFocus());
        }
    }
    /// <summary>
    /// Uses Photon server time, not Time.time, to measure how long the app has been unfocused.
    /// After 120 seconds it leaves the room, except for two specific logins, which only log.
    /// </summary>
    internal IEnumerator handleLostAppFocus()
    {
        serverTimeOfLostFocus = PhotonNetwork.time;
        while (!appHasFocus)
        {
            double elapsedTime = PhotonNetwork.time - serverTimeOfLostFocus;
            float timeOutInSeconds = 120;

            if (elapsedTime > timeOutInSeconds)
            {
                if (phpLogin.formLogin == "testadmin" || phpLogin.formLogin == "testadmin2")
                {
					print("Normally Kick for Lost Focus, ABORTing because Admin");
                }
                else
                {
					LeaveRoom();
                }
                yield break;
            }
            yield return null;
        }
    }
    #endregion
    #region SERVER STUFF     ROOM PROPERTY UPDATE

    /// <summary>
    /// An RPC that only acts on the master. It rebuilds the lobby roster strings from the player
    /// list and pushes them as room properties. Nicknames are written as "name  [level]," and
    /// logins as "login,".
    /// </summary>
    [PunRPC] public void roomNicknames_updateForLobby() // on [masterClient]
    {
        if (PhotonNetwork.isMasterClient)//  only the server can tell others what to do
        {
			string roomNicknames = "";
			string roomLogins = "";

			// PhotonNetwork.playerList can contain duplicates; dedup by Photon player ID so the
			// lobby roster string lists each real player once.
			var seenPlayerIds = new HashSet<int>();
            for (int i = 0; i < PhotonNetwork.playerList.Count(); i++)
            {
                PhotonPlayer otherPlayer = PhotonNetwork.playerList[i];
				if (otherPlayer == null) continue;
				if (!seenPlayerIds.Add(otherPlayer.ID)) continue;
				if (otherPlayer.CustomProperties["nickname"] != null)
                {
					int otherCurXP = 0;
					if (otherPlayer.CustomProperties["xp"] != null)
                    {
						// xp is a numeric string turned into a level. A player with nickname "abc"
						// at level 7 adds "abc  [7],".
						otherCurXP = Game.calcLevel(int.Parse((string)otherPlayer.CustomProperties["xp"]));
                    }
					roomNicknames += otherPlayer.CustomProperties["nickname"]?.ToString() + "  [" + otherCurXP + "],";
				}
				if (otherPlayer.CustomProperties["login"] != null)
                {
					roomLogins += otherPlayer.CustomProperties["login"]?.ToString() + ",";
				}
            }
            // Both strings keep their trailing comma. They replace the previous roster entirely.
            PhotonNetwork.room.CustomProperties["roomNicknames"] = roomNicknames;
            PhotonNetwork.room.CustomProperties["roomLogins"] = roomLogins;

            print("UPDATE Nicknames for Lobby");
            PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.CustomProperties); // leave this
        }
    }

    #endregion

    #region BOT STUFF




    /// <summary>
    /// Empty body. A bot's kills change nothing here.
    /// </summary>
    public void botKill(Player bot, Player playerKilled)
    {
    }

    #endregion




    /// <summary>
    /// Shows the XP message for 3.5 seconds. For example, 40 with "Flag" shows "Flag +40xp", while
    /// "Kill" shows just "+40xp". The clear is scheduled by method name, so renaming clearXPmsg
    /// would break it.
    /// </summary>
    public void informXPEarned(int xp, string informType)
    {
        curInformXP = xp;
        curInformType = informType;
		string informMsg = "+" + curInformXP + "xp";
		if (curInformType != "Kill")
			informMsg = curInformType + " " + informMsg;

		CanvasGame.s.tXPmsg.text = informMsg;
		CanvasGame.s.tXPmsg.enabled = true;
        Invoke("clearXPmsg", 3.5f);
    }

    private void clearXPmsg()
    {
		CanvasGame.s.tXPmsg.text = "";
		CanvasGame.s.tXPmsg.enabled = false;
    }

    #region RESULTS

    /// <summary>
    /// Virtual with a base result of 0. Subclasses may return rank points.
    /// </summary>
    public virtual int getMyRankPointsEarned(int rankWon) // VIRTUAL
    {return 0;

    }
    /// <summary>
    /// Orders players by XP earned, highest first. Equal XP puts the one with more flags first. For
    /// example, X with 100 XP and 1 flag against Y with 100 XP and 3 flags returns 2, so Y sorts
    /// ahead.
    /// </summary>
    public class PlayerCompare : Comparer<Player>
    {
        public override int Compare(Player playerX, Player playerY)
        {
            int xpEarnedX = playerX.getXPearned();
            int xpEarnedY = playerY.getXPearned();
            if (xpEarnedY - xpEarnedX == 0)
            {
                int flags = playerY.flagsWon - playerX.flagsWon;
                return flags;
            }

            return xpEarnedY - xpEarnedX;
        }
    }
    /// <summary>
    /// Refreshes remote stats, snapshots every player, and sorts both the live players and the
    /// snapshots. It then builds one results row per snapshot and publishes them through
    /// OnRoundResultsSet. Bots appear in sortedPlayerList but not in the rows.
    /// </summary>
    public virtual void sortThePlayerList()
    {
        readAllPlayerBattleProps();

		foreach (Player x in g.getAllPlayers())
        {
            RememberPlayerForResults(x);
        }
        sortedPlayerList = g.getAllPlayers().ToArray();
        winningTeam = g.winningTeam;
        System.Array.Sort(sortedPlayerList, new PlayerCompare());
        var sortedSnapshots = new List<ResultPlayerSnapshot>(resultPlayerSnapshots.Values);
        // Snapshots sort by xpEarned descending. Ties go to the lower actorId first, so the order
        // is the same on every call.
        sortedSnapshots.Sort(delegate(ResultPlayerSnapshot left, ResultPlayerSnapshot right)
        {
            int xpComparison = right.xpEarned.CompareTo(left.xpEarned);
            if (xpComparison == 0)
            {
                return left.actorId.CompareTo(right.actorId);
            }

            return xpComparison;
        });

        sortedPlayerListResults = new ExitGames.Client.Photon.Hashtable[sortedSnapshots.Count];
        for (int i = 0; i < sortedSnapshots.Count; i++)
        {
            ResultPlayerSnapshot resultPlayer = sortedSnapshots[i];
            int otherCurXP = resultPlayer.curXP;
            int xpEarnedAmt = resultPlayer.xpEarned;
            // A player on the winning team shows double XP. That is then scaled by Game.xpCoef and
            // floored: 25 earned on the winning team with xpCoef 2 shows "+100".
            if (resultPlayer.teamName == g.winningTeam)
                xpEarnedAmt *= 2;

            // "xp" and "total" both carry the player's current XP, not the earned amount.
            string otherTotalEarned = otherCurXP.ToString() ?? "";

            sortedPlayerListResults[i] = new ExitGames.Client.Photon.Hashtable();

            sortedPlayerListResults[i]["playerId"] = resultPlayer.actorId;
            // The rank is the 1-based position in the sorted snapshot order.
            sortedPlayerListResults[i]["rank"] = i + 1;
            sortedPlayerListResults[i]["name"] = resultPlayer.name;
            sortedPlayerListResults[i]["flags"] = resultPlayer.flagsWon.ToString() ?? "";
            sortedPlayerListResults[i]["kills"] = resultPlayer.killsWon.ToString() ?? "";
            sortedPlayerListResults[i]["deaths"] = resultPlayer.deathsDone.ToString() ?? "";
            sortedPlayerListResults[i]["goals"] = resultPlayer.goalsWon.ToString() ?? "";

            sortedPlayerListResults[i]["xp"] = otherTotalEarned;
            sortedPlayerListResults[i]["xpEarned"] = "+" + Mathf.FloorToInt(xpEarnedAmt * Game.xpCoef).ToString();
            sortedPlayerListResults[i]["total"] = otherTotalEarned;
            sortedPlayerListResults[i]["level"] = Game.calcLevel(otherCurXP).ToString() ?? "";
            sortedPlayerListResults[i]["teamName"] = resultPlayer.teamName;
            sortedPlayerListResults[i]["isClient"] = resultPlayer.isClient;
        }
        OnRoundResultsSet.Invoke(sortedPlayerListResults);


    }

	/// <summary>
	/// A copy of one player's result stats. Rows can be built from it after the Player object is
	/// gone.
	/// </summary>
	private sealed class ResultPlayerSnapshot
	{
		public int actorId;
		public string name;
		public string teamName;
		public int curXP;
		public int xpEarned;
		public int flagsWon;
		public int killsWon;
		public int deathsDone;
		public int goalsWon;
		public bool isClient;

		/// <summary>
		/// A null nickname or team name becomes "". The other fields are copied as they stand when
		/// called.
		/// </summary>
		public static ResultPlayerSnapshot From(Player player)
		{
			return new ResultPlayerSnapshot
			{
				actorId = player.actorID,
				name = player.nickname ?? "",
				teamName = player.teamName ?? "",
				curXP = player.curXP,
				xpEarned = player.getXPearned(),
				flagsWon = player.flagsWon,
				killsWon = player.killsWon,
				deathsDone = player.deathsDone,
				goalsWon = player.goalsWon,
				isClient = player.isClient
			};
		}
	}

    #endregion

    /// <summary>
    /// Runs once per GameManager. It is ignored when disabled or already leaving. It saves XP,
    /// records the finished match, self-destructs the client, leaves the Photon room and stops the
    /// stream bundle. It then either reloads the scene (switch team) or goes to the lobby.
    /// </summary>
    public void LeaveRoom(bool doSwitchTeam = false)
    {
		print("gameManager.LeaveRoom()");
        if (!enabled)
            return;
        if (leavingRoom)
        {

            return; // avoid the second time leaveroom() gets called after it is already leaving, because it takes 1 second to actually leave a room.!
        }


        // Set before any teardown, so callbacks fired during it, such as OnJoinedRoom or
        // OnDisconnectedFromPhoton, find it set.
        leavingRoom = true;
		print("leavingRoom="+leavingRoom);
        if (g.hasClient)
        {
            g.saveClientXP();
        }

		Zalritor.Core.Keys.OnboardingState.RecordMatchCompleted();

        // ==== MENU BUTTONS LEAVE ROOM WHEN YOU PRESS THEM =================
        if (PhotonNetwork.room != null)
        {
            if (g.client)
            {
				// The client removes its entity before the room is left. The returned string is
				// not used.
				string ignoreErrorAvoidLock = g.client.selfDestruct("Departed!");
            }
            PhotonNetwork.LeaveRoom();
        }

        if (GameObject.Find("StreamBundle"))
            GameObject.Find("StreamBundle").GetComponent<StreamBundle>().kill();

        if (doSwitchTeam)
        {
            StartCoroutine(switchTeam());
        }
        else
        {
            StartCoroutine(gotoLobby());
        }
    }

    /// <summary>
    /// Waits for the XP save to finish and the room to be left, then reloads the current scene. The
    /// new GameManager starts with leavingRoom false and shows team choice again.
    /// </summary>
    private System.Collections.IEnumerator switchTeam()
    {
        print("savingData...");
        while (g.savingData){ yield return null; }

        print("leaving room..");        
        while (PhotonNetwork.inRoom) { yield return null; }

        print("Switch Team!");
                SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }

    /// <summary>
    /// Waits for the save, then for at least 0.45 unscaled seconds in total. If the room is left
    /// after 0.2 seconds, the second loop adds the remaining 0.25. If the room is still open after
    /// 0.45 seconds, it proceeds anyway.
    /// </summary>
    private System.Collections.IEnumerator gotoLobby()
    {
        print("savingData...");
        while (g.savingData)
        {
            yield return null;
        }

        // Give the room teardown at least 0.45s before loading the lobby.
        float flushed = 0f;
        while (PhotonNetwork.inRoom && flushed < 0.45f)
        {
            flushed += Time.unscaledDeltaTime;
            yield return null;
        }
        while (flushed < 0.45f)
        {
            flushed += Time.unscaledDeltaTime;
            yield return null;
        }

        // Clearing the targets stops PUN from messaging this scene's objects. The next
        // GameManager's Awake recreates the set.
        PhotonNetwork.SendMonoMessageTargets = null;
        print("RESETING SendMonoMessageTargets to NULL");

        print("Loading Lobby..");
        SceneManager.LoadScene("Lobby");
    }

    public override void OnDisconnectedFromPhoton()
    {
        print("OnDisconnectedFromPhoton");
        // Leaves first, so the lobby load starts even when the connection dropped without a room
        // callback.
        LeaveRoom();

        PhotonNetwork.SendMonoMessageTargets = null;
        print("RESETING SendMonoMessageTargets to NULL");
        if (Zalritor.QA.GameEventRaiser.s != null) Zalritor.QA.GameEventRaiser.s.RaiseDisconnected();
    }

    public override void OnFailedToConnectToPhoton(DisconnectCause cause)
    {
        // Records the cause for later display. slowPhotonUpdate writes its own cause only when
        // this is still empty.
        phpLogin.disconnectCause = "FailedToConnect: " + cause;
        print("OnFailedToConnectToPhoton: " + cause);
    }

    public override void OnConnectionFail(DisconnectCause cause)
    {
        phpLogin.disconnectCause = "ConnectionFail: " + cause;
        print("OnConnectionFail: " + cause);
    }

    /// <summary>
    /// Does nothing when disabled or in single player. Otherwise it changes one key in myProps and
    /// resends the whole table.
    /// </summary>
    public void setMyCustomProp(string propName, string propValue)
    {
        if (!enabled)
            return;
        if (Game.isSinglePlayer)
            return;
        myProps[propName] = propValue;
        PhotonNetwork.player.SetCustomProperties(myProps);
    }

    /// <summary>
    /// Reads kill/death/flag/xp stats from each remote player's PhotonPlayer.CustomProperties into their
    /// in-memory Player fields. The local client is skipped because it is the live source of its own stats.
    /// </summary>
    public void readAllPlayerBattleProps()
    {
		foreach (Player player in g.getAllPlayers()) {
			if (player.isClient == false && player.netPlayer) {
				// Remote player: pull stats from their broadcast.
				player.netPlayer.readBattleResultProps();
			}
		}
	}

    /// <summary>
    /// Resets every player's round-scoped counters; for the local client the reset is also sent
    /// in its player CustomProperties.
    /// </summary>
    public void resetAllPlayerBattleProps()
    {
		foreach (Player player in g.getAllPlayers()) {
			resetMyBattleProps(player);
		}
	}

    /// <summary>
    /// Zeroes the round counters of any player. For the local client it also sends "0" strings for
    /// the same stats, including goalsWon only in a soccar game.
    /// </summary>
    private void resetMyBattleProps(Player player)
    {
        player.resetXPearned();
        player.killsWon=0;
        player.deathsDone = 0;
        player.flagsWon=0;
        player.goalsWon=0;
        if (player.isClient)
        {
            player.savedClientXP = false; // save it again if possible, also accept the new XP you are getting from now on
            myProps["xpEarned"]="0";
            myProps["killsWon"]="0";
            myProps["deathsDone"]="0";
            if (GameData.s.settings.isSoccarGame)
            {
                myProps["goalsWon"]="0";
            }
            myProps["flagsWon"]="0";
            PhotonNetwork.player.SetCustomProperties(myProps);
            print("*** resetMyProps ***");
        }
    }



    /// <summary>
    /// Sends a room property only when a room exists and the value differs. For example, a current
    /// int 3 with a new value 3 returns early, while a missing or non-int value is always written
    /// and the whole table is resent.
    /// </summary>
    public void setMyRoomProp(string propName,int propValue)
    {
        if (PhotonNetwork.room == null)
            return;
        var curValue = PhotonNetwork.room.CustomProperties[propName];
        if (curValue is int && (int)curValue == propValue)
            return;
        PhotonNetwork.room.CustomProperties[propName] = propValue;
        PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.CustomProperties);
    }


    /// <summary>
    /// Kick off the results coroutine on this client.
    /// </summary>
    public void doShowResults(string resultsMsg)
    {
        StartCoroutine(showResults(resultsMsg));
    }

    /// <summary>
    /// Shows the results, counts down waitBetweenRounds in real seconds, hides the results and
    /// starts the next round. Display and cleanup sit in try/catch blocks, so a UI failure still
    /// reaches beginNextRound.
    /// </summary>
    public System.Collections.IEnumerator showResults(string resultsMsg)
    {
	    if (sortedPlayerListResults == null)
		    Debug.LogError("showResults: sortedPlayerListResults==null — rows will be empty, round still advances.");
		// When the React UI is preferred the results go to its overlay and the in-scene
		// ResultsScreen stays hidden; otherwise the ResultsScreen shows them.
		bool useResultsSoa = Zalritor.UI.ReactUiSystem.PreferReactResults();
		float waitTimeLeft = GameData.s.settings.waitBetweenRounds;
		// The counter starts at the rounded-up wait. For example, 5.5 shows 6, and the loop then
		// runs 6 times (5.5 down to 0.5).
		g.countdownToNextRound = Mathf.Max(0, Mathf.CeilToInt(waitTimeLeft));
		try
		{
			if (useResultsSoa)
			{
				Zalritor.UI.ReactUiSystem.SetResultsOverlayForced(true);
				Zalritor.UI.UwbDesktopUiHost.RefreshOverlayVisibility();
				Zalritor.UI.GameUIBridge.s?.SetResultsHeadline(resultsMsg);
				// The ResultsScreen is found even when inactive and kept hidden while the React
				// overlay shows the results.
				if (global::ResultsScreen.s == null) global::ResultsScreen.s = UnityEngine.Object.FindFirstObjectByType<global::ResultsScreen>(FindObjectsInactive.Include);
				if (global::ResultsScreen.s != null) global::ResultsScreen.s.gameObject.SetActive(false);
			}
			else
			{
				if (global::ResultsScreen.s == null) global::ResultsScreen.s = UnityEngine.Object.FindFirstObjectByType<global::ResultsScreen>(FindObjectsInactive.Include);
				if (global::ResultsScreen.s != null) { global::ResultsScreen.s.gameObject.SetActive(true); global::ResultsScreen.s.ShowResultMsg(g.winningTeam, resultsMsg); }
				else Debug.LogError("showResults: no ResultsScreen in scene — skipping scoreboard; round still advances.");
			}
		}
		catch (System.Exception ex)
		{
			Debug.LogError("showResults: scoreboard display failed — round still advances. " + ex);
		}
        while (waitTimeLeft > 0)
        {
			g.countdownToNextRound = Mathf.CeilToInt(waitTimeLeft);
            if (!useResultsSoa && global::ResultsScreen.s && global::ResultsScreen.s.countdownTxt)
            {
                global::ResultsScreen.s.countdownTxt.text = "Next Round In: "+waitTimeLeft+" seconds...";
            }
            if (useResultsSoa)
            {
                // The React path publishes the countdown each tick because its overlay has no
                // countdown text of its own.
                Zalritor.UI.GameUIBridge.s?.PublishNow();
            }
yield return new WaitForSecondsRealtime(1f); // doesn't count timeScale, freezeFrames etc...
            waitTimeLeft--;
        }
        g.countdownToNextRound = 0;
        if (global::ResultsScreen.s && global::ResultsScreen.s.countdownTxt)
        {
            global::ResultsScreen.s.countdownTxt.text = "";
        }
        // The winning base's "Fireworks" child is reset through its FinishBox, if present, before
        // the next round.
        if (g.winningBase)
        {
            var fireworks = g.winningBase.transform.Find("Fireworks");
            var finishBox = fireworks ? fireworks.GetComponent<global::FinishBox>() : null;
            if (finishBox) finishBox.reset();
        }
        if (global::ResultsScreen.s) global::ResultsScreen.s.gameObject.SetActive(false);

		// Clear the React results overlay.
		try
		{
			if (useResultsSoa)
			{
				Zalritor.UI.ReactUiSystem.SetResultsOverlayForced(false);
				Zalritor.UI.UwbDesktopUiHost.RefreshOverlayVisibility();
			}
			Zalritor.UI.GameUIBridge.s?.ClearResults();
		}
		catch (System.Exception cleanupEx)
		{
			Debug.LogError("showResults: React results cleanup failed — round still advances. " + cleanupEx);
		}

        g.beginNextRound();
    }


    public virtual  void finish()// VIRTUAL
    {
    }


   /// <summary>
   /// Handles the local client capturing a flag. Captures during Results or within 5 seconds of the
   /// last one are ignored. Otherwise it tells the other clients, updates the team scores,
   /// publishes flagsWon and awards XP.
   /// </summary>
   public void ClientWonFlag()// was just client.wonFlag()
    {

        if (g.gameState == GameState.Results)
        {
            db.log("IGNORING: flagWon from client because GameState==Results");
            return;
        }
        if (Time.time - timeOfPrevClientWonFlag < 5f)
        {
            db.log("ABORTED FlagWon too fast!");
            return;
        }
        timeOfPrevClientWonFlag = Time.time;
        string msg = g.client.nickname +" captured the flag!";
        if (Game.isMultiplayer)
            {
                db.log("Client SENDING flagWon to Others..");
                // Only the other clients get the RPC. The local effects follow directly below.
                g.client.netPlayer.photonView.RPC("RPCflagWon", PhotonTargets.Others,g.client.photonID, msg);
            }
		g.inform(msg, 5);

        g.winningTeam = g.client.teamName;
        g.flagCaptured(g.client.curEntity);

        if (g.winningTeam == "red")
        {
            g.teamRedFlags++;
        }
        else if (g.winningTeam=="blue")
        {
            g.teamBlueFlags++;
        }
        g.updateTeamStats();
        setMyCustomProp("flagsWon", g.client.flagsWon.ToString()??"");

		int numEnemies = g.getTeamEnemies(g.client).Length;

		if (BotManager.s && BotManager.s.bots != null && BotManager.s.bots.Count > 0)
		{
			// When bots are present, the enemy count is limited to at most a quarter of the bot
			// count. For example, 8 bots cap it at 2.
			numEnemies = Mathf.Clamp(numEnemies, 1, Mathf.FloorToInt(BotManager.s.bots.Count / 4f));
		}

		// The base reward is floor(flagWinBonusCoef × (enemies + 1)), then scaled by the base
		// distance, the map and the global XP coefficients. For example, coefficient 10 with 3
		// enemies gives 40, and ×0.01×200×1 gives 80.
		int flagPts = Mathf.FloorToInt(GameData.s.settings.flagWinBonusCoef * (numEnemies + 1));
		flagPts = Mathf.RoundToInt(flagPts * GameData.s.settings.distBetweenBasesFlagWinBonusCoef * g.distBetweenBases * GameData.s.curMapInfo.flagXPRewardCoef);
		flagPts = Mathf.RoundToInt(flagPts * GameData.s.settings.earnXPcoef);

        // The raw points are added to the client. The message shows them scaled by Game.xpCoef.
        g.client.addXPearned(flagPts);
        informXPEarned(Mathf.FloorToInt(flagPts * Game.xpCoef), "Flag");
        g.client.damageICausedSinceCapture = 0; // reset
    }




    /// <summary>
    /// *** this should only be called as the masterClient so others don't FF back.. Be sure to check this is the masterClient first before calling it! ***
    /// </summary>
    public void UpdateRoomPropDropFlag(Player droppingPlayer, string flagName)
    {
        // Clears the owner only when the room still names this player as the holder, so a late
        // drop cannot erase a newer owner.
        if (droppingPlayer)
        {
            if (PhotonNetwork.isMasterClient)
            {
				if ((string)PhotonNetwork.room.CustomProperties[PhotonPropertyKeys.FlagOwner(flagName)] == droppingPlayer.photonID.ToString())
				{
                    db.log(flagName + " MASTERCLIENT: UpdateRoomPropDropFlag()");
                    updateRoomPropFlagOwner(flagName, null);
                }
            }
        }
    }

    /// <summary>
    /// Writes the grabbing player's photonID as the flag owner, or "" when grabPlayer is null (flag
    /// back at base). It then pushes the whole room table.
    /// </summary>
    public void updateRoomPropFlagOwner(string flagName, Player grabPlayer) // if grabPlayer is null then it RESETS it
    {
        db.log("I am MASTERCLIENT: " + flagName + " updateRoomPropFlagOwner: " + grabPlayer?.nickname);

		Flag flag = flagName == "red" ? FlagManager.s.flagRed : FlagManager.s.flagBlue;

        if (grabPlayer)
        {
            print("grabPlayer: " + grabPlayer.nickname + ":" + grabPlayer.photonID);
            PhotonNetwork.room.CustomProperties[PhotonPropertyKeys.FlagOwner(flagName)] = grabPlayer.photonID.ToString() ?? "";
        }
        else
        {
            PhotonNetwork.room.CustomProperties[PhotonPropertyKeys.FlagOwner(flagName)] = "";
        }
        db.log(">>>> PhotonNetwork.room.SetCustomProperties <<<<");

        PhotonNetwork.room.SetCustomProperties(PhotonNetwork.room.CustomProperties);
    }

    /// <summary>
    /// Logs flag-owner changes and keeps the last values seen. Keys missing from the changed set
    /// read as "", the same as "no owner".
    /// </summary>
    public override void OnPhotonCustomRoomPropertiesChanged(ExitGames.Client.Photon.Hashtable props)
    {
		if (props == null) return;

		// Flag-property values may be string or int depending on which sender wrote them.
		string flagOwnerBlue = props["flagOwner_blue"]?.ToString() ?? "";
		string flagOwnerRed  = props["flagOwner_red"]?.ToString() ?? "";

		// If the same values arrive twice in a row there's nothing new to log, so drop them.
		if (flagOwnerRed == prev_flagOwner_red && flagOwnerBlue == prev_flagOwner_blue) return;

        string curNickname_flagOwner_blue = FlagManager.s.flagBlue.ownerPentity?.player.nickname;
        string curNickname_flagOwner_red = FlagManager.s.flagRed.ownerPentity?.player.nickname;
        db.log("Flag Owners' RoomProps Updated!");
        
        if (flagOwnerBlue.Length > 0)
        {
			// The owner string is parsed as a photonID, so it has to hold digits.
			Player playerWhoHasBlueFlag = Game.s.getPlayerWithPhotonID(int.Parse(flagOwnerBlue));
			string showPrevFlagOwnerBlue = "BASE";  if (prev_flagOwner_blue.Length > 0) showPrevFlagOwnerBlue = prev_flagOwner_blue;
			if (flagOwnerBlue != showPrevFlagOwnerBlue)
				db.log("Blue Flag moving from " + showPrevFlagOwnerBlue + " to: " + playerWhoHasBlueFlag?.nickname + ".  According to me the current owner was: " + curNickname_flagOwner_blue);
			else
				db.log("Blue Flag owner " + showPrevFlagOwnerBlue + " has NOT changed from: " + playerWhoHasBlueFlag?.nickname + ".  According to me the current owner is: " + curNickname_flagOwner_blue);
        }

        if (flagOwnerRed.Length > 0)
        {
			Player playerWhoHasRedFlag = Game.s.getPlayerWithPhotonID(int.Parse(flagOwnerRed));
			string showPrevFlagOwnerRed = "BASE";  if (prev_flagOwner_red.Length > 0) showPrevFlagOwnerRed = prev_flagOwner_red;
			if (flagOwnerRed != showPrevFlagOwnerRed)
				db.log("Red Flag moving from " + showPrevFlagOwnerRed + " to: " + playerWhoHasRedFlag?.nickname + ".  According to me the current owner was: " + curNickname_flagOwner_red);
			else
				db.log("Red Flag owner " + showPrevFlagOwnerRed + " has NOT changed from: " + playerWhoHasRedFlag?.nickname + ".  According to me the current owner is: " + curNickname_flagOwner_red);
        }

        if (flagOwnerRed.Length == 0 && flagOwnerBlue.Length == 0)
			db.log("Neither Flag has an Owner Now!");
        
		// Stored after logging so the next update compares against these values.
		prev_flagOwner_blue = flagOwnerBlue;
		prev_flagOwner_red = flagOwnerRed;
    }

}
}
