/*
 * Holds a sample lobby frame that can never be switched on: the enable gates always report false.
 * BuildFrame returns a fixed map from frame keys to raw JSON text. VerifyContract checks that map
 * and the privacy rule in IsPrivateOrLocal, and throws InvalidOperationException on the first
 * mismatch. Because each value is already JSON, strings carry their own escaped quotes, while
 * numbers, booleans, null and arrays appear bare.
 */
using System.Collections.Generic;

namespace Zalritor.UI
{
	/// <summary>
	/// Developer-only lobby visual fixture. It is always disabled: public BRARIVIA
	/// sessions, private lobbies, and production Play Mode must never be
	/// overwritten by copy-only sample data.
	/// </summary>
	public static class LobbyPlaceholderFixture
	{
		const string SessionKey = "Zalritor.LobbyPlaceholderFixture.Enabled";

		public static bool IsPrivateOrLocal(
			bool isEditor, bool inRoom, bool roomIsVisible, bool roomIsOpen)
		{
			// This is true only in the editor, and there only when the session is outside any room
			// or in a room that is both hidden and closed; a room that is visible or open counts
			// as public. For example, editor, in a room, not visible but open gives false.
			return isEditor && (!inRoom || (!roomIsVisible && !roomIsOpen));
		}

		public static bool CanUseCurrentSession()
		{
			// Intentionally never true: the fixture is a retired developer
			// workaround and cannot be enabled from inspector state.
			return false;
		}

		/// <summary>
		/// Both members ignore any input and return false, so no caller can turn the fixture on.
		/// </summary>
		public static bool Enabled { get { return false; } }
		public static bool TrySetEnabled(bool enabled) { return false; }

		/// <summary>
		/// A new dictionary is built on every call, so one caller's frame is never shared with the
		/// next. Nested lists and objects are single JSON strings, not separate keys.
		/// </summary>
		public static IReadOnlyDictionary<string, string> BuildFrame()
		{
			return new Dictionary<string, string>
			{
				["phase"] = "\"lobby\"",
				["lobby.phase"] = "\"lobby\"",
				["lobby.tab"] = "\"Chat\"",
				["lobby.chatSurface"] = "\"public\"",
				["lobby.threadView"] = "\"closed\"",
				["lobby.thread.root"] = "null",
				["lobby.thread.replies"] = "[]",
				["lobby.dmActive"] = "false",
				["lobby.spMode"] = "false",
				["lobby.isMod"] = "true",
				["lobby.chatBanned"] = "false",
				["lobby.connectionMs"] = "24",
				["player.nickname"] = "\"Sgt_Gub\"",
				["player.rankTitle"] = "\"Field Marshal\"",
				["player.level"] = "42",
				["player.rank"] = "18",
				["player.xp"] = "7350",
				["player.xpNeeded"] = "8100",
				["player.motorBucks"] = "1842",
				["player.kd"] = "\"3.14\"",
				["player.kills"] = "2500",
				["player.flagsCaptured"] = "76",
				["player.flag"] = "\"US\"",
				["player.logged"] = "true",
				["auth.logged"] = "true",
				["auth.mode"] = "\"login\"",
				["lobby.totalPlayers"] = "42",
				["lobby.rooms"] = "[{\"id\":\"preview-81\",\"label\":\"Rekt_Rider's Squad\",\"map\":\"Bayou\",\"levelReq\":\"Lv 20+\",\"minLevel\":20,\"mates\":2,\"players\":6,\"maxPlayers\":12,\"locked\":false,\"full\":false,\"playerList\":[{\"nickname\":\"Rekt_Rider\"},{\"nickname\":\"Sgt_Gub\"}]},{\"id\":\"preview-82\",\"label\":\"Dust Bowl Brawl\",\"map\":\"Desert\",\"levelReq\":\"\",\"minLevel\":0,\"mates\":0,\"players\":9,\"maxPlayers\":16,\"locked\":false,\"full\":false,\"playerList\":[{\"nickname\":\"ValkyrieNine\"}]},{\"id\":\"preview-83\",\"label\":\"Refinery Rumble\",\"map\":\"Military Base\",\"levelReq\":\"Lv 10+\",\"minLevel\":10,\"mates\":1,\"players\":11,\"maxPlayers\":12,\"locked\":false,\"full\":false,\"playerList\":[{\"nickname\":\"TreadDaddy\"}]},{\"id\":\"preview-84\",\"label\":\"Rookie Range\",\"map\":\"Desert\",\"levelReq\":\"Lv 20-35\",\"minLevel\":20,\"mates\":0,\"players\":4,\"maxPlayers\":8,\"locked\":false,\"full\":false,\"playerList\":[]},{\"id\":\"preview-85\",\"label\":\"Iron Curtain\",\"map\":\"Bayou\",\"levelReq\":\"\",\"minLevel\":0,\"mates\":0,\"players\":12,\"maxPlayers\":12,\"locked\":true,\"full\":true,\"playerList\":[]}]",
				["lobby.friends"] = "[{\"userId\":\"preview-rekt\",\"nickname\":\"Rekt_Rider\",\"status\":\"In match · Bayou\",\"offline\":false},{\"userId\":\"preview-valkyrie\",\"nickname\":\"ValkyrieNine\",\"status\":\"In lobby\",\"offline\":false},{\"userId\":\"preview-tread\",\"nickname\":\"TreadDaddy\",\"status\":\"In party · 2/4\",\"offline\":false}]",
				["lobby.hasInvite"] = "true",
				["lobby.pendingInvite"] = "{\"from\":\"Rekt_Rider\",\"roomId\":\"preview-81\",\"mapName\":\"Bayou\"}",
				["lobby.team"] = "{\"inRoom\":true,\"canManage\":true,\"roomId\":\"preview-81\",\"members\":[{\"actorId\":1,\"userId\":\"preview-gub\",\"nickname\":\"Sgt_Gub\",\"master\":true,\"local\":true,\"locked\":true},{\"actorId\":2,\"userId\":\"preview-rekt\",\"nickname\":\"Rekt_Rider\",\"master\":false,\"local\":false,\"locked\":false}]}",
				["lobby.chat"] = "[{\"id\":\"preview-chat-1\",\"nickname\":\"ValkyrieNine\",\"login\":\"valkyrie\",\"message\":\"Ready when you are.\",\"replyCount\":2,\"mine\":false,\"isAdmin\":false}]",
				["lobby.newsLines"] = "[{\"line\":\"SEASON 4 · Ranked rewards are live\"}]",
				["lobby.leaders"] = "[{\"rank\":1,\"nickname\":\"ValkyrieNine\",\"flag\":\"US\",\"xp\":41980,\"xpText\":\"41,980\",\"level\":42},{\"rank\":2,\"nickname\":\"TreadDaddy\",\"flag\":\"CA\",\"xp\":38412,\"xpText\":\"38,412\",\"level\":39},{\"rank\":3,\"nickname\":\"ArmorPiercer\",\"flag\":\"GB\",\"xp\":35077,\"xpText\":\"35,077\",\"level\":37},{\"rank\":18,\"nickname\":\"Sgt_Gub (you)\",\"flag\":\"US\",\"xp\":14287,\"xpText\":\"14,287\",\"level\":42}]",
			};
		}

