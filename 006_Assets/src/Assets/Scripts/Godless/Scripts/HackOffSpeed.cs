/*
 * Reports a detected speed hack to the server once, then sends the player to the "Banned" scene.
 * OnSpeedHackDetected forwards to sendReport only while no report has been made. sendReport starts
 * the upload and sets reported. The upload sends the local client's details, upgrades, recent chat
 * and previous login, then loads the scene after the request completes.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Zalritor {
	public class HackOffSpeed : Photon.PhotonMonoBehaviour {
		public bool reported;
		Game g;
		bool isSendingReport;
		void Start () {
			g = Game.s;
		}

		public void OnSpeedHackDetected()
		{
		    if (!reported)
		    {
		        sendReport("SpeedHack");
            }
        }

		public void sendReport (string type) {
			if (isSendingReport) {
				return;
			}
			if (this.gameObject == null)
            {
				print("Speed report ignored because the gameObject HackOffSPeed is attached to does not exist!" );
				return;
			}
			isSendingReport = true;
			StartCoroutine(sendingReport(type));
			// Setting reported makes any later detection a no-op.
			reported = true;
			return;
		}
		
		IEnumerator sendingReport (string type) {
			// If Game or the client is not ready yet, this waits a single half second once and
			// then continues.
			if (g == null) {
				yield return new WaitForSeconds(0.5f);
			}
			if (!g.hasClient) {
				yield return new WaitForSeconds(0.5f);
			}
			WWWForm form = new WWWForm();
			form.AddField("login", phpLogin.formLogin);
			form.AddField("reportLogin", phpLogin.formLogin);
			form.AddField("type", type);
			form.AddField("nickname", g.client.nickname);
			form.AddField("level", g.client.curLevel);
			// The tracked peak speed comes from HackOff only in multiplayer; otherwise "N/A" is
			// sent.
			form.AddField("reportSpeed", (Game.isMultiplayer? g.client.GetComponent<HackOff>().topAvgSpeed.ToString() : "N/A"));
			form.AddField("reportLevel", g.client.curLevel);
			form.AddField("reportXP", g.client.curXP);
			form.AddField("game", GameData.s.settings.title);
			if (PhotonNetwork.room != null) form.AddField("room", PhotonNetwork.room.name);
			string upgradesCSV = "N/A";
			if (Game.isMultiplayer) {
				upgradesCSV = (string)g.client.netPlayer.photonView.owner.customProperties["upgrades"];
			}
			form.AddField("reportUpgrades", upgradesCSV);
			form.AddField("reportNickname", g.client.nickname);
			// The login stored under "PL" from an earlier report is sent, then replaced by the
			// current login.
			form.AddField("previousLogin", PlayerPrefs.GetString("PL"));
			PlayerPrefs.SetString("PL", phpLogin.formLogin);
			string chat = "";
			for (int i = mgChat.s.messages.Count-1; i >= 0; i--) {
				chat += mgChat.s.messages[i];
			}
			form.AddField("chat", chat);
			UnityWebRequest www = UnityWebRequest.Post(phpLogin.BuildPhpPath(GameData.s.settings.host, GameData.s.settings.phpRoot, GameData.s.settings.title, GameData.s.settings.phpFolder)+"reportPlayer.php", form);
			yield return www.SendWebRequest();
			isSendingReport = false;
			// The scene change happens once the request finishes, whatever the server replied.
			SceneManager.LoadScene("Banned");
		}
	}
}
