/*
 * Runs the client's login flow. On startup it builds the server URLs and fetches a version-gate
 * reply. That reply either forces an update or supplies an encrypted Photon app ID (or a cutover
 * endpoint), and only then does init run. FixedUpdate keeps retrying the Photon connection while
 * Update drives the login panel. Login posts to playerLogin.php, loads a JSON reply into the
 * static player fields, and maps plain-text replies to panel messages. Most state is static and
 * shared with other classes, and static members such as logout call through the instance s, so
 * Awake must have run first.
 */
using Zalritor.Core;
using Zalritor.Net;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using System;
using System.Security.Cryptography;
using System.Text;
using Telsalin.Core.SOA;
using UnityEngine.SceneManagement;

namespace Zalritor { 

	public class phpLogin : MonoBehaviour {
		/// <summary>
		/// Per-instance event, raised by becomeLogged only after the splash UI has been refreshed
		/// and shown.
		/// </summary>
		public UnityEvent OnBecameLogged=new UnityEvent();
		
		public static UnityEvent OnLoggedOut=new UnityEvent();
		
		static bool _logged=false;
		public static bool logged {
			get { return _logged; }
			// OnLoggedOut fires only on a true-to-false change, before the field updates. Every
			// assignment, even of the same value, republishes NetworkStatus.curStatus.
			private set { 
				if (value == false && _logged) { 
					OnLoggedOut.Invoke();
				}
				_logged=value;
				NetworkStatus.curStatus=_logged ? NetStatus.LoggedIn : NetStatus.LoggedOut;
			}
		}
		public static bool IsRegisteredAccount {
			// A guest whose formLogin was set to their IP fails this check twice: loggedWithIP is
			// non-empty, and the login looks like an IP.
			get {
				return logged
					&& !isGuest
					&& string.IsNullOrEmpty(loggedWithIP)
					&& !string.IsNullOrEmpty(formLogin)
					&& !GuestNickname.LooksLikeIp(formLogin);
			}
		}
		public static bool isAdmin {
			get { return false; }
		}
		/// <summary>
		/// Filled from the reply's ip field on a guest login. A non-empty value marks an IP session
		/// and replaces formLogin as the identity sent by UpdateRank and savePlayerCountryCode.
		/// </summary>
		public static string loggedWithIP="";
		public static bool isGuest=false;
		/// <summary>
		/// Set while a login request is in flight. Update then shows the lock overlay and stops
		/// copying inputs, and StartPortalLoginWhenReady waits for it to clear.
		/// </summary>
		public static bool lockForms=false;
		public static int curXP=0;
		public static int initXP=0;
		/// <summary>
		/// Starts at -1, so the first updateXPstats after a reset always sees an XP change and
		/// requests the rank.
		/// </summary>
		public static int updateXPstats_prevXP=-1;

		// chat-ban flag, delivered in playerLogin.php response and cached here.
		public static bool chatBanned=false;

		// Ticket fields cached from the playerLogin.php response.
		public static string scoreKey="";
		public static int scoreKeyExp=0;
		public static string socialAuthToken="";
		public static int socialAuthTokenExp=0;

		public static string formLogin="";
		public static string formNickname="";
		public static string formPassword="";
		public static string savedLogin="";
		public static int curLevel=0;
		public static int curRank=0;
		public static int curKills=0;
		public static int curFlagsCaptured=0;
		public static int curDeaths=0;
		public static int xp=0;
		public static int xpNeeded=0;
		public static int curMotorBucks=0;
		public static int totalMotorBucks=0;
		public static int playerIDnum=0;
		public static string disconnectCause="";
		public static List<string> blockedLogins=new List<string>();
		Game g { get { return Game.s; } }
		public static string phpPath;
		public static string phpChatPath;
		public static string URL_reportPlayer;
		public static string URL_analyzePlayer;
		public static string URL_getPhotonAppID;
		public static string URL_playerUpdate;
		public static string URL_getLeaders;
		public static string URL_getRank;
		public static string URL_playerSetCountryCode;

		/// <summary>
		/// Counts FixedUpdate ticks spent disconnected while an app ID is available. It is reset
		/// once Photon reports connected.
		/// </summary>
		int cPhotonConnectAttempt;
		bool waitingForPhotonConnect=false;
		public static LegacyLobbyView splashUI;
		public string guiMode = "login";
		[HideInInspector] public string formText="";

		public string AssignedNickname { get { return assignNickname; } }
		string assignNickname = "";

		[System.NonSerialized]
		public PlayerLoginData playerLoginData;

		public static phpLogin s;

		public static string phpChat;
		public static string fullGameURL;

		internal const string DefaultPhpRoot="g";

		bool hasPhotonAppID;
		static bool _forcedUpdateStarted;
		/// <summary>
		/// Prefix of a decrypted payload that selects the realtime-server route instead of a Photon
		/// app ID.
		/// </summary>
		internal const string ZalritorRtSentinel="ZALRITOR_RT~";
		bool isUnableToConnect;
		bool loggingDisconnect;
		float timeOfLastLoginAttempt;

		/// <summary>
		/// Each part is trimmed of whitespace and slashes, empty parts are skipped, and a trailing
		/// slash is added. Example: host " srv/ ", root "", title "T", folder "/php/" gives
		/// "srv/g/T/php/".
		/// </summary>
		internal static string BuildPhpPath(string host,string phpRoot,
			string title,string phpFolder) {
			// Each segment defaults independently; an empty php root falls back to DefaultPhpRoot.
			string Segment(string s) => (s ?? "").Trim().Trim('/');
			string s_phpRoot = Segment(phpRoot);
			if (s_phpRoot.Length == 0) s_phpRoot = DefaultPhpRoot;
			string result=Segment(host);
			foreach(string seg in new[]{s_phpRoot,Segment(title),Segment(phpFolder)}) {
				if(seg.Length>0) result=result+"/"+seg;
			}
			return result+"/";
		}

