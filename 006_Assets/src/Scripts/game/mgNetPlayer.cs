/*
 * Connects one networked player object to Photon. When the object is instantiated, it reads the
 * owner's custom properties into the Player. It also sends and receives gameplay events as RPCs:
 * flag grabs, drops and captures, race ranks, damage, kills, health, goals, ball touches, car
 * entry and exit, gun changes, firing and chat. The owning client writes its car or soldier state
 * in OnPhotonSerializeView. Other clients read that state into the correct* fields, apply
 * velocities and inputs at once in updateNetPlayer, and ease position and rotation toward the
 * received values in FixedUpdate. Damage is applied on the damaged player's own client, or on the
 * master for bots, and the master keeps the room's flag-owner properties.
 */
using System;
using System.Collections;
using UnityEngine;


namespace Zalritor
{
	/// <summary>
	/// Awake fetches both components with GetComponent and most callbacks below dereference player,
	/// so Unity adds them alongside this one.
	/// </summary>
	[RequireComponent(typeof(RecPlayer))]
	[RequireComponent(typeof(Player))]
	public class mgNetPlayer : Photon.PhotonMonoBehaviour {
		/// <summary>
		/// Set in OnPhotonInstantiate from the owner's "login" custom property.
		/// </summary>
		[NonSerialized] public string login;

		/// <summary>
		/// Static, so one value is shared by every instance on this client. Each holds the Photon
		/// server timestamp of the last blue or red grab, whether made locally in grabFlag or
		/// reported through RPCgrabFlag.
		/// </summary>
		static public int prevFlagGrabTimeBlue;
		static public int prevFlagGrabTimeRed;
		
		/// <summary>
		/// True when any one condition holds, so it is false only with no room, isMultiplayer false
		/// and netOff set. changeGun, clientShowThrowGrenade and showFireAim check it before
		/// sending.
		/// </summary>
		public bool currentlyNetworked {
			get {
				// The ?. with ?? 0 turns a missing room into a count of 0 instead of a null
				// dereference.
				return ( PhotonNetwork.room!=null || Game.isMultiplayer || !Game.netOff || (PhotonNetwork.room?.PlayerCount ?? 0)>1);
			}
		}


		#region OVERIDE

		/// <summary>
		/// Cached once in Awake; player is the Player on this same object, so every RPC arriving on
		/// this view acts on the player the view belongs to.
		/// </summary>
		RecPlayer recPlayer;
		Player player;
		Game g;

		/// <summary>
		/// Awake runs before PUN calls OnPhotonInstantiate on the new object, so these references
		/// are ready there.
		/// </summary>
		void Awake()
		{
			g = Game.s;
			recPlayer = GetComponent<RecPlayer>();
			player = GetComponent<Player>();
		}

		/// <summary>
		/// Keeps player.photonID equal to the view's new ID, which is the value senders in this
		/// class pass as a player's ID.
		/// </summary>
		void OnPhotonViewIdRebound(int newViewId)
		{
			if (player != null) {
				player.photonID = newViewId;
			}
		}

		/// <summary>
		/// Builds the Player for a newly instantiated network object from its owner's properties,
		/// then registers it. Order matters: readInitPlayerProps sets teamName before player.init
		/// receives it. The gameManager check also returns before the player is listed anywhere.
		/// </summary>
		void OnPhotonInstantiate( PhotonMessageInfo info )
		{
			// chosenCarNum is stored as a string; int.Parse throws if it is missing or not
			// numeric.
			int _carNum = int.Parse((string)photonView.owner.CustomProperties["chosenCarNum"]);
			bool _isDriving = false;

			bool iCreatedThisPlayer = photonView.isMine;
			
			// Only the object created by this client resets the shared grab times, so remote
			// players joining later cannot wipe a grab already recorded here.
			if (iCreatedThisPlayer)
			{
				prevFlagGrabTimeBlue = int.MinValue;
				prevFlagGrabTimeRed = int.MinValue;
				print ("RESET prevFlagGrabTimeBlue = " + prevFlagGrabTimeBlue);
				print ("RESET prevFlagGrabTimeRed = " + prevFlagGrabTimeRed);
			}


			login = (string)photonView.owner.CustomProperties["login"];
			
			// With at least two instantiation items, item 1 must be a boxed int and replaces the
			// car number; data {x, 3} gives car 3 whatever chosenCarNum said.
			object[] data = gameObject.GetPhotonView().instantiationData;
			if (data != null && data.Length >= 2)
				_carNum = (int)data[1];
			
			// Called only when another client's player appears.
			if (BotManager.s && BotManager.s.isActive && !iCreatedThisPlayer)
				BotManager.s.otherPlayerJoinedRoom();


			readInitPlayerProps();

			// Initialize the player with props
			player.init(iCreatedThisPlayer, photonView.viewID, photonView.owner.ID, player.teamName, _carNum, _isDriving);
			
			if (iCreatedThisPlayer)
			{
				Zalritor.QA.GameEventRaiser.s?.RaiseSpawned();
			}
			
			
			// Without a game manager the player cannot be set up, so the client leaves any room,
			// loads the Lobby scene and returns before the player is added to a list or message
			// target.
			if (g.gameManager == null)
			{
				print ("WARNING: g.gameManager==null .. trying PhotonNetwork.LeaveRoom() and LoadLevel(Splash) ");

				if ( PhotonNetwork.room != null )
				{
					PhotonNetwork.LeaveRoom();
				}

				if ( Application.loadedLevelName != "Lobby" )
				{
					UnityEngine.SceneManagement.SceneManager.LoadScene("Lobby");
				}
				return;
			}


			//list the new player with gamemanager
			PhotonNetwork.SendMonoMessageTargets.Add(player.gameObject);

			// Only players whose isClient is false join g's other-player list;
			// OnPhotonPlayerDisconnected removes them later.
			if (!player.isClient)
				g.addOtherPlayer(player);
			
			// Arena only, for remote players: the team read from properties is reapplied, and
			// enemy status is set when a local client exists. A player with a positive
			// drivingCarID is seated in that car on this client.
			if (Game.playMode == PlayMode.Arena && !photonView.isMine)
			{
				string initTeamName = player.teamName;
				player.assignTeam(initTeamName, true);
				if (g.hasClient)
					player.assignIsEnemy();
				
				if (photonView.owner.CustomProperties["drivingCarID"] != null)
				{
					int drivingCarID = int.Parse((string)photonView.owner.CustomProperties["drivingCarID"]);
					if (drivingCarID>0)
					{
						print ("insert player viewID: " + photonView.viewID);
						CarManager.s.insertPlayer(drivingCarID, photonView.viewID);
					}
				}
			}
			
			
			// Appends the view ID so instances get distinct names, e.g. "Player" with view 1001
			// becomes "Player1001".
			gameObject.name += photonView.viewID;

			// The room stores each flag's carrier as a photonID string. If this player's ID is
			// stored for the enemy flag, e.g. "2001" for photonID 2001, that flag is attached to
			// this entity at once. An empty or missing value means nobody carries it.
			string flagOwner = (string)PhotonNetwork.room.CustomProperties[Zalritor.Core.Keys.PhotonPropertyKeys.FlagOwner(player.enemyTeamName)];
			if (flagOwner!=null && flagOwner.Length>0)
			{
				if (flagOwner == player.photonID.ToString())
				{
					FlagManager.s.getFlagNamed(player.enemyTeamName).attachTo(player.curEntity, "OnPhotonInstantiate");
					print ("As i enter room, i see the enemy flag attached to :" + player.nickname);
				}
			}

			// Upgrades arrive as one string that phpLogin.getUpgradesList turns into the list
			// given to the entity.
			if (Game.upgradesEnabled && photonView.owner.CustomProperties["upgrades"]!=null)
			{
				string playerUpgrades = (string)photonView.owner.CustomProperties["upgrades"];
				player.curEntity.assignUpgrades( phpLogin.getUpgradesList(playerUpgrades) );
			}

			// The local player uses its own stored avatar config, and a remote player uses the
			// config it published. A remote player with none gets a random config.
			MTAvatar avatar = player.curEntity.GetComponentInChildren<MTAvatar>();
			if (avatar)
			{
				if (photonView.isMine)
				{
					avatar.avatarConfig = avatar.getLocalAvatarConfig();
				}
				else
				{
					if (photonView.owner.CustomProperties["avatarConfig"] != null)
					{
						avatar.avatarConfig = (string)photonView.owner.CustomProperties["avatarConfig"];
					}
					else
					{
						avatar.avatarConfig = MTAvatar.getRndAvatarConfig();
					}
				}
			}

			if (PhotonNetwork.isMasterClient)
			{
				g.gameManager.roomNicknames_updateForLobby();
			}
		}

