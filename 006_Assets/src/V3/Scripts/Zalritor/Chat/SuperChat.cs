/*
 * Lobby chat client for a PHP endpoint. A polling coroutine posts a get command every refreshSecs
 * while logged in and parses the JSON reply into the mod flag, the MsgBtn rows, the lobby
 * nicknames and the staff mail. Every request is a form from newForm that carries the command, the
 * chat login and the nickname. Sends, moderator commands, mail reads and lobby joins or leaves
 * each post once and, when the post succeeds, fetch again through getChat, so the rows update
 * without waiting for the next poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalritor.Core.Keys;
using Zalritor.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Colyseus;

namespace Zalritor
{
  /// <summary>
  /// JsonUtility maps by field name, so these names must match the reply keys; translated and
  /// isModAuthor arrive as ints and are compared to 1.
  /// </summary>
  [Serializable]
  class ChatData
  {

    public int id;
    public string ip;
    public string login;
    public string nickname;
    public string msg;
    public int ban;
    public string msgEn;
    public string lang;
    public int translated;
    public int isModAuthor;
  }

  [Serializable]
  class LobbyMailData
  {

    /// <summary>
    /// The id is kept as a string and matched as text in MarkLobbyMailRead.
    /// </summary>
    public string id;
    public string fromLogin;
    public string fromNickname;
    public string msg;
    public string created;
    public int fromMod;
  }

  public class LobbyMailRow
  {
    public string Id;
    public string FromLogin;
    public string FromNickname;
    public string Msg;
    public string Created;
  }

  /// <summary>
  /// The lobby chat (chat.php): polls the public messages into MsgBtn rows, the nicknames in the lobby,
  /// the player's mod flag and staff mail; sends messages and moderator actions, and marks the player
  /// in or out of the lobby.
  /// </summary>
  public class SuperChat : MonoBehaviour
  {
    public static SuperChat s;

    public GameObject msgBtnPrefab;
    public Transform msgBtnsParentTF;
    /// <summary>
    /// The wait comes after each fetch finishes, so polls are refreshSecs plus the request time
    /// apart.
    /// </summary>
    public float refreshSecs = 3f;

    /// <summary>
    /// Rows in the order they were added; OnDestroy in MsgBtn takes each one out of this list.
    /// </summary>
    [NonSerialized] public List<MsgBtn> msgBtns = new List<MsgBtn>();
    [NonSerialized] public List<string> lobbyNicknames = new List<string>();
    [NonSerialized] public List<LobbyMailRow> lobbyMail = new List<LobbyMailRow>();
    [NonSerialized] public bool isMod;

    [Serializable]
    class ChatReply
    {
      /// <summary>
      /// A value of 1 makes isMod true; any other value makes it false.
      /// </summary>
      public int isMod;
      public ChatData[] msgs;
      public string[] lobbyNicknames;
      public LobbyMailData[] mail;
    }

    string chatURL { get { return phpLogin.phpChatPath + phpLogin.phpChat; } }

    // Guests chat under their IP login.
    static string chatLogin
    {
      // Example: an empty formLogin with a non-empty loggedWithIP sends the IP login; in every
      // other case formLogin is used, even when it is empty.
      get { return phpLogin.formLogin.Length == 0 && phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin; }
    }

    void Awake()
    {
      s = this;
    }

    void Start()
    {
      StartCoroutine(pollChat());
    }

    IEnumerator pollChat()
    {
      while (true)
      {
        // When not logged in, the fetch is skipped but the loop still waits.
        if (phpLogin.logged)
          yield return getChat();
        yield return new WaitForSeconds(refreshSecs);
      }
    }

    WWWForm newForm(string command)
    {
      WWWForm form = new WWWForm();
      form.AddField("command", command);
      form.AddField("formLogin", chatLogin);
      // A null nickname is sent as an empty field.
      form.AddField("formNickname", phpLogin.formNickname ?? "");
      return form;
    }

    IEnumerator getChat()
    {
      using (UnityWebRequest www = UnityWebRequest.Post(chatURL, newForm("get")))
      {
        yield return www.SendWebRequest();
        if (www.hasError())
        {
          print(chatURL + " : " + www.error + " : " + www.text());
          yield break;
        }
        ChatReply reply;
        try
        {
          reply = JsonUtility.FromJson<ChatReply>(www.text());
        }
        catch (ArgumentException)
        {
          print("chat reply unreadable: " + www.text());
          yield break;
        }
        if (reply == null) yield break;

        isMod = reply.isMod == 1;
        syncMsgBtns(reply.msgs);
        // The nickname and mail lists are replaced on every fetch rather than merged.
        lobbyNicknames = new List<string>(reply.lobbyNicknames);
        lobbyMail = new List<LobbyMailRow>();
        foreach (LobbyMailData mail in reply.mail)
        {
          // Null mail entries are skipped.
          if (mail == null) continue;
          lobbyMail.Add(new LobbyMailRow
          {
            Id = mail.id,
            FromLogin = mail.fromLogin,
            FromNickname = mail.fromNickname,
            Msg = mail.msg,
            Created = mail.created
          });
        }
        LegacyLobbyView view = LegacyLobbyView.Current;
        // Nicknames go one per line into the legacy lobby view, but only when that view and its
        // text exist.
        if (view && view.tLobbyNicknames)
          view.tLobbyNicknames.text = string.Join("\n", lobbyNicknames);
      }
    }

    /// <summary>Makes the rows match the server's list: new messages added in order, gone or blocked ones removed.</summary>
    void syncMsgBtns(ChatData[] msgs)
    {
      // Holds the ids of the rows that should stay after this sync.
      HashSet<int> live = new HashSet<int>();
      foreach (ChatData msg in msgs)
      {
        // Messages from blocked logins never enter live, so their rows are removed below.
        if (msg == null || phpLogin.blockedLogins.Contains(msg.login)) continue;
        live.Add(msg.id);
        // A row that already exists is kept as it is; its text is not refreshed.
        if (msgBtns.Exists(b => b != null && b.id == msg.id)) continue;
        addMsgBtn(msg);
      }
      // Loops over a copy so rows can be removed during the loop. Example: rows 5, 6, 7 with a
      // reply of 6, 7, 8 destroy 5 and append 8.
      foreach (MsgBtn btn in msgBtns.ToArray())
      {
        if (btn == null || !live.Contains(btn.id))
        {
          msgBtns.Remove(btn);
          // Rows that Unity has already destroyed compare equal to null, so they are only taken
          // off the list.
          if (btn) Destroy(btn.gameObject);
        }
      }
    }

    void addMsgBtn(ChatData msg)
    {
      GameObject msgObj = Instantiate(msgBtnPrefab, msgBtnsParentTF);
      MsgBtn btn = msgObj.GetComponent<MsgBtn>();
      btn.id = msg.id;
      btn.login = msg.login;
      btn.nickname = msg.nickname;
      btn.ban = msg.ban;
      btn.msgEn = msg.msgEn;
      btn.lang = msg.lang;
      btn.translated = msg.translated == 1;
      btn.isModAuthor = msg.isModAuthor == 1;
      // Set last, because its setter enables the InputField and schedules the disable.
      btn.msgText = msg.msg;
      // New rows go to the end, so they appear in the order of the reply.
      msgObj.transform.SetAsLastSibling();
      msgBtns.Add(btn);
    }

    public void SendChatText(string text)
    {
      string msg = UI.Chat.ChatCore.Sanitize(text);
      // Text that is empty after sanitizing is never sent.
      if (msg.Length == 0) return;
      StartCoroutine(sendChat(msg));
    }

    IEnumerator sendChat(string msg)
    {
      WWWForm form = newForm("send");
      form.AddField("msg", msg);
      using (UnityWebRequest www = UnityWebRequest.Post(chatURL, form))
      {
        yield return www.SendWebRequest();
        if (www.hasError())
        {
          // A body of "chatBanned" on an error sets the ban flag for the player.
          if (www.text() == "chatBanned") phpLogin.chatBanned = true;
          print(chatURL + " send : " + www.error + " : " + www.text());
          yield break;
        }
      }
      yield return getChat();
    }

    /// <summary>A row's delete / block / kick / ban (MsgBtn's options panel).</summary>
    public IEnumerator modCmd(MsgBtn msgBtn, string cmd)
    {
      if (msgBtn == null) yield break;
      yield return postModCmd(msgBtn.id, msgBtn.login, cmd);
    }

    public void ModActionById(string id, string cmd)
    {
      int msgId;
      // A non-numeric id is ignored; if no row matches, the login is sent empty.
      if (!int.TryParse(id, out msgId)) return;
      MsgBtn btn = msgBtns.Find(b => b != null && b.id == msgId);
      StartCoroutine(postModCmd(msgId, btn != null ? btn.login : "", cmd));
    }

    public void ModActionByLogin(string login, string cmd)
    {
      // FindLast picks the newest row for the login; with no row found, the message id sent is 0.
      MsgBtn btn = msgBtns.FindLast(b => b != null && b.login == login);
      StartCoroutine(postModCmd(btn != null ? btn.id : 0, login, cmd));
    }

    IEnumerator postModCmd(int msgId, string msgLogin, string cmd)
    {
      WWWForm form = newForm(cmd);
      form.AddField("msgId", msgId);
      form.AddField("msgLogin", msgLogin ?? "");
      using (UnityWebRequest www = UnityWebRequest.Post(chatURL, form))
      {
        yield return www.SendWebRequest();
        if (www.hasError())
        {
          print(chatURL + " " + cmd + " : " + www.error + " : " + www.text());
          yield break;
        }
      }
      // The login is added to the local list only after the server accepts the block, and never
      // twice; the getChat that follows then drops that login's rows.
      if (cmd == "block" && !string.IsNullOrEmpty(msgLogin) && !phpLogin.blockedLogins.Contains(msgLogin))
        phpLogin.blockedLogins.Add(msgLogin);
      yield return getChat();
    }

    /// <summary>Marks staff mail read (comma-separated ids); read mail is not delivered again.</summary>
    public void MarkLobbyMailRead(string ids)
    {
      List<string> read = new List<string>();
      // Example: "12, ,34" gives ["12","34"]. The mail is removed locally before the server
      // replies.
      foreach (string id in ids.Split(','))
        if (id.Trim().Length > 0) read.Add(id.Trim());
      lobbyMail.RemoveAll(m => read.Contains(m.Id));
      WWWForm form = newForm("markMailRead");
      form.AddField("ids", string.Join(",", read));
      StartCoroutine(post(form));
    }

    public void startAddLobbyPlayer()
    {
      // Marks the player as in the lobby; startRemoveLobbyPlayer below marks them as gone.
      StartCoroutine(post(newForm("addLobbyPlayer")));
    }

    public void startRemoveLobbyPlayer()
    {
      StartCoroutine(post(newForm("removeLobbyPlayer")));
    }

    IEnumerator post(WWWForm form)
    {
      using (UnityWebRequest www = UnityWebRequest.Post(chatURL, form))
      {
        yield return www.SendWebRequest();
        if (www.hasError())
        {
          print(chatURL + " : " + www.error + " : " + www.text());
          yield break;
        }
      }
      yield return getChat();
    }
  }

}
