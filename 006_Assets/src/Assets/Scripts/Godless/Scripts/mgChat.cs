/*
 * In-room chat panel and a static access point for the recent message list. Incoming messages are
 * dropped if they contain a blocked "[nick]" tag. The list is capped at 25 lines and rebuilt into
 * one text block that is scrolled to the bottom. Pressing Return focuses the input or sends its
 * text. Admin commands are consumed locally; other text is sanitized and sent by RPC, or only
 * shown locally when the sender is chat-banned.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Zalritor {
	public class mgChat: MonoBehaviour {
		public static mgChat s;
		Game g;
		public List<string> messages = new List<string>();
		public static string myMessagesTxt = "";
		public Text chatText;
		public ScrollRect scrollRect;
		public InputField inputField;
		public bool isEnabled = true;
		string _messagesTxt;
		/// <summary>
		/// The blocked list is static, so a blocked nickname stays blocked for any later chat
		/// instance.
		/// </summary>
		static List<string> blockedNicks = new List<string>();
		public string messagesTxt {
			get {
				return _messagesTxt;
			} 
			set {
				_messagesTxt = value;
				if (chatText) {
					chatText.text = _messagesTxt;
					forceScrollbarToBottom();
				}
			}
		}
		void Awake () {
			// With networking off, the static instance is not set and other code reading mgChat.s
			// finds nothing from this object.
			if (Game.netOff) {
				return;
			}
			g = Game.s;
			s = this;
			messagesTxt = "";
			if (!isEnabled) {
				enabled = false;
			}
		}
		void Start () {
		}
		void OnEnable () {
			Invoke ("forceScrollbarToBottom", 1f);
		}
		public void removeMsgsWithNick (string nick) {
			blockedNicks.Add(nick);
			for (int i = 0; i < messages.Count; i++) {
				// Earlier messages tagged "[nick]" are overwritten in place, so the line count is
				// unchanged.
				if (messages[i].Contains("["+nick+"]")) {
					messages[i] = "[REMOVED]";
				}
			}
			updateMessagesDisplay();
		}
		void forceScrollbarToBottom () {
			Canvas.ForceUpdateCanvases();
			// A scroll value of 0 is the bottom of the list; the canvas updates on both sides make
			// the new layout apply first.
			scrollRect.verticalScrollbar.value = 0;
			scrollRect.verticalNormalizedPosition = 0;
			Canvas.ForceUpdateCanvases();
		}
		public void AddMessage (string msg) {
			foreach (string nick in blockedNicks) {
				if (msg.Contains("["+nick+"]")) {
					print ("BLOCKED: " + msg);
					return;
				}
			}
			messages.Add(msg);
			// Only the 25 newest messages are kept; the oldest is dropped first.
			if (messages.Count > 25) {
				messages.RemoveAt(0);
			}
			updateMessagesDisplay();
		}
		void updateMessagesDisplay () {
			string msgsCombined = "";
			for (int i = 0; i < messages.Count; i++) {
				msgsCombined += messages[i]+"\n";
			}
			messagesTxt = msgsCombined;
			forceScrollbarToBottom();
		}
		
		void SendChat (PhotonTargets target) {
			string chat = inputField.text;
			inputField.text = "";
			if (chat.Length > 0) {
				// Text that the admin handler accepts as a command is never sent to other players.
				if (Admin.s.processChatCmd(chat)) {
					print ("Processed Cmd: "+chat);
				} else {
					chat = Zalritor.UI.Chat.ChatCore.Sanitize(chat);
					if (PhotonNetwork.connected) {
						string full = Zalritor.UI.Chat.ChatCore.FormatInGame(phpLogin.formNickname, chat);
						if (!phpLogin.chatBanned) {
							g.client.netPlayer.photonView.RPC("ReceiveProtectedChatMessage", target, full, phpLogin.formLogin, phpLogin.loggedWithIP);
						} else {
							s.AddMessage(full);
						}
					}
				}
				chat = "";
			}
		}
		void OnLeftRoom () {
			enabled = false;
		}
		void OnJoinedRoom () {
			enabled = true;
		}
		void OnCreatedRoom () {
			enabled = true;
		}
		bool inputHadText;
		bool focusAllowed;
		void Update () {
			if (Input.GetKeyDown(KeyCode.Return)) {
				if (!inputField.isFocused) {
					inputField.Select();
					inputField.ActivateInputField();
					focusAllowed = true;
				}
				// Return with text sends it; Return on an empty field only focuses it.
				inputHadText = (inputField.text.Length > 0);
				if (inputHadText) {
					SendChat(PhotonTargets.All);
				}
			} else if (Input.GetKeyUp(KeyCode.Return)) {
				// On release after a send, focus is dropped so Return does not stay in the field.
				if (inputHadText) {
					inputHadText = false;
					inputField.DeactivateInputField();
					focusAllowed = false;
				}
			}
			Game.s.isChatFocused = inputField.isFocused;
			// Focus that Return did not grant, such as a mouse click, is cancelled and the field
			// is cleared.
			if (Game.s.isChatFocused && !focusAllowed) {
				inputField.text = "";
				inputField.DeactivateInputField();
			}
		}
	}
}