		/// <summary>
		/// Copies the owner's identity and score properties into player. Remote players get their
		/// stats from properties; the local player only gets a level, from phpLogin.curXP.
		/// </summary>
		void readInitPlayerProps()
		{
			string nickname = (string)photonView.owner.CustomProperties["nickname"];
			// An empty custom nickname falls back to the Photon NickName, and a null there becomes
			// "" before VisibleNickname runs.
			if ( string.IsNullOrEmpty(nickname) )
				nickname = photonView.owner.NickName; //fall on Photon NickName if CustomProp is missing
			player.nickname = (nickname ?? "").VisibleNickname();

			player.teamName = (string)photonView.owner.CustomProperties["teamName"];

			//load level for remote players
			if (!player.isClient)
			{
				// xp is optional and defaults to level 0. killsWon, goalsWon, flagsWon and
				// xpEarned go through int.Parse and throw if absent or not numeric, while
				// deathsDone uses ReadIntPlayerProp and falls back to 0.
				int level = 0;
				if (photonView.owner.CustomProperties["xp"] != null)
				{
					level = int.Parse((string)photonView.owner.CustomProperties["xp"]);
				}
				player.assignLevel(level);
				
				player.killsWon = int.Parse((string)photonView.owner.CustomProperties["killsWon"]);
				player.deathsDone = ReadIntPlayerProp("deathsDone");

				if (GameData.s.settings.isSoccarGame)
					player.goalsWon = int.Parse((string)photonView.owner.CustomProperties["goalsWon"]);
				
				player.flagsWon = int.Parse((string)photonView.owner.CustomProperties["flagsWon"]);

				player.addXPearned(int.Parse((string)photonView.owner.CustomProperties["xpEarned"])); //only initial XP Earned
			}
			else player.assignLevel(phpLogin.curXP);
		}
		
		
		/// <summary>
		/// Cleans up after a player leaves; the lookup is by actor number, not view ID. The steps
		/// are: free a carried flag, kill and remove the entity, handle the car, then let bots
		/// react if the local client is left alone.
		/// </summary>
		void OnPhotonPlayerDisconnected( PhotonPlayer _photonPlayer )//player disconnect from master server
		{
			
			
			
			Player disconnectedPlayer = g.getPlayerWithActorID(_photonPlayer.ID);
			
			if (disconnectedPlayer != null)
			{
				PlayerEntity disconnectedPlayerEntity = disconnectedPlayer.curEntity;
				
				// The room-side carrier record is cleared while flagAttached still refers to the
				// flag, using its team name; only then is the flag dropped locally.
				if (disconnectedPlayerEntity != null && disconnectedPlayerEntity.flagAttached)
				{
					print ("EXITING player was carrying flag, so we must now cleanup the flag for him!");
					g.gameManager.UpdateRoomPropDropFlag(disconnectedPlayer, disconnectedPlayerEntity.flagAttached.teamNameTxt); // the master frees the room's record of the carrier
					disconnectedPlayerEntity.flagAttached.drop("Player Disconnected: " + _photonPlayer.NickName);
				}
					
				// Health changes by -100 with Suicide as cause before the entity object is
				// destroyed below.
				if (disconnectedPlayerEntity != null)
					disconnectedPlayerEntity.addHealth(-100, PlayerEntity.InjuryCause.Suicide);
				
				g.removeOtherPlayer(disconnectedPlayer);
				
				// A car that allows exiting ejects the player and stays; otherwise the car object
				// is destroyed too.
				if (disconnectedPlayer.drivingCar != null)
				{
					if (disconnectedPlayer.canExitCar)
						disconnectedPlayer.drivingCar.ejectPlayer(false);
					else
						Destroy(disconnectedPlayer.drivingCar.gameObject);
				}
				
				if (disconnectedPlayerEntity != null)
					Destroy(disconnectedPlayerEntity.gameObject);
				
				if (PhotonNetwork.isMasterClient)
				{
					g.gameManager.roomNicknames_updateForLobby();
				}
			}
			
			// Runs even when no Player matched: with a local client and no other players left,
			// bots are told the room is empty.
			if (BotManager.s && g.hasClient && g.otherPlayers.Count == 0)
				BotManager.s.allPlayersLeftRoom();
		
		}


		/// <summary>
		/// Only the master writes curGameState. FlagCaptured and GoalWon are never written, so the
		/// room keeps the state it had before them.
		/// </summary>
		public void updateGameStateRoomProp (GameState newGameState)
		{
			if (PhotonNetwork.isMasterClient)
			{
				if (newGameState == GameState.FlagCaptured || newGameState == GameState.GoalWon) return;
				g.gameManager.setMyRoomProp("curGameState", (int)newGameState);
			}
		}

		/// <summary>
		/// Null without a view or owner; the readers below turn that into 0 or skip.
		/// </summary>
		ExitGames.Client.Photon.Hashtable OwnerCustomProperties()
		{
			if (photonView == null) return null;
			PhotonPlayer owner = photonView.owner;
			return owner==null ? null : owner.CustomProperties;
		}

		int ReadIntPlayerProp(string key)
		{
			return ReadIntPlayerProp(OwnerCustomProperties(), key);
		}

		/// <summary>
		/// Goes through ToString and int.TryParse, so strings and boxed ints both work: "12" and 12
		/// give 12. "abc", a null value, a missing key, a null table or an empty key all give 0,
		/// never an exception.
		/// </summary>
		public static int ReadIntPlayerProp(ExitGames.Client.Photon.Hashtable props, string key)
		{
			if (props == null) return 0;
			if (string.IsNullOrEmpty(key)) return 0;
			object raw = props[key];
			if (raw == null) return 0;
			return int.TryParse(raw.ToString(), out int v) ? v : 0;
		}

		/// <summary>
		/// Prefers "xp" and falls back to "honorPoints" only when xp is absent. {honorPoints:"40"}
		/// gives 40, but {xp:"", honorPoints:"40"} gives 0, because xp is present but unparsable.
		/// </summary>
		public static int ReadBattleXp(ExitGames.Client.Photon.Hashtable props)
		{
			if (props == null) return 0;
			return props["xp"] != null ? ReadIntPlayerProp(props, "xp") : ReadIntPlayerProp(props, "honorPoints");
		}

		/// <summary>
		/// Reloads level and match statistics for this view's owner, local or remote, using only
		/// the tolerant readers, so missing values become 0. XP earned is set with assignXPearned
		/// here, where readInitPlayerProps uses addXPearned.
		/// </summary>
		public void readBattleResultProps()
		{
			if (player == null) return;
			ExitGames.Client.Photon.Hashtable props = OwnerCustomProperties();
			if (props == null) return;
			player.assignLevel(ReadBattleXp(props));
			player.assignXPearned(ReadIntPlayerProp(props, "xpEarned"));
			player.killsWon = ReadIntPlayerProp(props, "killsWon");
			player.deathsDone = ReadIntPlayerProp(props, "deathsDone");
			player.flagsWon = ReadIntPlayerProp(props, "flagsWon");
			if (GameData.s != null && GameData.s.settings != null && GameData.s.settings.isSoccarGame)
				player.goalsWon = ReadIntPlayerProp(props, "goalsWon");
		}

		/// <summary>
		/// Sends this view's player ID and the local client's ID to every other client.
		/// </summary>
		public void kickPlayer ()
		{
			photonView.RPC("RPCkickPlayer", PhotonTargets.Others, player.photonID, Game.s.client.photonID);
		}

		[PunRPC]
		void RPCkickPlayer (int photonID, int kickerID, PhotonMessageInfo info)
		{
			print (kickerID + " kicked: " + photonID);
			// Acts only on the targeted client and only if the master sent it; any other kick is
			// just printed.
			if (Game.s.client.photonID == photonID && info.sender != null && info.sender.IsMasterClient)
			{
				GameManager.s.LeaveRoom(false);
			}
		}


