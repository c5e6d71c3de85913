/*
 * Relays a car's enter, exit, race-start and finish events to the master client through Photon
 * RPCs, or handles them locally when play is offline. Awake caches the shared Game instance and
 * this object's PlayerEntity, so it must run before startRace or rankWon use them. rankWonBot is
 * the local ranking path. It advances the shared Game.rankCount, saves per-login progress in
 * PlayerPrefs when the local client finishes first, stamps the car with its rank and time,
 * announces the place and re-sorts the player list.
 */
using UnityEngine;
using Zalritor.Core.Keys;

namespace Zalritor
{
	public class NetCar : MonoBehaviour 
	{ 
		[HideInInspector] public int drivingCarID; // who should drive the car
		[HideInInspector] public PlayerEntity car;
		Game g;
		void Awake()
		{
			g = Game.s;
			car = GetComponent<PlayerEntity>();
		}
		
		public void enterCar(PlayerEntity _car)
		{
			print("Enter STEP 1 - 1/2 - NetCar: enterCar");
			if(Game.isMultiplayer && !Game.netOff) {
				print("Enter STEP 1 - 2/2 - NetCar: enterCar");
				print ("PhotonNetwork.masterClient="+PhotonNetwork.masterClient+":"+PhotonNetwork.masterClient.UserId);
				print (_car+":"+_car.player+":"+_car.player.netPlayer+":"+_car.player.netPlayer.photonView);
				// The custom property is set before the RPC, so other clients can read which car
				// this player is driving; exitCar resets it to "0".
				GameManager.s.setMyCustomProp("drivingCarID", _car.netID.ToString());
				// Only the master client receives the request, which carries the car's netID and
				// the driver's photon view ID.
				_car.player.netPlayer.photonView.RPC("RPCenterCar", PhotonTargets.MasterClient, _car.netID, _car.player.netPlayer.photonView.viewID);
			}
			
		}
		public void exitCar(PlayerEntity _car, bool carIsExploding)
		{
			print("Local exitCar()  viewID="+_car.player.netID);
			if(Game.isMultiplayer && !Game.netOff) {
				// Sends the same two IDs as enterCar plus the exploding flag, then clears
				// drivingCarID.
				_car.player.netPlayer.photonView.RPC("RPCexitCar", PhotonTargets.MasterClient, _car.netID, _car.player.netPlayer.photonView.viewID, carIsExploding);
				GameManager.s.setMyCustomProp("drivingCarID", "0");
			}
		}
		public void startRace()
		{
			print("NetCar: startRace()");
			// Upgrades are applied only to this machine's own player, before the start is
			// broadcast.
			if (car.player.isClient && Game.upgradesEnabled) {
				car.assignUpgrades(phpLogin.getUpgradesList(phpLogin.getUpgradesTxt()));
			}
			if (Game.isMultiplayer) {

				// In multiplayer only the master client broadcasts the start, to all clients
				// including itself; other clients do nothing here.
				if (PhotonNetwork.isMasterClient) {
					car.player.netPlayer.photonView.RPC("RPCstartRace", PhotonTargets.All);
				}
			}
			else { 
				(g.gameManager as GameManagerRace).StartRace();
			}
		}
		
		
		
		public void rankWon()
		{
			// The local game manager finishes first, whichever branch then reports the rank.
			g.gameManager.finish();
			// A multiplayer game with netOff set takes the local branch and ranks through
			// rankWonBot.
			if (Game.isMultiplayer && !Game.netOff) {
				print ("XXXX CALL RPCrankWon!");
				car.player.netPlayer.photonView.RPC("RPCrankWon", PhotonTargets.MasterClient, g.client.photonID.ToString(), g.elapsedTime);
				
			} else {
				print ("SINGLEPLAYER: rankWonBot: g.player.photonID="+g.client.photonID);
				rankWonBot(g.client.photonID);
			}
		}		
		
