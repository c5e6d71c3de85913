/*
 * Watches one human player's driving speed and reports to the server when it looks too high, and
 * also gathers a full stats dump of a player on request. step samples horizontal distance every
 * half second into a ten-slot ring buffer, averages it and keeps the peak. A new peak above
 * maxSpeed is reported at most once per twenty samples. analyze sends an RPC to the owner of this
 * view, which builds a text dump of its own car and replies to the requester. The requester logs
 * the dump and posts it to the server. A single isSendingReport flag blocks overlapping reports
 * and analyses; it is cleared only when a web request completes.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.Networking;

namespace Zalritor {
	public class HackOff: Photon.PhotonMonoBehaviour {
		public bool reported;
		public float maxSpeed = 260;
		int avgSpeed;
		public int topAvgSpeed;
		float cAvgSpeedTime;
		Vector3 prevAvgSpeedPos = Vector3.zero;
		int cPrevAvgSpeedSamples;
		int[] prevAvgSpeedSamples = new int[10];
		int prevDistTraveled;
		int cAvgSpeedTimeSample;
		float reportedTopAvgSpeed;
		long timeOfLastSample;
		Player player;
		Game g;
		bool isSendingReport;
		void Start () {
			g = Game.s;
			player = GetComponent<Player>();
			// Bots are never checked; the component removes itself and never starts sampling.
			if (player.isBot) {
				Destroy (this);
				return;
			}
			// The wall-clock time in milliseconds is stored so the first sample measures from
			// here.
			timeOfLastSample = (long) System.DateTime.Now.Ticks/System.TimeSpan.TicksPerMillisecond;
			StartCoroutine(step());
		}
		IEnumerator step () {
			yield return new WaitForSeconds(0.5f);
			while (true) {
				// With no player or car to read, the loop only waits and keeps the previous
				// position and time.
				if (player == null || player.drivingCar == null || player.drivingCar.tf == null) {
					yield return new WaitForSeconds(0.5f);
					continue;
				}
				long nowMilliseconds = (long) System.DateTime.Now.Ticks/System.TimeSpan.TicksPerMillisecond;
				// The millisecond gap becomes seconds, so 500 ms gives 0.5.
				float timeDiff = Mathf.RoundToInt((nowMilliseconds-timeOfLastSample))*0.001f;
				Vector3 curPos = player.drivingCar.tf.position;
				// Height is dropped so jumps and falls do not add to the measured speed.
				curPos.y = 0;
				int curDistTraveled = Mathf.FloorToInt(Vector3.Distance(curPos, prevAvgSpeedPos));
				// A distance more than 400 units above the previous sample is replaced by the
				// previous sample's distance. For example, 100 then 600 records 100 again.
				if (curDistTraveled-prevDistTraveled > 400) { // prevent fake speed
					curDistTraveled = prevDistTraveled;
				}
				// The counter cycles 1 to 10 and writes slot counter-1, so the newest sample
				// overwrites the oldest.
				if (++cPrevAvgSpeedSamples>10) {
					cPrevAvgSpeedSamples = 1;
				}
				// Distance over time gives units per second; 120 units in 0.5 s stores 240.
				prevAvgSpeedSamples[cPrevAvgSpeedSamples-1] = Mathf.FloorToInt(curDistTraveled/timeDiff);
				timeOfLastSample = nowMilliseconds;
				avgSpeed = 0;
				// All ten slots are summed, unfilled ones as zero, so early averages read low: a
				// single 240 sample averages to 24.
				for (int i = 0; i < 10; i++) {
					avgSpeed += prevAvgSpeedSamples[i];
				}
				avgSpeed = Mathf.FloorToInt(avgSpeed*0.1f);
				if (topAvgSpeed < avgSpeed) {
					topAvgSpeed = avgSpeed;
				}
				cAvgSpeedTimeSample++;
				// At half-second spacing, every twentieth sample is about ten seconds. A report
				// goes out only if the peak beats maxSpeed and is above the last reported peak, so
				// the same peak is not sent twice.
				if (cAvgSpeedTimeSample%20 == 0 && topAvgSpeed > maxSpeed && reportedTopAvgSpeed < topAvgSpeed) {
					sendReport("Speeding"); // SEND ONCE EVERY 10 SEC
					reported = true;
					GetComponent<Player>().reported = true;
					reportedTopAvgSpeed = topAvgSpeed;
				}
				// This sample becomes the baseline for the next distance and the next jump check.
				prevAvgSpeedPos = curPos;
				prevDistTraveled = curDistTraveled;
				cAvgSpeedTime = 0;
				yield return new WaitForSeconds(0.5f);
			}
		}
		/// <summary>
		/// A report requested while another report or an analysis is in flight is dropped, not
		/// queued.
		/// </summary>
		public void sendReport (string type) {
			if (isSendingReport) {
				return;
			}
			isSendingReport = true;
			StartCoroutine(sendingReport(type));
			return;
		}
		
		IEnumerator sendingReport (string type) {
			WWWForm form = new WWWForm();
			form.AddField("type", type);
			// The IP-based login is sent when it is non-empty; otherwise the form login is sent.
			string _formLogin = (phpLogin.loggedWithIP.Length > 0? phpLogin.loggedWithIP : phpLogin.formLogin);
			form.AddField("login", _formLogin);
			form.AddField("nickname", g.client.nickname);
			form.AddField("level", g.client.curLevel);
			form.AddField("reportSpeed", player.GetComponent<HackOff>().topAvgSpeed);
			// The reported player's login and upgrades come from the custom properties of this
			// view's owner.
			form.AddField("reportLogin", (string)photonView.owner.CustomProperties["login"]);
			form.AddField("reportLevel", player.curLevel);
			form.AddField("reportXP", player.curXP);
			form.AddField("game", GameData.s.settings.title);
			form.AddField("room", PhotonNetwork.room.Name);
			form.AddField("reportUpgrades", (string)photonView.owner.CustomProperties["upgrades"]);
			form.AddField("reportNickname", player.nickname);
			// Only "cheating" reports carry chat, joined newest message first with no separator.
			if (type == "cheating") {
				string chat = "";
				for (int i = mgChat.s.messages.Count-1; i >= 0; i--) {
					chat += mgChat.s.messages[i];
				}
				form.AddField("chat", chat);
			}
			UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_reportPlayer, form);
			yield return www.SendWebRequest();
			isSendingReport = false;
			if (www.hasError()) {
				print ("www.error=" + www.error);
			}
			// Anything other than a body of exactly "success" counts as failure. Only cheating
			// reports show a message to the user.
			if (www.hasError() || www.text() != "success") {
				if (type == "cheating") {
					g.inform("** OOPS: Report Failed! **");
				}
				yield break;
			}
			if (type == "cheating") {
				g.inform("Thank You!");
			}
		}
		/// <summary>
		/// The request goes to this view's owner and passes the local player as the one to answer.
		/// The flag set here is cleared when the analysis post finishes.
		/// </summary>
		public void analyze () {
			if (isSendingReport) {
				return;
			}
			isSendingReport = true;
			photonView.RPC("RPCanalyzePlayer", photonView.owner, Game.s.client.netPlayer.photonView.owner);
		}
		[PunRPC]
		void RPCanalyzePlayer (PhotonPlayer analyzer) {
			mgCar car = (Game.s.client.curEntity as mgCar);
			RTCTankController tankController = car.GetComponent<RTCTankController>();
			mgProjectile proj = car.gun.weaponLauncher.projectilePrefab.GetComponent<mgProjectile>();
			string _analyzeLogin = (phpLogin.loggedWithIP.Length > 0? phpLogin.loggedWithIP : phpLogin.formLogin);
			string analysisTxt = "============ " + Game.s.client.nickname + " ============\n";
			analysisTxt += " GameObject: " + car.gameObject.name + "\n";
			analysisTxt += " Game Version: " + Game.displayVersion + "\n";
			analysisTxt += " upgrades: " + (string)photonView.owner.CustomProperties["upgrades"]+"\n";
			analysisTxt += " room: " + PhotonNetwork.room.Name + "\n";
			analysisTxt += " map: " + GameData.s.choices.chosenMap.name + "\n";
			// Player
			analysisTxt += " curLevel: " + Game.s.client.curLevel + "\n";
			analysisTxt += " topAvgSpeed: " + topAvgSpeed + "\n";
			analysisTxt += " damageRecord: " + Game.s.client.damageRecord + "\n";
			analysisTxt += " flagsWon: " + Game.s.client.flagsWon + "\n";
			analysisTxt += " killsWon: " + Game.s.client.killsWon + "\n";
			analysisTxt += " xpEarned: " + Game.s.client.xpEarned + "\n";
			analysisTxt += " airFrict: " + car.airFrict + "\n";
			analysisTxt += " airTurboCoef: " + car.airTurboCoef + "\n";
			analysisTxt += " apparentVel: " + car.apparentVel + "\n";
			analysisTxt += " curSpeed: " + car.curSpeed + "\n";
			analysisTxt += " curVelMag: " + car.curVelMag + "\n";
			analysisTxt += " damageUpgrade: " + car.damageUpgrade + "\n";
			analysisTxt += " engineThrottle: " + car.engineThrottle + "\n";
			analysisTxt += " extraGrav: " + car.extraGrav + "\n";
			analysisTxt += " groundFrict: " + car.groundFrict + "\n";
			analysisTxt += " healthRegenRate: " + car.healthRegenRate + "\n";
			analysisTxt += " jumpForce: " + car.jumpForce + "\n";
			analysisTxt += " jumpInitForce: " + car.jumpInitForce + "\n";
			analysisTxt += " maxJumpFrames: " + car.maxJumpFrames + "\n";
			analysisTxt += " recordSpeed: " + car.recordSpeed + "\n";
			analysisTxt += " rollStuntEnabled: " + car.rollStuntEnabled + "\n";
			analysisTxt += " startTurboCost: " + car.startTurboCost + "\n";
			analysisTxt += " throttle: " + car.throttle + "\n";
			analysisTxt += " throttleCoef: " + car.throttleCoef + "\n";
			analysisTxt += " turboJuice: " + car.turboJuice + "\n";
			analysisTxt += " turboJuiceBurnRate: " + car.turboJuiceBurnRate + "\n";
			analysisTxt += " turboJuicePressedBenefit: " + car.turboJuicePressedBenefit + "\n";
			analysisTxt += " turboJuicePressedTimeCap: " + car.turboJuicePressedTimeCap + "\n";
			analysisTxt += " turboJuiceRechargeRate: " + car.turboJuiceRechargeRate + "\n";
			analysisTxt += " turboThrottleCoef: " + car.turboThrottleCoef + "\n";
			analysisTxt += " waterFrict: " + car.waterFrict + "\n";
			analysisTxt += " wheelsOnGround: " + car.wheelsOnGround + "\n";
			analysisTxt += "\n ==== GUN ====\n";
			analysisTxt += " baseShootDelay: " + car.baseShootDelay + "\n";
			analysisTxt += " gunRechargeUpgrade: " + car.gunRechargeUpgrade + "\n";
			analysisTxt += " proj.damage: " + proj.damage + "\n";
			analysisTxt += " proj.speed: " + proj.speed;
			// The tank section is added only when the car has a tank controller; it reads the
			// first left wheel collider.
			if (tankController) {
				analysisTxt += "\n\n ==== TANK ====\n";
				analysisTxt += " airTurboFrict: " + tankController.airTurboFrict + "\n";
				analysisTxt += " engineTorque: " + tankController.engineTorque + "\n";
				analysisTxt += " fuelInput: " + tankController.fuelInput + "\n";
				analysisTxt += " maxEngineRPM: " + tankController.maxEngineRPM + "\n";
				analysisTxt += " maxSpeed: " + tankController.maxSpeed + "\n";
				analysisTxt += " minEngineRPM: " + tankController.minEngineRPM + "\n";
				analysisTxt += " throttle: " + tankController.throttle + "\n";
				analysisTxt += " wheelSlip: " + tankController.wheelSlip + "\n";
				analysisTxt += " Wheel motorTorque: " + tankController.wheelColliders_L[0].motorTorque + "\n";
				analysisTxt += " Wheel rpm: " + tankController.wheelColliders_L[0].rpm;
			}
			// The dump goes back only to the requesting player, along with this machine's login.
			photonView.RPC("RPCreceiveAnalysis", analyzer, analysisTxt, _analyzeLogin);
		}
		[PunRPC]
		void RPCreceiveAnalysis (string analysisTxt, string reportLogin) {
			// This runs on the requester's machine; the dump is logged locally and then posted.
			db.log(analysisTxt);
			StartCoroutine(doLogAnalysisToServer(analysisTxt, reportLogin));
		}
		
		IEnumerator doLogAnalysisToServer (string analysisTxt, string reportLogin) {
			WWWForm form = new WWWForm();
			string _formLogin = (phpLogin.loggedWithIP.Length > 0? phpLogin.loggedWithIP : phpLogin.formLogin);
			form.AddField("game", GameData.s.settings.title);
			form.AddField("login", _formLogin);
			form.AddField("nickname", g.client.nickname);
			form.AddField("analyzeLogin", (string)photonView.owner.CustomProperties["login"]);
			form.AddField("analysis", analysisTxt);
			UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_analyzePlayer, form);
			yield return www.SendWebRequest();
			// Clearing here re-enables both reports and analyses, whatever the response.
			isSendingReport = false;
			if (www.hasError()) {
				print ("www.error=" + www.error);
			}
			if (www.hasError() || www.text() != "success") {
				g.informBottom ("** OOPS: Analysis Failed! **", 2);
				yield break;
			}
			g.informBottom ("Analysis Logged!  Thank You!", 2);
		}
	}
}