		/// <summary>
		/// One server timestamp serves both the RPC and the local grab time, so every client stores
		/// the same value for one grab.
		/// </summary>
		public void grabFlag(string flagName)
		{
			int _time = PhotonNetwork.ServerTimestamp;

			db.log ("I am CLIENT (ID=" + photonView.viewID + " grabbing: " + flagName);
			photonView.RPC("RPCgrabFlag", PhotonTargets.Others, _time, g.client.photonID, flagName);

			// The RPC goes to Others and never runs here, so a grabbing master must write the
			// room's flag owner itself.
			if (PhotonNetwork.isMasterClient)
			{
				GameManager.s.updateRoomPropFlagOwner(flagName, Game.s.client);
			}

			//this will prevent us from immediately grabbing it back
			//server will provide authority later on
			if (flagName == "blue")
				prevFlagGrabTimeBlue = _time;
			else if (flagName == "red")
				prevFlagGrabTimeRed = _time;

			Zalritor.QA.GameEventRaiser.s?.RaiseFlagGrabbed();
		}

		/// <summary>
		/// Applies another client's grab only after each check passes in turn. The flag must exist,
		/// the grabber and its entity must exist, the room owner must allow this grabber, and
		/// FlagCaptureGuard must allow the grab in the current state. Any failure logs and changes
		/// nothing.
		/// </summary>
		[PunRPC]
		void RPCgrabFlag(int photonTime, int grabbingPlayerPhotonID, string flagName)
		{
			Flag flag = FlagManager.s.getFlagNamed(flagName);
			if (flag == null)
			{
				db.log ("RPCgrabFlag: no flag named " + flagName + " [IGNORING]");
				return;
			}

			Player grabbingPlayer = g.getPlayerWithPhotonID(grabbingPlayerPhotonID);
			if (grabbingPlayer == null || grabbingPlayer.curEntity == null)
			{
				db.log ("RPCgrabFlag: grabbingPlayer (photonID=" + grabbingPlayerPhotonID + ") or its entity is null [IGNORING]");
				return;
			}

			db.log ("I am OTHER player observing " + grabbingPlayer.nickname + " ID:" + grabbingPlayerPhotonID + " grabbing Flag: " + flagName);

			// With no room, or a non-string value, flagOwner is null and RoomAllowsFlagGrab
			// decides what that means.
			string flagOwner = PhotonNetwork.room?.CustomProperties[Zalritor.Core.Keys.PhotonPropertyKeys.FlagOwner(flagName)] as string;
			if (!FlagCaptureGuard.RoomAllowsFlagGrab(flagOwner, grabbingPlayer))
			{
				db.log ("RPCgrabFlag: room owner for " + flagName + " is " + flagOwner + ", not " + grabbingPlayerPhotonID + " [IGNORING]");
				return;
			}

			if (!FlagCaptureGuard.CanGrabFlag(g.gameState, grabbingPlayer.curEntity, flag))
			{
				db.log ("RPCgrabFlag: " + flagName + " is not currently grabbable [IGNORING]");
				return;
			}

			if (PhotonNetwork.isMasterClient)
			{
				GameManager.s.updateRoomPropFlagOwner(flagName, grabbingPlayer);
			}

			flag.attachTo(grabbingPlayer.curEntity, "OtherPlayer: RPCgrabFlag for: " + grabbingPlayer.nickname + "  On Team: " + grabbingPlayer.teamName);

			//this will prevent us from immediately grabbing it back
			//parther authorative info
			if (flagName == "blue")
			{
				// Stores the sender's timestamp, not this client's clock, matching what grabFlag
				// stored on the grabbing client.
				prevFlagGrabTimeBlue = photonTime;
			}
			else if (flagName == "red")
			{
				prevFlagGrabTimeRed = photonTime;
			}
			
		}

		/// <summary>
		/// Does not detach the flag here; it tells the others and, on the master, clears the room
		/// owner.
		/// </summary>
		public void dropFlag(string flagName)
		{
			photonView.RPC("RPCdropFlag", PhotonTargets.Others, g.client.photonID, flagName);

			if (PhotonNetwork.isMasterClient)
			{
				GameManager.s.updateRoomPropFlagOwner(flagName, null);
			}
		}

		[PunRPC]
		void RPCdropFlag(int droppingPlayerPhotonID, string flagName, PhotonMessageInfo info)
		{
			Flag flag = FlagManager.s.getFlagNamed(flagName);
			Player droppingPlayer =  g.getPlayerWithPhotonID(droppingPlayerPhotonID);

			// The master clears the room owner before checking the holder, so the property is
			// cleared even when the drop is ignored below.
			if (PhotonNetwork.isMasterClient)
			{
				GameManager.s.updateRoomPropFlagOwner(flagName, null);
			}

			// Drops only when the flag is attached to the sender's entity; otherwise it logs the
			// holder's nickname, or BASE or UNKNOWN when there is none.
			if (flag.isAttachedToPentity && flag.ownerPentity.player == droppingPlayer)
			{
				flag.drop("RPCdropFlag: I (" + Game.s.client.nickname + ") notice OTHER player (" + droppingPlayer.nickname + ") on Team: " + droppingPlayer.teamName + " DROPPED: " + flagName + " Flag");
			}
			else
			{
				string ownerName = flag.ownerPentity?.player?.nickname;
				if (ownerName == null || ownerName.Length == 0)
				{
					if (flag.attachedToBase)
						ownerName = "BASE";
					else
						ownerName = "UNKNOWN";
				}

				db.log("Ignoring " + flagName + " Drop because " + droppingPlayer.nickname + " does not hold it.  The Owner is: " + ownerName);
			}
		}

