/*
 * Chat block button for one player. assignOffender stores the player and marks the button as
 * blocked if their login is already listed. A click runs blockChatter, which finds the offender by
 * Photon ID when none was assigned, removes their messages from mgChat and posts a block command
 * to the PHP chat script. A player with an empty login is blocked only locally, with no request.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Zalritor
{
  public class BlockChatBtn : MonoBehaviour
  {
    Button btn;
    Player _offender;
    /// <summary>
    /// Used only when no offender was assigned; -1 means no ID was set.
    /// </summary>
    public int offenderPhotonID = -1;
    Player offender { set { _offender = value; } get { return _offender; } }

    void Awake ()
    {
      btn = GetComponent<UnityEngine.UI.Button>();

      btn.onClick.AddListener(handleBtnClicked);
    }

    public void assignOffender(Player otherPlayer)
    {
      offender = otherPlayer;

      // A player already blocked shows as blocked at once, so the button can't send the block a
      // second time.
      if (phpLogin.blockedLogins.Contains(otherPlayer.netPlayer.login))
      {
        setIsBlocked();
      }
    }

    private void setIsBlocked()
    {
      btn.interactable = false;
      btn.GetComponentInChildren<Text>().text = "blocked";
    }

    void handleBtnClicked()
    {
      print("btn="+btn+"");
      print(this.GetHashCode()+" offender="+offender+"");
      
      StartCoroutine( blockChatter() );
    }

    /// <summary>
    /// blocks chatter on the php back-end, removes their chat messages, and shows signifier on button.
    /// </summary>
    IEnumerator blockChatter()
    {
      if (offender == null)
      {
        offender = Game.s.getPlayerWithPhotonID(offenderPhotonID);
      }

      // Either assignOffender or offenderPhotonID has to yield a player by this point.
      string offenderLogin = offender.netPlayer.login;

      mgChat.s.removeMsgsWithNick(offender.nickname);

      string url = phpLogin.phpPath + phpLogin.phpChat;
      WWWForm form = new WWWForm();
      form.AddField("formLogin", phpLogin.formLogin);
      form.AddField("command", "block");

      if (offenderLogin.Length > 0)
      {
        form.AddField("msgLogin", offenderLogin);
        // The login goes into the local list before the request, so it stays there even if the
        // post fails.
        phpLogin.blockedLogins.Add(offenderLogin);
      }
      else
      {
        // With an empty login there is nothing to send, so the block stays local and the coroutine
        // ends here.
        Game.s.informBottom("You will no longer see messages from " + offender.nickname + "!", 2f);
        setIsBlocked();
        yield break;
      }

      UnityWebRequest www = UnityWebRequest.Post(url, form);
      yield return www.SendWebRequest();

      // On failure the error is logged and a popup is shown, and the button stays clickable.
      if (www.hasError())
      {
        print(url + " : " + www.error + " : " + www.downloadHandler.text);
        Game.s.inform("OOPS!  The Chat Block Failed!  Please contact:  support@chathelp.example");
      }
      else
      {
        Game.s.informBottom("You will no longer see messages from " + offender.nickname + "!", 2f);
        setIsBlocked();
      }
    }
  }
}
