using System;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Zalritor.UI
{
	/// <summary>
	/// Additive BRARIVIA game-HUD bridge. Gated by
	/// <see cref="ReactUiSystem.EnabledInBuilds"/> so it is inert in builds until
	/// the React UI is enabled.
	///
	/// Additive, never destructive: the existing NGUI <c>gui_game</c> tree is
	/// untouched.
	/// Game state is published as explicit <c>"json"</c> delta frames on
	/// <c>session: "tankoff-game"</c>, read from live <see cref="Game"/> and
	/// <see cref="GameManager"/> state, plus the three Score Pilot catalog hooks
	/// (<see cref="SetAmmo"/>, <see cref="ClearResults"/>,
	/// <see cref="SetResultsHeadline"/>).
	///
	/// Staged key contract: phase, score, elapsed,
	/// health.current/max, game.phase, game.mode, game.isSoccar,
	/// game.teamRedScore/BlueScore, game.teamRedFlags/BlueFlags,
	/// game.myKills, game.health, game.ammo, game.timeLeft,
	/// game.showHudDiagnostics, game.showControlsLegend, game.controlsHint,
	/// game.ping, player.xp, player.level, player.motorBucks,
	/// results.rows (ResultsRows.ToJsonArray — always a valid, possibly empty
	/// "[]", even outside results), results.headline, results.subheadline,
	/// results.countdown, results.clientTeam.
	/// </summary>
	public class GameUIBridge : UiBridgeBase
	{
		public static GameUIBridge s;

		const string PhaseGame = "game";
		const string PhaseResults = "results";

		bool _resultsCleared;
		string _resultsRowsJson;
		string _resultsHeadline;

		protected override string SessionId { get { return "tankoff-game"; } }

		public static void EnsureInScene()
		{
			if (s != null && s) return;
			// Builds stay inert unless the React UI is enabled; the editor always runs it.
			if (!Application.isEditor && !ReactUiSystem.EnabledInBuilds) return;
			var go = new GameObject("BrariviaUIBridge");
			if (WebGLPageTransport.s == null || !WebGLPageTransport.s)
				go.AddComponent<WebGLPageTransport>();
			go.AddComponent<GameUIBridge>();
		}

		protected override void Awake()
		{
			s = this;
			base.Awake();
		}

		// Unity activates components in scene-hierarchy order, not lexical path
		// order — so never assume this bridge is activated after its dependencies
		// exist; subscribe here, not Start/Awake.
		void OnEnable()
		{
			GameManager.OnRoundResultsSet.AddListener(OnRoundResultsSet);
		}

		void OnDisable()
		{
			GameManager.OnRoundResultsSet.RemoveListener(OnRoundResultsSet);
		}

		void Start()
		{
			// Master kill switch: behave as if the overlay were disabled.
			if (!Application.isEditor && !ReactUiSystem.EnabledInBuilds)
			{
				enabled = false;
				return;
			}
			Transport = WebGLPageTransport.s;
			UwbDesktopUiHost.ShowMatchUi();
			PublishNow();
		}

		protected override void PublishFrame()
		{
			PublishGame();
		}

		/// <summary>
		/// Score Pilot catalog hook (methodName "SetAmmo"): the player-level
		/// ammo display the gui_game cluster never showed. Staged on the
		/// next published game frame.
		/// </summary>
		public void SetAmmo(int ammo)
		{
			_ammo = ammo;
		}

		/// <summary>
		/// Score Pilot catalog hook (methodName "ClearResults"): retracts the
		/// results-phase payload so the overlay accepts the next round-results
		/// capture.
		/// </summary>
		public void ClearResults()
		{
			_resultsCleared = true;
			_resultsRowsJson = null;
			_resultsHeadline = null;
			PublishNow();   // explicit ClearResults is an immediate state change
		}

		/// <summary>
		/// Score Pilot catalog hook (methodName "SetResultsHeadline").
		/// </summary>
		public void SetResultsHeadline(string msg)
		{
			_resultsHeadline = msg ?? "";
			_resultsCleared = false;
			PublishNow();
		}

		void OnRoundResultsSet(Hashtable[] rows)
		{
			// Rows are only captured while the round is in Results (or when no
			// Game exists yet), so they never show up under a "PLAYING" phase.
			if (Game.s == null || Game.s.gameState == GameState.Results)
				_resultsRowsJson = ResultsRows.ToJsonArray(rows);
			_resultsCleared = false;
			PublishNow();
		}

		void PublishGame()
		{
			if (Transport == null) return;
			var game = Game.s;
			if (game == null) return;

			BeginFrame();

			bool isResults = game.gameState == GameState.Results && !_resultsCleared;
			string phaseValue = isResults ? PhaseResults : PhaseGame;
			Stage("phase", Zalritor.UI.UiBridgeBase.EscapeJson(phaseValue));
			Stage("game.phase", Zalritor.UI.UiBridgeBase.EscapeJson(phaseValue));
			Stage("game.mode", Zalritor.UI.UiBridgeBase.EscapeJson(Game.arenaMode.ToString()));

			bool isSoccar = GameData.s != null && GameData.s.settings != null && GameData.s.settings.isSoccarGame;
			Stage("game.isSoccar", isSoccar ? "true" : "false");
			Stage("game.teamRedScore", (isSoccar ? game.teamRedGoals : game.teamRedKills).ToString());
			Stage("game.teamBlueScore", (isSoccar ? game.teamBlueGoals : game.teamBlueKills).ToString());
			if (Game.arenaMode == ArenaMode.CaptureTheFlag)
			{
				Stage("game.teamRedFlags", game.teamRedFlags.ToString());
				Stage("game.teamBlueFlags", game.teamBlueFlags.ToString());
			}

			// Local player's kills and health (vehicle first, then on-foot entity).
			Player client = (game.hasClient ? game.client : null);
			Stage("game.myKills", (client != null ? client.killsWon : 0).ToString());
			float health = 0f;
			if (client != null)
			{
				if (client.drivingCar != null) health = client.drivingCar.health;
				else if (client.curEntity != null) health = client.curEntity.health;
			}
			Stage("game.health", Mathf.RoundToInt(health).ToString());
			// Game-engine HUD aliases consumed by score.pilot overlays.
			Stage("score", (client != null ? client.killsWon : 0).ToString());
			Stage("health.current", Mathf.RoundToInt(health).ToString());
			Stage("health.max", "100");
			Stage("elapsed", Mathf.Max(0, Mathf.RoundToInt((float)game.curTimeLeft)).ToString());
			if (_ammo >= 0) Stage("game.ammo", _ammo.ToString());

			Stage("game.timeLeft", Mathf.Max(0, Mathf.RoundToInt((float)game.curTimeLeft)).ToString());

			// HUD diagnostics are opt-in; ping is gated on the flag and on
			// being in a room.
			bool hudDiagnostics = Zalritor.Core.Keys.OnboardingState.ShouldShowHudDiagnostics;
			Stage("game.showHudDiagnostics", hudDiagnostics ? "true" : "false");
			Stage("game.showControlsLegend", Zalritor.Core.Keys.OnboardingState.ShouldShowControlsOverlay ? "true" : "false");
			if (Zalritor.Core.Keys.OnboardingState.ShouldShowControlsOverlay)
				Stage("game.controlsHint", Zalritor.UI.UiBridgeBase.EscapeJson("WASD drive | Mouse aim | Click shoot | Esc pause"));
			if (hudDiagnostics && PhotonNetwork.room != null)
				Stage("game.ping", PhotonNetwork.GetPing().ToString());
			// Player XP/level/bucks.
			Stage("player.xp", phpLogin.curXP.ToString());
			Stage("player.level", Game.curPlayerLevel.ToString());
			Stage("player.motorBucks", phpLogin.curMotorBucks.ToString());

			StageResults(game, isResults);

			FlushFrame();
		}

		void StageResults(Game g, bool isResults)
		{
			var gm = GameManager.s;
			if (!isResults || gm == null)
			{
				// Shape contract: keep these keys present (collection/strings/0)
				// so the overlay never sees key-missing during play.
				Stage("results.rows", "[]");
				Stage("results.headline", Zalritor.UI.UiBridgeBase.EscapeJson(""));
				Stage("results.subheadline", Zalritor.UI.UiBridgeBase.EscapeJson(""));
				Stage("results.countdown", "0");
				Stage("results.clientTeam", Zalritor.UI.UiBridgeBase.EscapeJson(""));
				return;
			}

			string winningTeamValue = g.winningTeam ?? "";
			string headline = _resultsHeadline;
			if (string.IsNullOrEmpty(headline))
			{
				// Winner headline in English.
				if (string.Equals(winningTeamValue, "blue", StringComparison.OrdinalIgnoreCase)) headline = "BLUE WINS";
				else if (string.Equals(winningTeamValue, "red", StringComparison.OrdinalIgnoreCase)) headline = "RED WINS";
				else headline = "TIE";
			}

			// Only the game's own end-of-round headline earns the XP-bonus
			// subline; overlay-only headlines stay clean.
			string subheadline = "";
			if (string.IsNullOrEmpty(_resultsHeadline) && winningTeamValue.Length > 0)
				subheadline = "+X2 XP";

			if (_resultsRowsJson == null)
				_resultsRowsJson = ResultsRows.ToJsonArray(gm.sortedPlayerListResults);
			Stage("results.rows", _resultsRowsJson);
			Stage("results.headline", Zalritor.UI.UiBridgeBase.EscapeJson(headline));
			Stage("results.subheadline", Zalritor.UI.UiBridgeBase.EscapeJson(subheadline));
			Stage("results.countdown", Mathf.Max(0, g.countdownToNextRound).ToString());
			Stage("results.clientTeam", Zalritor.UI.UiBridgeBase.EscapeJson(g.hasClient && g.client != null ? g.client.teamName ?? "" : ""));
		}

		public void HandleCommand(string json)
		{
			try
			{
				var message = SimpleJson.Parse(json);
				if (message == null) return;
				string method = message.GetString("method");
				if (method != "unity.ui.command" && method != "unity.ui.event") return;
				var parameters = message.GetObject("params");
				string command = parameters?.GetString("command") ?? parameters?.GetString("action");
				Debug.LogWarning("[GameUIBridge] Unknown command: " + command);
			}
			catch (Exception ex)
			{
				Debug.LogError("[GameUIBridge] HandleCommand error: " + ex.Message);
			}
		}

		// Ammo display — Score Pilot catalog hook, set from outside; -1 means
		// no count has been reported and game.ammo is not staged.
		int _ammo = -1;
	}
}