		/// <summary>
		/// Handles another client's flag capture. The winner must exist, must not be the local
		/// player, and must pass FlagCaptureGuard. The master also requires the room's owner to
		/// match, and non-winners must see the winner holding the flag. Only then are scores, team
		/// counts and assist XP updated.
		/// </summary>
		[PunRPC]
		void RPCflagWon(int winningCarPhotonID, string msg)
		{
			Player winningPlayer = g.getPlayerWithPhotonID(winningCarPhotonID);
			if (winningPlayer == null || winningPlayer.curEntity == null)
			{
				db.log("RPCflagWon: winning player/entity missing for photonID=" + winningCarPhotonID + " [IGNORING]");
				return;
			}

			PlayerEntity winningEntity = winningPlayer.curEntity;
			if (g.hasClient && winningEntity.player.isClient)
			{
				db.log ("WARNING: receiving RPCflagWon, but i am the winner!  ABORTing");
				return;
			}
			
			Flag flag = FlagManager.s.getFlagNamed(winningEntity.player.enemyTeamName);
			if (!FlagCaptureGuard.CanScoreFlag(g.gameState, winningEntity, flag))
			{
				db.log("RPCflagWon: " + winningEntity.player.nickname + " is not the active owner of " + flag?.teamNameTxt + " [IGNORING]");
				return;
			}

			if (PhotonNetwork.isMasterClient)
			{
				// A stored owner "2001" with winningCarPhotonID 2001 clears the owner and
				// continues. 2002, or no stored owner, makes the master stop without counting the
				// capture.
				var roomFlagOwner = (string)PhotonNetwork.room.CustomProperties[Zalritor.Core.Keys.PhotonPropertyKeys.FlagOwner(flag.teamNameTxt)];
				
				db.log ("I am MasterClient .. flagOwner Room Prop = " + roomFlagOwner);
				if (roomFlagOwner != null && roomFlagOwner.Length > 0)
				{
					if (winningCarPhotonID == int.Parse(roomFlagOwner))
					{
						db.log ("I am MasterClient .. winningCarPhotonID does in fact match the flagOwner: " + winningCarPhotonID + " ..So setting RoomProp flag holder to null");
						GameManager.s.updateRoomPropFlagOwner(flag.teamNameTxt, null);
					}
					else
					{
						db.log ("I am MasterClient .. winningCarPhotonID:" + winningCarPhotonID + "does NOT match the flagOwner = " + roomFlagOwner);
						return;
					}
				}
				else
				{
					db.log("I am MasterClient .. rejecting RPCflagWon because no room owner is set for " + flag.teamNameTxt);
					return;
				}
			}
			
			
			//for others, detach the flag from the winner
			if (!winningEntity.player.isClient)
			{
				// Each client other than the winner's drops the flag from the winner's entity. If
				// the winner is not holding it, the client aborts and the capture is not counted
				// there.
				if (flag.isAttachedToPentity && flag.ownerPentity.player == winningEntity.player) 
				{
					db.log ("I am OTHER player observing flagWon by: " + winningEntity.player.nickname);
					flag.drop ("I am noticing other player requesting Flag Drop: " + winningEntity.player.nickname);
				}
				else
				{
					db.log ("OOPS! ABORT!  I am OTHER player observing flagWon by: " + winningEntity.player.nickname + " BUT the current holder is: " + flag.ownerPentity?.player.nickname);
					return;
				}
			}
			
			
			g.inform(msg, 5);

			g.winningTeam = winningEntity.player.teamName;
			g.flagCaptured( winningEntity );
			
			// Assist XP is 3 per damage point since the last capture, capped. With 50 damage it is
			// 150. With flagWinBonusCoef 100 and 3 enemies the cap is floor(100*4*0.75)=300, then
			// times 0.01 and distance 200 gives 600, so 150 stands. Amounts below 10 are not
			// granted.
			if (g.hasClient && g.winningTeam == g.client.teamName)
			{
				//this much XP Earned for helping capture the flag
				int captureAssistXP =  Mathf.FloorToInt(g.client.damageICausedSinceCapture * 3f);
				int limitXPearning = Mathf.FloorToInt(GameData.s.settings.flagWinBonusCoef * (g.getTeamEnemies(g.client).Length+1) * 0.75f);
				limitXPearning = Mathf.RoundToInt(limitXPearning * GameData.s.settings.distBetweenBasesFlagWinBonusCoef * g.distBetweenBases);
				if (captureAssistXP > limitXPearning)
				{
					print ("--->captureAssistXP is bigger than half the winner's earning.  Clamping to:" + limitXPearning);
					captureAssistXP = limitXPearning;
				}
				if (captureAssistXP >= 10)
				{
					g.client.addXPearned(captureAssistXP);
					g.gameManager.informXPEarned(Mathf.FloorToInt(captureAssistXP * Game.xpCoef), "Flag");
				}
			}
			// The counter resets on every capture for any local client, so assist XP counts only
			// damage since the last capture.
			if (g.hasClient)
				g.client.damageICausedSinceCapture = 0;
			
			// A team name other than "red" or "blue" adds to neither count.
			if (g.winningTeam == "red")			
			{
				g.teamRedFlags++;
			}
			else if (g.winningTeam == "blue")			
			{
				g.teamBlueFlags++;
			}
			
			g.updateTeamStats();
		}

		/// <summary>
		/// Checks a reported finish time and then broadcasts the rank. A claim more than 3 s
		/// earlier than the local elapsed time is replaced: local 60.0 and claim 56.5 gives 60.0,
		/// while 58.0 is kept. A time not below prevRankTime becomes prevRankTime minus 0.1.
		/// </summary>
		[PunRPC]
		void RPCrankWon(string rankWonCarName, double elapsedTime)
		{
			print ("MasterClient=> RPCrankWon: " + rankWonCarName + " ... elapsedTime:" + elapsedTime);

			if (elapsedTime < g.elapsedTime )
			{
				print ("WARNING! cheater? MasterClient=> RPCrankWon: time discrepancy=" + (g.elapsedTime - elapsedTime) );
				if (g.elapsedTime - elapsedTime> 3)
				{
					elapsedTime = g.elapsedTime; //only accept time adjustment if its a credible difference
				}
			}
			
			if (g.gameManager.prevRankTime <= elapsedTime)
			{
				print ("RPCrankWon=> WARNING: prevRankTime<elapsedTime for this player! (ADJUSTING) " + rankWonCarName);
				elapsedTime = g.gameManager.prevRankTime - 0.1;
			}
			
			// rankCount is raised before sending. The RPC goes to All, so this client also runs
			// RPCrankWonInform. rankWonCarName must be a numeric photonID for int.Parse.
			Game.rankCount++;
			
			photonView.RPC("RPCrankWonInform", PhotonTargets.All, int.Parse(rankWonCarName), Game.rankCount, elapsedTime );
			print ("XXXX CALL:RPCrankWonInform: " + rankWonCarName +":  Game.rankCount=" + Game.rankCount + ":" + elapsedTime);
		}

		[PunRPC]
		void RPCrankWonInform(int rankWonCarPhotonID, int rankNum, double elapsedTime)
		{
			print ("XXXX RPCrankWonInform:" + rankWonCarPhotonID + ":" + rankNum + ":" + elapsedTime);

			// rankCount only moves up, so an older message cannot lower it.
			if (rankNum>Game.rankCount)
			{
				Game.rankCount = rankNum;
				print ("Synced Game.rankCount=" + Game.rankCount);
			}
			
			mgCar rankWonCar = g.getPlayerWithPhotonID(rankWonCarPhotonID).drivingCar;
			rankWonCar.rankWon = rankNum;
			rankWonCar.rankWonElapsedTime = elapsedTime;

			print ("---RPCrankWonInform-----------");
			print ("rankWonCarPhotonID:" + rankWonCarPhotonID);
			print ("rankWon:" + rankWonCar.rankWon);
			print ("rankWonElapsedTime:" + rankWonCar.rankWonElapsedTime);
			
			// The finisher's own client stores time and rank as custom properties and saves XP.
			// Everyone else shows an ordinal, e.g. 2 gives "2nd" and 4 gives "4th".
			if (g.hasClient && rankWonCar.player.isClient)
			{
				g.gameManager.setMyCustomProp("rankWonElapsedTime", elapsedTime.ToString());
				g.gameManager.setMyCustomProp("rankWon", rankNum.ToString());
				
				g.saveClientXP();
				print ("-- ADDED HONOR POINTS --");
				
				
				print ("TODO: update the player's clock display to the now adjusted, authoritated elapsed time");
			}
			else
			{
				string rankTxt = "";
				switch (rankNum)
				{
				case 1:
					rankTxt = "1st";
					break;
				case 2:
					rankTxt = "2nd";
					break;
				case 3:
					rankTxt = "3rd";
					break;
					
				default:
					rankTxt = rankNum.ToString() + "th"; //failsafe
					break;
				}
				
				string rankMsg = rankWonCar.player.nickname + " finished " + rankTxt + " place!";
				g.inform(rankMsg, 4);
			}
			
			g.gameManager.sortThePlayerList();
		}

		/// <summary>
		/// gameManager must be a GameManagerRace; the as-cast yields null otherwise.
		/// </summary>
		[PunRPC]
		void RPCstartRace()	//other player starts race
		{
			print ("RPCstartRace()");
			(g.gameManager as GameManagerRace).StartRace();
		}
		

		public void changeGun (int gunID)
		{
			if (currentlyNetworked)
				photonView.RPC("RPCchangeGun", PhotonTargets.Others, gunID);
		}


		/// <summary>
		/// Runs on the same view on each receiving client, so player is the remote player whose gun
		/// changed.
		/// </summary>
		[PunRPC]
		void RPCchangeGun (int gunID)
		{
			player.soldier.gunventory.changeGun(gunID);
		}
		
		
		
		public void clientShowThrowGrenade()
		{
			if (currentlyNetworked)
				photonView.RPC("RPCshowThrowGrenade", PhotonTargets.Others, g.client.photonID, g.client.curEntity.gun.aimPos);
		}
		
		/// <summary>
		/// The sender's aim is set first, so tryThrowGrenade sees it; the entity must be an
		/// mgSoldier.
		/// </summary>
		[PunRPC]
		void RPCshowThrowGrenade (int playerThrowing_photonID, Vector3 _aimPos)
		{
			Player playerThrowing = g.getPlayerWithPhotonID(playerThrowing_photonID);
			playerThrowing.curEntity.gun.aimPos = _aimPos;
			(playerThrowing.curEntity as mgSoldier).grenadeThrower.tryThrowGrenade();
		}
		
		
		
