/*
 * One chat message row, created and filled by SuperChat. Setting msgText puts the text in the
 * InputField and enables the field for one second before disabling it again. Start wires the
 * action buttons by role: block for other players' messages, delete for moderators or one's own
 * messages, and kick and ban only for moderators on other players' messages. Each button sends its
 * command through SuperChat.modCmd. Clicking the row opens or closes both panels together with a
 * modal scope, pointer exit closes them all, and OnDestroy takes the row out of SuperChat.msgBtns.
 */
using System;
using System.Collections.Generic;
using Zalritor.UI.Modal;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Zalritor
{
  /// <summary>
  /// Represents a chat message bar
  /// </summary>
  public class MsgBtn : MonoBehaviour, IPointerExitHandler
  {
    public GameObject optionsPanel;
    public GameObject adminPanel;
    public Button delBtn;
    public Button kickBtn;
    public Button banBtn;
    public Button blockBtn;
    public InputField inputField;
    [NonSerialized] public int id; //the phpdb msg_id
    [NonSerialized] public string login;
    [NonSerialized] public string nickname;
    [NonSerialized] public int ban;
    [NonSerialized] public string msgEn; //original msg in language of msg's origin, i.e., chat_lang
    [NonSerialized] public string lang; //chat_lang

    public string msgText
    {
      set
      {
        _msgTxt = value;
        inputField.text = value;
        inputField.enabled = true;
        // Invoked by method name; each new value schedules one more disable one second later.
        Invoke("disableInputField", 1f);
      }
      get
      {
        return _msgTxt;
      }
    }

    [NonSerialized] public bool translated;
    bool inAdminMode;
    bool inOptionsMode;
    [NonSerialized] public bool isModAuthor;

    private UiModalScope messageActionModalScope;

    private string _msgTxt;
    private Button btn;

    void Awake()
    {
      btn = GetComponent<UnityEngine.UI.Button>();

      // Start adds a second click listener, and both run on a click in the order they were added.
      btn.onClick.AddListener(() => inputField.enabled = true);
    }

    void Start()
    {
      // The row is one's own when its login equals formLogin.
      bool thisIsMe = login == phpLogin.formLogin;

      btn.onClick.AddListener(handleBtnClicked);

      if (!thisIsMe)
        blockBtn.onClick.AddListener(() => StartCoroutine(SuperChat.s.modCmd(this, "block")));
      else
        blockBtn.gameObject.SetActive(false);

      if (SuperChat.s.isMod || thisIsMe)
      {
        delBtn.onClick.AddListener(() => StartCoroutine(SuperChat.s.modCmd(this, "delete")));
      }
      else
      {
        delBtn.gameObject.SetActive(false);
      }

      if (SuperChat.s.isMod && !thisIsMe)
      {
        kickBtn.onClick.AddListener(() => StartCoroutine(SuperChat.s.modCmd(this, "kick")));
        banBtn.onClick.AddListener(() => StartCoroutine(SuperChat.s.modCmd(this, "ban")));
      }
      else
      {
        kickBtn.gameObject.SetActive(false);
        banBtn.gameObject.SetActive(false);
      }
    }

    void disableInputField()
    {
      inputField.enabled = false;
    }

    void handleBtnClicked()
    {
      // Both panels always get the same value, so if either one is open a click closes both.
      bool showOptions = !inAdminMode && !inOptionsMode;
      setAdminMode(showOptions);
      setOptionsMode(showOptions);

      if (showOptions)
        OpenMessageActionModal();
      else
        CloseMessageActionModal();
    }

    void setOptionsMode(bool isActive)
    {
      inOptionsMode = isActive;
      optionsPanel.SetActive(isActive);
    }

    void setAdminMode(bool isActive)
    {
      inAdminMode = isActive;
      adminPanel.SetActive(isActive);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
      if (inAdminMode)
      {
        setAdminMode(false);
      }
      if (inOptionsMode)
      {
        setOptionsMode(false);
      }
      CloseMessageActionModal();
      // The field is also disabled on exit, even if its one-second window has not ended.
      inputField.enabled = false;
    }

    private void OpenMessageActionModal()
    {
      if (messageActionModalScope != null && !messageActionModalScope.IsClosed)
      {
        messageActionModalScope.MaintainFocus();
        return;
      }

      // Focus goes to the first button that is active and interactable, checked in the order
      // delete, block, kick, ban.
      Button firstButton = FirstActiveActionButton();
      messageActionModalScope = UiModalScope.Open(
        gameObject,
        UiModalScope.FindUnderlyingCanvasGroups(gameObject),
        firstButton ? firstButton.gameObject : null,
        true
      );
    }

    private Button FirstActiveActionButton()
    {
      Button[] actionButtons = new[] { delBtn, blockBtn, kickBtn, banBtn };
      foreach (Button actionButton in actionButtons)
      {
        if (actionButton && actionButton.gameObject.activeInHierarchy && actionButton.interactable)
          return actionButton;
      }
      // With no usable action button, the row's own button takes focus.
      return btn;
    }

    private void CloseMessageActionModal()
    {
      if (messageActionModalScope == null)
        return;

      // The scope is cleared once closed; otherwise it is kept so a later close can try again.
      if (messageActionModalScope.Close() || messageActionModalScope.IsClosed)
        messageActionModalScope = null;
    }

    private void OnDestroy()
    {
      CloseMessageActionModal();
      // Takes the row out of SuperChat's list so that the list does not hold destroyed rows.
      SuperChat.s.msgBtns.Remove(this);
    }
  }
}
