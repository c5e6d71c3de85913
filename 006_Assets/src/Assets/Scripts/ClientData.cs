using UnityEngine;
using Zalritor;
using Zalritor.Core.Keys;

/// <summary>
/// The local player's own holdings, kept in PlayerPrefs: bucks, the maps (land sizes) bought, the
/// value invested in them, and the chosen map (1-based, the GameManager's mapManagers slot).
/// </summary>
public class ClientData
{
	public static readonly ClientData s = new ClientData();
	public static int chosenMapID = 1;

	int spentSinceLastPurchase;

	public int Bucks
	{
		get { return PlayerPrefs.GetInt(PlayerPrefsKeys.Bucks, GameData.s != null ? GameData.s.settings.startCash : 0); }
		set
		{
			int before = Bucks;
			if (value < before) spentSinceLastPurchase += before - value;
			PlayerPrefs.SetInt(PlayerPrefsKeys.Bucks, value);
		}
	}

	/// <summary>Bucks plus what was paid for the land owned.</summary>
	public int netWorth => Bucks + PlayerPrefs.GetInt(PlayerPrefsKeys.NetWorth, 0);

	public bool isOwned(int size)
	{
		return PlayerPrefs.GetInt(PlayerPrefsKeys.OwnedMap(size), 0) == 1;
	}

	public void ownMap(int size)
	{
		PlayerPrefs.SetInt(PlayerPrefsKeys.OwnedMap(size), 1);
		PlayerPrefs.SetInt(PlayerPrefsKeys.NetWorth, PlayerPrefs.GetInt(PlayerPrefsKeys.NetWorth, 0) + spentSinceLastPurchase);
		spentSinceLastPurchase = 0;
	}

	public void chooseMap(int id)
	{
		chosenMapID = id;
	}
}
