using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Zalritor;

/// <summary>Debug helpers: console and in-game log panel, debug markers and lines, a bench timer.</summary>
public static class db
{
	/// <summary>The last lines of db.log, shown in the HUD's debug panel.</summary>
	public static readonly List<string> lines = new List<string>();
	const int maxLines = 40;
	static readonly Stopwatch bench = new Stopwatch();

	public static void p(string msg)
	{
		UnityEngine.Debug.Log(msg);
	}

	public static void log(string msg)
	{
		UnityEngine.Debug.Log("[db] " + msg);
		lines.Add(msg);
		if (lines.Count > maxLines) lines.RemoveAt(0);
		if (CanvasGame.s != null && CanvasGame.s.dbLogTxt) CanvasGame.s.dbLogTxt.text = string.Join("\n", lines);
	}

	/// <summary>A marker object of that size at pos, for a few seconds.</summary>
	public static void cube(Vector3 pos, float size)
	{
		GameObject marker = new GameObject("db.cube");
		marker.transform.position = pos;
		marker.transform.localScale = Vector3.one * size;
		Object.Destroy(marker, 5f);
	}

	public static void line(Vector3 from, Vector3 to, float secs)
	{
		UnityEngine.Debug.DrawLine(from, to, Color.green, secs);
	}

	public static void line(Vector3 from, Vector3 to, float secs, string label)
	{
		UnityEngine.Debug.DrawLine(from, to, Color.green, secs);
	}

	public static void lineFollow(int id, Vector3 from, Vector3 to, float secs)
	{
		lineFollow(id, from, to, secs, id.ToString(), Color.cyan);
	}

	public static void lineFollow(int id, Vector3 from, Vector3 to, float secs, string label, Color color)
	{
		UnityEngine.Debug.DrawLine(from, to, color, secs);
	}

	public static void benchStart()
	{
		bench.Restart();
	}

	public static void benchStop()
	{
		bench.Stop();
		p("bench: " + bench.Elapsed.TotalMilliseconds.ToString("0.###") + " ms");
	}
}