		/// <summary>
		/// Every endpoint derives from phpPath, so changing the settings needs this re-run; logout
		/// calls it again.
		/// </summary>
		void updateURLpaths() {
			phpPath=BuildPhpPath(
				GameData.s.settings.host,GameData.s.settings.phpRoot,
				GameData.s.settings.title,GameData.s.settings.phpFolder);
			phpChatPath=phpPath;
			phpChat="chat.php";
			URL_getPhotonAppID=phpPath+"getPhotonAppIDregion.php";
			URL_reportPlayer=phpPath+"reportPlayer.php";
			URL_analyzePlayer=phpPath+"analyzePlayer.php";
			URL_playerUpdate=phpPath+"playerUpdate.php";
			URL_getLeaders=phpPath+"getLeaders.php";
			URL_getRank=phpPath+"getRank.php";
			URL_playerSetCountryCode=phpPath+"playerSetCountryCode.php";
		}

		/// <summary>
		/// The identity lambda is evaluated on each call, so it reads the current nickname, login
		/// and ban flag. It falls back to loggedWithIP when no login is set.
		/// </summary>
		void Awake() {
			s=this;
			updateURLpaths();
			guiMode="login";
			splashUI=FindObjectOfType<LegacyLobbyView>();
			Zalritor.Net.Colyseus.ColyseusProvider.SetLocalIdentityProvider(
				() => (formNickname,
					formLogin.Length>0 ? formLogin : loggedWithIP,
					chatBanned));
		}

		void Start () {
			// Assigning through the setter publishes the LoggedOut status without firing
			// OnLoggedOut, because the field is already false.
			if (logged==false) logged = false;
			StartCoroutine(getPhotonAppID());
		}

		// Version-gate request URL: v = game version, cb = fresh per call so
		// no cached response is served.
		static string VersionGateUrl()
		{
			string v = "0";
			if (GameData.s != null && GameData.s.settings != null &&
			    !string.IsNullOrEmpty(GameData.s.settings.pcVersion))
				v = GameData.s.settings.pcVersion;
			string sep = URL_getPhotonAppID.IndexOf('?') >= 0 ? "&" : "?";
			return URL_getPhotonAppID + sep + "v=" + v + "&cb=" + System.DateTime.UtcNow.Ticks;
		}

		/// <summary>
		/// The reply is split on "~": field 0 is the base64 ciphertext, 1 the region name, 2 the
		/// newest version, and optional fields 3 and 4 are the download URL and hash. Key and IV
		/// are parsed before the request, so an odd-length hex setting throws before anything is
		/// sent.
		/// </summary>
		IEnumerator getPhotonAppID() {
			byte[] key=hex2bin(GameData.s.settings.aesKeyHex);
			byte[] iv=hex2bin(GameData.s.settings.aesIvHex);
			WWW www=new WWW(VersionGateUrl());
			while(!www.isFinished()) yield return null;

			string response=mgExtensions.text(www);
			// An "inform-" marker anywhere in the reply turns the rest into a panel message and
			// halts startup; isUnableToConnect then freezes Update and FixedUpdate.
			if(response.Contains("inform-")) {
				response=response.Replace("inform-","");
				formText=response;
				isUnableToConnect=true;
				LoginPanel.s.txtInfo.text=formText;
				www.Dispose();
				yield break;
			}
			if(www.hasError()) {
				Debug.LogError("www error: "+www.error+":"+mgExtensions.text(www));
				unableToConnect(www.error);
			} else {
				string[] regionData=mgExtensions.text(www).Split("~"[0]);
				if(regionData.Length>2) {
					DecryptMessage(regionData[0],key,iv);
					PhotonNetwork.PhotonServerSettings.PreferredRegion=getCloudRegionByName(regionData[1]);
					int thisVersion=int.Parse(GameData.s.settings.pcVersion);
					int newestVersion=int.Parse(regionData[2]);
					if(regionData.Length>=4) fullGameURL=regionData[3];
					// When the client is older, the forced update starts and the coroutine ends,
					// so init never runs and no login form appears.
					if(thisVersion<newestVersion) {
						isUnableToConnect=true;
						string sha=regionData.Length>=5 ? regionData[4] : "";
						TriggerForcedUpdate(thisVersion,newestVersion,fullGameURL,sha,true);
						www.Dispose();
						yield break;
					}
					// Only a client that passes the gate reaches this point. Setting
					// hasPhotonAppID is what lets FixedUpdate start connecting.
					StartInSessionVersionWatch();
					hasPhotonAppID=true;
					init();
				} else {
					unableToConnect("Malformed photon region data");
				}
			}
			www.Dispose();
		}

		/// <summary>
		/// Required client detected. Latches the gate and points the player at
		/// the new build: the native updater when present, else the wrong-version
		/// panel, else (at login) the login screen notice. An in-session
		/// detection (atLogin=false) leaves the current room first.
		/// </summary>
		void TriggerForcedUpdate(int thisVersion, int newestVersion,
			string url, string sha, bool atLogin)
		{
			// The static latch means only the first detection acts, whether it comes from login or
			// the watch. It also ends the in-session watch loop.
			if (_forcedUpdateStarted) return;
			_forcedUpdateStarted = true;
			isUnableToConnect = true;
			// The lobby bridge receives the gate state whichever branch below runs.
			Zalritor.UI.LobbyUIBridge.SetVersionGate(true, newestVersion, url);
			if (!atLogin)
			{
				Debug.Log(string.Format("[ForcedUpdate] in-session build {0} detected (on {1}); stopping game + updating.",
					newestVersion, thisVersion));
				// LeaveRoom is guarded so that a failure there still lets the update UI below run.
				try
				{
					if (GameManager.s != null && PhotonNetwork.inRoom)
						GameManager.s.LeaveRoom(false);
				}
				catch (System.Exception ex)
				{
					Debug.LogWarning("[ForcedUpdate] LeaveRoom during forced update failed: " + ex.Message);
				}
			}
			bool updaterBound = ForcedUpdateController.HasUpdater;
			WrongVersionPanel wp = WrongVersionPanel.s;
			// With an updater and a URL, both the panel and the updater run; with a panel and a
			// URL, only the panel runs; otherwise a login-time notice is shown. An in-session
			// detection with no panel or URL shows nothing beyond the bridge gate.
			if (updaterBound && url != null && url.Length > 0)
			{
				if (wp) wp.HandleForcedUpdate(thisVersion, newestVersion, url);
				ForcedUpdateController.Begin(url, thisVersion, newestVersion, sha);
			}
			else if (wp && url != null && url.Length > 0)
			{
				wp.HandleWrongVersion(thisVersion, newestVersion, url);
			}
			else if (atLogin && LoginPanel.s != null)
			{
				LoginPanel.s.txtInfo.text = "A required update is available.\n" +
					"You are on version: " + thisVersion +
					"\nPlease download version: " + newestVersion +
					" from:\n\nstudio.example";
			}
		}