		public static void VerifyContract()
		{
			// Builds one frame and checks a handful of keys for an expected substring rather than
			// an exact value, so surrounding JSON text around the match is allowed.
			var frame = BuildFrame();
			Require(frame, "phase", "\"lobby\"");
			Require(frame, "lobby.chatSurface", "\"public\"");
			Require(frame, "lobby.threadView", "\"closed\"");
			Require(frame, "lobby.rooms", "preview-81");
			Require(frame, "lobby.friends", "Rekt_Rider");
			Require(frame, "lobby.hasInvite", "true");
			Require(frame, "lobby.pendingInvite", "Bayou");
			Require(frame, "lobby.leaders", "ValkyrieNine");

			// Four fixed cases pin the privacy rule. An editor session outside a room must pass. A
			// non-editor session must fail. In-room editor sessions that are visible or open must
			// fail.
			if (!IsPrivateOrLocal(true, false, true, true)
				|| IsPrivateOrLocal(false, false, false, false)
				|| IsPrivateOrLocal(true, true, true, false)
				|| IsPrivateOrLocal(true, true, false, true))
				throw new System.InvalidOperationException("Lobby placeholder fixture privacy policy regressed.");
		}

		static void Require(
			IReadOnlyDictionary<string, string> frame, string key, string value)
		{
			// A missing key, a null value and a missing substring are reported the same way,
			// naming only the key. The ordinal IndexOf match is exact and case-sensitive.
			if (!frame.TryGetValue(key, out string actual)
				|| actual == null || actual.IndexOf(value, System.StringComparison.Ordinal) < 0)
				throw new System.InvalidOperationException(
					"Lobby placeholder fixture is missing " + key + ".");
		}
	}
}
