/*
 * While enabled, every Unity log message is appended to consoleText, keeping only the newest
 * maxLines. Chat commands can show or hide the panel and empty the list.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Zalritor {
	/// <summary>
	/// The in-game console: shows the latest log lines; chat commands "/console" and "/clear" toggle and clear it.
	/// </summary>
	public class Admin: MonoBehaviour {
		public static Admin s;
		public GameObject consolePanel;
		public Text consoleText;
		public int maxLines = 40;
		List<string> lines = new List<string>();
		void Awake () {
			s = this;
		}
		void OnEnable () {
			Application.logMessageReceived += onLog;
		}
		void OnDisable () {
			Application.logMessageReceived -= onLog;
		}
		void onLog (string condition, string stackTrace, LogType type) {
			lines.Add(condition);
			// Only the oldest line is dropped, so with maxLines 40 the 41st message evicts the
			// first.
			if (lines.Count > maxLines) {
				lines.RemoveAt(0);
			}
			showLines();
		}
		void showLines () {
			if (consoleText) {
				consoleText.text = string.Join("\n", lines);
			}
		}
		public void toggleConsole () {
			if (consolePanel) {
				consolePanel.SetActive(!consolePanel.activeSelf);
			}
		}
		public void clearConsole () {
			lines.Clear();
			showLines();
		}
		public bool processChatCmd (string chat) {
			// Input is trimmed and lower-cased, so " /CONSOLE " also matches; any other text
			// returns false.
			switch (chat.Trim().ToLower()) {
				case "/console":
					toggleConsole();
					return true;
				case "/clear":
					clearConsole();
					return true;
			}
			return false;
		}
	}
}