		bool _inSessionWatchRunning = false;

		/// <summary>
		/// Login only proves currency for a moment. Recheck during play so a
		/// player who stays online cannot outlive a required release.
		/// </summary>
		void StartInSessionVersionWatch()
		{
			// Keeps a single watch coroutine. The running flag is never cleared, and no watch
			// starts once an update has begun.
			if (_inSessionWatchRunning || _forcedUpdateStarted) return;
			_inSessionWatchRunning = true;
			StartCoroutine(InSessionVersionWatch());
		}

		const float VersionRecheckSeconds = 60f;

		IEnumerator InSessionVersionWatch()
		{
			int thisVersion;
			// A non-numeric version setting ends the watch without checking.
			if (!int.TryParse(GameData.s.settings.pcVersion, out thisVersion))
				yield break;

			while (!_forcedUpdateStarted)
			{
				yield return new WaitForSeconds(VersionRecheckSeconds);
				// The latch is checked again after the wait, since another path may have started
				// the update meanwhile.
				if (_forcedUpdateStarted) yield break;

				using (UnityWebRequest req = UnityWebRequest.Get(VersionGateUrl()))
				{
					yield return req.SendWebRequest();
					// Only successful responses are evaluated; network failures fall through to
					// the next 60-second tick.
					if (req.result == UnityWebRequest.Result.Success)
					{
						Zalritor.Core.Net.VersionGate.Result recheckResult =
							Zalritor.Core.Net.VersionGate.Evaluate(thisVersion, req.downloadHandler.text);
						if (recheckResult.UpdateRequired)
						{
							TriggerForcedUpdate(thisVersion,
								recheckResult.NewestVersion,
								recheckResult.DownloadUrl, recheckResult.Sha256, false);
							yield break;
						}
					}
				}
				// Unreachable / no answer: keep playing, retry next tick.
			}
		}

		void DecryptMessage(string encryptedMessage, byte[] key, byte[] iv) {
			try {
				// Base64 errors land in the catch and report "Failed to decrypt server data" to
				// the player.
				byte[] cipherBytes=System.Convert.FromBase64String(encryptedMessage);
				ApplyDecryptedAppIdOrSentinel(DecryptStringFromBytes_Aes(cipherBytes,key,iv));
			} catch (System.Exception ex) {
				Debug.LogError("Decryption failed: "+ex.Message);
				unableToConnect("Failed to decrypt server data");
			}
		}

		/// <summary>
		/// A non-sentinel string becomes the Photon app ID as a whole. A sentinel payload sets the
		/// endpoint, room and provider assets and leaves the app ID untouched.
		/// </summary>
		internal static void ApplyDecryptedAppIdOrSentinel(string decrypted) {
			if (!string.IsNullOrEmpty(decrypted) &&
			    decrypted.StartsWith(ZalritorRtSentinel)) {
				// Sentinel wire shape: TOKEN~ENDPOINT~ROOM. A missing room
				// segment falls back to the default room.
				var rest = decrypted.Substring(ZalritorRtSentinel.Length)
					.Split(new[]{'~'});
				// After the prefix, the first "~" field is the endpoint and the second the room.
				// Example: prefix + "ep~" gives endpoint "ep" and room "zalritor".
				string endpoint = rest.Length >= 1 ? rest[0] : "";
				string room = rest.Length >= 2 && rest[1].Length > 0
					? rest[1] : "zalritor";
				// An empty endpoint or any missing asset returns before anything is written, so
				// the three assets change together or not at all.
				if (string.IsNullOrEmpty(endpoint)) {
					Debug.LogError("[phpLogin] ZALRITOR_RT sentinel had empty endpoint; ignoring and staying on Photon path.");
					return;
				}

				SOA.StringVar epVar = Resources.Load<SOA.StringVar>("Net/ZalritorRtEndpoint");
				SOA.StringVar roomVar = Resources.Load<SOA.StringVar>("Net/ZalritorRtRoomName");
				SOA.BoolVar providerVar = Resources.Load<SOA.BoolVar>("Net/UseColyseusProvider");
				if (epVar == null || roomVar == null || providerVar == null) {
					Debug.LogError("[phpLogin] ZALRITOR_RT sentinel received but SOA assets missing under Resources/Net/; aborting cutover route.");
					return;
				}

				epVar.Value = endpoint;
				roomVar.Value = room;
				providerVar.SetValue(true);
				Debug.Log("[phpLogin] cutover→zalritor-rt endpoint=" + endpoint + " room=" + room);
				return;
			}

			PhotonNetwork.PhotonServerSettings.AppID=decrypted;
		}

