using UnityEngine;
using UnityEngine.UI;
using Zalritor;

/// <summary>
/// The in-scene results board (used when the React overlay does not show the results): the round's
/// headline in the winning team's colour, the ranked rows GameManager staged, and the countdown to
/// the next round (GameManager writes countdownTxt).
/// </summary>
public class ResultsScreen : MonoBehaviour
{
	public static ResultsScreen s;

	public Text msgTxt, rowsTxt, countdownTxt;

	void Awake()
	{
		s = this;
	}

	public void ShowResultMsg(string winningTeam, string msg)
	{
		if (msgTxt)
		{
			msgTxt.text = msg;
			msgTxt.color = winningTeam == "blue" ? GameData.s.settings.colorTeamBlue
				: winningTeam == "red" ? GameData.s.settings.colorTeamRed : Color.white;
		}
		if (!rowsTxt) return;
		var rows = GameManager.s != null ? GameManager.s.sortedPlayerListResults : null;
		string txt = "#   Name   Kills   Deaths   Flags   XP";
		if (rows != null)
			foreach (var row in rows)
				txt += "\n" + row["rank"] + ".  " + row["name"] + "   " + row["kills"] + "   " + row["deaths"] + "   " + row["flags"] + "   " + row["xpEarned"];
		rowsTxt.text = txt;
	}

	void OnDestroy()
	{
		if (s == this) s = null;
	}
}
