using System;
using System.Text;

namespace Zalritor.UI.Chat
{
  /// <summary>
  /// Chat and staff policy shared by the lobby chat (LobbyUIBridge), the friends rows
  /// (LobbyFriendRows) and the in-match chat (mgChat): pinned staff logins and their
  /// display names, staff roles, message/nickname resolution and sanitising.
  /// </summary>
  public static class ChatCore
  {
    /// <summary>Staff logins kept in every player's friends list.</summary>
    public static readonly string[] PinnedFriendLogins = { "zalritor" };

    static readonly string[] PinnedFriendDisplayNames = { "Zalritor" };

    /// <summary>Logins with admin rights (a subset of the pinned staff).</summary>
    static readonly string[] AdminLogins = { "zalritor" };

    public static bool IsPinnedFriend(string login)
    {
      return IndexOfPinned(login) >= 0;
    }

    /// <summary>True when either the user id or the name names a pinned staff member.</summary>
    public static bool IsPinnedFriendIdentity(string userId, string name)
    {
      if (IsPinnedFriend(userId) || IsPinnedFriend(name)) return true;
      foreach (string login in PinnedFriendLogins)
      {
        if (string.Equals(name?.Trim(), PinnedFriendDisplayName(login), StringComparison.OrdinalIgnoreCase))
          return true;
      }
      return false;
    }

    public static string PinnedFriendDisplayName(string login)
    {
      int i = IndexOfPinned(login);
      return i >= 0 ? PinnedFriendDisplayNames[i] : (login ?? "");
    }

    public static bool IsAdmin(string login)
    {
      if (string.IsNullOrWhiteSpace(login)) return false;
      return Array.FindIndex(AdminLogins, a => string.Equals(a, login.Trim(), StringComparison.OrdinalIgnoreCase)) >= 0;
    }

    public static bool IsStaff(string login, bool isMod)
    {
      return isMod || IsAdmin(login) || IsPinnedFriend(login);
    }

    /// <summary>"admin", "mod" or "" when the login is not staff.</summary>
    public static string StaffRole(string login, bool isMod)
    {
      if (IsAdmin(login)) return "admin";
      if (isMod || IsPinnedFriend(login)) return "mod";
      return "";
    }

    /// <summary>The English text when the message was translated, else the original.</summary>
    public static string ResolveDisplayMessage(string original, string english, bool translated)
    {
      if (translated && !string.IsNullOrEmpty(english)) return english;
      return original ?? "";
    }

    /// <summary>
    /// The name to show beside a message: staff logins show their staff name, a nickname
    /// that is the message itself or that claims a staff name shows as "Player".
    /// </summary>
    public static string SafeDisplayNickname(string nickname, string displayMessage, string originalMessage, string login)
    {
      if (IsPinnedFriend(login)) return PinnedFriendDisplayName(login);
      string nick = nickname?.Trim();
      if (string.IsNullOrEmpty(nick)) return "Player";
      if (nick == displayMessage?.Trim() || nick == originalMessage?.Trim()) return "Player";
      if (IsPinnedFriendIdentity(null, nick)) return "Player";
      return nick;
    }

    /// <summary>Drops control characters (line breaks included) and rich-text brackets, and trims.</summary>
    public static string Sanitize(string text)
    {
      if (string.IsNullOrEmpty(text)) return "";
      var sb = new StringBuilder(text.Length);
      foreach (char c in text)
      {
        if (char.IsControl(c) || c == '<' || c == '>') continue;
        sb.Append(c);
      }
      return sb.ToString().Trim();
    }

    /// <summary>"[nickname] text", the form mgChat matches when it removes a blocked nick's lines.</summary>
    public static string FormatInGame(string nickname, string text)
    {
      return "[" + nickname + "] " + text;
    }

    static int IndexOfPinned(string login)
    {
      if (string.IsNullOrWhiteSpace(login)) return -1;
      return Array.FindIndex(PinnedFriendLogins, p => string.Equals(p, login.Trim(), StringComparison.OrdinalIgnoreCase));
    }
  }
}