		/// <summary>
		/// AES in CBC mode with PKCS7 padding. Any error, including bad padding from a wrong key,
		/// is logged and yields an empty string.
		/// </summary>
		string DecryptStringFromBytes_Aes(byte[] cipherBytes, byte[] key, byte[] iv) {
			try
			{
				using (Aes aesAlg = Aes.Create())
				{
					aesAlg.Key = key;
					aesAlg.IV = iv;
					aesAlg.Mode = CipherMode.CBC;
					aesAlg.Padding = PaddingMode.PKCS7;

					using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
					{
						byte[] decryptedBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

						// Convert bytes back to string
						return Encoding.UTF8.GetString(decryptedBytes);
					}
				}
			}
			catch (System.Exception ex)
			{
				Debug.LogError("AES Decryption error: " + ex.Message);
				return "";
			}
		}		 
		
		/// <summary>
		/// Reads two hex digits per byte, so "0aff" gives {0x0A, 0xFF}. Non-hex digits make
		/// Convert.ToByte throw.
		/// </summary>
		byte[] hex2bin(string hexString)
		{
			if (hexString.Length % 2 != 0)
			{
				throw new ArgumentException("Hex string must have even number of characters");
			}

			byte[] bytes = new byte[hexString.Length / 2];
			for (int i = 0; i < hexString.Length; i += 2)
			{
				bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
			}

			return bytes;
		}

		/// <summary>
		/// The Lobby scene reloads after 7 seconds. Until then isUnableToConnect stops Update and
		/// FixedUpdate from overwriting the message.
		/// </summary>
		public void unableToConnect(string cause) {
			isUnableToConnect=true;
			LoginPanel.s.txtInfo.text="Cannot connect!\nContact: support@studio.example\nCause: "+cause;
			Invoke("reloadScene",7);
		}

		void reloadScene() {
			SceneManager.LoadScene("Lobby");
		}

		/// <summary>
		/// Any unrecognised region name maps to us.
		/// </summary>
		CloudRegionCode getCloudRegionByName(string regionName) {
			switch(regionName) {
				case "eu": return CloudRegionCode.eu;
				case "us": return CloudRegionCode.us;
				case "asia": return CloudRegionCode.asia;
				case "jp": return CloudRegionCode.jp;
				case "au": return CloudRegionCode.au;
				case "usw": return CloudRegionCode.usw;
				case "sa": return CloudRegionCode.sa;
				case "cae": return CloudRegionCode.cae;
				case "kr": return CloudRegionCode.kr;
				default: return CloudRegionCode.us;
			}		
		}

		void becomeLogged() {
			// Setting logged first publishes the LoggedIn status before listeners and the QA event
			// run.
			logged = true;
			if(splashUI != null) {
				splashUI.updateUI();
				splashUI.showLobby();
			}
				
			OnBecameLogged.Invoke();
			Zalritor.QA.GameEventRaiser.s?.RaiseLoggedIn();
		}

		/// <summary>
		/// atLaunch is false when called from logout, which stops the guest auto-login from firing
		/// right after a logout.
		/// </summary>
		public void init(bool atLaunch=true) {
			// Single-player counts as an already logged-in guest, so Update hides the panel at
			// once.
			if(Game.isSinglePlayer) {
				logged = true;
				isGuest = true;
			} else {
				showWelcome();
			}
			formLogin=PlayerPrefs.GetString("savedLogin");
			LoginPanel.s.inputLogin.text=formLogin;
			assignNickname=GuestNickname.Allocate();
			// A nickname the player already chose is kept; only an unassigned one takes the new
			// guest name.
			if(GuestNickname.IsUnassigned(formNickname))
				formNickname=assignNickname;
			PhotonNetwork.playerName=assignNickname;
			LoginPanel.s.inputNickname.text=assignNickname;
			if(logged) SuperChat.s.startAddLobbyPlayer();

			// Auto-play as guest on launch unless an account login was saved.
			if(atLaunch && !logged && !Game.isSinglePlayer) {
				string savedLogin=PlayerPrefs.GetString("savedLogin");
				if(string.IsNullOrEmpty(savedLogin) || GuestNickname.LooksLikeIp(savedLogin))
					playAsGuest();
			}
		}

		void showWelcome() {
			LoginPanel.s.SetMode(LoginPanel.LoginPanelMode.Login);
			formText="Welcome to "+GameData.s.settings.displayTitle+" !";
		}	

		
		/// <summary>
		/// The flag stops FixedUpdate from starting a second upload. The cause is cleared only on
		/// success, so a failed upload is retried after the one-second hold.
		/// </summary>
		IEnumerator LogDisconnect() {
			loggingDisconnect=true;
			print("LOGGING DISCONNECT: "+disconnectCause);
			
			WWWForm form=new();
			bool inUnity=true;
			form.AddField("gameVersion",(inUnity ? "PC" : "WebGL")+"-"+Game.displayVersion);
			form.AddField("formLogin",formLogin);
			form.AddField("formNickname",formNickname);
			form.AddField("cause",disconnectCause);
			var www=UnityWebRequest.Post(phpPath+"log.php",form);
			yield return www.SendWebRequest();
			string response=www.text();
			if(www.hasError()) {
				print("www.error="+www.error+"   :   response="+response);
			} else {
				print("SUCCESSFULLY LOGGED DISCONNECT: "+disconnectCause);
				disconnectCause="";
			}
			yield return new WaitForSeconds(1f);
			loggingDisconnect=false;
		}

