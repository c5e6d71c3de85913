using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using Zalritor;

/// <summary>
/// Extension and WWW helpers shared by the game's scripts (global, so the scripts outside
/// namespace Zalritor and the `using static mgExtensions;` files see them).
/// </summary>
public static class mgExtensions
{
	#region numbers and strings

	public static string Commas(this int value)
	{
		return value == 0 ? "0" : value.ToString("#,#", CultureInfo.InvariantCulture);
	}

	/// <summary>A random int in [min, max) other than cur (cur itself only when nothing else is left).</summary>
	public static int rndExclude(this int cur, int min, int max)
	{
		if (max - min <= 1) return min;
		if (cur < min || cur >= max) return Random.Range(min, max);
		int n = Random.Range(min, max - 1);
		return n >= cur ? n + 1 : n;
	}

	/// <summary>Letters and digits only.</summary>
	public static string AlphaNum(this string s)
	{
		var sb = new StringBuilder();
		foreach (char c in s ?? "") if (char.IsLetterOrDigit(c)) sb.Append(c);
		return sb.ToString();
	}

	/// <summary>Letters, digits, spaces and - _ . only, single spaces, at most settings.nicknameMaxChars.</summary>
	public static string CleanNickname(this string s)
	{
		var sb = new StringBuilder();
		foreach (char c in s ?? "")
		{
			if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.') sb.Append(c);
			else if (c == ' ' && sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(c);
		}
		int max = GameData.s != null ? GameData.s.settings.nicknameMaxChars : 16;
		return sb.Length > max ? sb.ToString(0, max) : sb.ToString();
	}

	static readonly Regex RichTextTag = new Regex("<[^<>]*>");

	/// <summary>The nickname as it shows: no rich-text tags, no control or zero-width characters.</summary>
	public static string VisibleNickname(this string s)
	{
		var sb = new StringBuilder();
		foreach (char c in RichTextTag.Replace(s ?? "", ""))
		{
			UnicodeCategory cat = char.GetUnicodeCategory(c);
			if (cat != UnicodeCategory.Control && cat != UnicodeCategory.Format) sb.Append(c);
		}
		return sb.ToString().Trim();
	}

	/// <summary>The room list's display id in extension form (see RoomIdGenerator.CoerceDisplayId).</summary>
	public static int? CoerceDisplayId(this object value)
	{
		return Zalritor.Net.RoomIdGenerator.CoerceDisplayId(value);
	}

	#endregion

	#region web requests

	public static string text(this UnityWebRequest www)
	{
		return www.downloadHandler != null ? www.downloadHandler.text : "";
	}

	public static bool hasError(this UnityWebRequest www)
	{
		return www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError
			|| www.result == UnityWebRequest.Result.DataProcessingError;
	}

	public static string text(this WWW www)
	{
		return www.text;
	}

	public static bool hasError(this WWW www)
	{
		return !string.IsNullOrEmpty(www.error);
	}

	public static bool isFinished(this WWW www)
	{
		return www.isDone;
	}

	#endregion

	#region vectors and transforms

	public static Vector3 newX(this Vector3 v, float x) { v.x = x; return v; }
	public static Vector3 newY(this Vector3 v, float y) { v.y = y; return v; }
	public static Vector3 ClampY0(this Vector3 v) { v.y = 0; return v; }
	public static float DistTo(this Vector3 a, Vector3 b) { return Vector3.Distance(a, b); }
	public static SVector3 ToVec3(this Vector3 v) { return new SVector3(v); }

	/// <summary>A random vector in the box ±range·size (flat: y = 0).</summary>
	public static Vector3 rnd(Vector3 range, float size, bool flat = false)
	{
		return new Vector3(Random.Range(-range.x, range.x) * size, flat ? 0 : Random.Range(-range.y, range.y) * size,
			Random.Range(-range.z, range.z) * size);
	}

	/// <summary>Velocity seen from the position change since prevPos over one physics step.</summary>
	public static Vector3 apparentVel(this Rigidbody rb, Vector3 prevPos)
	{
		return (rb.position - prevPos) / Time.fixedDeltaTime;
	}

	public static void match(this Transform tf, Transform other)
	{
		tf.position = other.position;
		tf.rotation = other.rotation;
	}

	public static void match(this Transform tf, PosRot posRot)
	{
		tf.position = posRot.pos;
		tf.rotation = posRot.rot;
	}

	/// <summary>A detached copy of the transform's position, rotation and scale.</summary>
	public static Transform Copy(this Transform tf)
	{
		Transform copy = new GameObject(tf.name + " (copy)").transform;
		copy.position = tf.position;
		copy.rotation = tf.rotation;
		copy.localScale = tf.localScale;
		return copy;
	}

	public static List<GameObject> GetAllChildren(this GameObject go)
	{
		return go.transform.GetAllChildren();
	}

	public static List<GameObject> GetAllChildren(this Transform tf)
	{
		var children = new List<GameObject>();
		for (int i = 0; i < tf.childCount; i++) children.Add(tf.GetChild(i).gameObject);
		return children;
	}

	public static void HideChildren(this Transform tf)
	{
		for (int i = 0; i < tf.childCount; i++) tf.GetChild(i).gameObject.SetActive(false);
	}

	public static void DestroyChildren(this Transform tf)
	{
		for (int i = 0; i < tf.childCount; i++) Object.Destroy(tf.GetChild(i).gameObject);
	}

	#endregion
}
