/*
 * Publishes garage state to the page as a keyed frame and routes page commands back into the
 * existing garage controls. Start turns the component off in builds without the React UI or in
 * suppressed scenes; otherwise it takes the shared WebGL transport and publishes once.
 * PublishGarage stages selection, credits, tank rows, lock state and upgrade rows between
 * BeginFrame and FlushFrame. HandleCommand parses a JSON message and accepts only the two UI
 * method names. It then dispatches by command to handlers that change game state, which later
 * frames pick up.
 */
using System;
using System.Collections.Generic;
using Zalritor.QA;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Zalritor.UI
{
	/// <summary>
	/// Additive BRARIVIA garage-shell bridge. Gated by
	/// <see cref="ReactUiSystem.EnabledInBuilds"/> so it is inert in builds until
	/// the React UI is enabled.
	///
	/// Additive, never destructive: the existing hand-built NGUI
	/// Garage/GarageNav GameObject tree is untouched.
	/// Garage state is published as explicit "json" delta frames on
	/// session: "tankoff-garage".
	///
	/// Staged key contract: phase,
	/// garage.phase, garage.selectedTank, garage.credits, garage.tanks,
	/// garage.locked, garage.lockMessage, garage.upgrades.
	///
	/// Inbound commands: select-tank {index}, garage-nav {dir}, garage-go {},
	/// buy-upgrade {index}, sell-upgrade {index} — all go through the existing
	/// game-side logic (Game chosen car, btn_garage_Arrow2, GarageNavCanvas or
	/// btn_garage_Go, UpgradesUI).
	/// </summary>
	public class GarageUIBridge : UiBridgeBase
	{
		/// <summary>
		/// Assigned in Awake, so the most recently awakened instance replaces any earlier one.
		/// </summary>
		public static GarageUIBridge s;

		[Tooltip("Canvas root to hide when the ReactUI overlay is active (WebGL builds only).")]
		public Canvas legacyCanvas;

		protected override string SessionId { get { return "tankoff-garage"; } }

		protected override void Awake()
		{
			// s is set before base.Awake so that anything reached from the base class already sees
			// this instance.
			s = this;
			base.Awake();
		}

		void Start()
		{
			// The editor always runs the bridge; builds run it only when the React UI is enabled.
			if (!Application.isEditor && !ReactUiSystem.EnabledInBuilds)
			{
				enabled = false;
				return;
			}
			// Suppressed scenes never show the overlay: stay fully inert so a
			// suppressed prep/tutorial/scoreboard scene can never hide the legacy
			// garage UI.
			if (ReactUiSystem.IsSceneSuppressed(SceneManager.GetActiveScene().name))
			{
				enabled = false;
				return;
			}
			// If no WebGLPageTransport exists yet, Transport stays null and PublishGarage returns
			// without staging anything.
			Transport = WebGLPageTransport.s;
			PublishNow();
		}

		protected override void PublishFrame()
		{
			PublishGarage();
		}

		const string PhaseGarage = "garage";

		void PublishGarage()
		{
			if (Transport == null) return;

			BeginFrame();

			Stage("phase", Zalritor.UI.UiBridgeBase.EscapeJson(PhaseGarage));
			Stage("garage.phase", Zalritor.UI.UiBridgeBase.EscapeJson(PhaseGarage));

			// Game.chosenCarNum is 1-based while the page uses 0-based indices, so car 3 is
			// published as 2; OnSelectTank adds the 1 back.
			int selected = Game.chosenCarNum - 1;
			int credits = phpLogin.curMotorBucks;
			var settings = GameData.s != null ? GameData.s.settings : null;
			int total = (settings != null && settings.carPrefabs != null) ? settings.carPrefabs.Length : 0;
			// With no settings, there are zero tanks and the per-stat upgrade cap falls back to 5.
			int perStatCap = settings != null ? settings.maxUpgradeLevelPerStat : 5;

			Stage("garage.selectedTank", selected.ToString());
			Stage("garage.credits", credits.ToString());

			// Tank-lock reasons go through the shared GarageTankRows rule
			// (reqLevelCars/reqRankCars/demoUnlockVehicleLevelLimit/curRank/
			// curPlayerLevel/login/isDemo).
			bool isDemo = false; // non-demo default
			var tankRows = GarageTankRows.Build(
				total,
				settings != null ? settings.reqLevelCars : null,
				settings != null ? settings.reqRankCars : null,
				settings != null ? settings.demoUnlockVehicleLevelLimit : 0,
				Game.curRank,
				Game.curPlayerLevel,
				Game.login,
				selected,
				isDemo);
			Stage("garage.tanks", GarageTankRows.ToJsonArray(tankRows));

			// The locked flag comes from the arrow control's own state. The message comes from the
			// row whose Index matches the selection, and it stays empty if no row matches.
			bool locked = btn_garage_Arrow2.curChoiceLocked;
			string lockMessage = "";
			for (int i = 0; i < tankRows.Count; i++)
			{
				if (tankRows[i].Index == selected)
				{
					lockMessage = tankRows[i].LockMessage;
					break;
				}
			}
			Stage("garage.locked", locked ? "true" : "false");
			Stage("garage.lockMessage", Zalritor.UI.UiBridgeBase.EscapeJson(lockMessage));

			// Upgrade rows: level, cost, sale value, maxed state and affordability.
			int totalUpgrades = Game.totalUpgrades;
			var upgradeRows = new List<string>(totalUpgrades);
			// Upgrade slots are 1-based for getUpgradePref but published 0-based. The sale value
			// is the cost of the level below, so level 0 sells for 0. For example, at level 2 the
			// cost is costForUpgrade(2) and the sale is costForUpgrade(1). With a cap of 5, level
			// 5 is maxed and canBuy is false whatever the credits.
			for (int i = 1; i <= totalUpgrades; i++)
			{
				int lvl = phpLogin.getUpgradePref(Game.chosenCarNum, i);
				int cost = Game.costForUpgrade(lvl);
				int sale = lvl > 0 ? Game.costForUpgrade(lvl - 1) : 0;
				bool maxed = lvl >= perStatCap;
				bool canBuy = credits >= cost && !maxed;
				bool canSell = lvl > 0;
				upgradeRows.Add("{" +
					$"\"index\":{i - 1}," +
					$"\"level\":{lvl}," +
					$"\"cost\":{cost}," +
					$"\"sale\":{sale}," +
					$"\"maxed\":{(maxed ? "true" : "false")}," +
					$"\"canBuy\":{(canBuy ? "true" : "false")}," +
					$"\"canSell\":{(canSell ? "true" : "false")}" + "}");
			}
			// With zero upgrades, string.Join yields an empty string, so the key still holds a
			// valid empty array.
			Stage("garage.upgrades", "[" + string.Join(",", upgradeRows) + "]");

			FlushFrame();
		}

		public void HandleCommand(string json)
		{
			// Any exception from parsing or from a handler is logged and swallowed, so one bad
			// message cannot break later commands.
			try
			{
				var message = SimpleJson.Parse(json);
				if (message == null) return;
				string method = message.GetString("method");
				if (method != "unity.ui.command" && method != "unity.ui.event") return;
				var parameters = message.GetObject("params");
				if (parameters == null) return;
				// The command field is used when present; action is the fallback. A null result
				// falls to the default branch and is only logged.
				string command = parameters.GetString("command") ?? parameters.GetString("action");
				var payload = parameters.GetObject("payload");

				switch (command)
				{
					case "select-tank":
						OnSelectTank(payload);
						break;
					case "garage-nav":
						OnGarageNav(payload);
						break;
					case "garage-go":
						OnGarageGo();
						break;
					case "buy-upgrade":
						OnBuyUpgrade(payload);
						break;
					case "sell-upgrade":
						OnSellUpgrade(payload);
						break;
					default:
						Debug.LogWarning("[GarageUIBridge] Unknown command: " + command);
						break;
				}
			}
			catch (Exception ex)
			{
				Debug.LogError("[GarageUIBridge] HandleCommand error: " + ex.Message);
			}
		}

		void OnSelectTank(SimpleJson payload)
		{
			if (payload == null) return;
			float? indexValue = payload.GetFloat("index");
			if (!indexValue.HasValue) return;
			int requested = Mathf.RoundToInt(indexValue.Value);
			int total = GameData.s != null ? GameData.s.settings.carPrefabs.Length : 1;
			// The float index is rounded, clamped to the car range and shifted to 1-based. For
			// example, 7.4 with 5 cars rounds to 7, clamps to 4 and selects car 5. Without
			// GameData, the total is 1, so any request selects car 1.
			int index = Mathf.Clamp(requested, 0, total - 1) + 1;
			if (Game.s != null)
				Game.s.setChosenCarNum(index);
			else
				Game.chosenCarNum = index;
		}

		void OnGarageNav(SimpleJson payload)
		{
			float? dirValue = payload?.GetFloat("dir");
			if (!dirValue.HasValue) return;
			// Any non-negative dir, including 0, cycles forward; only negative values cycle back.
			int direction = dirValue.Value >= 0 ? 1 : -1;
			btn_garage_Arrow2.CycleCar(direction);
		}

		void OnGarageGo()
		{
			// A locked selection blocks launching. GarageNavCanvas is tried first, and
			// btn_garage_Go is used only when no nav canvas is found.
			if (btn_garage_Arrow2.curChoiceLocked) return;
			var nav = UnityEngine.Object.FindObjectOfType<GarageNavCanvas>();
			if (nav != null)
			{
				nav.OnGo();
				return;
			}
			var legacy = UnityEngine.Object.FindObjectOfType<btn_garage_Go>();
			if (legacy != null)
				legacy.DoGo();
		}

		void OnBuyUpgrade(SimpleJson payload)
		{
			if (UpgradesUI.s == null || payload == null) return;
			float? indexValue = payload.GetFloat("index");
			if (!indexValue.HasValue) return;
			// The rounded index is passed on without a range check here; it is the same 0-based
			// index the upgrade rows publish.
			UpgradesUI.s.BuyUpgrade(Mathf.RoundToInt(indexValue.Value));
		}

		void OnSellUpgrade(SimpleJson payload)
		{
			if (UpgradesUI.s == null || payload == null) return;
			float? indexValue = payload.GetFloat("index");
			if (!indexValue.HasValue) return;
			UpgradesUI.s.SellUpgrade(Mathf.RoundToInt(indexValue.Value));
		}
	}
}