		/// <summary>
		/// Sends three arguments, so receivers run the overload with a direction; the two-argument
		/// overload forwards a null direction.
		/// </summary>
		public void showFireAim (Vector3 _aimPos, Vector3 dir)
		{
			if (currentlyNetworked)
				photonView.RPC("RPCshowFireAim", PhotonTargets.Others, g.client.photonID, _aimPos, dir);
		}

		[PunRPC]
		void RPCshowFireAim (int playerFiring_photonID, Vector3 _aimPos)
		{
			RPCshowFireAim(playerFiring_photonID, _aimPos, null);
		}

		/// <summary>
		/// Decides whether to draw another client's shot, thinning far-away shots. The distance is
		/// the shooter's distance to the camera, doubled for teammates. With a local client, the
		/// angle value is the dot of the shooter's aim direction and the direction to the local
		/// client: 1 is straight at us, negative is away. Without a local client it stays 0.
		/// </summary>
		[PunRPC]
		void RPCshowFireAim (int playerFiring_photonID, Vector3 _aimPos, Vector3? dir)
		{
			bool verbose = false;
			if (verbose)
				print ("RPCshowFireAim: " + playerFiring_photonID + ":" + _aimPos + ":" + dir);

			
			Player playerFiring = g.getPlayerWithPhotonID(playerFiring_photonID);
			if (playerFiring == null) return;
			
			PlayerEntity ePlayerFiring = playerFiring.curEntity;
			
			//suppress firing at great distances to save CPU, bandwidth of PhotonNetwork
			float distToListener = ePlayerFiring.distToCam;
			
			float relativeAngleOfShooter = 0;
			
			if (g.hasClient)
			{
				//boost distance to others on your same team
				if (ePlayerFiring.player.teamName == g.client.teamName)
				{
					distToListener *= 2f;
				}
				
				
				
				Vector3 d1 = (ePlayerFiring.gun.aimPos - ePlayerFiring.tf.position).normalized;
				Vector3 d2 = (g.client.tf.position - ePlayerFiring.tf.position).normalized;
				
				relativeAngleOfShooter = Vector3.Dot(d1, d2);
				if (verbose)
					print ("angle=" + relativeAngleOfShooter);
				
				
			}		
			
			
			// Nothing is drawn beyond 6000; in soccer games every shot within that range is drawn.
			if (distToListener < 6000)
			{
				
			
				if (!GameData.s.settings.isSoccarGame)
				{
					// Beyond 250, a shot too soon after this gun's last shown shot is skipped. At
					// distance 1000 the minimum gap is 0.6 s for dot below 0.1, 0.4 s below 0.3,
					// and 0.2 s otherwise. A dot below 0.1 that waited 0.6 s falls into the second
					// branch and passes.
					if (distToListener>250)
					{
						if (relativeAngleOfShooter<0.1f 
						    &&  Time.time - ePlayerFiring.gun.timeOfLastShowFire < distToListener*0.0006f)
						{
							return;
						}
						else if (relativeAngleOfShooter<0.3f)
						{
							if (verbose)
								print ("BAD AIM!");
							if (Time.time - ePlayerFiring.gun.timeOfLastShowFire < distToListener*0.0004f)
							{
								return;
							}
						}
						else
						{
							if (verbose)
								print ("GOOD AIM!");
							if (Time.time - ePlayerFiring.gun.timeOfLastShowFire < distToListener*0.0002f)
							{
								return;
							}
						}
					}
					else
					{
						// Within 250, only shots aimed clearly away (dot below -0.1) at more than
						// 100 are dropped; the braced block after it only logs.
						if (relativeAngleOfShooter<-0.1f && distToListener>100)
						{
							if (verbose)
								print ("VERY close, but TERRIBLE shot!");
							return; //if they are really close, then their shot must be pretty decent to count
						}
						{
							if (verbose)
								print ("VERY CLOSE! Show Bullet! " + distToListener);
						}
					}
					
				}
				
				if (verbose)
				{
					print ("RPCshowFire:" + ePlayerFiring.name );
					db.line(ePlayerFiring.gun.firePoint.position, _aimPos, 0.1f);
				}
				ePlayerFiring.gun.showFire(_aimPos, dir);
			}
			else
			{
				if (verbose)
					print ("RPCShowFIre:" + ePlayerFiring.name + " ignoring distance:" + distToListener);
			}
		}

		/// <summary>
		/// Only the damaged player's own client, or the master for a bot, applies damage; other
		/// receivers return. The applier broadcasts the new health, and at zero or below the kill,
		/// to All. Self-hits and dead targets are ignored.
		/// </summary>
		[PunRPC]
		void RPCdoDamage (int carPhotonID1, int carPhotonID2, float dmg, Vector3 relativePos, PlayerEntity.InjuryCause injuryCause, PhotonMessageInfo info)
		{
			if (carPhotonID1 == carPhotonID2) return; //don't allow self firing (car explosions) to do any damage
			
			Player damagingPlayer = g.getPlayerWithPhotonID(carPhotonID1);
			Player damagedPlayer = g.getPlayerWithPhotonID(carPhotonID2);
			
			if (!damagingPlayer || !damagedPlayer)
			{
				Debug.Log ("Warning:  a Player is missing! -> " + damagingPlayer + "  ID:" + carPhotonID1 + "  [][][]  " +damagedPlayer + "   ID:" + carPhotonID2);
				return;
			}
			
			PlayerEntity damagingCar = damagingPlayer.curEntity;
			PlayerEntity damagedCar = damagedPlayer.curEntity;
			if (!damagingCar || !damagedCar)
			{
				Debug.Log ("Warning:  a PlayerEntity is missing! -> " + damagingCar + ":" + damagedCar);
				return;
			}
			
			if (!damagedCar.isAlive)
			{
				return;
			}
			
			
			if (g.hasClient && damagedPlayer.isClient && g.client.isAlive)
			{
				// recordDamageThisLife can reject the hit, and then nothing is applied or sent.
				if (!g.client.recordDamageThisLife(carPhotonID1, dmg, injuryCause, info.timestamp))
					return;
					
				damagedCar.addHealth(dmg, injuryCause); 

				g.informDmg(dmg, damagedCar.tf.position + relativePos, damagedCar.rb.linearVelocity);
				
				// The blast uses the current gun controller's projectile, or the launcher prefab's
				// when there is no controller.
				mgProjectile projectileObstacle = (damagingCar.gun.curGunController ? damagingCar.gun.curGunController.projectile : damagingCar.gun.weaponLauncher.projectilePrefab.GetComponent<mgProjectile>()) as mgProjectile;
				damagedCar.showDamageBlast(damagingCar, projectileObstacle, damagedCar.tf.position + relativePos);
				
				// RPCnewHealth skips the local player on this client, whose health was set just
				// above.
				photonView.RPC("RPCnewHealth", PhotonTargets.All, g.client.photonID, damagedCar.health);
				
				if (damagedCar.health <= 0)
				{	
					print (damagedCar.player.nickname + " Announcing MY Kill: " + damagedCar);
					photonView.RPC("RPCnewKill", PhotonTargets.All, damagingPlayer.photonID, damagedPlayer.photonID);
				}
			}
			//this client must be the master
			else if (damagedPlayer.isBot && damagedCar.isAlive && PhotonNetwork.isMasterClient)
			{
				damagedCar.addHealth(dmg, injuryCause);
				
				//sync bot health
				photonView.RPC("RPCnewHealth", PhotonTargets.All, damagedPlayer.photonID, damagedCar.health);
				
				if (damagedCar.health <= 0)
				{
					print ("Announcing New Bot Kill: " + damagedCar);
					//cannot use PhotonTarget.MasterClient, because this client must already be the master
					photonView.RPC("RPCnewKill", PhotonTargets.All, damagingPlayer.photonID, damagedPlayer.photonID);
				}
			}
			
		}

