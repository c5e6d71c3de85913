using CrazyGames;
using UnityEngine;
using UnityEngine.Events;

namespace Zalritor {
	/// <summary>
	/// The rewarded video ad behind DailyEarnXP's offer: requested from the portal's ad service;
	/// OnAdCompleted fires only when the ad played to its end, OnAdFailed when it could not.
	/// </summary>
	public class RewardAd : MonoBehaviour {
		public static RewardAd s;
		public UnityEvent OnAdCompleted = new UnityEvent();
		public UnityEvent OnAdFailed = new UnityEvent();
		void Awake () {
			s = this;
		}
		public void startRewardAd () {
			if (!CrazySDK.IsAvailable) {
				OnAdFailed.Invoke();
				return;
			}
			CrazySDK.Ad.RequestAd(CrazyAdType.Rewarded, null, adError, adFinished);
		}
		void adError (SdkError error) {
			print("RewardAd error: " + error);
			OnAdFailed.Invoke();
		}
		void adFinished () {
			OnAdCompleted.Invoke();
		}
	}
}
