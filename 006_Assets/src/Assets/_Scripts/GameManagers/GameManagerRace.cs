using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Zalritor.UI.Modal;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Zalritor
{
  public class GameManagerRace : GameManager
  {
    public static GameManagerRace s;

    [Space(20)]
    [Header("Race")]
    public int totalLaps = 1;
    public GameObject raceFinishObj;
    public GameObject raceStartObj;
    FinishBox finishBox;
    public Stoplight stoplight;
    public Texture bgResultsRace;
    public Texture lobbyBtnImg;
    [Space(10)]
    public int bgResultsRace_Xsep = 60;
    public int bgResultsRace_Xpos = 20;
    public int bgResultsRace_Ypos = 0;
    public int returnToLobbyYPos = -100;
    CarInfo[] sortedCarInfoList;
    public GUIStyle activeStyle;

    int raceCountdownSecondsLeft = 999999;

    [Space(10)]
    public int numBotLookAheadPathPoints = 12;
    public float baseBotSpeedCoef = 4.0f;
    public float botSpeedSeparation = 0.2f;
    public int lineUpDistSep = 15;
    public float botDifficultyCoef = 0.2f;  // largest % bots math calculation will need


    public class CarInfoPlayerCompare : Comparer<CarInfo>
    {
      // called by Array.Sort( CarInfo[] CarInfoList, new CarInfoPlayerCompare () )
      // if method:Compare returns >0  x is placed after y

      public override int Compare (CarInfo playerX, CarInfo playerY)
      {
        return playerX.rankWon - playerY.rankWon;  // player with FIRST rank is placed FIRST!
      }

    }

    int startPosNum = 0;
    bool raceStarted = false;
    Vector3 startPos;

    void Awake ()
    {
      base.Awake ();  // GameManager.cs awake stuff
      s = this;
    }

    // Use this for initialization
    void Start ()
    {
      doStart ();

      
      // ---------------------------
      // ------- FIND PHOTON -----
      // ---------------------------
      photon = GameObject.Find ("Photon");  

      // Play audio is done by selecting GameManager or it's children: PlaySFX

      // ---------------------------
      // ------- PHOTON ---------
      // ---------------------------
      if ( Game.isSinglePlayer || GameData.s.choices.isHost ) { 
        Hashtable customRoomProperties = new Hashtable ();
        customRoomProperties.Add ( "levelName", GameManager.s.sceneName );
        customRoomProperties.Add ( "netVersion", GameData.s.curMapInfo.GetNetVersion( GameData.s.choices.chosenRoomMinLevel > 0 ) );
        customRoomProperties.Add ( "kills", 0 );
        customRoomProperties.Add ( "blueKills", 0 );
        customRoomProperties.Add ( "redKills", 0 );
        customRoomProperties.Add ( "blueFlags", 0 );
        customRoomProperties.Add ( "redFlags", 0 );
        customRoomProperties.Add ( "startTimeRaceCountdown", 0.0d );
        customRoomProperties.Add ( "curGameState", 0 );
        customRoomProperties.Add ( "countdownToRace", -1 );
        customRoomProperties.Add ( "totalTimeRaceCountdown", GameData.s.settings.totalTimeRaceCountdown);   // check for this tag when player join every time

        string[] customRoomPropertiesForLobby = new string[]{ "levelName", "countdownToRace", "netVersion" };

        int _maxPlayersPerRoom = GameData.s.settings.maxPlayersPerRoom;

        if (!Game.isSinglePlayer) {
          RoomOptions roomOptions = new RoomOptions ();
          roomOptions.CustomRoomProperties = customRoomProperties;
          roomOptions.CustomRoomPropertiesForLobby = customRoomPropertiesForLobby;
          roomOptions.MaxPlayers = (byte) _maxPlayersPerRoom;
          PhotonNetwork.CreateRoom (GameData.s.chosenRoomName, roomOptions, TypedLobby.Default);
        }
      } 
      else {
        PhotonNetwork.JoinRoom ( GameData.s.chosenRoomName );
      }

      if (Game.isSinglePlayer) startGame ();  // no room to join offline: the race starts on its own
      else StartCoroutine (connectToRoom ());
    }

    
    // is called from GameManagerBase when loading is complete
    public override void startGame()
    {
      print ("GameManagerRace:StartGame()");
      startClient ( "red" );  // the countdown below freezes and films the client's car: spawn it first (StartRace's call then finds it)
      Game.rankCount = 0;     // a new race: nobody has finished yet

        
      myProps = new Hashtable ();
      myProps.Add ( "xpEarned", "0" );
      myProps.Add ( "killsWon", "0" );
      myProps.Add ( "rankWon", "999" );
      myProps.Add ( "rankWonElapsedTime", "0" );
      myProps.Add ( "xp", phpLogin.curXP.ToString() ?? "" );
      myProps.Add ( "login", phpLogin.formLogin ?? "");
      myProps.Add ( "nickname", phpLogin.formNickname ?? "" );
      myProps.Add ( "upgrades", phpLogin.getUpgradesTxt () );
      myProps.Add ( "avatarConfig", PlayerPrefs.GetString ( MTAvatar.prefName ) );
      PhotonNetwork.player.SetCustomProperties (myProps);
        

      

      // double check chosenCarNum  .. if 1 too big
      if (Game.chosenCarNum-1 > GameData.s.settings.carPrefabs.Length)
      {
        print (">>>>>>>>>>>>>>>>>>>>>>>> WARNING :  chosenCar does not exist!");
        Game.chosenCarNum = 1;
      }
      if (Game.chosenCarNum == 0)
      {
        Game.chosenCarNum = 1;
      }
      


      // -------------------------------
      // -------- CarInfo -------------
      // -------------------------------
      // we create a CarInfo for this client here
      createCarInfoFor(g.client.drivingCar);


      if (Game.isSinglePlayer) {
        g.startTimeRaceCountdown = Time.time;
      } else 
      {
        // -------------------------------------
        // -------- COUNTDOWN ------------------
        // ------------------------------------- 
        // time is now to start countdown !
        if (PhotonNetwork.isMasterClient)
        {
          g.startTimeRaceCountdown = PhotonNetwork.time;
          ((Room)PhotonNetwork.room).CustomProperties[ "startTimeRaceCountdown" ] = g.startTimeRaceCountdown;
          PhotonNetwork.room.SetCustomProperties ( ((Room)PhotonNetwork.room).CustomProperties );
        }
        else 
        {
          g.startTimeRaceCountdown = (double) ((Room)PhotonNetwork.room).CustomProperties[ "startTimeRaceCountdown" ];
          GameState _gameState = (GameState) ((Room)PhotonNetwork.room).CustomProperties[ "curGameState" ];
          // Player may try to join countdown BEFORE it ends
          if (_gameState != GameState.Countdown) 
          {
            print ("PROBLEM:  Mode is NOT countdown .. assume Race Already Started - Go Back To Lobby" );
            LeaveRoom (false);   // photon leave room.. back to lobby !
          }
        }
      } 


      // -------------------------------------
      // -------- RACE START OBJECTS ------------------
      // ------------------------------------- 
      Instantiate ( raceStartObj, g.paths.points[0].position, g.client.tf.rotation);
      // The FinishBox counts Cars that enter our Finish area to count our laps ..
      //   then if we're done, it then calls raceFinishBox.finish() - to sort players

      GameObject go_RaceFinishObj = Instantiate ( raceFinishObj, g.paths.points[0].position, g.client.tf.rotation);
      finishBox = go_RaceFinishObj.GetComponentInChildren<FinishBox>();

      
      if (Game.chosenPhase == Game.kPhaseFreeRoam ) {
        NetCar netCarClient = g.client.gameObject.GetComponent<NetCar>();
        netCarClient.startRace();
      } else 
      {  
        StartCoroutine(startRaceCountdown());
        // the race starts when the countdown ends
      }

    }

    public Transform getStartTF() {
      startPosNum++;
      GameObject go_StartPos = new GameObject ( "startPos " + startPosNum );
      Transform tf = go_StartPos.transform;

      tf.position = Paths.s.points[0].position;
      tf.rotation = Paths.s.points[0].rotation;
      
      Vector3 v =  tf.position;

      // --- line up code ---
      switch ( startPosNum)
      {
        case 1:  // one x to the left
          v -= tf.right * lineUpDistSep;
          break;
        case 2:  // one x to the right
          v += tf.right * lineUpDistSep;
          break;
        case 3:  // one x to the left - one y forward
          v -= tf.right * lineUpDistSep;
          v += tf.forward * lineUpDistSep *2;
          break;
        case 4:   // one x to the right - one y forward
          v += tf.right * lineUpDistSep;
          v += tf.forward * lineUpDistSep *2;
          break;
        case 5: // one x to the left - two y forward
          v -= tf.right * lineUpDistSep;
          v += tf.forward * lineUpDistSep *4;
          break;
        case 6: // one x to the right - two y forward
          v += tf.right * lineUpDistSep;
          v += tf.forward * lineUpDistSep *4;
          break;
      }
            
      tf.position = v;

      return tf;
    }


    /// <summary>
    // Called to FINISH THE RACE ! .. for client and bots
    // Notice, just call FinishBox.finish()
    /// </summary>
    public override void finish() {
      if (finishBox) {
        finishBox.finish ();
      }
      sortThePlayerList();
    }  // finish()




    IEnumerator startRaceCountdown ()
    {
      // -------- CAM IN --------
      g.client.drivingCar.startFreezeMode ();
      g.carCam.startCam ();

      float _totalTimeRaceCountdown = GameData.s.settings.totalTimeRaceCountdown;
      if ( Game.isSinglePlayer || PhotonNetwork.countOfPlayers <= 1) _totalTimeRaceCountdown = 6f;


      StartCoroutine ( g.setGameState ( GameState.Countdown  ) );

      // if we aren't Master Client ..wait for custom property startTime.
      while ( g.startTimeRaceCountdown == 0.0d  )
      {
        // wait for master client to set startTime 

        if ( Game.isSinglePlayer ) {
          g.startTimeRaceCountdown = Time.time;
        }
        else 
        {
          if (PhotonNetwork.isMasterClient)
          {
            g.startTimeRaceCountdown = PhotonNetwork.time;

            if ( g.startTimeRaceCountdown > 0.0f) {
              print ("__NEW startTime:" + g.startTimeRaceCountdown);

              ((Room)PhotonNetwork.room).CustomProperties[ "startTimeRaceCountdown" ] = g.startTimeRaceCountdown;
              PhotonNetwork.room.SetCustomProperties ( ((Room)PhotonNetwork.room).CustomProperties );
              break;
            } 
          }
          else 
          {
            if (PhotonNetwork.room != null) 
                g.startTimeRaceCountdown = (double) ((Room)PhotonNetwork.room).CustomProperties[ "startTimeRaceCountdown" ];
            else  g.startTimeRaceCountdown = 0.0f;

            if ( g.startTimeRaceCountdown > 0.0f)
              break;
          }
        }
      
        yield return new WaitForSeconds(0.1f);
      }


      // ------------------------------------------
      // -------- COUNTDOWN - WAIT TO FINISH ------
      // ------------------------------------------
      while (raceStarted == false && (Game.isSinglePlayer || PhotonNetwork.connected)) {
        if ( Game.isSinglePlayer ) {
          g.elapsedTime = Time.time - g.startTimeRaceCountdown;
        } else 
          g.elapsedTime = PhotonNetwork.time-g.startTimeRaceCountdown;
        
        g.curTimeLeft = _totalTimeRaceCountdown - g.elapsedTime;
        
        int intTimeLeft = Mathf.FloorToInt((float)g.curTimeLeft);

        if (intTimeLeft < raceCountdownSecondsLeft) {
          raceCountdownSecondsLeft = intTimeLeft;
          if (Game.isMultiplayer) if (PhotonNetwork.isMasterClient) setMyRoomProp ( "countdownToRace", raceCountdownSecondsLeft);
          // ^^ this will help us show a countdown update if a player is JOINING while countdown is running
        }


        if ( stoplight != null) {

          if ( !stoplight.isFlagGirlActive && g.curTimeLeft <= 6) {
            stoplight.startFlagGirl();
          }

          if (!stoplight.isActive && g.curTimeLeft <= 3) {
            StartCoroutine(stoplight.startCountdown());
          }

        } else print ("WARNING! stoplight is null!");

        if ( g.curTimeLeft < 1 ) {
          print ("----------------------------------------------------");
          print ("Start Race!");
          raceStarted = true;

          if ( Game.isSinglePlayer || PhotonNetwork.isMasterClient || g.curTimeLeft < -1  )  {
            NetCar netCarClient = g.client.gameObject.GetComponent<NetCar>();
            netCarClient.startRace();
          }

          CanvasGame.s.txtClock.text = "";
          g.curTimeLeft = 0;
        } else {
          CanvasGame.s.txtClock.text = Game.getClockTxt ( (float) g.curTimeLeft, false);
          yield return new WaitForSeconds(0.01f);
        }

      }

    } // StartRaceCountdown()


    public void StartRace()
    {

      print ("GameManagerRace:StartRace() > startClient() , startSpawnBots()");

      // tell clients start racing !
      this.startClient ( "red" );
      g.client.drivingCar.stopFreezeMode ();  // the countdown froze it
      botManager.startSpawnBots ();

      StartCoroutine ( g.setGameState ( GameState.Racing  ) );

    }

    // ----------------------------------
    // ----------- RESULTS ---------------
    // ----------------------------------
    /*
    ~~~~~~ rankPointsEarned ~~~~~~
    .. phases before kill all only
    END OF RACE
    rankPointsEarned = Game.totalRacers - rankWon + 1;
    */
    public override int getMyRankPointsEarned (int rankWon) {
      print ("getMyRankPointsEarned for RANK:" + rankWon);

      int rankPointsEarned = 0;
      if ( Game.chosenPhase >= Game.kPhaseKillAll) {
        print ("Game.chosenPhase=" + Game.chosenPhase + ", so No Rank Points Earned!");
        return 0;
      }
  
      if (rankWon > 0 &&  rankWon < GameData.s.settings.maxPlayersPerRoom) {
        rankPointsEarned = Game.totalRacers - rankWon + 1 ;
        print ("Game.totalRacers:"+Game.totalRacers);
        print ("SO rankPoints=" + rankPointsEarned);
      } else {
        print("getMyRankPointsEarned:WARNING rankWon is either 0, or " + rankWon + " >=GameData.s.settings.maxPlayersPerRoom:" + GameData.s.settings.maxPlayersPerRoom);
      }
      // safeguard
      if (rankPointsEarned < 0) {
        print ("WARNING: points<0 so defaulting to 0");
        rankPointsEarned = 0;
      }

      print ("rankPoints=" + rankPointsEarned);
      return rankPointsEarned;
    }



    // We create CarInfo for us AND each other photonPlayer
    // we use CarInfo objects to sort race finish list for results
    CarInfo createCarInfoFor (mgCar _car)
    {
      // create a CarInfo for player to update results screen with
      GameObject go_CarInfoClient = new GameObject ( "CarInfo" + _car.player.nickname );
      CarInfo carInfoClient = go_CarInfoClient.AddComponent<CarInfo>();
      carInfoClient.actorID = _car.player.actorID;
      print ( "createCarInfoFor: photonID=" + carInfoClient.actorID );
      return carInfoClient;
    }


    // copies the car's race results into its CarInfo
    public override void updateCarInfo(PlayerEntity pentity)
    { 
      mgCar _car = (mgCar) pentity;
      print ( "========= updateCarInfo ============" + _car.player.actorID );
      CarInfo carInfo = getCarByActorID ( _car.player.actorID ) ?? createCarInfoFor ( _car );  // a bot's first result: no CarInfo yet
      carInfo.killsWon = _car.player.killsWon; // txtKills and txtRankPointsEarned
      carInfo.rankWon = _car.rankWon; // txtRankPointsEarned
      carInfo.rankWonElapsedTime = _car.rankWonElapsedTime; // txtRankPointsEarned
      carInfo.xpEarned = _car.player.xpEarned;
      carInfo.curXP = _car.player.curXP;
      carInfo.curLevel = _car.player.curLevel;
      carInfo.nickname = _car.player.nickname;
      carInfo.isBot = _car.player.isBot;
      carInfo.isClient = _car.player.isClient;
    }

    CarInfo getCarByActorID (int actorID)
    {
      CarInfo[] carInfoList = FindObjectsOfType( typeof(CarInfo)) as CarInfo[];
      foreach ( CarInfo carInfo in carInfoList) {
        if ( actorID == carInfo.actorID)
          return carInfo;
      }
      return null; // failed to find a car
    }


    void updateCarInfoPhotonPlayers() {
      print ( "--------------updateCarInfoPhotonPlayers()----------------");
      print ("PhotonNetwork.playerList.Count=" + PhotonNetwork.playerList.Length );
      // - go through each PhotonPlayer that won or finished
      foreach ( PhotonPlayer photonPlayer in PhotonNetwork.playerList)
      {
        mgCar _car = g.getPlayerWithActorID ( photonPlayer.ID ).drivingCar;

        // Car is real
        if ( _car != null)
        {
          // CarInfo
          if ( getCarByActorID ( photonPlayer.ID ) == null )
          {
            createCarInfoFor ( _car );
          }

          // update CarInfo for me from local data
          if ( _car.player.isClient) 
          {
            updateCarInfo ( _car );
          }
          else 
          {
            _car.player.killsWon = 0;
            _car.rankWon = 999;
            int parsedInt;
            double parsedDouble;
            if ( int.TryParse ( photonPlayer.CustomProperties["killsWon"] as string, out parsedInt ) ) _car.player.killsWon = parsedInt;
            if ( int.TryParse ( photonPlayer.CustomProperties["rankWon"] as string, out parsedInt ) ) _car.rankWon = parsedInt;
            if ( double.TryParse ( photonPlayer.CustomProperties["rankWonElapsedTime"] as string, out parsedDouble ) ) _car.rankWonElapsedTime = parsedDouble;
            if ( int.TryParse ( photonPlayer.CustomProperties["xpEarned"] as string, out parsedInt ) ) _car.player.xpEarned = parsedInt;
            if ( int.TryParse ( photonPlayer.CustomProperties["xp"] as string, out parsedInt ) ) {
              _car.player.curXP = parsedInt  + _car.player.xpEarned;
            }
            _car.player.assignLevel ( _car.player.curXP );

            updateCarInfo ( _car );
          }
          
        }
      }
    }

    public override void sortThePlayerList()
    {

      if (Game.isMultiplayer) updateCarInfoPhotonPlayers();

      int xpEarned = 0;
      if (sortedCarInfoList != null && sortedCarInfoList.Length > 0) {
        print ("APPENDING sortedPlayerList, count is now:" + sortedCarInfoList.Length );
        sortedCarInfoList = (sortedCarInfoList.Union (FindObjectsOfType( typeof(CarInfo)) as CarInfo[])).ToArray();
      } else {
        print ("ALERT! sortedPlayerList has no information yet, so creating one based on typeof(CarInfo)'s in the room!");
        sortedCarInfoList = (FindObjectsOfType( typeof(CarInfo)) as CarInfo[]);
      }

      System.Array.Sort (sortedCarInfoList, new CarInfoPlayerCompare ());  // sorting with new CarInfoPlayerCompare 

      sortedPlayerListResults = new Hashtable[sortedCarInfoList.Length];

      int i = 0;
      foreach ( CarInfo carInfo in sortedCarInfoList) 
      {
        xpEarned = Mathf.FloorToInt ( carInfo.xpEarned * Game.xpCoef );
        
        string _name = carInfo.nickname;
        string _kills = carInfo.killsWon + "";
        string _rankWonElapsedTime = carInfo.rankWonElapsedTime + "";

        bool _carInfoIsBot = carInfo.isBot;
        bool _carInfoIsClient = carInfo.isClient;

        string _xpEarned = "+" + xpEarned;
        int _intTotal = xpEarned;
        string _level = carInfo.curLevel + "";
        
        sortedPlayerListResults[i] = new Hashtable ();
        ((Hashtable)sortedPlayerListResults[i])["name"] = _name;
        ((Hashtable)sortedPlayerListResults[i])["rankWonElapsedTime"] = _rankWonElapsedTime;

        if (!_carInfoIsBot) {
          ((Hashtable)sortedPlayerListResults[i])["kills"] = _kills;
          ((Hashtable)sortedPlayerListResults[i])["xp"] = _xpEarned;
          ((Hashtable)sortedPlayerListResults[i])["total"] = _intTotal + "";
          ((Hashtable)sortedPlayerListResults[i])["level"] = _level;
        }

        ((Hashtable)sortedPlayerListResults[i])["isClient"] = _carInfoIsClient;
        i++;
      }

    } // sortThePlayerList()


    public bool doShowReturnToLobbyBtn = false;
    float logoutCountdown;
    float prevLogoutCountdown = 9999999.0f;
    public int inactivityLogout = 600; // ten minutes

    void Update ()
    {
      if (g.gameState == GameState.Racing) {
        if (PhotonNetwork.room != null) {
          if (g.hasClient) {
            if (Time.time - g.client.timeOfLastActivity > inactivityLogout) {
              logoutCountdown = Mathf.CeilToInt((inactivityLogout + 10) - (Time.time - g.client.timeOfLastActivity));
              if (logoutCountdown != prevLogoutCountdown) {
                if (logoutCountdown > 0) {
                  g.inform("[INACTIVE] You will be logged out in:" + logoutCountdown);
                }
                else {
                  LeaveRoom(false);
                }
                prevLogoutCountdown = logoutCountdown;
              }
            }
          }
        }
      }

    }  // Update()


  } // GameManagerRace


} // Zalritor