		void FixedUpdate () {
			if(Game.isSinglePlayer || isUnableToConnect) return;

			//report client problems (Photon disconnects) to server...
			if(!loggingDisconnect && disconnectCause.Length>0) {
				StartCoroutine(LogDisconnect());
				return;
			}

			if(PhotonNetwork.inRoom) {
				PhotonNetwork.Disconnect();
				print("Photon thinks we are still in a room, so disconnecting...");
			}

			//connect to Photon server...
			if(hasPhotonAppID && PhotonNetwork.connected==false){
				cPhotonConnectAttempt++;
				if(cPhotonConnectAttempt==700) {
					if(PhotonNetwork.connectionState!=ConnectionState.Disconnecting) PhotonNetwork.Disconnect();
					reloadScene();
					return;
				}
				// No connect is issued while Photon is connecting, initializing or disconnecting.
				if(PhotonNetwork.connectionState!=ConnectionState.Connecting && PhotonNetwork.connectionState!=ConnectionState.InitializingApplication && PhotonNetwork.connectionState!=ConnectionState.Disconnecting) {
					if((cPhotonConnectAttempt<=1 || cPhotonConnectAttempt%120==0) && PhotonNetwork.connectionState==ConnectionState.Disconnected)  PhotonNetwork.ConnectUsingSettings(Game.gameVersion);
					return;
				}
			} else {
				cPhotonConnectAttempt=0;
			}
		}