		/// <summary>
		/// Same flow as the overload above for senders that pass no cause; Projectile is used
		/// throughout.
		/// </summary>
		[PunRPC]
		void RPCdoDamage (int carPhotonID1, int carPhotonID2, float dmg, Vector3 relativePos, PhotonMessageInfo info)
		{
			if (carPhotonID1 == carPhotonID2) return; //don't allow self firing (car explosions) to do any damage
			
			Player damagingPlayer = g.getPlayerWithPhotonID(carPhotonID1);
			Player damagedPlayer = g.getPlayerWithPhotonID(carPhotonID2);
			
			if (!damagingPlayer || !damagedPlayer)
			{
				Debug.Log ("Warning:  a Player is missing! -> " + damagingPlayer + "  ID:" + carPhotonID1 + "  [][][]  " +damagedPlayer + "   ID:" + carPhotonID2);
				return;
			}
			
			PlayerEntity damagingCar = damagingPlayer.curEntity;
			PlayerEntity damagedCar = damagedPlayer.curEntity;
			if (!damagingCar || !damagedCar)
			{
				Debug.Log ("Warning:  a PlayerEntity is missing! -> " + damagingCar + ":" + damagedCar);
				return;
			}
			
			if (!damagedCar.isAlive)
			{
				return;
			}
			
			
			if (g.hasClient && damagedPlayer.isClient && g.client.isAlive)
			{
				if (!g.client.recordDamageThisLife(carPhotonID1, dmg, PlayerEntity.InjuryCause.Projectile, info.timestamp))
					return;
					
				damagedCar.addHealth(dmg, PlayerEntity.InjuryCause.Projectile); 

				g.informDmg(dmg, damagedCar.tf.position + relativePos, damagedCar.rb.linearVelocity);
				
				mgProjectile projectileObstacle = (damagingCar.gun.curGunController ? damagingCar.gun.curGunController.projectile : damagingCar.gun.weaponLauncher.projectilePrefab.GetComponent<mgProjectile>()) as mgProjectile;
				damagedCar.showDamageBlast(damagingCar, projectileObstacle, damagedCar.tf.position + relativePos);
				
				photonView.RPC("RPCnewHealth", PhotonTargets.All, g.client.photonID, damagedCar.health);
				
				if (damagedCar.health <= 0)
				{	
					photonView.RPC("RPCnewKill", PhotonTargets.All, damagingPlayer.photonID, damagedPlayer.photonID);
				}
			}
			//this client must be the master
			else if (damagedPlayer.isBot && damagedCar.isAlive && PhotonNetwork.isMasterClient)
			{
				damagedCar.addHealth(dmg, PlayerEntity.InjuryCause.Projectile);
				
				//sync bot health
				photonView.RPC("RPCnewHealth", PhotonTargets.All, damagedPlayer.photonID, damagedCar.health);
				
				if (damagedCar.health <= 0)
				{
					print ("Announcing New Bot Kill: " + damagedCar);
					//cannot use PhotonTarget.MasterClient, because this client must already be the master
					photonView.RPC("RPCnewKill", PhotonTargets.All, damagingPlayer.photonID, damagedPlayer.photonID);
				}
			}
			
		}

		/// <summary>
		/// Sets health to 0 with Suicide as cause; the nickname-prefixed message shows only in
		/// Battle or Racing.
		/// </summary>
		[PunRPC]
		void RPCselfDestruct (int carPhotonID, string msg )
		{	
			Player damagedPlayer = g.getPlayerWithPhotonID(carPhotonID );
			if (damagedPlayer == null) return;
				
			// show kill msg
			msg = damagedPlayer.nickname + " " + msg;
			if (g.gameState == GameState.Battle || g.gameState == GameState.Racing)
				g.inform(msg, 1);
			
			damagedPlayer.curEntity.updateHealth(0, PlayerEntity.InjuryCause.Suicide);
		}

		/// <summary>
		/// Runs on every client, sender included. Each one counts the kill for the killer and the
		/// killer's team, and only the killer's own client writes killsWon to its properties.
		/// </summary>
		[PunRPC]
		void RPCnewKill (int carPhotonIDKiller, int carPhotonIDKilled)
		{	
			Player playerKiller = g.getPlayerWithPhotonID(carPhotonIDKiller );
			Player playerKilled = g.getPlayerWithPhotonID(carPhotonIDKilled );
			
			if (!playerKiller || !playerKilled)
			{
				print ("RPCnewKiller:" + carPhotonIDKiller + " KILLED:" + carPhotonIDKilled);
				Debug.Log ("RPCnewKill:Warning:  a car is missing! -> playerKiller=" + playerKiller);
				Debug.Log ("RPCnewKill:Warning:  a car is missing! -> playerKilled=" + playerKilled);
				return;
			}
			
			
			PlayerEntity eKiller = playerKiller.curEntity;
			PlayerEntity eKilled = playerKilled.curEntity;
			
			
			eKiller.player.killsWon++;
			if (playerKiller == g.client)
				g.gameManager.setMyCustomProp("killsWon", g.client.killsWon.ToString());


			
			g.addTeamKill(playerKiller.teamNameEnum);
			
			// A kill by anyone on the local client's team earns it XP, labelled Kill for its own
			// kill and Assist otherwise. Zero or less grants nothing.
			if (g.hasClient && eKiller.player.teamName == g.client.teamName)
			{
				int xp = eKilled.getXPEarnedForKill(eKiller);
				if (xp > 0)
				{
					g.client.addXPearned(xp);
					string xpInfoType = "Kill";
					if (!eKiller.player.isClient)
						xpInfoType = "Assist";
					g.gameManager.informXPEarned(Mathf.FloorToInt(xp * Game.xpCoef), xpInfoType);
				}
			}
			
			eKilled.player.dmgLocalPlayerCaused = 0;
			eKilled.player.secsSinceKilled = 0; //reset this to make the killed known unknown again
			eKilled.player.killedHoldingFlag = false;
			// The nickname "You" gets "were", producing "You were killed by ...".
			string killedWas = (eKilled.player.nickname == "You") ? "were" : "was";
			string killMsg = eKilled.player.nickname + " " + killedWas + " killed by " + eKiller.player.nickname + "!";
			// show kill msg
			if (g.gameState == GameState.Battle)
				g.inform(killMsg, 2);
			
			// When the killed entity is the car its soldier was driving, the car goes to 0 health
			// as a car explosion.
			if (eKilled.player.soldier && eKilled.player.drivingCar == eKilled)
			{
				eKilled.updateHealth(0, PlayerEntity.InjuryCause.CarExplosion);
			}
		}

		/// <summary>
		/// Applies a broadcast value to the player's car when driving, else to the entity. The
		/// local player is skipped, because its health was set where the damage was applied.
		/// </summary>
		[PunRPC]
		void RPCnewHealth (int playerPhotonID , float newHealth )
		{
			Player player = g.getPlayerWithPhotonID(playerPhotonID);
			
			if (player == null)
			{
				Debug.Log ("RPCnewHealth:Warning:  a player is missing! -> " + player);
				return;
			}
			
			//if this is us but we are the master client, we still need to receive health info
			if (!g.hasClient || !player.isClient)
			{
				if (player.drivingCar != null)
				{
					player.drivingCar.updateHealth(newHealth, PlayerEntity.InjuryCause.Projectile);
				}
				else
				{
					player.curEntity.updateHealth(newHealth, PlayerEntity.InjuryCause.Projectile);
				}
			}
		}
		
		
		/// <summary>
		/// With xpEarnedForGoal 20 and 3 enemies, floor(20*4)=80, and times earnXPcoef 1.5 gives
		/// 120. With any bots present it becomes a tenth, 12. No XP is given without enemies.
		/// </summary>
		public void goalWon()
		{
			
			photonView.RPC("RPCGoalWon", PhotonTargets.Others, g.client.photonID, SoccarBall.s.tf.position);
			
			g.client.goalsWon++;
			g.gameManager.setMyCustomProp("goalsWon", g.client.goalsWon.ToString());
			g.addTeamGoal(g.client.teamNameEnum, g.client);
			
			int enemies = g.getTeamEnemies(g.client).Length;
			if (enemies>0)
			{
				int xpEarned = Mathf.FloorToInt((GameData.s.settings.xpEarnedForGoal) * (enemies+1));
				xpEarned = Mathf.RoundToInt( xpEarned * GameData.s.settings.earnXPcoef );
				
				if (BotManager.s && BotManager.s.bots.Count>0)
					xpEarned = Mathf.RoundToInt(xpEarned*0.1f);
				
				g.client.addXPearned( xpEarned );
				g.gameManager.informXPEarned(Mathf.FloorToInt(xpEarned * Game.xpCoef), "Goal");
			}
			
		}
		

