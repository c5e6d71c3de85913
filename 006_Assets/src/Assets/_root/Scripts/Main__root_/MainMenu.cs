/*
 * Drives the multiplayer lobby menu: it switches between tabs, fills the room list from the Photon
 * room list, loads leaderboard and news text over HTTP, and starts the scene change that creates
 * or joins a room. Room, map and level choices are not kept here but forwarded through private
 * properties into GameData.s, which outlives the menu. In the Lobby scene, Start schedules
 * updateGUI once a second; each tick shows or hides panels for the current tab and rebuilds the
 * room buttons. setTab changes the tab and refreshes at once, and joinRoom or createRoomInternal
 * record the choices before loadScene switches scenes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalritor;
using Zalritor.Net;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using WebGLOverlayVisibility = Zalritor.UI.WebGLOverlayVisibility;

namespace Zalritor
{
    /// <summary>
    /// Scene component that owns the lobby state and exposes read-only views of it (CurrentTab,
    /// Leaders, NewsText, IsLoadingScene) for the UI to read.
    /// </summary>
    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Static handle to the most recently awakened instance, assigned in Awake.
        /// </summary>
        public static MainMenu s;
        
        /// <summary>
        /// Name of the active tab; updateGUI and updateRoomListing compare it against "Lobby",
        /// "Find", "Leaders" and "News" to decide what to show.
        /// </summary>
        private string menuMode = "Chat";
        
        private string newsText = "";
        
        private bool loadingScene;
        private bool holdingShiftDown;
        private string newRoomName = "";
           /// <summary>
           /// Raw leaderboard entries from the last successful ShowLeaders response, one
           /// comma-separated record per element.
           /// </summary>
           string[] leaders;
        
        private Game g;
        private LegacyLobbyView legacyLobbyView;

        /// <summary>
        /// This and the following properties hold no data of their own; reads and writes go
        /// straight to GameData.s, so the values stay there after this menu's scene is unloaded.
        /// </summary>
        private MapInfo chosenMap
        {
            get => GameData.s.choices.chosenMap;
            set => GameData.s.choices.chosenMap = value;
        }

        private bool roomIsHost
        {
            get => GameData.s.choices.isHost;
            set => GameData.s.choices.isHost = value;
        }

        private string chosenRoomName
        {
            get => GameData.s.chosenRoomName;
            set => GameData.s.chosenRoomName = value;
        }

        private int chosenRoomMinLevel
        {
            get => GameData.s.choices.chosenRoomMinLevel;
            set => GameData.s.choices.chosenRoomMinLevel = value;
        }

        private int chosenRoomMaxLevel
        {
            get => GameData.s.choices.chosenRoomMaxLevel;
            set => GameData.s.choices.chosenRoomMaxLevel = value;
        }

        public string CurrentTab => menuMode;

        public string[] Leaders => leaders;

        public string NewsText => newsText;

        public bool IsLoadingScene => loadingScene;
        
        /// <summary>
        /// Game.s must already exist when this runs, because it is dereferenced for the cursor call
        /// and cached in g for Update and updateGUI.
        /// </summary>
        private void Awake()
        {
            s = this;
            g = Game.s;
            menuMode = "Chat";
            Game.s.setCursor(true);
        }

        private void Start()
        {
            // Room defaults and the once-per-second refresh are only set up in the scene named
            // "Lobby"; in any other scene the menu keeps whatever GameData already holds.
            if (SceneManager.GetActiveScene().name != "Lobby")
                return;

            Game.isSinglePlayer = false;
            Game.netOff = false;
            roomIsHost = false;
            // Unity's integer Random.Range excludes the upper bound, so the default name is "Room
            // 1000" through "Room 9998".
            chosenRoomName = "Room " + Random.Range(1000, 9999);
            chosenRoomMinLevel = 0;
            // A max level of -1 is the "no maximum" value: the level setters skip clamping against
            // it and the room list shows no Max label for it.
            chosenRoomMaxLevel = -1;
            legacyLobbyView = LegacyLobbyView.Current;

            // First call at once, then every second; the call count kept in cGUIupdate gates the
            // Create button in updateRoomListing.
            InvokeRepeating(nameof(updateGUI), 0f, 1f);
        }
        
        /// <summary>
        /// Clamps the max level entry so it is never below the current min level selection.
        /// </summary>
        /// <param name="maxLevel">Value from max level input.</param>
        /// <returns>Actual max level to store (possibly clamped).</returns>
        public int SetRoomMaxLevel(int maxLevel)
        {
            // Clamping is skipped while the min is -1. Example: with min 10, an entry of 5 is
            // stored and returned as 10, so the UI can write the returned value back into its
            // field.
            if (chosenRoomMinLevel != -1 && maxLevel < chosenRoomMinLevel)
                maxLevel = chosenRoomMinLevel;
            chosenRoomMaxLevel = maxLevel;
            return chosenRoomMaxLevel;
        }

        /// <summary>
        /// Clamps the min level entry so it is never above the current max level selection.
        /// </summary>
        /// <param name="minLevel">Value from min level input.</param>
        /// <returns>Actual min level to store (possibly clamped).</returns>
        public int SetRoomMinLevel(int minLevel)
        {
            // Mirrors SetRoomMaxLevel. Example: with max 20, an entry of 25 becomes 20; with max
            // -1 (no maximum) any entry is kept as typed.
            if (chosenRoomMaxLevel != -1 && minLevel > chosenRoomMaxLevel)
                minLevel = chosenRoomMaxLevel;
            chosenRoomMinLevel = minLevel;
            return chosenRoomMinLevel;
        }

        /// <summary>
        /// Detects Shift press and release edges so the room list is rebuilt on the frame the state
        /// changes instead of waiting up to a second for updateGUI; in the editor this swaps the
        /// Create button between public and private.
        /// </summary>
        private void Update()
        {
            if( g.isInLobby)
            {
                bool isShiftDown = Input.GetKey( KeyCode.LeftShift ) || Input.GetKey( KeyCode.RightShift );
                if( !holdingShiftDown && isShiftDown )
                {
                    holdingShiftDown = true;
                    updateRoomListing();
                }
                else if( !isShiftDown && holdingShiftDown )
                {
                    holdingShiftDown = false;
                    updateRoomListing();
                }
                
            }
        }
        
        /// <summary>
        /// Count of updateGUI calls that passed the login check; it grows before the view check, so
        /// it also counts ticks where the view was still missing.
        /// </summary>
        int cGUIupdate;
        /// <summary>
        /// Buttons under the room list parent that have not yet been claimed in the current
        /// rebuild; filled at the start of updateRoomListing and destroyed by cleanRoomBtns at its
        /// end.
        /// </summary>
        List<GameObject> roomBtnsNotAccountedFor;
        
        public void updateGUI()
        {
            // Nothing is refreshed in single-player or before the login flag is set, so the tick
            // counter does not advance in those states either.
            if( Game.isSinglePlayer || !phpLogin.logged )
                return;

            cGUIupdate++;
            
            if (!legacyLobbyView)
                return;
            
            if (g.isInLobby)
                legacyLobbyView.bBack.gameObject.SetActive(PhotonNetwork.connected);

            // The room listing panel is shared by the "Lobby" and "Find" tabs; both rebuild it on
            // every tick. For other tabs the panel is turned off only if it is currently active.
            if( g.isInLobby && (menuMode == "Lobby" || menuMode == "Find") )
            {
                legacyLobbyView.panel_RoomListing.SetActive(true );
                updateRoomListing();
            }
            else if( legacyLobbyView.panel_RoomListing.activeInHierarchy )
                legacyLobbyView.panel_RoomListing.SetActive(false);
           
            if( g.isInLobby && menuMode == "Leaders" )
            {
                    legacyLobbyView.panel_leaders.SetActive(true );
            }
            else if( legacyLobbyView.panel_leaders.activeInHierarchy )
                legacyLobbyView.panel_leaders.SetActive(false);

            if( g.isInLobby && menuMode == "News" )
            {
                    legacyLobbyView.panel_news.SetActive(true);
            }
            else if( legacyLobbyView.panel_news.activeInHierarchy )
                legacyLobbyView.panel_news.SetActive(false);

            if (g.isInLobby)
                legacyLobbyView.playersRoomsTxt.text ="";
        }
        
        /// <summary>
        /// Rebuilds the leaderboard rows from scratch out of leaders; called after each successful
        /// ShowLeaders response.
        /// </summary>
        private void updateLeadersPanel()
        {            
            if (!legacyLobbyView)
                return;
            
            // Old rows are destroyed before the empty check, so an empty or missing response
            // leaves the panel blank rather than showing stale rows.
            legacyLobbyView.leaderBtnsParentTF.DestroyChildren();
            if( leaders == null || leaders.Length == 0)
                return;
            int cLeaders = 0;
            foreach(string s in leaders)
            {
                // The counter grows before the cap check, so at most 199 rows are built; it also
                // grows for skipped entries, so those still take up a rank number.
                if( ++cLeaders > 199 )
                    break;
                // Each entry splits on commas into name, raw XP and flag code, in that order;
                // entries without a comma are skipped.
                if( s.Split(","[0]).Length > 1 )
                {
                    string flagStr = s.Split(","[0])[2];
                    string nameStr = s.Split(","[0])[0];
                    Sprite flagSprite = GameData.s.GetFlagSprite( flagStr );
                    GameObject leaderObj = Instantiate( legacyLobbyView.leaderBtnPrefab );
                    
                    if( flagSprite != null )
                        leaderObj.transform.Find("Image_Flag").GetComponent<Image>().sprite = flagSprite;
                    leaderObj.transform.Find("Text_Rank").GetComponent<Text>().text = cLeaders+"";
                    leaderObj.transform.Find("Text_Name").GetComponent<Text>().text = nameStr;
                    // Displayed XP is the raw value scaled by Game.xpCoef and floored, while the
                    // level is computed from the unscaled raw value. Example: raw 1000 with a
                    // coefficient of 1.5 shows 1,500.
                    int displayXP = Mathf.FloorToInt(Game.xpCoef * int.Parse(s.Split(","[0])[1]));
                    leaderObj.transform.Find("Text_XP").GetComponent<Text>().text = displayXP.Commas();
                    leaderObj.transform.Find("Text_Level").GetComponent<Text>().text = Game.calcLevel( int.Parse(s.Split(","[0])[1]) )+"";
                    leaderObj.transform.SetParent(legacyLobbyView.leaderBtnsParentTF, false);
                }
            }

            
        }

        /// <summary>Selected map index on the create-room screen (0-based).</summary>
        public int CreateRoomSelectedMapIndex => createRoomSelectedMapIndex;

        /// <summary>Room name typed on the create-room screen.</summary>
        public string CreateRoomName => newRoomName;

        /// <summary>Min level for create-room (UI sets via SetRoomMinLevel).</summary>
        public int CreateRoomMinLevel => chosenRoomMinLevel;

        /// <summary>Max level for create-room (UI sets via SetRoomMaxLevel).</summary>
        public int CreateRoomMaxLevel => chosenRoomMaxLevel;

        /// <summary>
        /// Sets the map for create-room. UI: call when map selection changes.
        /// </summary>
        /// <param name="mapIndex">Index into available maps (0-based). Invalid indices are clamped to valid range.</param>
        public void SetCreateRoomMap(int mapIndex)
        {
            // An empty or missing map list resets the selection to 0; otherwise the index is
            // clamped, so with 4 maps an input of 7 becomes 3 and -2 becomes 0.
            MapInfo[] maps = GameData.s.settings.maps;
            if (maps == null || maps.Length == 0)
            {
                createRoomSelectedMapIndex = 0;
                return;
            }
            createRoomSelectedMapIndex = Mathf.Clamp(mapIndex, 0, maps.Length - 1);
        }

        /// <summary>
        /// Sets the new room name for create-room. UI: call from text field OnValueChanged or before Create.
        /// </summary>
        /// <param name="roomName">Room name; empty or null is treated as empty string.</param>
        public void SetCreateRoomName(string roomName)
        {
            newRoomName = roomName ?? "";
        }
        
        /// <summary>
        /// Rebuilds the room buttons in place: all current children are first marked unclaimed,
        /// each room reuses or creates its button through GetRoomBtn, which claims it, and
        /// cleanRoomBtns then destroys every button no room asked for. In "Find" mode a button is
        /// made per player instead of per room.
        /// </summary>
        void updateRoomListing()
        {
            if( !legacyLobbyView )
                return;
            
            int cRooms = PhotonNetwork.GetRoomList().Length;
            int cJoinableRooms = 0;
            int cPlayersInJoianbleRooms = 0;
            // Total players is summed over every listed room, including rooms later filtered out
            // as not joinable.
            showTotalPlayers = 0;
            
            roomBtnsNotAccountedFor = legacyLobbyView.roomBtnsParentTF.gameObject.GetAllChildren();

            RoomInfo[] roomsArray = PhotonNetwork.GetRoomList();
            // Sorting by player count, most first, sets both the button order and the order in
            // which duplicate display ids get their numbers.
            Array.Sort(roomsArray, new RoomCompare());
            List<RoomBtnData> roomBtnDataList = new List<RoomBtnData>();

            // Count rooms per display id
            Dictionary<int, int> roomUsage = new Dictionary<int, int>();
            // First pass counts how many rooms share each numeric display id, so the second pass
            // knows which labels need a number appended.
            foreach (var roomEntry in roomsArray)
            {
                int? displayId = roomEntry.CustomProperties["displayId"].CoerceDisplayId();
                if (!displayId.HasValue) continue;
                roomUsage.TryGetValue(displayId.Value, out int displayCount);
                roomUsage[displayId.Value] = displayCount + 1;
            }
            // Maintain per-room counters for appending sequence numbers
            Dictionary<int, int> roomSequenceUsage = new Dictionary<int, int>();
            
            foreach(RoomInfo roomEntry in roomsArray)
            {
                showTotalPlayers += roomEntry.PlayerCount;
                string roomName = roomEntry.Name;
                // Rooms with a usable display id are labelled by that number; the rest by their
                // Photon room name.
                string roomButtonName = roomEntry.CustomProperties["displayId"].CoerceDisplayId() is { } displayId
                    ? displayId.ToString()
                    : roomName;
                
                // If duplicates, append (count)
                if( roomEntry.CustomProperties["displayId"].CoerceDisplayId() is {  } seqDisplayId && roomUsage[seqDisplayId] > 1 )
                {
                    roomSequenceUsage.TryGetValue(seqDisplayId, out int displayCount);
                    displayCount++;
                    roomSequenceUsage[seqDisplayId] = displayCount;
                    roomButtonName += " (" + displayCount + ")";
                }
                
                // A room is listed only if its countdown is missing or at least 11, this client
                // has its map, its net version matches the local map's, and its state is not
                // Racing.
                if( roomEntry.CustomProperties["countdownToRace"] == null 
                    || Convert.ToInt32(roomEntry.CustomProperties["countdownToRace"]) >= 11 )
                {
                    string roomMapName = (string)roomEntry.CustomProperties["levelName"];
                    if( GameData.s.hasMap( roomMapName ) )
                    {
                        int curVersion = 0;
                        if( roomEntry.CustomProperties["netVersion"] != null )
                            curVersion = (int)roomEntry.CustomProperties["netVersion"];
                        else
                            curVersion = 0;
                        // The expected net version depends on whether the room has a min level
                        // above 0, so the same map can expect different versions for level-limited
                        // and open rooms.
                        bool minLevelPathRaceState = roomEntry.CustomProperties["minLevel"] != null &&
                                (int)roomEntry.CustomProperties["minLevel"] > 0;
                        int realVersion = GameData.s.getMapInfo( roomMapName ).GetNetVersion( minLevelPathRaceState );
                        if( curVersion == realVersion
                            && (GameState)roomEntry.CustomProperties["curGameState"] != GameState.Racing )
                        {
                            // Extract min and max level requirements
                            int thisRoomMinLevel = 0;
                            if( roomEntry.CustomProperties["minLevel"] != null )
                                thisRoomMinLevel = (int)roomEntry.CustomProperties["minLevel"];
                            // Builds the level label. Example: min 5 and max -1 gives "Min:5 ";
                            // min 0 and max 30 gives "Max:30"; min 0 and max -1 gives an empty
                            // label.
                            string levelReqStr = thisRoomMinLevel == 0 ? "" : $"Min:{thisRoomMinLevel} ";
                            
                            // Extract maxLevel (default to -1 for old rooms without maxLevel)
                            int thisRoomMaxLevel = -1;
                            if( roomEntry.CustomProperties["maxLevel"] != null )
                                thisRoomMaxLevel = (int)roomEntry.CustomProperties["maxLevel"];
                            levelReqStr += thisRoomMaxLevel == -1 ? "" : $"Max:{thisRoomMaxLevel}";
                            
                            cRooms++;
                            cJoinableRooms++;

                            if( menuMode == "Find" )
                            {
                                // In "Find" mode the room's comma-separated nickname list is
                                // turned into one data row per non-empty name, capped at the
                                // room's current player count so stale names past it are ignored.
                                string namesString = roomEntry.CustomProperties["roomNicknames"] as string;
                                if( namesString != null )
                                {
                                    string[] splitNames = namesString.Split( ",".ToCharArray() );
                                    int playerCount = 0;
                                    int playersInRoom = roomEntry.PlayerCount;
                                    if( playersInRoom > 0 )
                                    {
                                        foreach( string nameEntry in splitNames )
                                        {
                                            if( nameEntry != "" )
                                            {
                                                if( playerCount >= playersInRoom )
                                                    break;
                                                roomBtnDataList.Add( new RoomBtnData( roomEntry, roomButtonName,
                                                    roomMapName, thisRoomMinLevel, thisRoomMaxLevel, levelReqStr,
                                                    nameEntry ) );
                                                playerCount++;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                GameObject roomBtnObj = GetRoomBtn( roomButtonName, roomMapName, levelReqStr );
                                Button roomBtn = roomBtnObj.GetComponent<Button>();
                                roomBtn.onClick.RemoveAllListeners();
                                // Checks run in order: a level below the room's min locks it
                                // first, then fullness. Two seats are held back here: with
                                // MaxPlayers 10 the label reads "n / 8" and the room counts as
                                // full at 8 players.
                                Text playerCountTxt = roomBtn.transform.Find("Text_Players").GetComponent<Text>();
                                
                                // Check if player is below the room's min level
                                if( phpLogin.curLevel < thisRoomMinLevel )
                                {
                                    playerCountTxt.text = "[LOCKED]";
                                    roomBtn.interactable = false;
                                }
                                else if( roomEntry.PlayerCount >= ( roomEntry.MaxPlayers - 2 ))
                                {
                                    playerCountTxt.text = "[FULL]";
                                    roomBtn.interactable = false;
                                }
                                else
                                {
                                    playerCountTxt.text = roomEntry.PlayerCount + " / " + (roomEntry.MaxPlayers - 2);
                                    roomBtn.interactable = true;
                                    // roomName and the level values are locals of this loop
                                    // iteration, so each listener joins the room it was built for.
                                    roomBtn.onClick.AddListener(delegate
                                    {
                                        joinRoom( roomName, roomMapName, thisRoomMinLevel, thisRoomMaxLevel );
                                    } );
                                }
                            }
                        }
                    }
                }
            }

            showTotalRooms = cJoinableRooms;

            // The Create button is only added after more than three refresh ticks, and is moved to
            // the end so it always sits below the room buttons.
            if( menuMode == "Lobby" && cGUIupdate > 3 )
            {
                GameObject createObj;
                // Only in the editor does holding Shift turn the button into a private-room
                // creator; the choice is written into GameData each rebuild, and outside the
                // editor it is left unchanged.
                if (Application.isEditor && holdingShiftDown )
                {
                    GameData.s.choices.chosePrivateRoom = true;
                    createObj = GetRoomBtn("[ CREATE PRIVATE ]", "", "");
                }
                else
                {
                    if (Application.isEditor) GameData.s.choices.chosePrivateRoom = false;
                    createObj = GetRoomBtn("[ CREATE NEW ]", "", "");
                }

                createObj.transform.SetAsLastSibling();
                createObj.transform.Find("Text_Players").GetComponent<Text>().text = "";
                createObj.GetComponent<Button>().onClick.RemoveAllListeners();
                createObj.GetComponent<Button>().onClick.AddListener(delegate
                {
                    setTab( "CreateRoom" );
                } );
            }

            // Player rows are ordered by the level parsed from each nickname, highest first,
            // before their buttons are claimed.
            if( menuMode == "Find" )
            {
                if( roomBtnDataList.Count > 0 )
                {
                    RoomBtnData[] roomBtnDataArray = roomBtnDataList.ToArray();
                    Array.Sort( roomBtnDataArray, new RoomBtnCompare() );
                    foreach( RoomBtnData roomBtnData in roomBtnDataArray )
                    {
                        string levelReqStr = roomBtnData.levelReqStr == "-1" ? "" : roomBtnData.levelReqStr;
                        
                        // Capture roomBtnData in a local variable to avoid closure issues
                        var data = roomBtnData;
                        
                        GameObject roomBtnObj = GetRoomBtn( roomBtnData.name, roomBtnData.map, levelReqStr, roomBtnData.playerNickname );
                        Button roomBtn = roomBtnObj.GetComponent<Button>();
                        roomBtn.onClick.RemoveAllListeners();
                        Text playerCountTxt = roomBtn.transform.Find("Text_Players").GetComponent<Text>();
                        Text roomLevelReqTxt = roomBtn.transform.Find("Text_Mode").GetComponent<Text>();
                        
                        // Check if player meets minimum level requirement
                        if( phpLogin.curLevel < roomBtnData.roomMinLevel)
                        {
                            playerCountTxt.text = "[LOCKED]";
                            roomBtn.interactable = false;
                        }
                        else if( roomBtnData.roomInfo.PlayerCount >= ( roomBtnData.roomInfo.MaxPlayers - 1 ))
                        {
                            roomLevelReqTxt.text = "[FULL]";
                            roomBtn.interactable = false;
                        }
                        else
                        {
                            roomBtn.interactable = true;
                            roomBtn.onClick.AddListener(delegate
                            {
                                joinRoom( data.roomInfo.Name, data.map, data.roomMinLevel, data.roomMaxLevel );
                            } );
                        }
                    }
                }
            }
            
            // Runs last so that only buttons no room or player claimed in this pass are destroyed.
            cleanRoomBtns();
        }
        
        void cleanRoomBtns()
        {
            foreach(GameObject index in roomBtnsNotAccountedFor)
            {
                Destroy(index);
            }
        }

        /// <summary>
        /// Marks the passed button as still in-use. Do not need to check if there is such a button..
        /// This method has no side effect except for the cleanRoomBtns() method
        /// </summary>
        /// <param name="roomBtnObj"></param>
        /// <returns></returns>
        private GameObject accountRoomBtn(GameObject roomBtnObj)
        {
            // Removing the object takes it off the destruction list that cleanRoomBtns works
            // through.
            if(roomBtnsNotAccountedFor.Contains(roomBtnObj))
                roomBtnsNotAccountedFor.Remove(roomBtnObj);
            return roomBtnObj;
        }
        
        /// <summary>
        /// Finds a button by its room text, and in "Find" mode also by the nickname shown in its
        /// players text, so each player row keeps a separate button; otherwise it instantiates one.
        /// Either way the button is claimed for the current rebuild.
        /// </summary>
        GameObject GetRoomBtn( string roomName, string mapName, string levelReqStr, string playerName = "" )
        {
            // Find existing button
            foreach( Transform childTF in legacyLobbyView.roomBtnsParentTF )
            {
                if( childTF.Find( "Text_Room" ).GetComponent<Text>().text == roomName )
                {
                    if( playerName.Length == 0 )
                        return accountRoomBtn( childTF.gameObject );
                    if( childTF.Find( "Text_Players" ).GetComponent<Text>().text == playerName )
                        return accountRoomBtn( childTF.gameObject );
                }
            }

            // Create new
            GameObject roomBtnObj = Instantiate( legacyLobbyView.roomBtnPrefab );
            roomBtnObj.transform.Find( "Text_Room" ).GetComponent<Text>().text = roomName;
            if( playerName.Length > 0 )
                roomBtnObj.transform.Find( "Text_Players" ).GetComponent<Text>().text = playerName;
            roomBtnObj.transform.Find( "Text_Map" ).GetComponent<Text>().text = mapName;
            roomBtnObj.transform.Find( "Text_Mode" ).GetComponent<Text>().text = levelReqStr;
            roomBtnObj.transform.SetParent( legacyLobbyView.roomBtnsParentTF, false );
            // The prefab may already carry the pointer component, so it is only added when
            // missing.
            if( roomBtnObj.gameObject.GetComponent<PointerEventsController>() == null )
                roomBtnObj.gameObject.AddComponent<PointerEventsController>();
            return accountRoomBtn( roomBtnObj );
        }

        public void setTab( string newTab )
        {
            // Both listing and create panels are hidden first, so each case only turns on what its
            // tab needs.
            menuMode = newTab;
            if (!legacyLobbyView)
                legacyLobbyView = LegacyLobbyView.Current;
            if (legacyLobbyView)
            {
                legacyLobbyView.panel_RoomListing.SetActive(false);
                legacyLobbyView.panel_createRoom.SetActive( false );
            }
            
            switch( newTab )
            {
                case "CreateRoom":
                    prevCreateRoomTime = Time.time;
                    // With a single map there is nothing to pick, so the room is created with map
                    // 0 at once and the create panel is never shown.
                    if( GameData.s.settings.maps.Length == 1 )
                        createRoom( 0 );
                    else
                    {
                        if (legacyLobbyView)
                            legacyLobbyView.panel_createRoom.SetActive( true );
                    }
                    break;
                case "Lobby":
                    if(!legacyLobbyView)
                        break;
                    legacyLobbyView.panel_RoomListing.SetActive(true);
                    // Switching to "Lobby" or "Find" destroys all old buttons, so the two modes
                    // never reuse each other's per-room and per-player buttons.
                    legacyLobbyView.roomBtnsParentTF.DestroyChildren();
                    break;
                case "Find":
                    if(!legacyLobbyView)
                        break;
                    legacyLobbyView.roomBtnsParentTF.DestroyChildren();
                    break;
                case "Leaders":
                    StartCoroutine( ShowLeaders() );
                    break;
                case "News":
                    StartCoroutine( ShowNews() );
                    break;
            }
            if (legacyLobbyView)
                legacyLobbyView.updateUI();
            // Refreshing here shows the new tab right away instead of on the next one-second tick.
            updateGUI();
        }

        /// <summary>
        /// Picks the first room with a free seat and a countdown other than zero and makes this
        /// client its guest; with no rooms or no match it marks this client as host. The countdown
        /// is unboxed as a double, so the property must be stored as one.
        /// </summary>
        void getRaceRoom()
        {
            int CountOfRooms = PhotonNetwork.GetRoomList().Length;
            RoomInfo roomInfo = null;
            if( CountOfRooms == 0 )
            {
                print( "..no races available.." );
                roomIsHost = true;
            }
            else
            {
                RoomInfo[] roomsArray = PhotonNetwork.GetRoomList();
                foreach( RoomInfo roomEntry in roomsArray )
                {
                    if( roomEntry.PlayerCount < roomEntry.MaxPlayers
                        && (double)roomEntry.CustomProperties["countdownToRace"] != 0.0 )
                    {
                        roomInfo = roomEntry;
                        chooseMap( roomInfo.CustomProperties["levelName"] as string );
                        break;
                    }
                }

                if( roomInfo == null )
                    roomIsHost = true;
                else
                {
                    roomIsHost = false;
                    chosenRoomName = roomInfo.Name;
                }
            }
        }
        
        void chooseMap( string mapName )
        {
            print("chooseMap: "+mapName);
            chosenMap = GameData.s.getMapInfo( mapName );
        }
        
        /// <summary>
        /// Does nothing when phpLogin.s.alreadyLoggedIn() returns true. Otherwise the room, level
        /// range and map go into GameData before the scene change, then the garage is loaded if the
        /// settings have one, else the map itself.
        /// </summary>
        void joinRoom( string roomName, string mapName, int roomMinLevel, int roomMaxLevel )
        {
            if( phpLogin.s.alreadyLoggedIn())
                return;
            roomIsHost = false;
            chosenRoomName = roomName;
            chosenRoomMinLevel = roomMinLevel;
            chosenRoomMaxLevel = roomMaxLevel;
            chooseMap( mapName );
            phpLogin.updateXPstats();

            if( GameData.s.settings.hasGarage )
                loadScene( "Garage" );
            else
                loadChosenMap();
        }

        /// <summary>
        /// Joins a room by roomId (name), map name, and level range.
        /// </summary>
        /// <param name="roomName">Room id (PUN room name).</param>
        /// <param name="mapName">Map name (used to choose map info and scene).</param>
        /// <param name="roomMinLevel">Min level of the room.</param>
        /// <param name="roomMaxLevel">Max level of the room.</param>
        public void JoinRoomByName(string roomName, string mapName, int roomMinLevel, int roomMaxLevel)
        {
            joinRoom(roomName, mapName, roomMinLevel, roomMaxLevel);
        }

        private int createRoomSelectedMapIndex;
        private int showTotalRooms;
        private int showTotalPlayers;
        public static float prevCreateRoomTime = 0;

        /// <summary>
        /// UI: Create room with the given map index (garage if available).
        /// Call createRoomSkipGarage to skip the garage and go straight to the track.
        /// </summary>
        /// <param name="mapIndex">Index into available maps (0-based).</param>
        public void createRoom( int mapIndex )
        {
            createRoomInternal( mapIndex, false );
        }

        /// <summary>
        /// UI: Create room with the given map and skip garage (go straight to track).
        /// </summary>
        /// <param name="mapIndex">Index into available maps (0-based).</param>
        public void createRoomSkipGarage( int mapIndex )
        {
            createRoomInternal( mapIndex, true );
        }

        /// <summary>
        /// Same early exit as joinRoom. mapIndex is used without clamping, so it must be a valid
        /// index into settings.maps; SetCreateRoomMap is the clamped route.
        /// </summary>
        void createRoomInternal( int mapIndex, bool skipGarage )
        {
            if( phpLogin.s.alreadyLoggedIn())
                return;
            if (!legacyLobbyView)
                legacyLobbyView = LegacyLobbyView.Current;
            if (legacyLobbyView && legacyLobbyView.panel_createRoom)
                legacyLobbyView.panel_createRoom.SetActive( false );
            string mapName = GameData.s.settings.maps[mapIndex].name;
            chooseMap( mapName );

            // An empty name gets a random "Room 1000" to "Room 9998" name, which is also kept in
            // newRoomName for later creates.
            if ( newRoomName.Length == 0 )
                newRoomName = "Room " + Random.Range( 1000, 9999 );

            chosenRoomName = newRoomName;

            roomIsHost = true;
            // skipGarage only matters when the settings have a garage; without one the map loads
            // either way.
            if( !skipGarage && GameData.s.settings.hasGarage )
                loadScene( "Garage" );
            else
                loadChosenMap();
        }

        /// <summary>
        /// Loads the chosen map scene (from create-room or join flow). UI: call to proceed to game.
        /// </summary>
        public void loadChosenMap()
        {
            // With no chosen map, the first configured map is used, so settings.maps must not be
            // empty here.
            if( chosenMap == null )
                chooseMap( GameData.s.settings.maps[0].name );
            Game.s.setCursor(true);
            loadScene( chosenMap.name );
        }

        /// <summary>
        /// Loads the given Unity scene by name. UI can use for Garage, Lobby, or other scene switches.
        /// </summary>
        /// <param name="sceneName">Scene name (build settings scene name).</param>
        public void loadScene( string sceneName )
        {
            // loadingScene is set and never cleared in this class, so after the first call any
            // further load requests on this instance are ignored.
            if (loadingScene)
                return;
            Game.s.setCursor(true);
            loadingScene = true;
            // Overlay visibility is applied for the target scene before the load begins.
            WebGLOverlayVisibility.Apply(sceneName);
            if (!legacyLobbyView)
                legacyLobbyView = LegacyLobbyView.Current;
            if (legacyLobbyView)
            {
                if (legacyLobbyView.panel_RoomListing)
                    legacyLobbyView.panel_RoomListing.SetActive(false);
                if (legacyLobbyView.loadingObj)
                    legacyLobbyView.loadingObj.SetActive(true);
            }
            // Loading waits one frame so the panel changes and loading indicator above are drawn
            // before the synchronous LoadScene call.
            StartCoroutine( startLoadScene( sceneName ));
        }

        IEnumerator startLoadScene( string sceneName )
        {
            yield return null;
            SceneManager.LoadScene( sceneName );
        }

        /// <summary>
        /// Set while a leaderboard request is in flight so repeated tab clicks do not start
        /// overlapping requests.
        /// </summary>
        private bool wwwBusy_ShowLeaders;
        
        IEnumerator ShowLeaders()
        {
            if( wwwBusy_ShowLeaders )
                yield break;
            wwwBusy_ShowLeaders = true;
            WWWForm form = new WWWForm();
            // The login name sent is formLogin, or loggedWithIP when formLogin is empty and
            // loggedWithIP is not.
            string loginName = phpLogin.formLogin.Length == 0 && phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin;
            form.AddField( "loginName", loginName );
            using( UnityWebRequest www = UnityWebRequest.Post( phpLogin.URL_getLeaders, form) )
            {
                yield return www.SendWebRequest();

                if( www.hasError() )
                {
                    print( "hasError: " + phpLogin.URL_getLeaders );
                    print( "www error: " + www.error + ":" + www.text() );
                }
                else
                {
                    string result = www.text();
                    // The response body is split on '~' into leaderboard entries, which
                    // updateLeadersPanel then splits on commas.
                    leaders = result.Split( "~"[0] );
                    updateLeadersPanel();
                }
            }

            // The busy flag is cleared after both success and error, so a failed request can be
            // retried from the tab.
            wwwBusy_ShowLeaders = false;
        }
 
        /// <summary>
        /// Shows a connecting message, posts callback=getNews to callback.php under
        /// phpLogin.phpPath, then shows either the response body or the error with a retry message.
        /// Unlike ShowLeaders it has no in-flight guard.
        /// </summary>
        IEnumerator ShowNews()
        {
            SetNewsText("\n...Connecting...");
            WWWForm form = new WWWForm();
            form.AddField( "callback", "getNews" );
            using( UnityWebRequest www = UnityWebRequest.Post( phpLogin.phpPath + "callback.php", form) )
            {
                yield return www.SendWebRequest();

                if( www.hasError() )
                    SetNewsText(www.error + "\n(Sorry)\n Cannot connect at this time.\nPlease try again later." );
                else
                    SetNewsText(www.text());
            }
        }

        /// <summary>Sets news text and applies it to the lobby view if present.</summary>
        private void SetNewsText(string value)
        {
            // The text is stored even when no view is found, so NewsText still returns it.
            newsText = value ?? "";
            if (!legacyLobbyView)
                legacyLobbyView = LegacyLobbyView.Current;
            if (legacyLobbyView && legacyLobbyView.newsText)
                legacyLobbyView.newsText.text = newsText;
        }

        private void tp()
        {
            setTab("CreateRoom");
        }

        /// <summary>
        /// Orders rooms by player count, most first. Example: X with 3 and Y with 5 gives 2, so Y
        /// sorts before X.
        /// </summary>
        class RoomCompare : Comparer<RoomInfo>
        {
            public override int Compare( RoomInfo roomX, RoomInfo roomY )
            {
                int roomXint = roomX.PlayerCount;
                return roomY.PlayerCount - roomXint;
            }
        }

        /// <summary>
        /// Orders player rows by the level in each nickname, highest first, so "Racer [12]" comes
        /// before "Racer [3]".
        /// </summary>
        class RoomBtnCompare : Comparer<RoomBtnData>
        {
            public override int Compare( RoomBtnData roomA, RoomBtnData roomB )
            {
                int roomXint = parseLevelFromName(roomA.playerNickname);
                return parseLevelFromName(roomB.playerNickname) - roomXint;
            }
            
            private int parseLevelFromName(string name)
            {
                // Reads the digits between the last '[' and the last ']'; a name with no '['
                // counts as level 0 and sorts last.
                if (name.Contains("["))
                {
                    int start = name.LastIndexOf("[") + 1;
                    int end = name.LastIndexOf("]");
                    string levelStr = name.Substring(start, end - start);
                    return int.Parse(levelStr);
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// One "Find" mode row: the room, its label, map, level range and level label, plus the one
        /// player nickname the button shows.
        /// </summary>
        private struct RoomBtnData
        {
            public RoomInfo roomInfo;
            public string name;
            public string map;
            public int roomMinLevel;
            public int roomMaxLevel;
            public string levelReqStr;
            public string playerNickname;

            public RoomBtnData( RoomInfo roomInfo, string name, string map, int roomMinLevel, int roomMaxLevel, string levelReqStr, string playerNickname )
            {
                this.roomInfo = roomInfo;
                this.name = name;
                this.map = map;
                this.roomMinLevel = roomMinLevel;
                this.levelReqStr = levelReqStr;
                this.roomMaxLevel = roomMaxLevel;
                this.playerNickname = playerNickname;
            }
        }
    }
}