		/// <summary>
		/// The panel is hidden whenever logged in or single-player. Otherwise formText is mirrored
		/// into it every frame, so writers only need to set formText.
		/// </summary>
		void Update () {
			if(isUnableToConnect) return;
			if(logged || Game.isSinglePlayer) {
				if(LoginPanel.s.gameObject.activeSelf) LoginPanel.s.gameObject.SetActive(false);
				return;
			}
			if(LoginPanel.s.gameObject.activeSelf==false) LoginPanel.s.gameObject.SetActive(true);

			LoginPanel.s.txtInfo.text=formText;

			if(PhotonNetwork.connected==false) {
				waitingForPhotonConnect=true;
				formText = PhotonNetwork.connectionState.ToString();
			} else {
			cPhotonConnectAttempt=0;
			// The welcome text is shown once, on the change from disconnected to connected.
			if(waitingForPhotonConnect) {
				waitingForPhotonConnect=false;
				showWelcome();
			}
			}

			if(lockForms) {
				LoginPanel.s.lockFormsObj.SetActive(true);
			} else {
				LoginPanel.s.lockFormsObj.SetActive(false);
				switch (guiMode) {
					case "login": {
						// Inputs are read and written back through AlphaNum each frame, so any
						// other characters vanish as they are typed.
						formLogin=LoginPanel.s.inputLogin.text;
						LoginPanel.s.inputLogin.text=formLogin.AlphaNum();
						formPassword=LoginPanel.s.inputPass.text;
						LoginPanel.s.inputPass.text=formPassword.AlphaNum();
						break;
					}

					case "newAccount": {
						formLogin=LoginPanel.s.inputLogin.text;
						LoginPanel.s.inputLogin.text=formLogin.AlphaNum();
						formPassword=LoginPanel.s.inputPass.text;
						LoginPanel.s.inputPass.text=formPassword.AlphaNum();
						assignNickname=LoginPanel.s.inputNickname.text;

				
						// Nicknames of one character are ignored. Example: "ab" is cleaned, still
						// has fewer than 3 characters after trimming, and is stored as "-ab-" in
						// formNickname and the nickname pref.
						if(assignNickname.Length>1){
							assignNickname=assignNickname.CleanNickname();
							LoginPanel.s.inputNickname.text=assignNickname;
							if(assignNickname.Length==0) {
								assignNickname="";
							} else {
								string fixNickname=assignNickname.Trim();
								if(fixNickname.Length<3) fixNickname="-"+assignNickname+"-";
								formNickname=fixNickname;
								PlayerPrefs.SetString("nickname",fixNickname);
							}
						}
						LoginPanel.s.inputNickname.text=assignNickname;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Clears the credentials so the request carries the fixed guest fields; the real name
		/// arrives in the reply.
		/// </summary>
		public void playAsGuest() {
			curXP=0;
			formLogin="";
			formPassword="";
			lockForms=true;
			isGuest=true;
			startLogin();
		}

		public void startLogin() {
			StartCoroutine(Login());
		}

		// Stored so a portal-auth-success reply that lands while a previous
		// portal login is still running can supersede it instead of stacking.
		Coroutine _portalLoginRequest = null;

		/// <summary>
		/// Logs in with the portal identity once the login form is no longer
		/// busy (waiting at most 10 seconds).
		/// </summary>
		public void startPortalLogin(string portalUsername) {
			if (!Zalritor.Core.CrazyIdentityForLogin.HasToken)
				return;

			// Supersede any earlier portal login still in its pre-login wait
			// window so overlapping portal-auth-success messages cannot stack
			// login coroutines.
			if (_portalLoginRequest != null) {
				StopCoroutine(_portalLoginRequest);
			}
			_portalLoginRequest = StartCoroutine(StartPortalLoginWhenReady(portalUsername));
		}

		IEnumerator StartPortalLoginWhenReady(string portalUsername) {
			// Real time is used so that a changed timeScale does not stretch the 10-second wait.
			float deadline = Time.realtimeSinceStartup + 10f;
			while (lockForms && Time.realtimeSinceStartup < deadline) {
				yield return null;
			}
			// Gives up if the form is still busy or the portal token was lost during the wait.
			if (lockForms || !Zalritor.Core.CrazyIdentityForLogin.HasToken) {
				_portalLoginRequest = null;
				yield break;
			}

			// An existing session is logged out first, because Login aborts when already logged
			// in.
			if (logged) {
				logout();
			}

			isGuest = false;
			guiMode = "portalAccount";
			formNickname = string.IsNullOrWhiteSpace(portalUsername) ? "Player" : portalUsername.Trim();
			formLogin = formNickname;
			formPassword = "portal-managed";

			_portalLoginRequest = null;
			startLogin();
		}



		IEnumerator Login () {
			print("Login()");
			formText="...Connecting...";
			// When already logged in, only the lobby is re-shown; no request is sent.
			if(logged) {
				//if already logged in, handle appropriately...
				print("WARNING:  Already logged in!  (ABORT)");
				
				if(splashUI!=null) {
					splashUI.updateUI();
					splashUI.showLobby();
				}
				yield break;
			}
			
			lockForms=true; 
			
			// Requests are spaced at least 3 seconds apart, checked once a second. Account
			// creation skips the wait.
			if(guiMode!="newAccount") {
				while(timeOfLastLoginAttempt>0 && Time.time-timeOfLastLoginAttempt<3) {
					print("WAITING FOR 3 SECONDS BEFORE CALLING ANOTHER LOGIN()...");
					formText="...Connecting...";
					yield return new WaitForSeconds(1);
				}
			}
			timeOfLastLoginAttempt=Time.time;

			WWWForm form=new();
			bool inUnity=true;
			form.AddField("gameVersion",(inUnity ? "PC" : "WebGL")+"-"+Game.displayVersion);
			// Guests send fixed placeholder credentials and ask the server to pick a nickname.
			if(isGuest) {
				form.AddField("formLogin","Guest");
				form.AddField("formPassword","Guest");
				form.AddField("requestNickname","1");
			} else {
				form.AddField("formLogin",formLogin);
				form.AddField("formPassword",formPassword);
				form.AddField("formNickname",formNickname);
				print("AddField:formNickname="+formNickname);
			}
			form.AddField("guiMode",guiMode);
			// CrazyGames portal identity.
			form.AddField("crazyUserId", Zalritor.Core.CrazyIdentityForLogin.GetCrazyUserIdForLoginForm());
			form.AddField("crazyUserToken", Zalritor.Core.CrazyIdentityForLogin.GetCrazyUserTokenForLoginForm());
			form.AddField("syncState", Zalritor.Core.IdentityEnvelope.Build());
			form.AddField("webId", Zalritor.Core.WebIdForLogin.Get() ?? "");
			print(phpPath+"playerLogin.php");
			var www=UnityWebRequest.Post(phpPath+"playerLogin.php",form);
			yield return www.SendWebRequest();
			
			lockForms=false;

			//'www.text' is the webData read out of playerLogin.php
			var response=www.text();
			// Replies are checked in order: inform marker, transport error, JSON player data, then
			// a plain-text code.
			if(response.Contains("inform-")) {
				response=response.Replace("inform-","");
				formText=response;
				www.Dispose();
				yield break; 
			} else if(www.hasError()) {
				print("www.error="+www.error+"   :   www.text()="+www.text());
				formText="Cannot Connect! (Sorry)\nEmail support at: support@studio.example\n";
				www.Dispose();
				yield break;
			} else if(readSavedPlayerData(www.text())==true) {
				if(alreadyLoggedIn()) { 
					www.Dispose();
					yield break;
				}
				
				// Only account logins are remembered; IP guest sessions leave the saved login
				// alone.
				if(loggedWithIP.Length==0) PlayerPrefs.SetString("savedLogin",formLogin);
				if(formNickname.Length>0 && !GuestNickname.IsUnassigned(formNickname)) {
					formText="Welcome Back, "+formNickname+"!";
				} else {
					formText="";
				}
				formText+="\n...Connecting...";				
				lockForms=true; 
				yield return new WaitForSeconds(1f);
				if(isGuest) {
					// A guest counts as logged in only when the reply text has at least 7
					// characters. Their IP then becomes the login and password.
					if(www.text().Length>=7) {
						www.Dispose();
						formLogin=loggedWithIP;
						formPassword=loggedWithIP;
						Game.login=loggedWithIP;
						becomeLogged();
						isGuest=true;
						timeOfLastLoginAttempt=0; //it's okay for guests to Login Again, because they just updated their nickname assignment...
					} else if(www.text()=="banned") {
						formText="PROBLEM!\nYou have been banned!\nContact: support@studio.example";
						isGuest=false;
						logged=false;
						loggedWithIP="";
						lockForms=true;
						yield break;
					} else {
						print("WARNING: www.text()=="+www.text());
						loggedWithIP="";
					}							
				} else {
					becomeLogged();
					isGuest=false;
					Game.login=formLogin;
				}
				updateXPstats();
				StartCoroutine(savePlayerCountryCode());
				SuperChat.s.startAddLobbyPlayer();
				yield break;
			} else { //login failed...
				print("readSavedPlayerData returned false!");
				switch(www.text()) {
					case "banned": {
						formText="PROBLEM!\nYou have been banned!\nContact: support@studio.example";
						isGuest=false;
						logged=false;
						loggedWithIP="";
						lockForms=true;
						yield break;
					}
					// Each branch sets formText for Update to show. Wrong-credential codes also
					// clear the password.
					case "crazyTokenInvalid": {
						formText="Crazygames sign-in expired.\nPlease reload the page and try again.";
						formPassword="";
						break;
					}
					case "missingLoginOrPass": {
						formText="PROBLEM!\nYou must enter your Login and Password!";
						break;
					}
					case "wrongPassword": {
						formText="PROBLEM!\nYour Login or Password is wrong!";
						formPassword="";
						break;
					}
					case "noAccount": {
						formPassword="";
						formText="PROBLEM!\nWe cannot find that Login.\nHave you created an account?";
						break;
					}
					// The server made an IP account, so the login is retried as a non-guest in
					// login mode.
					case "createdIPAccount": {
						guiMode="login";
						isGuest=false;
						www.Dispose();
						StartCoroutine(Login());
						yield break;
					}
					// The server created the account in this same request, so the client logs in
					// without a second request.
					case "createdAccount":	{
						formText="Welcome To "+GameData.s.settings.displayTitle+"!";
						PlayerPrefs.SetString("savedLogin",formLogin);
						PlayerPrefs.SetString("nickname",formNickname.Trim());
						curXP=0;
						if(formLogin!=null && formLogin.Length>0) PhotonNetwork.playerName=formLogin;
						lockForms=true; 
						yield return new WaitForSeconds(1f);
						becomeLogged();
						isGuest=false;
						updateXPstats();
						StartCoroutine(savePlayerCountryCode());
						break;
					}
					case "accountAlreadyExists": {
						formText="PROBLEM!\nThat Login ID already exists!\n(Please choose another)";
						break;
					}
					case "nicknameTaken": {
						formText="PROBLEM!\nNickname \""+formNickname+"\" already exists!\n(Please choose another)";
						formNickname="";
						LoginPanel.s.inputNickname.text="";
						PlayerPrefs.SetString("nickname","");
						break;
					}
					// Unknown non-empty text is shown raw. An empty reply leaves
					// "...Connecting..." on screen.
					default: {
						string failResponse=(www.text() ?? "").Trim();
						if(failResponse.Length>0) {
							print("phpLogin: unmapped server response -> \""+failResponse+"\"");
							formText="PROBLEM!\n"+failResponse;
						}
						break;
					}
				}
				www.Dispose();
			}
		}

		/// <summary>
		/// Stats and tickets are zeroed before parsing, so a reply that does not parse as JSON
		/// leaves them at zero and returns false.
		/// </summary>
		private bool readSavedPlayerData(string webdata) {
			curXP=0;
			xp=0;
			xpNeeded=0;
			initXP=0;
			curRank=0;
			Game.curRank=curRank;
			curLevel=0;
			Game.curPlayerLevel=curLevel;
			curKills=0;
			curFlagsCaptured=0;
			curDeaths=0;
			updateXPstats_prevXP=-1;
			scoreKey="";
			scoreKeyExp=0;
			socialAuthToken="";
			socialAuthTokenExp=0;
			PhotonNetwork.playerName=formLogin;
			try {
				playerLoginData = JsonUtility.FromJson<PlayerLoginData>(webdata);
			} catch {
				return false;
			}
			// Blocked logins are "~"-separated and added to the shared list without duplicates.
			// Entries are never removed, so the list grows across logins.
			string[] bl=playerLoginData.blockedLogins.Split(new[]{'~'});
			foreach(string s in bl) {
				if(s.Length==0) continue;
				if(!blockedLogins.Contains(s)) blockedLogins.Add(s);
			}
			// For guests and accounts alike, the resolved nickname overwrites formNickname and the
			// nickname pref.
			assignNickname = GuestNickname.Resolve(playerLoginData.nickname, formNickname);
			chatBanned = playerLoginData.chatBanned;
			scoreKey = playerLoginData.scoreKey ?? "";
			scoreKeyExp = playerLoginData.scoreKeyExp;
			socialAuthToken = playerLoginData.socialAuthToken ?? "";
			socialAuthTokenExp = playerLoginData.socialAuthTokenExp;
			curKills=playerLoginData.kills;
			curFlagsCaptured=playerLoginData.flagsCaptured;
			curDeaths=playerLoginData.deaths;

			initXP=playerLoginData.xp;
			curXP=initXP;
			if(isGuest) {
				loggedWithIP=playerLoginData.ip;
				formNickname=assignNickname;
				PlayerPrefs.SetString("nickname",assignNickname);
				print ("IS GUEST!  loggedWithIP="+loggedWithIP+" assignNickname="+assignNickname);
			} else {
				PlayerPrefs.SetString("nickname",assignNickname);
				formNickname=assignNickname;
			}
			updateXPstats();
			return true;
		}

		public bool alreadyLoggedIn() {
			return false;
		}

		IEnumerator showDelayedMsg(string msg) {
			yield return null;
			formText=msg;
		}

		/// <summary>
		/// IP guest sessions are identified by their IP, others by formLogin. The reply must be a
		/// plain integer, and it updates both curRank and Game.curRank.
		/// </summary>
		public static IEnumerator UpdateRank() {
			WWWForm form=new();
			if(formLogin.Length==0 && loggedWithIP.Length>0) {
				form.AddField("loginName",loggedWithIP);
			} else {
				form.AddField("loginName",formLogin);
			}
			var www=UnityWebRequest.Post(URL_getRank,form);
			yield return www.SendWebRequest();
			if(www.hasError()) {
				print(www.error);
			} else {
				int rank=int.Parse(www.text());
				www.Dispose();
				curRank=rank;
				Game.curRank=curRank;
				if(splashUI) splashUI.updateUI();
			}
		}

		/// <summary>
		/// Photon leaves the room before disconnecting. Login data is cleared before init(false)
		/// runs, which restores the saved login and a fresh guest nickname without auto-playing.
		/// </summary>
		public static void logout() {
			Zalritor.Net.Nakama.SocialProvider.Current.EndAuth();
			if(PhotonNetwork.room!=null) PhotonNetwork.LeaveRoom();
			PhotonNetwork.Disconnect();
			formPassword="";
			socialAuthToken="";
			socialAuthTokenExp=0;
			isGuest=false;
			logged=false;
			lockForms=false;
			initXP=0;
			s.updateURLpaths();
			// Only IP sessions lose formLogin here; account logins are reloaded from the saved
			// pref by init.
			if(loggedWithIP.Length>0) {
				loggedWithIP="";
				formLogin="";
				savedLogin=null;
			}
			LoginPanel.s.inputPass.text="";
			LoginPanel.s.inputLogin.text="";
			LoginPanel.s.inputNickname.text="";
			Game.login="";
			s.init(false);
			if(splashUI!=null) splashUI.init();
			s.guiMode="login";
		}

		/// <summary>
		/// "Guest" is the placeholder login, and stats are skipped until the real one is known.
		/// </summary>
		public static void updateXPstats() {
			if(formLogin=="Guest") {
				print ("ABORT updateXPstats, waiting for formLogin...");
				return;
			}
			xp=curXP;
			xpNeeded=Game.calcXPNeededForNextLevel();
			curLevel=Game.calcLevel(xp);
			// Rank is requested only in multiplayer when XP changed since the last call.
			if(Game.isMultiplayer && curXP!=updateXPstats_prevXP && s) {
				s.StartCoroutine(UpdateRank());
			}
			updateXPstats_prevXP=xp;

			int levelUsedForBucks=curLevel;
			// A room level cap limits the level used for currency; in the garage it also wipes the
			// upgrade prefs.
			if(GameData.s.choices.chosenRoomMaxLevel>-1 && levelUsedForBucks>GameData.s.choices.chosenRoomMaxLevel) {
				print ("Clamping Level to: MainMenu.chosenRoomMaxLevel: "+GameData.s.choices.chosenRoomMaxLevel);
				levelUsedForBucks=GameData.s.choices.chosenRoomMaxLevel;
				if(Game.s.isInGarage) {
					resetCurUpgrades();
				}
			}

			// Currency is startCash plus bucksPerLevel times the triangular number of the level.
			// Example: level 4, startCash 100, bucksPerLevel 50 gives 100 + 10 × 50 = 600.
			totalMotorBucks=GameData.s.settings.startCash + Mathf.FloorToInt(levelUsedForBucks*(levelUsedForBucks+1)/2f) * GameData.s.settings.bucksPerLevel;
			curMotorBucks=totalMotorBucks - getTotalBucksSpent();
			
			//DEBUG CHECK...
			if(curMotorBucks<0) {
				Debug.LogError("OOPS: curMotorBucks = "+curMotorBucks);
				resetCurUpgrades();
			}
			Game.curPlayerLevel=curLevel;
			Game g=Game.s;
			if(g && g.hasClient) g.client.assignLevel(xp);
			if(splashUI) splashUI.updateUI();
			if(Zalritor.UI.LobbyUIBridge.s) Zalritor.UI.LobbyUIBridge.s.PublishNow();
			if(Zalritor.UI.GarageUIBridge.s) Zalritor.UI.GarageUIBridge.s.PublishNow();
		}

		public static int getUpgradePref(int carNum, int upgradeNum) {
			// The key is login, car and upgrade joined by dots, for example "bob.2.3". A missing
			// key reads as 0, and values over the cap are clamped and written back.
			string upgradeKey=formLogin+"."+carNum+"."+upgradeNum;
			int totStat=PlayerPrefs.GetInt(upgradeKey);
			if(totStat > GameData.s.settings.maxUpgradeLevelPerStat) {
				totStat=GameData.s.settings.maxUpgradeLevelPerStat;
				PlayerPrefs.SetInt(upgradeKey,totStat);
			}
			return totStat;
		}

		public static int getTotalBucksSpent() {
			int totStat=0;
			// Level n of an upgrade costs costForUpgrade(0) through costForUpgrade(n-1). Only the
			// chosen car counts, and upgrades are numbered from 1.
			for(int u=1;u<=Game.totalUpgrades;u++) for(int level=getUpgradePref(Game.chosenCarNum,u);level>0;level--) {
				totStat+=Game.costForUpgrade(level-1);
			}
			return totStat;
		}

		public static void resetCurUpgrades() {
			print (">>>>>>>>>>>> resetCurUpgrades <<<<<<<<<<<<<<");
			// Zeroes every upgrade of every car for the current login.
			for(int u=1;u<=Game.totalUpgrades;u++) for(int carNum=0;carNum<=GameData.s.settings.carPrefabs.Length;carNum++) {
				PlayerPrefs.SetInt(formLogin+"."+carNum+"."+u,0);
			}
		}

		/// <summary>
		/// Recomputes stats first, since that can clamp or wipe upgrades. Each level is followed by
		/// a dot: levels 1, 0, 2 give "1.0.2.".
		/// </summary>
		public static string getUpgradesTxt() {
			updateXPstats ();
			string uTxt="";
			for(int u=1;u<=Game.totalUpgrades;u++) {
				int totStat=getUpgradePref(Game.chosenCarNum,u);
				uTxt+=totStat.ToString()+".";
			}
			return uTxt;
		}

		/// <summary>
		/// Reverses getUpgradesTxt. The empty field after the last dot is never read, and a string
		/// with too few fields throws.
		/// </summary>
		public static int[] getUpgradesList(string upgradesTxt) {
			int[] resultsList=new int[Game.totalUpgrades];
			for(int u=1;u<=Game.totalUpgrades;u++) {
				string uStr=upgradesTxt.Split("."[0])[u-1];
				resultsList[u-1]=int.Parse(uStr);
			}
			return resultsList;
		}

		IEnumerator savePlayerCountryCode() {
			// Only a stored code of exactly two characters after trimming is sent.
			string countryCodeTxt=PlayerPrefs.GetString("CountryCode").Trim();
			if(countryCodeTxt.Length!=2) {
				print ("WARNING: countryCodeTxt:"+countryCodeTxt+" is missing.  (ABORT)");
				yield break;
			}

			WWWForm form=new();
			if(loggedWithIP.Length>0) {
				form.AddField("login",loggedWithIP);
			} else {
				form.AddField("login",formLogin);
			}
			form.AddField("countryCode",countryCodeTxt);
			var www=UnityWebRequest.Post(URL_playerSetCountryCode,form);
			yield return www.SendWebRequest();
				if(www.hasError()) {
					print ("countryCode DB ERROR:"+www.error+":"+www.text());
				}
		}

	/// <summary>
	/// JsonUtility fills these fields by name from the playerLogin.php reply; keys missing from the
	/// reply keep their default values.
	/// </summary>
	public struct PlayerLoginData
	{
		public string ip;
		public int xp;
		public string nickname;
		public int timeSinceLastLogin;
		public bool chatBanned;
		public string blockedLogins;
		public string blockedIPs;
		public bool useOldGameLogin;
		public string scoreKey;
		public int scoreKeyExp;
		public string socialAuthToken;
		public int socialAuthTokenExp;
		public int kills;
		public int flagsCaptured;
		public int deaths;
	}



	}
}