		public void goalLose()
		{
			//update this client on the scoreboards (we don't send PUNrpc to ourslves)
			g.addTeamGoal(g.client.enemyTeamNameEnum);
			
			photonView.RPC("RPCGoalLose", PhotonTargets.Others, g.client.photonID, SoccarBall.s.tf.position);
		}

		/// <summary>
		/// A missing scorer falls back to hitting the nearest goal, unless goal mode already began.
		/// </summary>
		[PunRPC]
		void RPCGoalLose(int photonID, Vector3 goalPos)
		{
			Player player = g.getPlayerWithPhotonID(photonID);
			print ("RPCGoalLose");
			
			if (!player)
			{
				Debug.Log ("RPCGoalLose:Warning:  a car is missing: " + photonID);
				if (!SoccarBall.s.inGoalMode) 
					SoccarBall.s.hitClosestGoal();
				return;
			}
			
			//this player scored on their own goal
			SoccarBall.s.hitGoal(player.teamNameEnum, goalPos);
			g.addTeamGoal(player.enemyTeamNameEnum);
		}

		/// <summary>
		/// Sets the striker as the toucher. Unless this client already entered goal mode, it
		/// triggers the goal on the striker's opposing side, then counts the goal for striker and
		/// team.
		/// </summary>
		[PunRPC]
		void RPCGoalWon(int photonID, Vector3 goalPos )
		{
			Player player = g.getPlayerWithPhotonID(photonID);
			print ("RPCGoalWon");
			
			if (!player)
			{
				Debug.Log ("RPCGoalWon:Warning:  a car is missing: " + photonID);
				if (!SoccarBall.s.inGoalMode) 
				{
					SoccarBall.s.hitClosestGoal(); //fall on this alternative
				}
				return;
			}
			
			//setup the striker for possible XP earning
			SoccarBall.s.assignToucher(player);
			
			print ("SoccarBall.s.inGoalMode=" + SoccarBall.s.inGoalMode);
			if (!SoccarBall.s.inGoalMode)//this client didn't already determine its a goal and call hitGoal anyway
			{
				print ("playerStriker.teamNameEnum: " + player.teamNameEnum);
				// A Red striker hits Blue's goal; any other team value maps to Red.
				SoccarBall.s.hitGoal(player.teamNameEnum == TeamName.Red ? TeamName.Blue : TeamName.Red, goalPos);
			}
			
			player.goalsWon++;
			g.addTeamGoal(player.teamNameEnum, player);
		}


		/// <summary>
		/// Separate watermarks for player touches and master corrections, so neither stream makes
		/// the other's messages look old.
		/// </summary>
		double prevTouchBallTime = 0;
		double prevMasterTouchTime = 0;

		public void touchBall(Vector3 vel, Vector3 angVel, Vector3 pos)
		{
			photonView.RPC("RPCTouchBall", PhotonTargets.Others, g.client.photonID, vel, angVel, pos);
		}

		/// <summary>
		/// Drops a touch sent before the last accepted one; equal timestamps pass. The lag is the
		/// age of the message: sent at 100.00 and handled at 100.12 gives 0.12 s for updatePhysics.
		/// </summary>
		[PunRPC]
		void RPCTouchBall(int photonID, Vector3 vel, Vector3 angVel, Vector3 pos, PhotonMessageInfo info)
		{
			//ignore touches older than the last one received
			if (prevTouchBallTime > info.timestamp) return;
			prevTouchBallTime = info.timestamp;

			Player toucher = g.getPlayerWithPhotonID(photonID);
			if (!toucher)
			{
				Debug.Log ("RPC:Warning:  a car is missing: " + photonID);
				return;
			}

			SoccarBall.s.assignToucher(toucher);
			float lag = (float)(PhotonNetwork.time - info.timestamp);
			SoccarBall.s.updatePhysics(vel, angVel, pos, lag);
		}

		/// <summary>
		/// Same ordering rule and lag as RPCTouchBall, without setting a toucher.
		/// </summary>
		[PunRPC]
		void RPCUpdateBallAccordingToMasterToucher(Vector3 vel, Vector3 angVel, Vector3 pos, PhotonMessageInfo info)
		{
			if (prevMasterTouchTime > info.timestamp)
			{
				db.p("OOPS!  This message is old:  " + (prevMasterTouchTime - info.timestamp));
				return;
			}
			prevMasterTouchTime = info.timestamp;

			float lag = (float)(PhotonNetwork.time - info.timestamp);
			SoccarBall.s.updatePhysics(vel, angVel, pos, lag);
		}

		/// <summary>
		/// Only a car insert that CarManager accepts here is passed on to the other clients.
		/// </summary>
		[PunRPC]
		void RPCenterCar(int _netID, int _playerViewID)
		{
			print ("EnterCar Step 2 - 1/2");
			if (CarManager.s.insertPlayer(_netID, _playerViewID))
			{
				print (">>>>>>>>>>>>>>>>>>>> SUCCESS!!!");
				print ("EnterCar Step 2 - 2/2 MasterClient:RPCenterCar:netID=" + _netID + "  _playerViewID=" + _playerViewID);
				photonView.RPC("RPCmasterInsertPlayer", PhotonTargets.Others, _netID, _playerViewID);
			}
			else
			{
				print (">>>>>>>>>>>>>>>>>>>> FAILURE!!!");
			}
		}

		[PunRPC]
		void RPCmasterInsertPlayer(int _netID, int _playerViewID)
		{
			print ("RPCmasterInsertPlayer:" + _netID + ":" + _playerViewID);

			// If the car the local client drives was given to another player, the local client
			// exits it before the insert.
			if (g.hasClient && _playerViewID != g.client.photonID && g.client.drivingCar != null && g.client.drivingCar.netID == _netID)
			{
				print ("PROBLEM!  Another player has got to the car we are driving FIRST!  EJECT!!");
				g.client.soldier.driver.clientExitCar(false);
			}

			CarManager.s.insertPlayer(_netID, _playerViewID);
		}

		/// <summary>
		/// As in RPCenterCar, others are told only when the exit succeeded here.
		/// </summary>
		[PunRPC]
		void RPCexitCar(int _netID, int _playerViewID, bool carIsExploding)
		{
			if (CarManager.s.exitPlayer(_netID, _playerViewID, carIsExploding))
			{
				print ("MasterClient:RPCexitCar:netID=" + _netID + "  _playerViewID=" + _playerViewID);
				photonView.RPC("RPCmasterExitPlayer", PhotonTargets.Others, _netID, _playerViewID, carIsExploding);
			}
		}

		[PunRPC]
		void RPCmasterExitPlayer(int _netID, int _playerViewID, bool carIsExploding)
		{
			print ("RPCmasterExitPlayer:" + _netID + ":" + _playerViewID + ":" + carIsExploding);
			CarManager.s.exitPlayer(_netID, _playerViewID, carIsExploding);
		}

		/// <summary>
		/// Dropped when the login argument sent with the message is in phpLogin.blockedLogins.
		/// </summary>
		[PunRPC]
		void ReceiveProtectedChatMessage(string text, string login, string ip, PhotonMessageInfo info)
		{
			if (phpLogin.blockedLogins.Contains(login))
			{
				print ("Login blocked");
				return;
			}

			mgChat.s.AddMessage(text);
		}

			
		/// <summary>
		/// False until the first stream read; FixedUpdate does nothing before then, so a remote
		/// entity is not pulled toward the zero vector.
		/// </summary>
		bool hasReceivedNetState = false;
		[HideInInspector]
		public Vector3 correctAimPos = Vector3.zero;

		//other client sends updated info here
		Vector3 correctPlayerPos = Vector3.zero;
		Vector3 prevCorrectPlayerPos = Vector3.zero;
		Quaternion correctPlayerRot = Quaternion.identity;
		Vector3 correctPlayerVel = Vector3.zero;
		Vector3 correctPlayerAngularVel = Vector3.zero;
		Quaternion prevCorrectPlayerRot = Quaternion.identity;

		/// <summary>
		/// Multipliers on Time.fixedDeltaTime for position easing in FixedUpdate.
		/// </summary>
		public float carLerpRate = 1;
		public float soldierLerpRate = 1;
		

