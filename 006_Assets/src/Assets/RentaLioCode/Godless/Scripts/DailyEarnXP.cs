/*
 * Offers a watch-an-ad XP reward once the time since the player's last login exceeds
 * rewardIntervalHrs. checkOffer turns the login gap into hours and, past the threshold, hands off
 * to qualifyLogin. qualifyLogin computes the reward, fills the button and offer text, shows the
 * button and binds the shared RewardAd completion and failure events to handleReward. A completed
 * ad clears the static qualified flag, saves the new XP total and refreshes the lobby once the
 * save finishes. Either outcome closes the offer panel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor {
	public class DailyEarnXP: MonoBehaviour {
		public float rewardIntervalHrs = 4;
		public Text offerDescriptionText;
		public Button openBtn;
		public Button confirmBtn;
		public GameObject offerRewardPanel;
		public bool editorOverride = true;
		Text earnTxt;
		int earnXP;
		public static bool loginIsQualified = false;
		public static string OfferRewardLabel = "";
		void Start () {
			openBtn.gameObject.SetActive(false);
		}
		void checkOffer () {
			if (openBtn == null) {
				return;
			}
			// The value is divided by 3600, so it is read as seconds; for example 18000 seconds
			// gives 5 hours, which beats the default of 4.
			float offerAlreadyRewardedHrs = phpLogin.s.playerLoginData.timeSinceLastLogin / 60f / 60f;
			if (offerAlreadyRewardedHrs > rewardIntervalHrs) {
				qualifyLogin();
			}
		}
		void qualifyLogin () {
			if (openBtn == null) {
				return;
			}
			loginIsQualified = true;
			earnTxt = openBtn.GetComponentInChildren<Text>(true);
			// Level 10 gives 10 * 75 + 5000 = 5750 XP.
			earnXP = phpLogin.curLevel * 75 + 5000;
			earnTxt.text = "EARN " + earnXP.Commas () + " XP";
			OfferRewardLabel = earnTxt.text;
			offerDescriptionText.text = "Watch an Ad for " + earnXP.Commas() + " XP?";
			openBtn.gameObject.SetActive(true);
			// Clearing the listeners before adding keeps repeated qualification from stacking
			// handlers, so each ad result calls handleReward once.
			RewardAd.s.OnAdCompleted.RemoveAllListeners();
			RewardAd.s.OnAdCompleted.AddListener(delegate {
				handleReward(true);
			});
			RewardAd.s.OnAdFailed.RemoveAllListeners();
			RewardAd.s.OnAdFailed.AddListener(delegate {
				handleReward(false);
			});
		}
		void handleReward (bool succeeded) {
			if (succeeded) {
				loginIsQualified = false;
				print ("handleReward : Give player XP: " + earnXP);
				Game.s.updateAndSaveClientXP (phpLogin.curXP + earnXP, handleXpSaved);
				openBtn.gameObject.SetActive(false);
			} else {
				print ("RewardAd Failed!");
			}
			offerRewardPanel.SetActive (false);
		}
		void handleXpSaved () {
			if (LegacyLobbyView.Current != null)
			{
				LegacyLobbyView.Current.updateUI();
			}
		}
		public void test () {

		}
	}
}