		public void rankWonBot(int rankWonPhotonID)
		{
			// rankCount is not reset here, so each call gives the next place: the third call gives
			// rank 3.
			Game.rankCount += 1;
			print ("rankWonBot() > Game.rankCount="+Game.rankCount);
			if (rankWonPhotonID == g.client.photonID && Game.rankCount == 1) {
				// Update the number of races won
				int fetchPlayerRacesWon = PlayerPrefs.GetInt (PlayerPrefsKeys.PerLoginRacesWon(phpLogin.formLogin), 0);
				int newPlayerRacesWon = fetchPlayerRacesWon + 1;
				PlayerPrefs.SetInt (PlayerPrefsKeys.PerLoginRacesWon(phpLogin.formLogin), newPlayerRacesWon);
				print ("INCREMENTING "+phpLogin.formLogin+"-playerRacesWon >> "+ newPlayerRacesWon);
				
				// Update the number of COMPLETED challenge phases (ex: number of levels completed, number of missions completed)
				int fetchPhasesCompleted = PlayerPrefs.GetInt (PlayerPrefsKeys.PerLoginLevelPhasesCompleted(phpLogin.formLogin, Game.curMapLevelNum), 0);  
				// The phase counter rises by at most one per win and only while it is below
				// chosenPhase: a stored 2 with chosenPhase 4 becomes 3.
				if (fetchPhasesCompleted < Game.chosenPhase) {
					fetchPhasesCompleted++;
					PlayerPrefs.SetInt (PlayerPrefsKeys.PerLoginLevelPhasesCompleted(phpLogin.formLogin, Game.curMapLevelNum), fetchPhasesCompleted);
					print ("!!! INCREMENTING Game.chosenPhase:"+Game.chosenPhase+" phasesCompleted >> "+fetchPhasesCompleted);
					PlayerPrefs.SetInt (PlayerPrefsKeys.PerLoginLevelPrevPhaseSelected(phpLogin.formLogin, Game.curMapLevelNum), (int)Game.kPhaseKillAll);
				}
				// Update the numberOfRacesDone.  This will only add by 1 each time.
				print ("Game.curMapLevelNum="+Game.curMapLevelNum);
				int fetchRacesDone = PlayerPrefs.GetInt (PlayerPrefsKeys.PerLoginNumberOfRacesDone(phpLogin.formLogin), 0);
				// Same one-step rule as the phase counter, capped by curMapLevelNum.
				if (fetchRacesDone < Game.curMapLevelNum) { // progress only moves forward, never backwards
					fetchRacesDone++;
					PlayerPrefs.SetInt (PlayerPrefsKeys.PerLoginNumberOfRacesDone(phpLogin.formLogin), fetchRacesDone);
					print ("!!! INCREMENTING Game.curMapLevelNum:"+Game.curMapLevelNum+" numberOfRacesDone >> "+ fetchRacesDone);
				}
			}
			
			print (Game.rankCount+". rankWonBot:"+rankWonPhotonID);
			mgCar winningCar = g.getPlayerWithPhotonID(rankWonPhotonID).drivingCar;

			winningCar.player.rankWon = Game.rankCount;  
			winningCar.player.rankWonElapsedTime = g.elapsedTime;
			g.gameManager.updateCarInfo(winningCar);
			print ("BOT! ---RPCrankWonInform-----------");
			print ("BOT! rankWonCarName:"+rankWonPhotonID);
			print ("BOT! rankWon:"+winningCar.rankWon);
			print ("BOT! rankWonElapsedTime:"+winningCar.rankWonElapsedTime);
			
			
			string suffix = "";
			switch(Game.rankCount) {
			case 1: suffix = "1st"; break;
			case 2: suffix = "2nd"; break;
			case 3: suffix = "3rd"; break;
			// Every place above 3 uses "th": rank 4 gives "4th".
			default: suffix = Game.rankCount+"th"; break;
			}
			string winningCarPlayerName = winningCar.player.nickname;
			string comment = winningCarPlayerName+" finished "+ suffix + " place!";
			g.inform(comment, 4f); 
			// Sorting runs after updateCarInfo, so the new rank is part of the order.
			g.gameManager.sortThePlayerList();
		}
	}
}