		/// <summary>
		/// The write and read order must match: position, rotation, angular velocity, velocity and
		/// aim, then four car values or five soldier inputs.
		/// </summary>
		void OnPhotonSerializeView( PhotonStream stream, PhotonMessageInfo info )
		{
			
			// During a soccer goal, remote players' cars are held still and the stream is neither
			// written nor read for them.
			if (GameData.s.settings.isSoccarGame && SoccarBall.s.inGoalMode && !player.isClient)
			{
				player.drivingCar.rb.linearVelocity = Vector3.zero;
				player.drivingCar.rb.angularVelocity = Vector3.zero;
				return;
			}
			
			
			if (stream.isWriting)
			{
				if (player.isInCar)
				{
					mgCar car = player.drivingCar;
					Vector3 whatIsSynced = car.tf.position;
					stream.SendNext(whatIsSynced);
					stream.SendNext(car.tf.rotation);
					stream.SendNext(car.rb.angularVelocity);
					stream.SendNext(car.rb.linearVelocity);
					
					stream.SendNext(car.gun.aimPos);
					stream.SendNext(car.throttle);
					stream.SendNext(car.engineThrottle);
					stream.SendNext(car.steer);
					stream.SendNext(car.turboActive);
					
					if (GameManager.s.isRecording)
					{
						State stateData = default(State);
						stateData.time = PhotonNetwork.ServerTimestamp;
						stateData.pos = car.tf.position.ToVec3();
						stateData.rot = car.tf.eulerAngles.ToVec3();
						stateData.vel = car.rb.linearVelocity.ToVec3();
						stateData.angVel = car.rb.angularVelocity.ToVec3();
						stateData.aimPos   = car.gun.aimPos.ToVec3();
						stateData.throttle = car.throttle;
						stateData.engineThrottle = car.engineThrottle;
						stateData.steer = car.steer;
						stateData.turboActive = car.turboActive;
						recPlayer.addState(stateData);
					}

				}
				else
				{
					stream.SendNext(player.curEntity.tf.position);
					stream.SendNext(player.curEntity.tf.rotation);
					stream.SendNext(player.curEntity.rb.angularVelocity);
					stream.SendNext(player.curEntity.rb.linearVelocity);
					stream.SendNext(player.curEntity.gun.aimPos);
					
					stream.SendNext(player.soldier.controller.inputVertical);
					stream.SendNext(player.soldier.controller.inputSideways);
					stream.SendNext(player.soldier.controller.inputIsSprinting);
					stream.SendNext(player.soldier.controller.inputIsJumping);
					stream.SendNext(player.soldier.controller.inputIsCrouching);
				}

			}
			else
			{
				hasReceivedNetState = true;
				
				correctPlayerPos = (Vector3)stream.ReceiveNext();
				correctPlayerRot = (Quaternion)stream.ReceiveNext();
				correctPlayerAngularVel = (Vector3)stream.ReceiveNext();
				correctPlayerVel = (Vector3)stream.ReceiveNext();
				correctAimPos = (Vector3)stream.ReceiveNext();
				
				// Each side picks the tail from its own player.isInCar, so both must agree or the
				// casts will not line up.
				if (player.isInCar)
				{
					correctThrottle = (float)stream.ReceiveNext();
					correctEngineThrottle = (float)stream.ReceiveNext();
					correctSteer = (float)stream.ReceiveNext();
					correctTurboActive = (bool)stream.ReceiveNext();
				}
				else
				{
					correctInputVertical = (float)stream.ReceiveNext();
					correctInputSideways = (float)stream.ReceiveNext();
					correctInputIsSprinting = (bool)stream.ReceiveNext();
					correctInputIsJumping = (bool)stream.ReceiveNext();
					correctInputIsCrouching = (bool)stream.ReceiveNext();
				}

				// While recording, the received state is stored with the server timestamp; car
				// fields keep their last values when on foot.
				if (GameManager.s.isRecording)
				{
					State stateData = default(State);
					stateData.time = PhotonNetwork.ServerTimestamp;
					stateData.pos = correctPlayerPos.ToVec3();
					stateData.rot = correctPlayerRot.eulerAngles.ToVec3();
					stateData.vel = correctPlayerVel.ToVec3();
					stateData.angVel = correctPlayerAngularVel.ToVec3();
					stateData.aimPos   = correctAimPos.ToVec3();
					stateData.throttle = correctThrottle;
					stateData.engineThrottle = correctEngineThrottle;
					stateData.steer = correctSteer;
					stateData.turboActive = correctTurboActive;
					recPlayer.addState(stateData);
				}

				// Velocities, aim and inputs apply now; position and rotation are eased in
				// FixedUpdate.
				updateNetPlayer();
				
			}
			
			
		}

		float correctThrottle = 0;
		float correctEngineThrottle = 0;
		float correctSteer = 0;
		bool correctTurboActive = false;

		float correctInputVertical = 0;
		float correctInputSideways = 0;
		bool correctInputIsSprinting = false;

		bool correctInputIsJumping = false;
		bool correctInputIsCrouching = false;


		void updateNetPlayer()
		{
			// Single-player games, bots and this client's own view are skipped.
			if (Game.isSinglePlayer || player.isBot) return; //don't sync player global position in single player games
			
			if (!photonView || photonView.isMine) return; //don't override local player's updates

			// A destroyed car's target becomes (0,-1000,0), which FixedUpdate moves the entity
			// toward.
			if (player.isInCar && !player.drivingCar.isAlive)
				correctPlayerPos = Vector3.down * 1000;
			
			
			
			player.curEntity.gun.aimPos = correctAimPos;
			
			//ignore idle acivity so that it dissapears after 2 secs
			if ( correctSteer != 0 || correctThrottle != 0)
			{
				player.timeOfLastActivity = Time.time;
			}
			
			if (player.isInCar)
			{
				mgCar car = player.drivingCar;
				// Velocities are written only to a non-kinematic body.
				if (!car.rb.isKinematic)
				{
					car.rb.linearVelocity = correctPlayerVel;
					car.rb.angularVelocity = correctPlayerAngularVel;
				}
				
				car.throttle = correctThrottle;
				car.engineThrottle = correctEngineThrottle;
				car.muTurboActive = correctTurboActive;
				car.steer = correctSteer;
				
			}
			else
			{
				// On foot, velocities and inputs are applied only when the body is not kinematic.
				if (!player.curEntity.rb.isKinematic)
				{
					player.curEntity.rb.linearVelocity = correctPlayerVel;
					player.curEntity.rb.angularVelocity = correctPlayerAngularVel;
				
					player.soldier.controller.inputVertical = correctInputVertical;
					player.soldier.controller.inputSideways = correctInputSideways;
					player.soldier.controller.inputIsSprinting = correctInputIsSprinting;
					player.soldier.controller.inputIsJumping = correctInputIsJumping;
					player.soldier.controller.inputIsCrouching = correctInputIsCrouching;
				}
				
			}
		}
		
		/// <summary>
		/// Eases remote human players toward the last received transform. Within
		/// teleportPosThreshold, each step closes fixedDeltaTime times the lerp rate of the gap:
		/// 0.02 * 1 closes 2%. Beyond the threshold the entity is placed at once.
		/// </summary>
		void FixedUpdate()
		{
			if (player.isClient || player.isBot) return;
			if (!hasReceivedNetState) return;
			
			PlayerEntity playerEntity = player.curEntity;
			if (playerEntity == null || playerEntity.tf == null) return;
			
			if (Vector3.Distance(playerEntity.tf.position, correctPlayerPos) < GameData.s.settings.teleportPosThreshold)
			{
				float correctionLerpRate = player.isInCar ? carLerpRate : soldierLerpRate;
				playerEntity.tf.position = Vector3.Lerp(playerEntity.tf.position, correctPlayerPos, Time.fixedDeltaTime * correctionLerpRate);
			}
			else
                {
				playerEntity.tf.position = correctPlayerPos;
            }

			playerEntity.tf.rotation = Quaternion.Lerp(playerEntity.tf.rotation, correctPlayerRot, Time.fixedDeltaTime * 2);
		}

#endregion OVERIDE



	}

}
