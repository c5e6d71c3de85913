using System;
using Zalritor.Core.Keys;
using Zalritor.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Auth;
using Colyseus;

namespace Zalritor
{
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

}
