/*
 * Bridges the Unity lobby and a React overlay, in both directions. State goes out: on each publish
 * tick, BeforePublishTick runs throttled background refreshes (profile media, friends, room
 * presence, chat-thread summaries). PublishAll then stages every lobby key between BeginFrame and
 * FlushFrame, reading phpLogin, PhotonNetwork, MainMenu, SuperChat, GameData and SocialProvider.
 * Commands come in: HandleCommand parses a JSON envelope and dispatches to On* handlers, which
 * change those singletons or this bridge's own social state and usually call PublishNow. That
 * state is the invite queue, party slots, direct messages, toast and profile-media URLs. Logout
 * wipes it through ClearAccountScopedSocialState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Zalritor.Core;
using Zalritor.Core.Keys;
using Zalritor.Core.Math;
using Zalritor.Net;
using Zalritor.Net.Nakama;
using Zalritor.QA;
using Zalritor.UI.Chat;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Zalritor.UI
{
    /// <summary>
    /// UWB ↔ React lobby bridge.
    ///
    /// Runtime contract:
    ///   UWB → React: lobby state, staged per key and flushed per frame.
    ///   React → UWB: method "unity.ui.command", params = { command, payload }.
    ///     Legacy "unity.ui.event" is still accepted for compatibility.
    /// </summary>
    public class LobbyUIBridge : UiBridgeBase
    {
        /// <summary>
        /// Static handle to the most recently awakened instance, assigned in Awake before
        /// base.Awake runs. OnDestroy does not reset it, so it keeps pointing at a destroyed bridge
        /// until another one awakes.
        /// </summary>
        public static LobbyUIBridge s;

        /// <summary>
        /// Read only once, in Start, through ShouldHideLegacyCanvas, which also requires
        /// ReactUiSystem.PreferReactLobby(). Toggling the field later in play mode neither hides
        /// nor restores the canvas.
        /// </summary>
        [Tooltip("MUST-NOT-LOSE gate: hide the legacy lobby canvas via CanvasGroup when the React overlay owns lobby chrome (Phase A default ON). No-ops in the Editor when UWB is disabled (UWB_DESKTOP_UI_DISABLE=1) so Game View is not a black screen. Emergency rollback: set env LOBBY_LEGACY_CANVAS=1 or uncheck this field. Never SetActive(false) — scripts on the canvas must keep running.")]
        public bool hideLegacyCanvas = true;

        /// <summary>
        /// When left null, Start skips both hiding and restoring, so the canvas keeps its authored
        /// state. ExemptFromLegacyHide also returns early.
        /// </summary>
        [Tooltip("Canvas root to hide when the ReactUI overlay is active (WebGL builds only).")]
        public Canvas legacyCanvas;

        /// <summary>
        /// Matched by exact, case-sensitive name against every Transform under the canvas, inactive
        /// ones included. The first match in hierarchy order is used; an empty value skips the
        /// exemption entirely.
        /// </summary>
        [Tooltip("Child of the legacy canvas kept VISIBLE while the rest is hidden — the lobby backdrop. It shares Canvas-Lobby with the legacy chrome, so the canvas-wide alpha-0 would otherwise black out the whole screen behind the React overlay. Exempted via a CanvasGroup with ignoreParentGroups. Clear to hide everything.")]
        public string legacyBackdropName = "Panel_BG";

        /// <summary>
        /// A whitespace-only value counts as empty in ResolveProfileMediaEndpoint. The resolved
        /// endpoint serves both the hydration fetch in MaybeHydrateProfileMedia and the upload in
        /// OnUploadProfileMedia.
        /// </summary>
        [Tooltip("Optional absolute profile-media endpoint. Leave empty to use the active PHP game path plus profileMedia.php.")]
        public string profileMediaEndpoint = "";

        /// <summary>
        /// These phase strings are published under both "phase" and "lobby.phase". PhaseLogin
        /// doubles as the fallback for auth.guiMode when phpLogin.s is missing and for
        /// set-login-mode when no mode is sent.
        /// </summary>
        private const string PhaseLogin = "login";
        private const string PhaseLobby = "lobby";
        private const string PhaseGarage = "garage";
        // Redirect straight to the Brarivia OAuth landings.
        private const string BrariviaOAuthGoogleUrl = "https://brarivia.us/?auth=google";
        /// <summary>
        /// These landing constants still go through OpenUrlAllowlist in OpenBrariviaUrl. If their
        /// host is not allowed, the sign-in buttons only show their toast and log a warning.
        /// </summary>
        private const string BrariviaOAuthDiscordUrl = "https://brarivia.us/?auth=discord";
        /// <summary>
        /// Opened by OnOpenProfile whatever nickname the payload carries; the nickname only changes
        /// the toast text.
        /// </summary>
        private const string BrariviaProfileUrl = "https://brarivia.us/profile";
        /// <summary>
        /// Prefixed to a lobby-mail sender's login to form a separate conversation id in
        /// _directMessages, so staff mail gets its own DM thread. For example, a sender login
        /// "alice" becomes "modmail:alice".
        /// </summary>
        private const string LobbyMailUserIdPrefix = "modmail:";

        /// <summary>
        /// Unscaled-time deadline for the next friends refresh. Zero (the start value and the value
        /// after logout) means refresh on the next logged-in tick.
        /// </summary>
        private float _nextFriendsRefresh;
        /// <summary>
        /// Pending room invites, constructed with 8. OnRoomInviteReceived enqueues; accept and
        /// dismiss both dequeue the head, and StageFriends shows only the head through Peek().
        /// </summary>
        private readonly LobbyInviteQueue _inviteQueue = new LobbyInviteQueue(8);
        /// <summary>
        /// Team party for the next room. OnAddTeamFriend keeps it to at most 4 entries with unique
        /// ordinal user ids. InvitePartyAfterRoomCreated invites every slot; the decline sentinel
        /// and logout remove entries.
        /// </summary>
        private readonly List<PartySlot> _partySlots = new List<PartySlot>();
        /// <summary>
        /// Loaded from PlayerPrefs "LobbyTeamName" in Start and saved by OnRenameTeam. Logout does
        /// not clear it. Wherever it is empty, the display nickname is used as the team name.
        /// </summary>
        private string _teamName = "";
        /// <summary>
        /// Single toast slot shared by every social action; the last writer wins. Null and "" both
        /// publish as an empty string in lobby.social.toast.
        /// </summary>
        private string _socialToast;
        /// <summary>
        /// Avatar source. It can be a hydrated URL, an upload result URL, or a local data: URL
        /// preview written by OnUploadProfileMedia before the upload finishes.
        /// </summary>
        private string _avatarUrl;
        private string _bannerUrl;
        /// <summary>
        /// Set from hydration or banner upload results; logout resets it to false.
        /// </summary>
        private bool _bannerUnderReview;
        /// <summary>
        /// Blocks a second upload while one is posting. It is cleared by the current request's
        /// callback or by logout.
        /// </summary>
        private bool _profileMediaUploadInFlight;
        /// <summary>
        /// Generation counter that each upload increments and logout also increments. Hydration and
        /// upload callbacks compare their captured value against it and drop results from an older
        /// generation.
        /// </summary>
        private int _profileMediaUploadRequestId;
        /// <summary>
        /// Remembers which login has already claimed a hydration fetch, so the per-tick check
        /// starts at most one fetch per login. Logout clears it.
        /// </summary>
        private readonly ProfileMediaHydrationGate _profileMediaHydrationGate =
            new ProfileMediaHydrationGate();
        /// <summary>
        /// Direct messages for all conversations mixed together, oldest first. AddDirectMessage
        /// keeps only the newest 50, and DirectMessagesJson filters them by _activeDirectFriendId.
        /// </summary>
        private readonly List<DirectMessageRow> _directMessages = new List<DirectMessageRow>();
        /// <summary>
        /// Conversation id whose messages are published. It is a social user id, or a "modmail:" id
        /// for staff mail.
        /// </summary>
        private string _activeDirectFriendId = "";
        /// <summary>
        /// True while the Chat tab shows a direct-message pane instead of public chat. It decides
        /// lobby.chatSurface, and it controls whether incoming lobby mail may take over the pane.
        /// </summary>
        private bool _dmActive;
        /// <summary>
        /// Unscaled-time deadline; room presence is compared and possibly re-advertised at most
        /// every 2 s.
        /// </summary>
        private float _nextRoomPresencePublish;
        /// <summary>
        /// The last roomId and mapName sent to SetRoomPresence. They start null, so the first
        /// authenticated check always sends, even outside a room (where both are "").
        /// </summary>
        private string _lastAdvertisedRoomId;
        private string _lastAdvertisedMapName;
        /// <summary>
        /// Photon event code for remove-team-member. It is raised by OnRemoveTeamMember and matched
        /// in OnEvent, so sender and receiver share this one constant.
        /// </summary>
        private const byte RemoveTeamMemberEventCode = 198;

        // CV-03: level-up chime latch + per-tick state edges for friends juice.
        private int _lastPublishedLevel = -1;
        /// <summary>
        /// User ids seen online at the previous StageFriends call. The next call compares against
        /// it to play one chime per newly online friend, then rebuilds it.
        /// </summary>
        private HashSet<string> _onlineFriendIds = new HashSet<string>();
        /// <summary>
        /// Stays false until a friends snapshot reports Loaded. This stops the first loaded list
        /// from chiming for every friend already online.
        /// </summary>
        private bool _friendsJuiceInitialized;

        // Chat reply-threads.
        private readonly LobbyChatThreads _chatThreads = new LobbyChatThreads();
        /// <summary>
        /// Unscaled-time deadline for the next chat-thread reply-count refresh, spaced 5 s apart.
        /// </summary>
        private float _nextThreadSummaryRefresh;

        /// <summary>
        /// Session name this bridge reports to UiBridgeBase through the override.
        /// </summary>
        protected override string SessionId => "tankoff-lobby";

        /// <summary>
        /// Number of rows published in lobby.rooms after filtering, not the raw Photon room count.
        /// </summary>
        public int LastRoomCount { get; private set; }

        /// <summary>
        /// s is assigned before base.Awake so anything reached from the base class's Awake can
        /// already find this instance.
        /// </summary>
        protected override void Awake()
        {
            s = this;
            base.Awake();
        }

        private void Start()
        {
            // In a player build with React UI turned off, the component disables itself before
            // subscribing to anything. OnDestroy still runs, and removing C# event handlers that
            // were never added is a no-op.
            if (!Application.isEditor && !ReactUiSystem.EnabledInBuilds)
            {
                enabled = false;
                return;
            }

            // PublishAll returns early while Transport is null, so nothing is staged until this is
            // set.
            Transport = WebGLPageTransport.s;
            if (legacyCanvas != null)
            {
                // Hiding keeps the canvas GameObject active and only zeroes its CanvasGroup;
                // restoring forces alpha 1 with input enabled.
                if (ShouldHideLegacyCanvas()) HideLegacyCanvas();
                else RestoreLegacyCanvas();
            }

            // These three subscriptions are paired with removals in OnDestroy.
            // ClearAccountScopedSocialState resets social state on every logout.
            SocialProvider.Current.RoomInviteReceived += OnRoomInviteReceived;
            SocialProvider.Current.DirectMessageReceived += OnDirectMessageReceived;
            phpLogin.OnLoggedOut.AddListener(ClearAccountScopedSocialState);
            // Photon's mono-message target set may be null, so it is created before this
            // GameObject is added.
            if (PhotonNetwork.SendMonoMessageTargets == null)
                PhotonNetwork.SendMonoMessageTargets = new HashSet<GameObject>();

            PhotonNetwork.SendMonoMessageTargets.Add(gameObject);
            _teamName = PlayerPrefs.GetString("LobbyTeamName", "");
            // Pushes a full state right away instead of waiting for the first publish tick.
            PublishNow();
        }

        private void OnDestroy()
        {
            SocialProvider.Current.RoomInviteReceived -= OnRoomInviteReceived;
            SocialProvider.Current.DirectMessageReceived -= OnDirectMessageReceived;
            phpLogin.OnLoggedOut.RemoveListener(ClearAccountScopedSocialState);
            PhotonNetwork.SendMonoMessageTargets?.Remove(gameObject);
        }

        /// <summary>Session logout is not app quit; drop social/login UI caches.</summary>
        private void ClearAccountScopedSocialState()
        {
            // Order does not matter for the resets; the one requirement is that
            // InvalidatePublishedState runs after all of them.
            _inviteQueue.Clear();
            _directMessages.Clear();
            _activeDirectFriendId = "";
            _dmActive = false;
            _socialToast = null;
            _avatarUrl = null;
            _bannerUrl = null;
            _bannerUnderReview = false;
            _partySlots.Clear();
            _profileMediaUploadInFlight = false;
            // Incrementing the generation makes any in-flight upload or hydration callback for the
            // old account discard its result. For example, a fetch captured id 3, logout moves it
            // to 4, and the callback's 3 != 4 check drops the response.
            _profileMediaUploadRequestId++;
            // Clearing the gate lets the next login, even the same one, claim a fresh hydration
            // fetch.
            _profileMediaHydrationGate.Clear();
            _onlineFriendIds.Clear();
            // Resetting the juice latch and the level latch stops a chime on the first friends
            // list or level shown after the next login.
            _friendsJuiceInitialized = false;
            _lastPublishedLevel = -1;
            // Nulling the last-advertised room forces MaybePublishRoomPresence to send presence
            // again once the next session authenticates.
            _lastAdvertisedRoomId = null;
            _lastAdvertisedMapName = null;
            // Zero deadlines let the friends, presence and thread refreshes run on the very next
            // tick.
            _nextFriendsRefresh = 0f;
            _nextRoomPresencePublish = 0f;
            _nextThreadSummaryRefresh = 0f;
            _chatThreads.Clear();
            // Runs last, after every field above is reset, so the next flush starts from the
            // cleared state.
            InvalidatePublishedState();
        }

        protected override void BeforePublishTick()
        {
            // Each step gates or throttles itself, so calling all four on every tick is cheap.
            // Hydration comes first so media URLs it applies are in place before PublishAll stages
            // the player keys.
            MaybeHydrateProfileMedia();
            MaybeRefreshFriends();
            MaybePublishRoomPresence();
            MaybeRefreshChatThreads();
        }

        private void MaybeRefreshChatThreads()
        {
            // Logged-out players never fetch thread summaries.
            if (!phpLogin.logged || Time.unscaledTime < _nextThreadSummaryRefresh) return;
            // The deadline is moved before the coroutine starts, so a slow or failing refresh is
            // retried at most every 5 s.
            _nextThreadSummaryRefresh = Time.unscaledTime + 5f;
            // PublishNow is passed as the callback so reply counts reach chat rows once the
            // summaries arrive.
            StartCoroutine(_chatThreads.RefreshSummaries(PublishNow));
        }

        private void MaybeHydrateProfileMedia()
        {
            // The login is captured before the checks so the callback can confirm the account has
            // not changed while the fetch was running.
            string login = phpLogin.formLogin;
            // Only registered accounts hydrate profile media; guests keep the portal avatar
            // fallback used in StagePlayer.
            if (!phpLogin.IsRegisteredAccount) return;
            if (!ProfileMediaUpload.CanHydrate(phpLogin.logged, false, login)) return;
            // First claim per login wins; repeated ticks do not restart the request.
            if (!_profileMediaHydrationGate.TryClaim(login)) return;
            // Captured generation. A logout or a newer upload increments
            // _profileMediaUploadRequestId, and the callback then ignores this response.
            int stateRequestId = _profileMediaUploadRequestId;
            StartCoroutine(ProfileMediaUpload.Fetch(ResolveProfileMediaEndpoint(), login,
                result =>
                {
                    // Both the generation and the login must still match. A response for an
                    // account that has since logged out or changed is dropped.
                    if (stateRequestId != _profileMediaUploadRequestId
                        || !string.Equals(login, phpLogin.formLogin, StringComparison.Ordinal))
                        return;
                    // A failed or empty fetch leaves the current URLs as they are instead of
                    // blanking them.
                    if (result == null || !result.Ok) return;
                    _avatarUrl = result.AvatarUrl;
                    // OwnerBannerUrl is preferred; BannerUrl is used only when it is null.
                    _bannerUrl = result.OwnerBannerUrl ?? result.BannerUrl;
                    _bannerUnderReview = result.BannerUnderReview;
                    PublishNow();
                },
                phpLogin.scoreKey, phpLogin.scoreKeyExp));
        }

        /// <summary>
        /// The base class calls this once per frame flush, and it does a full restage every time.
        /// </summary>
        protected override void PublishFrame() => PublishAll();

        private void MaybeRefreshFriends()
        {
            // Friends are refreshed only while logged in, at most every 5 s of unscaled time.
            if (!phpLogin.logged) return;
            if (Time.unscaledTime < _nextFriendsRefresh) return;
            _nextFriendsRefresh = Time.unscaledTime + 5f;
            // Social auth is attempted first so that RefreshFriends can run against an
            // authenticated session.
            EnsureSocialAuth();
            SocialProvider.Current.RefreshFriends();
        }

        private void MaybePublishRoomPresence()
        {
            // The throttle is advanced before the auth check, so an unauthenticated client also
            // waits 2 s between checks.
            if (Time.unscaledTime < _nextRoomPresencePublish) return;
            _nextRoomPresencePublish = Time.unscaledTime + 2f;
            if (!SocialProvider.Current.IsAuthenticated) return;
            // Outside a room both values are "", so leaving a room advertises empty presence
            // because it differs from the last room sent.
            string roomId = PhotonNetwork.inRoom && PhotonNetwork.room != null
                ? PhotonNetwork.room.Name : "";
            string mapName = PhotonNetwork.inRoom && PhotonNetwork.room != null
                ? PhotonNetwork.room.CustomProperties["levelName"] as string ?? "" : "";
            // Presence is sent only on change. Re-entering the same room on the same map sends
            // nothing.
            if (string.Equals(roomId, _lastAdvertisedRoomId)
                && string.Equals(mapName, _lastAdvertisedMapName)) return;
            _lastAdvertisedRoomId = roomId;
            _lastAdvertisedMapName = mapName;
            SocialProvider.Current.SetRoomPresence(roomId, mapName);
        }

        private void EnsureSocialAuth()
        {
            // Every condition must hold before BeginAuth is called: logged in, not yet
            // authenticated, the Resources flag asset present and true, a non-blank token, and a
            // token expiry later than now in Unix seconds.
            if (!phpLogin.logged) return;
            if (SocialProvider.Current.IsAuthenticated) return;
            // Loaded on each call. PublishAll calls this every frame while logged in and
            // unauthenticated.
            var useNakama = Resources.Load<SOA.BoolVar>("Net/UseNakamaSocial");
            if (useNakama == null || !useNakama.Value) return;
            if (string.IsNullOrWhiteSpace(phpLogin.socialAuthToken)) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // An expiry equal to now counts as expired. For example, exp 1000 at now 1000 skips
            // auth.
            if (phpLogin.socialAuthTokenExp <= now) return;
            SocialProvider.Current.BeginAuth(
                phpLogin.socialAuthToken, phpLogin.formNickname);
        }

        private void PublishAll()
        {
            // Without a transport nothing is staged, including the lobby-mail merge below.
            if (Transport == null) return;
            if (phpLogin.logged) EnsureSocialAuth();
            // The mail merge runs before staging so new mail rows, and any dmActive or toast
            // change it makes, appear in this same frame.
            MergeLobbyMailIntoDirectMessages();
            // All Stage calls must sit between BeginFrame and FlushFrame; the staging order below
            // has no dependencies except that StageRooms and StageFriends both write
            // lobby.dmActive from the same field.
            BeginFrame();
            StagePhase();
            StagePlayer();
            StageAuth();
            StageRooms();
            StageOccupants();
            StageCreateRoom();
            StageChat();
            StageLeaders();
            StageNews();
            StageLastMap();
            StageOnboarding();
            StageFriends();
            FlushFrame();
        }

        private void StagePhase()
        {
            // Only "login" or "lobby" is ever published here, decided purely by phpLogin.logged.
            string phase = phpLogin.logged ? PhaseLobby : PhaseLogin;
            Stage("phase", EscapeJson(phase));
            Stage("lobby.phase", EscapeJson(phase));
            // Reports true only while MainMenu exists and says a scene is loading.
            Stage("lobby.loading", MainMenu.s != null && MainMenu.s.IsLoadingScene ? "true" : "false");
        }

        private static string ResolveDisplayNickname()
        {
            // Precedence is: the form nickname, then phpLogin's assigned nickname, then Photon's
            // playerName, then a newly allocated guest name. Each is trimmed.
            if (!GuestNickname.IsUnassigned(phpLogin.formNickname))
                return phpLogin.formNickname.Trim();

            string resolved = null;
            if (phpLogin.s != null && !GuestNickname.IsUnassigned(phpLogin.s.AssignedNickname))
                resolved = phpLogin.s.AssignedNickname.Trim();
            else if (!GuestNickname.IsUnassigned(PhotonNetwork.playerName))
                resolved = PhotonNetwork.playerName.Trim();
            else
                resolved = GuestNickname.Allocate();

            // The result is written back into phpLogin.formNickname, so later calls return it
            // directly instead of allocating another guest name. Staging therefore can change the
            // login form state.
            phpLogin.formNickname = resolved;
            return resolved;
        }

        private void StagePlayer()
        {
            int level = phpLogin.curLevel;
            // Chimes only when a real previous level exists and the new one is higher. For
            // example, 11 → 12 chimes once, and a jump from 11 to 14 also chimes once.
            if (_lastPublishedLevel >= 0 && level > _lastPublishedLevel)
            {
                UiSfxDirector.s?.OnLevelUp();
            }
            // A logged-out publish resets the latch to -1, so the level shown right after login
            // never chimes.
            _lastPublishedLevel = phpLogin.logged ? level : -1;

            Stage("player.nickname", EscapeJson(ResolveDisplayNickname()));
            // A login that looks like an IP address is published as empty.
            Stage("player.login",
                EscapeJson(GuestNickname.LooksLikeIp(phpLogin.formLogin)
                    ? ""
                    : (phpLogin.formLogin ?? "")));
            Stage("player.guestName", EscapeJson(phpLogin.s != null ? phpLogin.s.AssignedNickname ?? "" : ""));
            Stage("player.level", level.ToString());
            Stage("player.motorBucks", phpLogin.curMotorBucks.ToString());
            Stage("player.xp", Mathf.FloorToInt(phpLogin.xp).ToString());
            Stage("player.xpNeeded", Mathf.FloorToInt(phpLogin.xpNeeded).ToString());
            Stage("player.logged", phpLogin.logged ? "true" : "false");
            // Falls back to the portal identity's profile picture when no hydrated, uploaded or
            // preview avatar is set.
            string avatarSrc = string.IsNullOrEmpty(_avatarUrl)
                ? CrazyIdentityForLogin.ProfilePictureUrl : _avatarUrl;
            Stage("player.avatarUrl", EscapeJson(avatarSrc ?? ""));
            Stage("player.bannerUrl", EscapeJson(_bannerUrl ?? ""));
            Stage("player.bannerUnderReview", _bannerUnderReview ? "true" : "false");
            Stage("player.rank", phpLogin.curRank.ToString());
            Stage("player.rankTitle", EscapeJson(PlayerRankTitles.ForLevel(level)));
            Stage("player.flag", EscapeJson(PlayerPrefs.GetString("CountryCode", "")));
            Stage("player.versionLabel", EscapeJson(Game.displayVersion ?? ""));
            Stage("platform.canQuit", CanQuitCurrentPlatform ? "true" : "false");
            // Round-trip time as Photon reports it, staged every frame.
            Stage("lobby.connectionMs", PhotonNetwork.GetPing().ToString());

            // When HasStats is false the kill, flag and K/D keys are not staged this frame;
            // player.kd is also skipped when FormatKd returns null.
            if (LobbyCombatStats.HasStats(phpLogin.curKills, phpLogin.curFlagsCaptured, phpLogin.curDeaths))
            {
                Stage("player.kills", phpLogin.curKills.ToString());
                Stage("player.flagsCaptured", phpLogin.curFlagsCaptured.ToString());
                string kd = LobbyCombatStats.FormatKd(phpLogin.curKills, phpLogin.curDeaths);
                if (kd != null)
                    Stage("player.kd", EscapeJson(kd));
            }
        }

        private void StageAuth()
        {
            Stage("auth.logged", phpLogin.logged ? "true" : "false");
            // Falls back to "login" when phpLogin.s is missing, and the same value is staged under
            // both auth.guiMode and auth.mode.
            string guiMode = phpLogin.s != null
                ? phpLogin.s.guiMode
                : PhaseLogin;
            Stage("auth.guiMode", EscapeJson(guiMode));
            Stage("auth.mode", EscapeJson(guiMode));
            Stage("auth.formText", EscapeJson(phpLogin.s != null ? phpLogin.s.formText ?? "" : ""));
            Stage("auth.lockForms", phpLogin.lockForms ? "true" : "false");
            Stage("auth.isGuest", phpLogin.isGuest ? "true" : "false");
            Stage("auth.isRegistered", phpLogin.IsRegisteredAccount ? "true" : "false");
            // Hand-built JSON: newestVersion goes in unquoted as a number and the URL through
            // EscapeJson. For example, required with newest 42 yields required true, newestVersion
            // 42 and the escaped URL.
            string gateJson = _versionGateRequired
                ? $"{{\"required\":true,\"newestVersion\":{_versionGateNewest}," +
                  $"\"downloadUrl\":{EscapeJson(_versionGateUrl ?? "")}}}"
                : "{\"required\":false}";
            Stage("auth.versionGate", gateJson);
            Stage("auth.versionGate.required", _versionGateRequired ? "true" : "false");

            // JWT auth error should route back to login, not sit on the new-account form.
            {
                // The flag is derived from the login form's current message text on every publish.
                string formText = phpLogin.s != null ? phpLogin.s.formText ?? "" : "";
                Stage("auth.jwtError",
                    CrazyAuthOverlayState.IsJwtErrorFormText(formText) ? "true" : "false");
            }

            // True only when GameData settings target the CrazyGames publisher. All portal-only
            // keys below are gated on it.
            bool portalTarget = GameData.s != null && GameData.s.settings != null &&
                                GameData.s.settings.targetPublisher == Publisher.CrazyGames;
            bool crazyAuthenticated = portalTarget && CrazyIdentityForLogin.IsAuthenticated;
            string crazyUser = crazyAuthenticated ? CrazyIdentityForLogin.Username : "";
            bool crazyHasToken = crazyAuthenticated && CrazyIdentityForLogin.HasToken;
            Stage("auth.crazy",
                CrazyAuthOverlayState.BuildAuthCrazyJson(crazyAuthenticated, crazyUser, crazyHasToken));

            string phaseForAds = phpLogin.logged ? PhaseLobby : PhaseLogin;
            bool inLobby = Game.s != null && Game.s.isInLobby;
            // The banner slot also needs the portal target, so non-portal builds always publish
            // enabled:false.
            bool bannerEnabled = portalTarget
                && CrazyAuthOverlayState.ShouldEnableBannerSlot(phaseForAds, inLobby);
            Stage("ads.bannerSlot", bannerEnabled
                ? "{\"enabled\":true}"
                : "{\"enabled\":false}");
            Stage("ads.bannerSlot.enabled", bannerEnabled ? "true" : "false");
            Stage("chrome.crazyGames", portalTarget
                ? "{\"enabled\":true}"
                : "{\"enabled\":false}");
            Stage("chrome.crazyGames.enabled", portalTarget ? "true" : "false");

            // The native OAuth landings are offered on every non-Crazy build.
            bool offerOAuth = !portalTarget;            // native Google/Discord landings
            bool offerCrazy = portalTarget && !crazyAuthenticated;
            // On non-portal builds exactly one of the two forms is shown, chosen by whether
            // guiMode is "newAccount". On portal builds both are false.
            bool showLoginForm = !portalTarget && guiMode != "newAccount";
            bool showNewAccountForm = !portalTarget && guiMode == "newAccount";

            Stage("auth.offerOAuth", offerOAuth ? "true" : "false");
            Stage("auth.offerCrazy", offerCrazy ? "true" : "false");
            // Always false, though the link-legacy-account command is still routed to OnLogin.
            Stage("auth.offerLegacyLink", "false");
            Stage("auth.portalManaged", portalTarget ? "true" : "false");
            Stage("auth.chatDisabled", PortalPolicy.ChatDisabled ? "true" : "false");
            Stage("auth.showLoginForm", showLoginForm ? "true" : "false");
            Stage("auth.showNewAccountForm", showNewAccountForm ? "true" : "false");

            // The offer-reward label is published even when the offer is hidden; only the visible
            // flag gates it.
            bool showOfferReward = CrazyAuthOverlayState.ShouldShowOfferReward(
                portalTarget, DailyEarnXP.loginIsQualified, inLobby);
            string offerLabel = DailyEarnXP.OfferRewardLabel ?? "";
            Stage("ads.offerReward.visible", showOfferReward ? "true" : "false");
            Stage("ads.offerReward.label", EscapeJson(offerLabel));
        }

        private void StageRooms()
        {
            // Rooms are filtered in order: no join id, unknown map, pre-countdown (countdownToRace
            // below 11), then netVersion mismatch. Each row carries the reduced maxPlayers and a
            // friends-in-room count.
            RoomInfo[] rooms = PhotonNetwork.GetRoomList();
            List<string> rows = new List<string>(rooms.Length);
            int total = 0;
            // The friend set is built once per call and reused for every room's mates count.
            var friendSet = LobbyRoomMates.BuildFriendSet(CurrentFriendRows());

            foreach (RoomInfo room in rooms)
            {
                // Players are summed before any filter, so lobby.totalPlayers also counts rooms
                // hidden from the list.
                total += room.PlayerCount;
                // The join id is what join-room sends back; the visible label is resolved
                // separately below.
                string rawRoomId = RoomIdGenerator.ResolveJoinId(room);
                if (rawRoomId.Length == 0) continue;
                string mapName = room.CustomProperties["levelName"] as string ?? "";
                // Rooms on maps this client does not know are hidden.
                if (!GameData.s.hasMap(mapName)) continue;

                // Skip rooms in pre-countdown (PlayQuick convention).
                if (room.CustomProperties["countdownToRace"] != null
                    && Convert.ToInt32(room.CustomProperties["countdownToRace"]) < 11)
                    continue;

                // Prefers a numeric displayId property for the label and falls back to the Photon
                // room name.
                int? displayId = RoomIdGenerator.CoerceDisplayId(room.CustomProperties["displayId"]);
                string displayLabel = displayId.HasValue ? displayId.Value.ToString() : room.Name;

                // Defaults mean no limit: minLevel 0 for no lower bound, maxLevel -1 for no upper
                // bound. netVersion 0 covers rooms without the property.
                int minLevel = 0;
                if (room.CustomProperties["minLevel"] != null)
                    minLevel = (int)room.CustomProperties["minLevel"];

                int maxLevel = -1;
                if (room.CustomProperties["maxLevel"] != null)
                    maxLevel = (int)room.CustomProperties["maxLevel"];

                int netVersion = 0;
                if (room.CustomProperties["netVersion"] != null)
                    netVersion = (int)room.CustomProperties["netVersion"];

                // The expected net version depends on whether the room has a minimum level. Here,
                // unlike IsJoinableRoom with allowPrivate, no other netVersion is accepted.
                bool mapUseLevelLimit = minLevel > 0;
                int expectedNetVersion = GameData.s.getMapInfo(mapName).GetNetVersion(mapUseLevelLimit);
                if (netVersion != expectedNetVersion) continue;

                int playerCount = room.PlayerCount;
                // Two seats are kept back. For example, MaxPlayers 10 gives maxJoinable 8, and a
                // room with 8 players is published as full with maxPlayers 8.
                int maxJoinable = room.MaxPlayers - 2;
                bool full = playerCount >= maxJoinable;
                // Locked reflects only the minimum level; a player above maxLevel is not marked
                // locked here.
                bool locked = phpLogin.curLevel < minLevel;
                string rawRooms = room.CustomProperties["roomNicknames"] as string;
                string playersJson = BuildPlayersJson(room, playerCount);
                // Counts friends among the room's nickname CSV, using the set built above.
                int mates = LobbyRoomMates.CountFromCsv(rawRooms, friendSet);
                string levelReq = FormatLevelReq(minLevel, maxLevel);

                string row =
                    "{" +
                    $"\"id\":{EscapeJson(rawRoomId)}," +
                    $"\"label\":{EscapeJson(displayLabel)}," +
                    $"\"map\":{EscapeJson(mapName)}," +
                    $"\"players\":{playerCount}," +
                    $"\"maxPlayers\":{maxJoinable}," +
                    $"\"full\":{(full ? "true" : "false")}," +
                    $"\"locked\":{(locked ? "true" : "false")}," +
                    $"\"minLevel\":{minLevel}," +
                    $"\"maxLevel\":{maxLevel}," +
                    $"\"levelReq\":{EscapeJson(levelReq)}," +
                    $"\"mates\":{mates}," +
                    $"\"playerList\":{playersJson}" +
                    "}";

                rows.Add(row);
            }

            LastRoomCount = rows.Count;
            Stage("lobby.rooms", "[" + string.Join(",", rows) + "]");
            Stage("lobby.totalPlayers", total.ToString());

            // Defaults to "Chat" when MainMenu is missing. The chat surface is "hidden" on any
            // other tab, and "dm" or "public" on Chat depending on _dmActive.
            string tab = MainMenu.s != null ? MainMenu.s.CurrentTab : "Chat";
            Stage("lobby.tab", EscapeJson(tab));
            // Chat pane variants — dm only while DM mode is active.
            string chatSurface = "hidden";
            if (string.Equals(tab, "Chat", StringComparison.Ordinal))
                chatSurface = _dmActive ? "dm" : "public";
            Stage("lobby.chatSurface", EscapeJson(chatSurface));
            Stage("lobby.dmActive", _dmActive ? "true" : "false");
            Stage("lobby.spMode", Game.isSinglePlayer ? "true" : "false");
        }

        /// <summary>
        /// Lists everyone visible: players in the current room first, then nicknames from every
        /// listed room's CSV. Rows are deduplicated case-insensitively, friends are marked, and the
        /// list is sorted friends first.
        /// </summary>
        private void StageOccupants()
        {
            // Friend identities are compared case-insensitively by the set itself.
            HashSet<string> friendNicks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (LobbyFriendRows.Row f in CurrentFriendRows())
            {
                if (!string.IsNullOrEmpty(f.Nickname)) friendNicks.Add(f.Nickname);
                if (!string.IsNullOrEmpty(f.UserId)) friendNicks.Add(f.UserId);
            }

            List<LobbyOccupantRows.Row> rows = new List<LobbyOccupantRows.Row>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The key is the nickname, or the user id when the nickname is empty. The first row
            // added for a key wins, so in-room players take precedence over the same name found in
            // a room listing.
            void AddRow(LobbyOccupantRows.Row row)
            {
                string key = string.IsNullOrEmpty(row.Nickname) ? row.UserId : row.Nickname;
                if (string.IsNullOrEmpty(key) || !seen.Add(key)) return;
                // The friend check runs on the raw nickname before placeholder names are replaced
                // with "Player".
                if (friendNicks.Contains(row.Nickname) || friendNicks.Contains(row.UserId))
                    row.IsFriend = true;
                if (GuestNickname.IsUnassigned(row.Nickname)) row.Nickname = "Player";
                if (GuestNickname.LooksLikeIp(row.Login)) row.Login = "";
                rows.Add(row);
            }

            if (PhotonNetwork.inRoom && PhotonNetwork.playerList != null)
            {
                // Inside a room on an unknown map (such as a lobby room) the location is "Lobby",
                // with InLobby and NoRoom set and no room id.
                string currentMapName = PhotonNetwork.room?.CustomProperties["levelName"] as string ?? "";
                bool currentMapKnown = GameData.s != null && GameData.s.hasMap(currentMapName);
                string currentLocation = currentMapKnown ? currentMapName : "Lobby";
                string currentRoomId = currentMapKnown && PhotonNetwork.room != null
                    ? RoomIdGenerator.ResolveJoinId(PhotonNetwork.room) : "";
                // Clamped at 0 here, unlike StageRooms, so an odd MaxPlayers below 2 cannot go
                // negative.
                int maxJoinable = PhotonNetwork.room != null ? Mathf.Max(0, PhotonNetwork.room.maxPlayers - 2) : 0;
                bool full = currentMapKnown && PhotonNetwork.room != null && PhotonNetwork.room.playerCount >= maxJoinable;
                foreach (PhotonPlayer player in PhotonNetwork.playerList)
                {
                    if (player == null) continue;
                    string nick = player.NickName ?? "";
                    AddRow(new LobbyOccupantRows.Row
                    {
                        Nickname = nick,
                        UserId = nick,
                        Login = nick,
                        Location = currentLocation,
                        InLobby = !currentMapKnown,
                        RoomId = currentRoomId,
                        Full = full,
                        NoRoom = !currentMapKnown
                    });
                }
            }

            // Unlike StageRooms, every listed room contributes names here, whatever its map,
            // countdown or net version.
            RoomInfo[] rooms = PhotonNetwork.GetRoomList();
            if (rooms != null)
            {
                foreach (RoomInfo room in rooms)
                {
                    if (room == null) continue;
                    string roomId = RoomIdGenerator.ResolveJoinId(room);
                    string mapName = room.CustomProperties["levelName"] as string ?? "";
                    int playerCount = room.PlayerCount;
                    int maxJoinable = room.MaxPlayers - 2;
                    bool full = playerCount >= maxJoinable;
                    string csv = room.CustomProperties["roomNicknames"] as string ?? "";
                    string[] nicks = csv.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only the first PlayerCount CSV names are used, to drop stale trailing
                    // entries. For example, CSV "a,b,c" with PlayerCount 2 yields a and b; a
                    // negative count yields none.
                    int count = nicks.Length == 0
                        ? 0
                        : Math.Min(nicks.Length, Math.Max(playerCount, 0));
                    for (int i = 0; i < count; i++)
                    {
                        string nick = nicks[i].Trim();
                        AddRow(new LobbyOccupantRows.Row
                        {
                            Nickname = nick,
                            UserId = nick,
                            Login = nick,
                            Location = string.IsNullOrEmpty(mapName) ? "Room" : mapName,
                            InLobby = false,
                            RoomId = roomId,
                            Full = full,
                            NoRoom = string.IsNullOrEmpty(roomId)
                        });
                    }
                }
            }

            rows.Sort((a, b) =>
            {
                // Comparing b to a puts true before false, so friends come first; ties fall back
                // to a case-insensitive nickname order.
                int fr = b.IsFriend.CompareTo(a.IsFriend);
                if (fr != 0) return fr;
                return string.Compare(a.Nickname, b.Nickname, StringComparison.OrdinalIgnoreCase);
            });
            Stage("lobby.occupants", LobbyOccupantRows.ToJsonArray(rows));
            Stage("lobby.occupantsCount", rows.Count.ToString());
        }

        private static string FormatLevelReq(int minLevel, int maxLevel)
        {
            // Examples: (0, -1) gives "", (5, 10) gives "Lv 5-10", (5, -1) gives "Lv 5+", and (0,
            // 10) gives "Lv ≤10". A maxLevel of 0 still counts as a bound, giving "Lv ≤0".
            bool hasMin = minLevel > 0;
            bool hasMax = maxLevel >= 0;
            if (!hasMin && !hasMax) return "";
            if (hasMin && hasMax) return $"Lv {minLevel}-{maxLevel}";
            if (hasMin) return $"Lv {minLevel}+";
            return $"Lv ≤{maxLevel}";
        }

        /// <summary>Maps Photon CSV roomNicknames to a lightweight player list for the lobby UI.</summary>
        private static string BuildPlayersJson(RoomInfo room, int playerCount)
        {
            // A room with no players, or without a nickname CSV, gets an empty list.
            if (playerCount <= 0) return "[]";
            string raw = room.CustomProperties["roomNicknames"] as string;
            if (string.IsNullOrEmpty(raw)) return "[]";

            List<string> entries = new List<string>();
            // Entries are not trimmed here, unlike StageOccupants. Empty entries from doubled
            // commas are skipped, and the list stops at playerCount names.
            string[] nicks = raw.Split(',');
            for (int i = 0; i < nicks.Length; i++)
            {
                string nick = nicks[i];
                if (nick.Length == 0) continue;
                if (entries.Count >= playerCount) break;
                string clean = GuestNickname.IsUnassigned(nick) ? "Player" : nick;
                entries.Add("{" + $"\"nickname\":{EscapeJson(clean)}" + "}");
            }

            return "[" + string.Join(",", entries) + "]";
        }

        private void StageCreateRoom()
        {
            // Without GameData settings no createRoom keys are staged this frame.
            if (GameData.s == null || GameData.s.settings == null) return;
            MapInfo[] maps = GameData.s.settings.maps;
            List<string> items = new List<string>();
            if (maps != null)
            {
                // The published index is the position in settings.maps, so filtered-out maps leave
                // gaps and indices stay aligned with MainMenu.CreateRoomSelectedMapIndex.
                for (int i = 0; i < maps.Length; i++)
                {
                    MapInfo map = maps[i];
                    if (map == null) continue;
                    // Maps whose scene cannot be loaded from this build are left out of the list.
                    if (!Application.CanStreamedLevelBeLoaded(map.name)) continue;
                    items.Add("{" +
                              $"\"name\":{EscapeJson(map.name)}," +
                              $"\"index\":{i}," +
                              $"\"webGLEnabled\":{(map.webGLEnabled ? "true" : "false")}" +
                              "}");
                }
            }
            Stage("createRoom.maps", "[" + string.Join(",", items) + "]");

            // The selected name is resolved from the full maps array, so it is filled even when
            // that map was filtered out of the list above.
            int selected = MainMenu.s != null ? MainMenu.s.CreateRoomSelectedMapIndex : 0;
            Stage("createRoom.selectedMap", selected.ToString());
            string selectedName = maps != null && selected >= 0 && selected < maps.Length && maps[selected] != null
                ? maps[selected].name
                : "";
            Stage("createRoom.selectedMapName", EscapeJson(selectedName));
            Stage("createRoom.minLevel", (MainMenu.s != null ? MainMenu.s.CreateRoomMinLevel : 0).ToString());
            Stage("createRoom.maxLevel", (MainMenu.s != null ? MainMenu.s.CreateRoomMaxLevel : -1).ToString());
            Stage("createRoom.roomName", EscapeJson(MainMenu.s != null ? MainMenu.s.CreateRoomName : ""));
            Stage("createRoom.private", GameData.s != null && GameData.s.choices.chosePrivateRoom ? "true" : "false");
        }

        private void StageChat()
        {
            SuperChat chat = SuperChat.s;
            List<string> rows = new List<string>();
            // When chat is disabled by portal policy, the message list is published empty, but the
            // online list below is still published.
            if (!PortalPolicy.ChatDisabled && chat != null && chat.msgBtns != null)
            {
                foreach (MsgBtn msg in chat.msgBtns)
                {
                    if (msg == null) continue;
                    // Messages from logins in phpLogin.blockedLogins are dropped; OnBlockUser adds
                    // to that list.
                    if (!string.IsNullOrEmpty(msg.login) && phpLogin.blockedLogins.Contains(msg.login))
                        continue;

                    // A message counts as mine only on exact login equality with the current form
                    // login.
                    bool mine = !string.IsNullOrEmpty(msg.login) && msg.login == phpLogin.formLogin;
                    bool senderIsAdmin = ChatCore.IsAdmin(msg.login);
                    bool senderIsStaff = ChatCore.IsStaff(msg.login, msg.isModAuthor);
                    string senderStaffRole = ChatCore.StaffRole(msg.login, msg.isModAuthor);
                    string originalMessage = msg.msgText ?? "";
                    string englishMessage = msg.msgEn ?? "";
                    // A message counts as translated only when an English text is actually
                    // present; ResolveDisplayMessage then picks which text to show.
                    bool translated = msg.translated && !string.IsNullOrEmpty(englishMessage);
                    string displayMessage = ChatCore.ResolveDisplayMessage(
                        originalMessage, englishMessage, translated);
                    rows.Add("{" +
                             $"\"id\":{msg.id}," +
                             $"\"nickname\":{EscapeJson(ChatCore.SafeDisplayNickname(msg.nickname, displayMessage, originalMessage, msg.login))}," +
                             $"\"login\":{EscapeJson(GuestNickname.LooksLikeIp(msg.login) ? "" : (msg.login ?? ""))}," +
                             $"\"message\":{EscapeJson(displayMessage)}," +
                             $"\"originalMessage\":{EscapeJson(originalMessage)}," +
                             $"\"lang\":{EscapeJson(msg.lang ?? "")}," +
                             $"\"translated\":{(translated ? "true" : "false")}," +
                             $"\"replyCount\":{_chatThreads.ReplyCount(msg.id)}," +
                             $"\"ban\":{msg.ban}," +
                             $"\"mine\":{(mine ? "true" : "false")}," +
                             $"\"isAdmin\":{(senderIsAdmin ? "true" : "false")}," +
                             $"\"isStaff\":{(senderIsStaff ? "true" : "false")}," +
                             $"\"staffRole\":{EscapeJson(senderStaffRole)}" +
                             "}");
                }
            }
            Stage("lobby.chat", "[" + string.Join(",", rows) + "]");

            List<string> online = new List<string>();
            if (chat != null && chat.lobbyNicknames != null)
            {
                foreach (string nick in chat.lobbyNicknames)
                {
                    if (string.IsNullOrEmpty(nick)) continue;
                    // Placeholder guest names are shown as "Player"; empty names are skipped.
                    string clean = GuestNickname.IsUnassigned(nick) ? "Player" : nick;
                    online.Add("{" + $"\"nickname\":{EscapeJson(clean)}" + "}");
                }
            }
            Stage("lobby.online", "[" + string.Join(",", online) + "]");
            Stage("lobby.onlineCount", online.Count.ToString());
            Stage("lobby.isMod", chat != null && chat.isMod ? "true" : "false");
            Stage("lobby.chatBanned", phpLogin.chatBanned ? "true" : "false");
            Stage("lobby.chatDisabled", PortalPolicy.ChatDisabled ? "true" : "false");
            // Thread view, root, replies and error are all read from _chatThreads, which
            // OnOpenChatThread, OnReplyChatThread and OnCloseChatThread update.
            Stage("lobby.threadView", EscapeJson(_chatThreads.View));
            Stage("lobby.thread.root", _chatThreads.RootJson);
            Stage("lobby.thread.replies", _chatThreads.RepliesJson);
            Stage("lobby.thread.error", EscapeJson(_chatThreads.Error));
        }

        private void StageLeaders()
        {
            MainMenu menu = MainMenu.s;
            float xpCoef = Game.xpCoef;
            // Falls back to a divider of 50 when GameData settings are missing.
            float calcDivider = GameData.s != null && GameData.s.settings != null
                ? GameData.s.settings.calcLevelDivider
                : 50f;
            List<LobbyLeaderRows.Row> rows = LobbyLeaderRows.Parse(
                menu != null ? menu.Leaders : null, xpCoef, calcDivider);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // The changed row is written back into the list; if Row is a value type, changing
                // the local copy alone would not reach the list.
                if (GuestNickname.IsUnassigned(row.Nickname))
                {
                    row.Nickname = "Player";
                    rows[i] = row;
                }
            }
            Stage("lobby.leaders", LobbyLeaderRows.ToJsonArray(rows));
            Stage("lobby.leadersCount", rows.Count.ToString());
        }

        private void StageNews()
        {
            // Published twice: as one raw string and as a line array.
            string news = MainMenu.s != null ? MainMenu.s.NewsText : "";
            Stage("lobby.news", EscapeJson(news));
            List<string> lines = new List<string>();
            if (news.Length > 0)
            {
                // CRLF and lone CR are normalised to LF first, so each visual line becomes one
                // entry; blank lines inside the text stay as empty entries.
                string[] split = news
                    .Replace("\r\n", "\n")
                    .Replace("\r", "\n")
                    .Split('\n');
                for (int i = 0; i < split.Length; i++)
                    lines.Add("{" + $"\"line\":{EscapeJson(split[i])}" + "}");
            }
            Stage("lobby.newsLines", "[" + string.Join(",", lines) + "]");
        }

        /// <summary>
        /// Static, so the gate is shared across bridge instances and survives logout. It is set
        /// through SetVersionGate and read by StageAuth and OnOpenDownloadUrl.
        /// </summary>
        private static bool _versionGateRequired;
        private static int _versionGateNewest;
        private static string _versionGateUrl;

        /// <summary>
        /// Only stores the values. Nothing is published until the next publish tick stages
        /// auth.versionGate.
        /// </summary>
        public static void SetVersionGate(bool required, int newestVersion = 0, string downloadUrl = null)
        {
            _versionGateRequired = required;
            _versionGateNewest = newestVersion;
            _versionGateUrl = downloadUrl;
        }

        public void HandleCommand(string json)
        {
            try
            {
                // Accepted envelope: method, params.command (params.action as fallback) and
                // params.payload. A missing payload reaches the handlers as null, and they
                // tolerate it.
                SimpleJson root = SimpleJson.Parse(json);
                if (root == null) return;
                string method = root.GetString("method");
                if (method != "unity.ui.command" && method != "unity.ui.event")
                    return;
                SimpleJson p = root.GetObject("params");
                if (p == null) return;
                // An unknown or missing command falls through to the default case and is logged as
                // a warning.
                string command = p.GetString("command") ?? p.GetString("action");
                SimpleJson payload = p.GetObject("payload");

                switch (command)
                {
                    case "join-room":
                        // Join, create and quick-join run through a SceneCoverOverlay.RunThen
                        // coroutine instead of directly; every other command runs within this
                        // call.
                        StartCoroutine(SceneCoverOverlay.RunThen(() => OnJoinRoom(payload)));
                        break;
                    case "create-room":
                        StartCoroutine(SceneCoverOverlay.RunThen(() => OnCreateRoom(payload)));
                        break;
                    case "set-room-map":
                        OnSetRoomMap(payload);
                        break;
                    case "set-room-min-level":
                        OnSetRoomMinLevel(payload);
                        break;
                    case "set-room-max-level":
                        OnSetRoomMaxLevel(payload);
                        break;
                    case "set-room-private":
                        OnSetRoomPrivate(payload);
                        break;
                    case "set-room-name":
                        OnSetRoomName(payload);
                        break;
                    case "set-filter":
                        OnSetFilter(payload);
                        break;
                    case "set-tab":
                        OnSetTab(payload);
                        break;
                    case "login":
                        OnLogin(payload);
                        break;
                    case "oauth-google":
                        OnOAuthGoogle();
                        break;
                    case "oauth-discord":
                        OnOAuthDiscord();
                        break;
                    case "crazy-login":
                        OnCrazyLogin();
                        break;
                    case "link-legacy-account":
                        // Same path as manual login.
                        OnLogin(payload);
                        break;
                    case "edit-nickname":
                        OnEditNickname(payload);
                        break;
                    case "choose-flag":
                        OnChooseFlag(payload);
                        break;
                    case "register":
                        OnRegister(payload);
                        break;
                    case "play-as-guest":
                        OnPlayAsGuest();
                        break;
                    case "cancel-new-account":
                        // Cancelling account creation goes back to the plain login mode.
                        OnSetLoginMode("login");
                        break;
                    case "logout":
                        OnLogout();
                        break;
                    case "quit-game":
                        OnQuitGame();
                        break;
                    case "set-login-mode":
                        // A missing mode becomes "login"; OnSetLoginMode also turns any mode it
                        // does not recognise into "login".
                        OnSetLoginMode(payload?.GetString("mode") ?? PhaseLogin);
                        break;
                    case "open-download-url":
                        OnOpenDownloadUrl(payload);
                        break;
                    case "open-url":
                        OnOpenUrl(payload);
                        break;
                    case "offer-reward-confirm":
                        OnOfferRewardConfirm();
                        break;
                    case "offer-reward-cancel":
                        OnOfferRewardCancel();
                        break;
                    case "open-offer-reward":
                        OnOpenOfferReward();
                        break;
                    case "send-chat-message":
                        OnSendChatMessage(payload);
                        break;
                    case "open-chat-thread":
                        OnOpenChatThread(payload);
                        break;
                    case "reply-chat-thread":
                        OnReplyChatThread(payload);
                        break;
                    case "close-chat-thread":
                        OnCloseChatThread();
                        break;
                    case "delete-msg":
                        OnModAction(payload, "delete");
                        break;
                    case "kick-user":
                        OnModAction(payload, "kick");
                        break;
                    case "ban-user":
                        OnModAction(payload, "ban");
                        break;
                    case "block-user":
                        OnBlockUser(payload);
                        break;
                    case "quick-join":
                        StartCoroutine(SceneCoverOverlay.RunThen(OnQuickJoin));
                        break;
                    case "start-training":
                        OnStartTraining();
                        break;
                    case "skip-training":
                        OnSkipTraining();
                        break;
                    case "invite-friend-to-room":
                        OnInviteFriendToRoom(payload);
                        break;
                    case "add-team-friend":
                        OnAddTeamFriend(payload);
                        break;
                    case "rename-team":
                        OnRenameTeam(payload);
                        break;
                    case "save-admin-ui-settings":
                        OnSaveAdminUiSettings(payload);
                        break;
                    case "create-account":
                        OnCreateAccount();
                        break;
                    case "open-direct-message":
                        OnOpenDirectMessage(payload);
                        break;
                    case "close-direct-message":
                        OnCloseDirectMessage();
                        break;
                    case "send-direct-message":
                        OnSendDirectMessage(payload);
                        break;
                    case "mark-lobby-mail-read":
                        OnMarkLobbyMailRead(payload);
                        break;
                    case "add-friend":
                        OnAddFriend(payload);
                        break;
                    case "remove-friend":
                        OnRemoveFriend(payload);
                        break;
                    case "join-friend-team":
                        OnJoinFriendTeam(payload);
                        break;
                    case "remove-team-member":
                        OnRemoveTeamMember(payload);
                        break;
                    case "accept-room-invite":
                        OnAcceptRoomInvite();
                        break;
                    case "dismiss-room-invite":
                        OnDismissRoomInvite();
                        break;
                    case "open-profile":
                        OnOpenProfile(payload);
                        break;
                    case "upload-player-avatar":
                        OnUploadProfileMedia(payload, ProfileMediaKind.Avatar);
                        break;
                    case "upload-player-banner":
                        OnUploadProfileMedia(payload, ProfileMediaKind.Banner);
                        break;
                    default:
                        Debug.LogWarning("[LobbyUIBridge] Unknown command: " + command);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the command is dropped.
                Debug.LogError("[LobbyUIBridge] HandleCommand error: " + ex.Message);
            }
        }

        /// <summary>
        /// Currently true on every platform; it is both staged as platform.canQuit and checked by
        /// OnQuitGame.
        /// </summary>
        public static bool CanQuitCurrentPlatform => true;

        private void OnQuitGame()
        {
            if (!CanQuitCurrentPlatform)
            {
                Debug.LogWarning("[LobbyUIBridge] quit-game ignored on a platform that cannot quit its host.");
                return;
            }
            Debug.Log("[LobbyUIBridge] quit-game accepted.");
            Application.Quit();
        }

        private void OnJoinRoom(SimpleJson payload, bool allowPrivate = false)
        {
            // The payload id only selects which listed room to join. Limits and the map come from
            // that room's own Photon properties.
            string id = payload?.GetString("id") ?? "";
            string mapName = payload?.GetString("map") ?? "";
            if (MainMenu.s == null || id.Length == 0) return;

            RoomInfo selectedRoom = null;
            // Search by resolved join id over the current room list; a room that has disappeared
            // since the list was drawn is rejected below.
            foreach (RoomInfo room in PhotonNetwork.GetRoomList())
            {
                if (RoomIdGenerator.ResolveJoinId(room) != id) continue;
                selectedRoom = room;
                break;
            }
            int minLevel = 0;
            int maxLevel = -1;
            string resolvedMapName = "";
            bool payloadMapAdjusted;
            // IsJoinableRoom also fills minLevel from the room. allowPrivate is true only for
            // internal joins through JoinRoomDirect.
            if (selectedRoom == null || !IsJoinableRoom(selectedRoom, out minLevel, allowPrivate))
            {
                Debug.LogWarning("[LobbyUIBridge] join-room '" + id
                    + "' rejected because its authoritative room listing is missing or no longer joinable.");
                return;
            }
            // The room's levelName wins over the payload map. payloadMapAdjusted reports when the
            // two differed, and that is only logged.
            resolvedMapName = RoomIdGenerator.ResolveAuthoritativeMap(
                selectedRoom.CustomProperties["levelName"] as string, mapName, out payloadMapAdjusted);
            if (resolvedMapName.Length == 0)
            {
                Debug.LogWarning("[LobbyUIBridge] join-room '" + id
                    + "' rejected because its authoritative map is missing.");
                return;
            }
            if (payloadMapAdjusted)
            {
                Debug.LogWarning("[LobbyUIBridge] join-room '" + id
                    + "' ignored stale payload map '" + mapName
                    + "' and selected authoritative map '" + resolvedMapName + "'.");
            }
            // maxLevel is read straight from the room and passed to MainMenu; no max-level check
            // happens before joining.
            if (selectedRoom.CustomProperties["maxLevel"] != null)
                maxLevel = (int)selectedRoom.CustomProperties["maxLevel"];
            // The room's minimum level is compared against the player's current level; a blocked
            // join is logged and abandoned.
            if (JoinGate.IsBlockedByLevel(phpLogin.curLevel, minLevel))
            {
                Debug.Log($"[LobbyUIBridge] join-room '{id}' BLOCKED by level gate " +
                    $"(curLevel {phpLogin.curLevel} < minLevel {minLevel})");
                return;
            }
            Debug.Log($"[LobbyUIBridge] join-room '{id}' level gate passed " +
                $"(curLevel {phpLogin.curLevel}, minLevel {minLevel})");

            // Stores the index of the joined map by name, so quick-join and StageLastMap later
            // default to it.
            SaveLastMapByName(resolvedMapName);
            UiSfxDirector.s?.OnJoinRoom();
            MainMenu.s.JoinRoomByName(id, resolvedMapName, minLevel, maxLevel);
        }

        private void OnCreateRoom(SimpleJson payload)
        {
            if (MainMenu.s == null) return;

            // The payload's mapIndex is applied through MainMenu and then read back, so idx is
            // whatever MainMenu actually kept.
            int idx = MainMenu.s.CreateRoomSelectedMapIndex;
            if (payload != null)
            {
                float? mi = payload.GetFloat("mapIndex");
                if (mi.HasValue)
                {
                    idx = (int)mi.Value;
                    MainMenu.s.SetCreateRoomMap(idx);
                    idx = MainMenu.s.CreateRoomSelectedMapIndex;
                }
                float? mn = payload.GetFloat("minLevel");
                if (mn.HasValue) MainMenu.s.SetRoomMinLevel((int)mn.Value);
                float? mx = payload.GetFloat("maxLevel");
                if (mx.HasValue) MainMenu.s.SetRoomMaxLevel((int)mx.Value);
                string rn = payload.GetString("roomName");
                if (rn != null) MainMenu.s.SetCreateRoomName(rn);
            }
            if (GameData.s != null)
            {
                // Privacy is set from the payload on every create. A missing "private" key means
                // public, so a create with a null payload is always public whatever
                // set-room-private chose before.
                GameData.s.choices.chosePrivateRoom = payload?.GetBool("private") ?? false;
            }

            // Saves the last map before creating; SaveLastMapIndex clamps it into the maps range.
            SaveLastMapIndex(idx);
            UiSfxDirector.s?.OnCreateRoom();
            MainMenu.s.createRoom(idx);
            // Party invites wait in a coroutine until the room exists.
            StartCoroutine(InvitePartyAfterRoomCreated());
        }

        private void OnQuickJoin()
        {
            if (MainMenu.s == null || !phpLogin.logged) return;
            UiSfxDirector.s?.OnQuickJoin();

            // Re-enter the last map by default: join a matching room or create one.
            int lastIdx = PlayerPrefs.GetInt("LastLobbyMapIndex", 0);
            string lastName = ResolveMapName(lastIdx);
            RoomInfo[] rooms = PhotonNetwork.GetRoomList();
            List<RoomListSelector.Candidate> quickJoinCandidates =
                new List<RoomListSelector.Candidate>(rooms.Length);
            foreach (RoomInfo room in rooms)
            {
                int minLevel;
                if (!IsJoinableRoom(room, out minLevel)) continue;
                string mapName = room.CustomProperties["levelName"] as string ?? "";
                quickJoinCandidates.Add(new RoomListSelector.Candidate
                {
                    roomId = RoomIdGenerator.ResolveJoinId(room),
                    mapName = mapName,
                    playerCount = room.PlayerCount
                });
            }
            RoomListSelector.Candidate picked;
            string reason;
            // When the selector finds a room, it is joined through JoinRoomDirect, which allows
            // private-netVersion rooms; otherwise a public room is created on the last map.
            if (RoomListSelector.TrySelectQuickJoin(quickJoinCandidates, lastName, out picked, out reason))
                JoinRoomDirect(picked.roomId, picked.mapName);
            else
            {
                // No joinable room — create one on the last map.
                Debug.Log($"[LobbyUIBridge] quick-join: no joinable rooms — " +
                    $"creating on last map index {lastIdx}");
                MainMenu.s.SetCreateRoomMap(lastIdx);
                OnCreateRoom(null);
            }
        }

        /// <summary>
        /// Creates a private room on the last lobby map when logged in and not
        /// already in a room.
        /// </summary>
        public void RequestPortalInstantMultiplayer()
        {
            // Does nothing without a menu, when logged out, or when already in a room.
            if (MainMenu.s == null || !phpLogin.logged || PhotonNetwork.inRoom) return;
            int lastIdx = PlayerPrefs.GetInt("LastLobbyMapIndex", 0);
            MainMenu.s.SetCreateRoomMap(lastIdx);
            // Same path as create-room, with "private" forced true and the map set to the saved
            // last index.
            OnCreateRoom(SimpleJson.Parse("{\"private\":true}"));
        }

        private void JoinRoomDirect(string roomId, string mapName)
        {
            // Builds a payload JSON for OnJoinRoom with escaped values. allowPrivate lets invites,
            // quick-join and team joins enter rooms whose netVersion is 999999.
            SimpleJson pj = SimpleJson.Parse(
                "{\"id\":" + EscapeJson(roomId) + ",\"map\":" + EscapeJson(mapName) + "}");
            OnJoinRoom(pj, true);
        }

        private void OnInviteFriendToRoom(SimpleJson payload)
        {
            string userId = payload?.GetString("userId") ?? "";
            if (string.IsNullOrEmpty(userId)) return;
            // Inviting requires being in a room, because the invite carries the current room name
            // and map.
            if (!PhotonNetwork.inRoom)
            {
                _socialToast = "Join a room first to invite friends.";
                PublishNow();
                return;
            }
            string roomId = PhotonNetwork.room.Name;
            string map = PhotonNetwork.room.CustomProperties["levelName"] as string ?? "";
            // The team name sent with the invite falls back to the display nickname.
            string teamName = string.IsNullOrEmpty(_teamName) ? ResolveDisplayNickname() : _teamName;
            SocialProvider.Current.InviteFriendToRoom(userId, roomId, map, result =>
            {
                if (result.Ok) UiSfxDirector.s?.OnInvite();
                _socialToast = result.Ok ? result.Message : (result.Error ?? "Invite failed");
                PublishNow();
            }, teamName);
        }

        private void OnAcceptRoomInvite()
        {
            // The invite is dequeued before joining, so it is used up even when the join is
            // rejected.
            SocialRoomInvite invite = _inviteQueue.Dequeue();
            if (invite == null) return;
            JoinRoomDirect(invite.RoomId, invite.MapName);
            _socialToast = "";
            PublishNow();
        }

        private void OnDismissRoomInvite()
        {
            SocialRoomInvite dismissed = _inviteQueue.Dequeue();
            // Dismissing sends the decline sentinel as a direct message to the inviter. On the
            // inviter's side, OnDirectMessageReceived turns it into a party removal and a toast
            // instead of a chat row. The send result is ignored.
            if (dismissed != null && !string.IsNullOrEmpty(dismissed.FromUserId))
            {
                const string decline = "__TO_TEAM_DECLINE__";
                SocialProvider.Current.SendDirectMessage(dismissed.FromUserId, decline,
                    _ => {});
            }
            _socialToast = "";
            PublishNow();
        }

        private void OnOpenDirectMessage(SimpleJson payload)
        {
            // An empty user id still enables DM mode, but DirectMessagesJson then publishes no
            // rows until a friend is chosen.
            _activeDirectFriendId = payload?.GetString("userId") ?? "";
            _dmActive = true;
            if (MainMenu.s != null)
            {
                UiSfxDirector.s?.OnTabChange();
                MainMenu.s.setTab("Chat");
            }
            _socialToast = string.IsNullOrEmpty(_activeDirectFriendId)
                ? "Choose a friend to message."
                : "Direct message opened";
            PublishNow();
        }

        private void OnCloseDirectMessage()
        {
            _dmActive = false;
            _activeDirectFriendId = "";
            if (MainMenu.s != null)
            {
                UiSfxDirector.s?.OnTabChange();
                MainMenu.s.setTab("Chat");
            }
            PublishNow();
        }

        private void OnMarkLobbyMailRead(SimpleJson payload)
        {
            // "ids" is preferred over "mailIds". The string is passed through unchanged, and blank
            // values are ignored.
            string ids = payload?.GetString("ids") ?? payload?.GetString("mailIds") ?? "";
            if (SuperChat.s != null && !string.IsNullOrWhiteSpace(ids))
                SuperChat.s.MarkLobbyMailRead(ids);
        }

        private void OnSendDirectMessage(SimpleJson payload)
        {
            // Falls back to the open conversation when the payload has no userId, and makes the
            // target the active conversation.
            string userId = payload?.GetString("userId") ?? _activeDirectFriendId;
            string text = payload?.GetString("text") ?? "";
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(text)) return;
            _activeDirectFriendId = userId;
            // The local echo is added only after the provider reports success, and it is filed
            // under the recipient's id so it shows in that conversation.
            SocialProvider.Current.SendDirectMessage(userId, text, result =>
            {
                if (result != null && result.Ok)
                {
                    SocialSession session = SocialProvider.Current.Session;
                    AddDirectMessage(new DirectMessageRow
                    {
                        UserId = userId,
                        SenderId = session?.UserId ?? "",
                        SenderName = session?.DisplayName ?? phpLogin.formNickname,
                        Text = text,
                        Mine = true,
                        FromMod = false,
                        IsStaff = false
                    });
                }
                _socialToast = result != null && result.Ok
                    ? result.Message
                    : (result != null ? result.Error : null) ?? "Message failed";
                PublishNow();
            });
        }

        private void OnAddFriend(SimpleJson payload)
        {
            string userId = payload?.GetString("userId") ?? "";
            // "username" is preferred over "nickname"; an empty identity is passed on to the
            // provider as is.
            string nickname = payload?.GetString("username") ?? payload?.GetString("nickname") ?? "";
            SocialProvider.Current.AddFriend(userId, nickname, OnSocialActionCompleted);
        }

        private void OnRemoveFriend(SimpleJson payload)
        {
            string userId = payload?.GetString("userId") ?? "";
            string nickname = payload?.GetString("username") ?? payload?.GetString("nickname") ?? "";
            // Pinned staff identities cannot be removed; the request stops with a toast.
            if (ChatCore.IsPinnedFriendIdentity(userId, nickname))
            {
                _socialToast = "Staff stay in every player's friends list.";
                PublishNow();
                return;
            }
            // The portal friend import is told about the identity before the removal request.
            PortalFriendImportBridge.Suppress(userId, nickname);
            SocialProvider.Current.RemoveFriend(userId, nickname, OnSocialActionCompleted);
        }

        private void OnBlockUser(SimpleJson payload)
        {
            // React Block action — same identity model as RemoveFriend.
            string userId = payload?.GetString("userId") ?? "";
            // Identity fallbacks: nickname falls back to login, and login falls back to nickname.
            // Pinned staff are checked under each combination.
            string nickname = payload?.GetString("username") ?? payload?.GetString("nickname")
                ?? payload?.GetString("login") ?? "";
            string login = payload?.GetString("login") ?? nickname;
            if (ChatCore.IsPinnedFriendIdentity(userId, nickname)
                || ChatCore.IsPinnedFriendIdentity(userId, login)
                || ChatCore.IsPinnedFriend(login))
            {
                _socialToast = "Staff cannot be blocked.";
                PublishNow();
                return;
            }

            PortalFriendImportBridge.Suppress(userId, nickname);
            // The local block takes effect at once through blockedLogins, which StageChat filters
            // by, whatever the friend removal returns.
            if (!string.IsNullOrWhiteSpace(login) && !phpLogin.blockedLogins.Contains(login))
                phpLogin.blockedLogins.Add(login);
            SocialProvider.Current.RemoveFriend(userId, nickname, result =>
            {
                // A failed removal shows its error when it has one; otherwise "Player blocked." is
                // shown either way.
                _socialToast = result != null && result.Ok
                    ? "Player blocked."
                    : (result != null ? result.Error : null) ?? "Player blocked.";
                PublishNow();
            });
            // Also sends a "block" action for the login through SuperChat.
            if (!string.IsNullOrWhiteSpace(login))
                SuperChat.s?.ModActionByLogin(login, "block");
        }

        private void OnSocialActionCompleted(SocialActionResult result)
        {
            // Shared callback for add and remove friend: the provider's message on success, its
            // error or a generic text otherwise.
            _socialToast = result != null && result.Ok ? result.Message : (result != null ? result.Error : null) ?? "Social action failed";
            PublishNow();
        }

        private void OnJoinFriendTeam(SimpleJson payload)
        {
            string userId = payload?.GetString("userId") ?? "";
            string err;
            // TryJoinAdvertisedTeam joins through JoinRoomDirect when it succeeds; only a failure
            // changes the toast.
            if (!LobbyTeamActions.TryJoinAdvertisedTeam(
                    SocialProvider.Current, userId, JoinRoomDirect, out err))
            {
                _socialToast = err;
                PublishNow();
            }
        }

        private void OnRemoveTeamMember(SimpleJson payload)
        {
            // A missing actorId becomes 0. Outside a room, the local actor id also falls back to
            // 0.
            int targetActorId = (int)(payload?.GetFloat("actorId") ?? 0f);
            int localActorId = PhotonNetwork.player?.ID ?? 0;
            PhotonPlayer[] players = PhotonNetwork.playerList ?? new PhotonPlayer[0];
            List<int> actorIds = new List<int>(players.Length);
            foreach (var p in players)
                if (p != null) actorIds.Add(p.ID);

            string err;
            // The removal rules live in TryRequestRemoval. When it accepts, it calls back with the
            // target id, which is raised to every client without caching, so players who join
            // later never receive it.
            bool ok = LobbyTeamActions.TryRequestRemoval(
                PhotonNetwork.inRoom,
                PhotonNetwork.isMasterClient,
                localActorId,
                targetActorId,
                actorIds,
                targetId =>
                {
                    NetworkProvider.Current.RaiseEvent(
                        RemoveTeamMemberEventCode,
                        targetId,
                        RaiseEventTarget.All,
                        cache: false);
                },
                out err);

            if (!ok)
            {
                _socialToast = err;
                PublishNow();
                return;
            }

            _socialToast = "Member removal sent.";
            PublishNow();
        }

        /// <summary>
        /// Event entry: args[0] (eventCode), args[1] (targetActorId, the content), args[2] (senderActorId).
        /// Leaves the room when the leader's remove-team-member event targets this player.
        /// </summary>
        public void OnEvent(object[] args)
        {
            // Expects at least three arguments. Any argument that fails to convert ends handling
            // quietly.
            if (args == null || args.Length < 3) return;
            byte eventCode;
            int senderActorId;
            int targetActorId;
            try
            {
                eventCode = Convert.ToByte(args[0]);
                senderActorId = Convert.ToInt32(args[2]);
                targetActorId = Convert.ToInt32(args[1]);
            }
            catch
            {
                return;
            }

            // Other event codes and events arriving outside a room are ignored.
            if (eventCode != RemoveTeamMemberEventCode) return;
            if (!PhotonNetwork.inRoom) return;

            int localActorId = PhotonNetwork.player?.ID ?? 0;
            int masterActorId = PhotonNetwork.masterClient?.ID ?? 0;
            // TryHonorRemoval receives the sender, local, target and master ids and decides
            // whether to leave the room; the toast is set only when it returns true.
            if (!LobbyTeamActions.TryHonorRemoval(
                    senderActorId,
                    localActorId,
                    targetActorId,
                    masterActorId,
                    () => PhotonNetwork.LeaveRoom()))
            {
                return;
            }

            _socialToast = "You were removed from the team.";
            PublishNow();
        }

        private bool IsJoinableRoom(RoomInfo room, out int minLevel, bool allowPrivate = false)
        {
            // Checks, in order: known map, not in pre-countdown, matching net version, a free seat
            // below MaxPlayers - 2, and the level gate. minLevel is always assigned, even when the
            // room is rejected.
            minLevel = 0;
            string mapName = room.CustomProperties["levelName"] as string ?? "";
            if (!GameData.s.hasMap(mapName)) return false;
            if (room.CustomProperties["countdownToRace"] != null
                && Convert.ToInt32(room.CustomProperties["countdownToRace"]) < 11)
                return false;

            if (room.CustomProperties["minLevel"] != null)
                minLevel = (int)room.CustomProperties["minLevel"];
            if (room.CustomProperties["maxLevel"] != null)
            {
                _ = (int)room.CustomProperties["maxLevel"];
            }

            int netVersion = 0;
            if (room.CustomProperties["netVersion"] != null)
                netVersion = (int)room.CustomProperties["netVersion"];
            bool mapUseLevelLimit = minLevel > 0;
            int expectedNetVersion = GameData.s.getMapInfo(mapName).GetNetVersion(mapUseLevelLimit);
            // With allowPrivate, a room whose netVersion is 999999 passes even though it differs
            // from the expected value.
            if (netVersion != expectedNetVersion && !(allowPrivate && netVersion == 999999)) return false;

            int playerCount = room.PlayerCount;
            int maxJoinable = room.MaxPlayers - 2;
            // For example, MaxPlayers 12 with 10 players is rejected as full.
            if (playerCount >= maxJoinable) return false;
            if (JoinGate.IsBlockedByLevel(phpLogin.curLevel, minLevel)) return false;
            return true;
        }

        private void StageLastMap()
        {
            // The default index 0 is published when nothing was saved. The name is "" when the
            // index is outside the maps array.
            int lastIdx = PlayerPrefs.GetInt("LastLobbyMapIndex", 0);
            string lastName = ResolveMapName(lastIdx);
            Stage("lobby.lastMapIndex", lastIdx.ToString());
            Stage("lobby.lastMapName", EscapeJson(lastName));
        }

        private void StageOnboarding()
        {
            bool logged = phpLogin.logged;
            Stage("lobby.showPlayNow", logged ? "true" : "false");
            Stage("lobby.isFirstSession", OnboardingState.IsFirstSession ? "true" : "false");
            // Training is offered only to logged-in players for whom OnboardingState says so.
            Stage("lobby.offerTraining", logged && OnboardingState.ShouldOfferTraining ? "true" : "false");
        }

        private void OnStartTraining()
        {
            if (MainMenu.s == null || !phpLogin.logged) return;
            UiSfxDirector.s?.OnQuickJoin();

            int lastIdx = PlayerPrefs.GetInt("LastLobbyMapIndex", 0);

            // Makes sure a car is chosen, defaulting to car 1, before creating a room that skips
            // the garage.
            if (PlayerPrefs.GetInt("CarChoiceNum", 0) <= 0)
            {
                PlayerPrefs.SetInt("CarChoiceNum", 1);
                Game.chosenCarNum = 1;
            }

            // Training is marked complete before the room is created, so the offer is gone even if
            // creation fails.
            OnboardingState.MarkTrainingCompleted();
            MainMenu.s.SetCreateRoomMap(lastIdx);
            MainMenu.s.createRoomSkipGarage(lastIdx);
        }

        private void OnSkipTraining()
        {
            // Skipping is recorded, then the normal quick-join runs directly, without the
            // SceneCoverOverlay wrapper the quick-join command uses.
            OnboardingState.MarkTrainingSkipped();
            OnQuickJoin();
        }

        private static List<LobbyFriendRows.Row> CurrentFriendRows()
        {
            // Static and rebuilt on every call; StageRooms, StageOccupants and StageFriends each
            // call it in the same publish.
            SocialFriendsSnapshot snapshot = SocialProvider.Current.FriendsSnapshot;
            List<LobbyFriendRows.Row> rows = new List<LobbyFriendRows.Row>();
            if (snapshot?.Friends != null)
            {
                foreach (SocialFriendEntry entry in snapshot.Friends)
                {
                    rows.Add(new LobbyFriendRows.Row
                    {
                        UserId = entry.UserId,
                        Nickname = entry.Nickname,
                        Status = entry.Status,
                        Offline = entry.Offline
                    });
                }
            }
            // Pinned staff rows are merged in only while logged in.
            if (!phpLogin.logged) return rows;
            return LobbyFriendRows.MergePinnedStaff(rows, phpLogin.formLogin);
        }

        private void StageFriends()
        {
            SocialFriendsSnapshot snapshot = SocialProvider.Current.FriendsSnapshot;
            List<LobbyFriendRows.Row> rows = CurrentFriendRows();

            // Friends juice — did someone come online since the last snapshot?
            foreach (LobbyFriendRows.Row row in rows)
            {
                // Until a loaded snapshot has set the baseline, this loop plays nothing.
                if (!_friendsJuiceInitialized) break;
                // For example, previous online set {a} and now a and b online gives exactly one
                // chime, for b.
                if (!row.Offline && !string.IsNullOrEmpty(row.UserId)
                    && !_onlineFriendIds.Contains(row.UserId))
                {
                    UiSfxDirector.s?.OnFriendOnline();
                }
            }
            // The set is rebuilt from this publish's rows, so friends who went offline can chime
            // again when they come back.
            _onlineFriendIds.Clear();
            foreach (LobbyFriendRows.Row row in rows)
                if (!row.Offline && !string.IsNullOrEmpty(row.UserId))
                    _onlineFriendIds.Add(row.UserId);
            if (snapshot != null && snapshot.Loaded) _friendsJuiceInitialized = true;

            Stage("lobby.friends", LobbyFriendRows.ToJsonArray(rows));
            Stage("lobby.social.provider", EscapeJson(snapshot?.ProviderId ?? "unknown"));
            Stage("lobby.social.loaded", snapshot != null && snapshot.Loaded ? "true" : "false");
            // Precedence: the snapshot's error, then its empty message, then the provider's
            // default text.
            string emptyMessage = snapshot?.EmptyMessage;
            if (!string.IsNullOrEmpty(snapshot?.Error)) emptyMessage = snapshot.Error;
            if (string.IsNullOrEmpty(emptyMessage))
                emptyMessage = LobbyFriendRows.DefaultEmptyMessage(snapshot?.ProviderId ?? "unknown");
            Stage("lobby.social.emptyMessage", EscapeJson(emptyMessage ?? ""));

            bool hasInvite = _inviteQueue.HasPending;
            Stage("lobby.hasInvite", hasInvite ? "true" : "false");
            // Only the head of the queue is published; the rest wait until it is accepted or
            // dismissed.
            if (hasInvite)
            {
                SocialRoomInvite invite = _inviteQueue.Peek();
                Stage("lobby.pendingInvite",
                    "{" +
                    $"\"from\":{EscapeJson(invite.FromNickname)}," +
                    $"\"roomId\":{EscapeJson(invite.RoomId)}," +
                    $"\"mapName\":{EscapeJson(invite.MapName)}," +
                    $"\"teamName\":{EscapeJson(invite.TeamName ?? "")}" +
                    "}");
            }
            else
            {
                Stage("lobby.pendingInvite", "{}");
            }

            Stage("lobby.social.toast", EscapeJson(_socialToast ?? ""));
            Stage("lobby.social.activeDirectFriendId", EscapeJson(_activeDirectFriendId));
            // Published again here with the same value StageRooms staged.
            Stage("lobby.dmActive", _dmActive ? "true" : "false");
            Stage("lobby.social.directMessages", DirectMessagesJson());
            Stage("lobby.friendRooms", FriendRoomsJson(rows));
            Stage("lobby.team", TeamJson());
            Stage("lobby.team.members", PartyMembersJson(rows));
            Stage("lobby.team.name", EscapeJson(string.IsNullOrEmpty(_teamName) ? ResolveDisplayNickname() : _teamName));
        }

        private void MergeLobbyMailIntoDirectMessages()
        {
            SuperChat chat = SuperChat.s;
            if (chat == null || chat.lobbyMail == null) return;

            foreach (LobbyMailRow row in chat.lobbyMail)
            {
                // Mail rows without an id are skipped, since the id is the only dedupe key.
                if (row == null || string.IsNullOrEmpty(row.Id)) continue;
                string userId = LobbyMailUserIdPrefix + row.FromLogin;
                bool already = false;
                // Linear scan over at most 50 stored messages for a matching MailId.
                foreach (DirectMessageRow existing in _directMessages)
                {
                    if (existing != null && existing.MailId == row.Id)
                    {
                        already = true;
                        break;
                    }
                }
                if (already) continue;

                AddDirectMessage(new DirectMessageRow
                {
                    UserId = userId,
                    SenderId = row.FromLogin ?? "",
                    SenderName = row.FromNickname ?? row.FromLogin ?? "Staff",
                    Text = row.Msg ?? "",
                    Mine = false,
                    FromMod = true,
                    IsStaff = true,
                    MailId = row.Id
                });

                // Mail opens its conversation only when no DM is open already, so an open
                // conversation is never switched away.
                if (!_dmActive)
                {
                    _dmActive = true;
                    _activeDirectFriendId = userId;
                    _socialToast = "Message from " + (row.FromNickname ?? "Staff");
                }
            }
        }

        private void OnDirectMessageReceived(ChatMessage message)
        {
            if (message == null || string.IsNullOrWhiteSpace(message.SenderId)) return;
            // The decline sentinel is a control message: it removes the sender from the party and
            // never appears as a chat row.
            const string decline = "__TO_TEAM_DECLINE__";
            if (string.Equals(message.Text, decline, StringComparison.Ordinal))
            {
                RemovePartyMember(message.SenderId);
                _socialToast = (message.SenderName ?? "Friend") + " declined the team invite";
                PublishNow();
                return;
            }
            // Filed under the sender's id, so it shows in the conversation with that friend.
            AddDirectMessage(new DirectMessageRow
            {
                UserId = message.SenderId,
                SenderId = message.SenderId,
                SenderName = string.IsNullOrWhiteSpace(message.SenderName) ? "Friend" : message.SenderName,
                Text = message.Text ?? "",
                Mine = false,
                FromMod = false,
                IsStaff = false
            });
            _socialToast = "Message from " + (string.IsNullOrWhiteSpace(message.SenderName) ? "Friend" : message.SenderName);
            PublishNow();
        }

        private void AddDirectMessage(DirectMessageRow row)
        {
            _directMessages.Add(row);
            // Keeps the newest 50. For example, 53 entries drop the oldest 3.
            if (_directMessages.Count > 50)
                _directMessages.RemoveRange(0, _directMessages.Count - 50);
        }

        private string DirectMessagesJson()
        {
            List<string> rows = new List<string>(_directMessages.Count);
            foreach (DirectMessageRow row in _directMessages)
            {
                // With no active conversation every row is skipped, and "[]" is returned.
                if (string.IsNullOrEmpty(_activeDirectFriendId)) continue;
                if (!string.Equals(row.UserId, _activeDirectFriendId, StringComparison.Ordinal)) continue;
                rows.Add("{" +
                         $"\"userId\":{EscapeJson(row.UserId ?? "")}," +
                         $"\"senderId\":{EscapeJson(row.SenderId ?? "")}," +
                         $"\"senderName\":{EscapeJson(row.SenderName ?? "")}," +
                         $"\"text\":{EscapeJson(row.Text ?? "")}," +
                         $"\"mine\":{(row.Mine ? "true" : "false")}," +
                         $"\"fromMod\":{(row.FromMod ? "true" : "false")}," +
                         $"\"isStaff\":{((row.IsStaff || row.FromMod) ? "true" : "false")}," +
                         $"\"isAdmin\":{(ChatCore.IsAdmin(row.SenderId) ? "true" : "false")}," +
                         $"\"staffRole\":{EscapeJson(ChatCore.StaffRole(row.SenderId, row.FromMod))}" +
                         "}");
            }
            return "[" + string.Join(",", rows) + "]";
        }

        private static string FriendRoomsJson(List<LobbyFriendRows.Row> friends)
        {
            List<string> entries = new List<string>();
            foreach (LobbyFriendRows.Row row in friends)
            {
                if (string.IsNullOrEmpty(row.UserId)) continue;
                // Only friends with an advertised room get an entry.
                if (SocialProvider.Current.TryGetFriendRoom(row.UserId, out SocialRoomPresence rp) && rp != null)
                {
                    entries.Add("{" +
                        $"\"userId\":{EscapeJson(row.UserId)}," +
                        $"\"roomId\":{EscapeJson(rp.RoomId ?? "")}," +
                        $"\"mapName\":{EscapeJson(rp.MapName ?? "")}" +
                        "}");
                }
            }
            return "[" + string.Join(",", entries) + "]";
        }

        private static string TeamJson()
        {
            // Outside a room the members list is empty and canManage is false.
            PhotonPlayer[] players = PhotonNetwork.inRoom ? PhotonNetwork.playerList : null;
            List<string> rows = new List<string>();
            if (players != null)
            {
                foreach (PhotonPlayer p in players)
                {
                    if (p == null) continue;
                    // Placeholder nicknames are transient defaults; never push the
                    // same pending label to every peer.
                    rows.Add("{" +
                        $"\"actorId\":{p.ID}," +
                        $"\"userId\":{EscapeJson(p.UserId ?? "")}," +
                        $"\"nickname\":{EscapeJson(GuestNickname.IsUnassigned(p.NickName) ? "Player" : (p.NickName ?? "Player"))}," +
                        $"\"master\":{(p.IsMasterClient ? "true" : "false")}," +
                        $"\"local\":{(p.IsLocal ? "true" : "false")}," +
                        $"\"locked\":{(!PhotonNetwork.isMasterClient || p.IsLocal ? "true" : "false")}" +
                        "}");
                }
            }
            return "{" +
                $"\"inRoom\":{(PhotonNetwork.inRoom ? "true" : "false")}," +
                $"\"canManage\":{(PhotonNetwork.inRoom && PhotonNetwork.isMasterClient ? "true" : "false")}," +
                $"\"roomId\":{EscapeJson(PhotonNetwork.inRoom && PhotonNetwork.room != null ? PhotonNetwork.room.Name : "")}," +
                $"\"members\":[" + string.Join(",", rows) + "]" +
                "}";
        }

        private void OnRoomInviteReceived(SocialRoomInvite invite)
        {
            // Invites without a room id are dropped before queuing.
            if (invite == null || string.IsNullOrEmpty(invite.RoomId)) return;
            // When Enqueue refuses, the invite is dropped with no toast. When it hands back a
            // dropped invite, the toast says the oldest one was replaced.
            if (!_inviteQueue.Enqueue(invite, out SocialRoomInvite dropped)) return;
            if (dropped != null)
                _socialToast = invite.FromNickname + " invited you (replaced oldest pending invite)";
            else if (_inviteQueue.Count > 1)
                _socialToast = $"{invite.FromNickname} invited you — {_inviteQueue.Count} invites pending";
            else
                _socialToast = invite.FromNickname + " invited you to a room";
            PublishNow();
        }

        private void SaveLastMapIndex(int mapIndex)
        {
            if (GameData.s?.settings?.maps == null) return;
            // Clamped into the maps range, so an out-of-range index saves the nearest end.
            int clamped = Mathf.Clamp(mapIndex, 0, GameData.s.settings.maps.Length - 1);
            PlayerPrefs.SetInt("LastLobbyMapIndex", clamped);
        }

        private void SaveLastMapByName(string mapName)
        {
            if (GameData.s?.settings?.maps == null || string.IsNullOrEmpty(mapName)) return;
            var maps = GameData.s.settings.maps;
            // The first map with exactly this name wins; an unknown name saves nothing.
            for (int i = 0; i < maps.Length; i++)
            {
                if (maps[i] != null && maps[i].name == mapName)
                {
                    SaveLastMapIndex(i);
                    return;
                }
            }
        }

        private string ResolveMapName(int mapIndex)
        {
            if (GameData.s?.settings?.maps == null) return "";
            var maps = GameData.s.settings.maps;
            // Negative, too large or null entries all give "".
            if (mapIndex < 0 || mapIndex >= maps.Length || maps[mapIndex] == null) return "";
            return maps[mapIndex].name;
        }

        private void OnSetRoomMap(SimpleJson payload)
        {
            // The pattern fails on a null payload or a missing number. The float is truncated to
            // int.
            if (MainMenu.s == null || payload?.GetFloat("mapIndex") is not float mapIndex) return;
            UiSfxDirector.s?.OnTabChange();
            MainMenu.s.SetCreateRoomMap((int)mapIndex);
        }

        private void OnSetRoomMinLevel(SimpleJson payload)
        {
            if (MainMenu.s == null || payload?.GetFloat("value") is not float v) return;
            MainMenu.s.SetRoomMinLevel((int)v);
        }

        private void OnSetRoomMaxLevel(SimpleJson payload)
        {
            if (MainMenu.s == null || payload?.GetFloat("value") is not float v) return;
            MainMenu.s.SetRoomMaxLevel((int)v);
        }

        private void OnSetRoomPrivate(SimpleJson payload)
        {
            // A missing or non-boolean "enabled" leaves the choice as it is. create-room later
            // overwrites it from its own payload.
            if (GameData.s == null || payload?.GetBool("enabled") is not bool enabled) return;
            GameData.s.choices.chosePrivateRoom = enabled;
        }

        private void OnSetRoomName(SimpleJson payload)
        {
            if (MainMenu.s == null) return;
            // A missing value clears the name.
            MainMenu.s.SetCreateRoomName(payload?.GetString("value") ?? "");
        }

        private void OnSetFilter(SimpleJson payload)
        {
            if (MainMenu.s == null || payload == null) return;
            // Defaults to "Lobby", and unlike set-tab it leaves DM mode and the open thread as
            // they are.
            string value = payload.GetString("tab") ?? "Lobby";
            UiSfxDirector.s?.OnTabChange();
            MainMenu.s.setTab(value);
            PublishNow();
        }

        private void OnSetTab(SimpleJson payload)
        {
            if (MainMenu.s == null || payload == null) return;
            string value = payload.GetString("tab") ?? "Chat";
            // Leaving Chat turns DM mode off and closes any open thread.
            if (!string.Equals(value, "Chat", StringComparison.Ordinal))
            {
                _dmActive = false;
                // Leave a Lobby-Chat thread when the visitor switches tabs.
                _chatThreads.Close();
            }
            // Entering the Chat tab keeps the active DM context only when keepDm is set.
            else if (string.Equals(value, "Chat", StringComparison.Ordinal)
                     && string.IsNullOrEmpty(payload.GetString("keepDm")))
            {
                // Entering Chat keeps DM mode only when keepDm is any non-empty string; even
                // "false" keeps it.
                _dmActive = false;
            }
            UiSfxDirector.s?.OnTabChange();
            MainMenu.s.setTab(value);
            PublishNow();
        }

        private void OnLogin(SimpleJson payload)
        {
            if (phpLogin.s == null || payload == null) return;
            string v = payload.GetString("username") ?? "";
            string p = payload.GetString("password") ?? "";
            string n = payload.GetString("nickname") ?? "";
            // Do not wipe a returning account's profile nickname when none is sent.
            if (v.Length > 0) phpLogin.formLogin = v;
            if (p.Length > 0) phpLogin.formPassword = p;
            if (n.Length > 0) phpLogin.formNickname = n;
            UiSfxDirector.s?.OnLogin();
            // The credentials are written into phpLogin's static form fields first, then
            // startLogin is called.
            phpLogin.s.startLogin();
        }

        private void OnOAuthGoogle()
        {
            // The toast is published before the URL check, so it shows even if the allowlist
            // refuses the URL.
            OpenBrariviaUrl(BrariviaOAuthGoogleUrl, "Opening Google sign-in…");
        }

        private void OnOAuthDiscord()
        {
            OpenBrariviaUrl(BrariviaOAuthDiscordUrl, "Opening Discord sign-in…");
        }

        /// <summary>
        /// Crazy Games sign-in prompt; any message it returns is shown on the login form.
        /// </summary>
        private void OnCrazyLogin()
        {
            // The prompt's callback always republishes, and only writes a non-empty message into
            // the login form.
            CrazyAuthBridge.RequestShowAuthPrompt(message =>
            {
                if (phpLogin.s != null && !string.IsNullOrEmpty(message))
                    phpLogin.s.formText = message;
                PublishNow();
            });
        }

        private void OnOpenProfile(SimpleJson payload)
        {
            // The toast uses the payload nickname, or the current form nickname when none is sent.
            string nick = payload?.GetString("nickname") ?? phpLogin.formNickname ?? "";
            _socialToast = string.IsNullOrEmpty(nick)
                ? "Opening profile…"
                : "Profile: " + nick;
            PublishNow();
            OpenBrariviaUrl(BrariviaProfileUrl, null);
        }

        private void OpenBrariviaUrl(string url, string toast)
        {
            // A null toast skips the toast and its publish.
            if (toast != null)
            {
                _socialToast = toast;
                PublishNow();
            }
            if (url.Length == 0)
                return;
            // Route external navigation through the allowlist gate instead of
            // calling Application.OpenURL directly.
            if (!OpenUrlAllowlist.IsAllowed(url))
            {
                Debug.LogWarning("[LobbyUIBridge] refused external URL (scheme/host gate): " + url);
                return;
            }
            Application.OpenURL(url);
        }

        /// <summary>
        /// Empty values are ignored; PlayerNicknameService.Apply takes any other string.
        /// </summary>
        private void OnEditNickname(SimpleJson payload)
        {
            string value = payload?.GetString("value") ?? "";
            if (value.Length == 0) return;
            PlayerNicknameService.Apply(value);
            PublishNow();
        }

        private void OnChooseFlag(SimpleJson payload)
        {
            string code = payload?.GetString("code") ?? "";
            // Only two-character codes pass; nothing else is checked. The code is saved locally
            // and then through phpLogin's coroutine, started by name.
            if (code.Length != 2) return;
            PlayerPrefs.SetString("CountryCode", code);
            if (phpLogin.s != null) phpLogin.s.StartCoroutine("savePlayerCountryCode");
        }

        private void OnRegister(SimpleJson payload)
        {
            if (phpLogin.s == null || payload == null) return;
            string u = payload.GetString("username") ?? "";
            string p = payload.GetString("password") ?? "";
            string n = payload.GetString("nickname") ?? "";
            // Same field rules as OnLogin, but the mode is switched to newAccount before
            // startLogin is called.
            if (u.Length > 0) phpLogin.formLogin = u;
            if (p.Length > 0) phpLogin.formPassword = p;
            if (n.Length > 0) phpLogin.formNickname = n;
            OnSetLoginMode("newAccount");
            UiSfxDirector.s?.OnLogin();
            phpLogin.s.startLogin();
        }

        private void OnPlayAsGuest()
        {
            UiSfxDirector.s?.OnLogin();
            // The sound plays even when phpLogin.s is missing.
            if (phpLogin.s != null) phpLogin.s.playAsGuest();
        }

        private void OnLogout()
        {
            // Logging out fires OnLoggedOut, which ClearAccountScopedSocialState listens to.
            phpLogin.logout();
        }

        private void OnSetLoginMode(string mode)
        {
            // Only "newAccount" and "connecting" are kept as they are; any other mode becomes
            // "login".
            string resolved = mode == "newAccount" || mode == "connecting"
                ? mode
                : PhaseLogin;
            // guiMode is set even when LoginPanel is missing; only the panel mode change is
            // skipped.
            if (phpLogin.s != null) phpLogin.s.guiMode = resolved;
            UiSfxDirector.s?.OnTabChange();
            if (LoginPanel.s == null) return;
            switch (resolved)
            {
                case "newAccount": LoginPanel.s.SetMode(LoginPanel.LoginPanelMode.NewAccount); break;
                case "connecting": LoginPanel.s.SetMode(LoginPanel.LoginPanelMode.Connecting); break;
                default: LoginPanel.s.SetMode(LoginPanel.LoginPanelMode.Login); break;
            }
        }

        private void OnOpenDownloadUrl(SimpleJson payload)
        {
            // Prefer the URL carried on the command payload; fall back to the static gate URL.
            string url = payload?.GetString("url") ?? _versionGateUrl ?? "";
            if (url.Length == 0) return;
            // The version-gate URL comes from the game itself; any other URL goes
            // through the same allowlist gate as the other external links.
            if (!string.Equals(url, _versionGateUrl, StringComparison.Ordinal)
                && !OpenUrlAllowlist.IsAllowed(url))
            {
                Debug.LogWarning("[LobbyUIBridge] open-download-url refused URL (scheme/host gate): " + url);
                return;
            }
            Application.OpenURL(url);
        }

        private void OnOpenUrl(SimpleJson payload)
        {
            string url = payload?.GetString("url") ?? "";
            // Empty URLs are ignored before the allowlist check.
            if (url.Length == 0) return;
            // Generic external link: same allowlist gate as the OAuth / profile URLs.
            if (!OpenUrlAllowlist.IsAllowed(url))
            {
                Debug.LogWarning("[LobbyUIBridge] open-url refused URL (scheme/host gate): " + url);
                return;
            }
            Application.OpenURL(url);
        }

        private void OnUploadProfileMedia(SimpleJson payload, ProfileMediaKind kind)
        {
            string contentType = payload?.GetString("contentType") ?? "image/jpeg";
            string localBase64 = payload?.GetString("base64");
            // A local data: URL preview is shown at once, before any checks. It stays even when
            // the upload below is rejected or skipped.
            if (!string.IsNullOrWhiteSpace(localBase64))
            {
                string local = "data:" + contentType + ";base64," + localBase64;
                if (kind == ProfileMediaKind.Avatar) _avatarUrl = local;
                else _bannerUrl = local;
                _socialToast = "Photo updated.";
                PublishNow();
            }
            // While an upload is running, a new one only updates the preview.
            if (_profileMediaUploadInFlight) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string rejection;
            ProfileMediaUploadEnvelope envelope;
            // TryCreate validates and signs the upload from the login, score key and its expiry.
            // Guests and unregistered accounts are flagged, and any rejection text becomes the
            // toast.
            if (!ProfileMediaUpload.TryCreate(
                kind,
                phpLogin.formLogin,
                phpLogin.scoreKey,
                phpLogin.scoreKeyExp,
                phpLogin.isGuest || !phpLogin.IsRegisteredAccount,
                payload?.GetString("filename"),
                payload?.GetString("contentType"),
                payload?.GetString("base64"),
                now,
                out envelope,
                out rejection))
            {
                _socialToast = rejection;
                PublishNow();
                return;
            }
            string endpoint = ResolveProfileMediaEndpoint();
            _profileMediaUploadInFlight = true;
            // The generation is incremented per upload, so a logout during the post (which
            // increments it again) makes this callback bail without touching state.
            int requestId = ++_profileMediaUploadRequestId;
            StartCoroutine(ProfileMediaUpload.Post(endpoint, envelope,
                result =>
                {
                    if (requestId != _profileMediaUploadRequestId) return;
                    _profileMediaUploadInFlight = false;
                    if (result == null || !result.Ok)
                    {
                        // On failure the preview stays in place; only the toast reports the error.
                        _socialToast = result?.Error ?? "Profile media upload failed.";
                    }
                    else if (kind == ProfileMediaKind.Avatar)
                    {
                        _avatarUrl = result.Url;
                        _socialToast = "Avatar updated.";
                    }
                    else
                    {
                        _bannerUrl = result.Url;
                        // The banner's review flag comes from the server result.
                        _bannerUnderReview = result.UnderReview;
                        _socialToast = "Banner updated. YOUR PHOTO IS UNDER REVIEW.";
                    }
                    PublishNow();
                }));
        }

        private string ResolveProfileMediaEndpoint()
        {
            // Falls back to phpLogin.phpPath followed by "profileMedia.php".
            if (!string.IsNullOrWhiteSpace(profileMediaEndpoint)) return profileMediaEndpoint;
            return phpLogin.phpPath + "profileMedia.php";
        }

        private void OnOfferRewardConfirm()
        {
            // Without a RewardAd instance the confirm does nothing.
            if (RewardAd.s == null) return;
            RewardAd.s.startRewardAd();
        }

        private void OnOfferRewardCancel()
        {
            // Nothing to undo: the reward ad only starts on confirm.
        }

        private void OnOpenOfferReward()
        {
            // Opening the offer needs a qualified daily login, then goes through the same confirm
            // path.
            if (!DailyEarnXP.loginIsQualified) return;
            OnOfferRewardConfirm();
        }

        private void OnSendChatMessage(SimpleJson payload)
        {
            // Portal policy: chat is off.
            if (PortalPolicy.ChatDisabled) return;
            string text = payload?.GetString("text") ?? "";
            SuperChat chat = SuperChat.s;
            // Empty text is ignored; whitespace-only text is sent.
            if (chat == null || text.Length == 0) return;

            UiSfxDirector.s?.OnChatSend();
            chat.SendChatText(text);
        }

        private void OnOpenChatThread(SimpleJson payload)
        {
            // rootId is accepted as a string or a number; missing or non-positive ids are ignored.
            if (!TryReadLong(payload, "rootId", out long rootId) || rootId <= 0) return;
            // Threads live on the public chat: leave DM mode, show the Chat tab,
            // and fetch.
            _dmActive = false;
            // Switches to the Chat tab without OnSetTab, so no tab sound plays and the thread is
            // not closed.
            MainMenu.s?.setTab("Chat");
            // Stays "null" when the root message is no longer in the local chat list.
            string rootJson = "null";
            SuperChat chat = SuperChat.s;
            if (chat != null && chat.msgBtns != null)
            {
                foreach (MsgBtn msg in chat.msgBtns)
                {
                    if (msg == null || msg.id != rootId) continue;
                    string displayMessage = ChatCore.ResolveDisplayMessage(
                        msg.msgText ?? "", msg.msgEn ?? "",
                        msg.translated && !string.IsNullOrEmpty(msg.msgEn));
                    rootJson = "{" +
                        $"\"id\":{msg.id}," +
                        $"\"login\":{EscapeJson(msg.login ?? "")}," +
                        $"\"nickname\":{EscapeJson(msg.nickname ?? "")}," +
                        $"\"message\":{EscapeJson(displayMessage)}," +
                        $"\"createdAt\":\"\"," +
                        $"\"replyCount\":{_chatThreads.ReplyCount(msg.id)}" +
                        "}";
                    break;
                }
            }
            // The coroutine republishes when the thread arrives; the direct publish shows the pane
            // change right away.
            StartCoroutine(_chatThreads.Open(rootId, rootJson, PublishNow));
            PublishNow();
        }

        private void OnReplyChatThread(SimpleJson payload)
        {
            string text = payload?.GetString("text") ?? "";
            // Whitespace-only replies are ignored, but the untrimmed text is what gets sent.
            if (text.Trim().Length == 0) return;
            StartCoroutine(_chatThreads.Reply(text, PublishNow));
        }

        private void OnCloseChatThread()
        {
            _chatThreads.Close();
            PublishNow();
        }

        private static bool TryReadLong(SimpleJson payload, string key, out long value)
        {
            value = 0;
            if (payload == null) return false;
            // A numeric string is tried first, then a JSON number. For example, "123" gives 123
            // and 12.9 gives 12.
            string s = payload.GetString(key);
            if (!string.IsNullOrEmpty(s) && long.TryParse(s, out value)) return true;
            float? f = payload.GetFloat(key);
            if (!f.HasValue) return false;
            value = (long)f.Value;
            return true;
        }

        private void OnModAction(SimpleJson payload, string command)
        {
            SuperChat chat = SuperChat.s;
            if (chat == null) return;

            string targetId = payload?.GetString("id") ?? "";
            string login = payload?.GetString("login") ?? "";
            // Delete acts by message id when one is present. Kick and ban prefer the login and
            // fall back to the id.
            if (command == "delete" && targetId.Length > 0)
            {
                chat.ModActionById(targetId, command);
                return;
            }
            if (login.Length > 0)
                chat.ModActionByLogin(login, command);
            else if (targetId.Length > 0)
                chat.ModActionById(targetId, command);
        }

        private void HideLegacyCanvas()
        {
            // CanvasGroup hides the legacy canvas immediately.
            var group = GetOrAddLegacyCanvasGroup();
            group.enabled = true;
            group.alpha = 0f;
            group.interactable = false;
            // With raycasts off, the hidden legacy UI stops catching clicks meant for the React
            // overlay.
            group.blocksRaycasts = false;
            // Keep the lobby backdrop visible — it sits in the same canvas, so the
            // alpha-0 group above would black out the whole screen.
            ExemptFromLegacyHide(legacyBackdropName);
        }

        private void RestoreLegacyCanvas()
        {
            // Does not touch the backdrop's own group; at alpha 1 the exemption makes no visible
            // difference.
            var group = GetOrAddLegacyCanvasGroup();
            group.enabled = true;
            group.alpha = 1f;
            group.interactable = true;
            group.blocksRaycasts = true;
        }

        private CanvasGroup GetOrAddLegacyCanvasGroup()
        {
            // Reuses an existing CanvasGroup on the canvas, or adds one.
            var group = legacyCanvas.GetComponent<CanvasGroup>();
            if (group == null)
                group = legacyCanvas.gameObject.AddComponent<CanvasGroup>();
            return group;
        }

        /// <summary>
        /// Pin a child of the legacy canvas to alpha 1 via its own CanvasGroup
        /// (ignoreParentGroups) so it escapes the canvas-wide alpha-0 hide.
        /// A missing child is a warning, not an error.
        /// </summary>
        private void ExemptFromLegacyHide(string childName)
        {
            if (string.IsNullOrEmpty(childName) || legacyCanvas == null) return;
            Transform child = null;
            // Searches inactive children too, and the canvas's own Transform is included.
            foreach (var t in legacyCanvas.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == childName)
                {
                    child = t;
                    break;
                }
            }
            if (child == null)
            {
                Debug.LogWarning("[LobbyUIBridge] legacyBackdropName '" + childName
                    + "' not found under " + legacyCanvas.name
                    + " — the lobby backdrop will be hidden with the legacy chrome.");
                return;
            }
            var group = child.GetComponent<CanvasGroup>();
            if (group == null)
                group = child.gameObject.AddComponent<CanvasGroup>();
            group.enabled = true;
            // ignoreParentGroups cuts the alpha-0 parent group off from this child; the backdrop
            // stays non-interactive.
            group.ignoreParentGroups = true;
            group.alpha = 1f;
            group.interactable = false;
            group.blocksRaycasts = false;
        }

        private bool ShouldHideLegacyCanvas()
        {
            // Both the inspector flag and ReactUiSystem.PreferReactLobby() must agree before
            // hiding.
            if (!hideLegacyCanvas) return false;
            return ReactUiSystem.PreferReactLobby();
        }

        /// <summary>
        /// Waits (up to 12 s) for the created room to exist, then invites every
        /// party member to it.
        /// </summary>
        private IEnumerator InvitePartyAfterRoomCreated()
        {
            // realtimeSinceStartup ignores timeScale, so the 12 s wait holds even while the game
            // is paused.
            float deadline = Time.realtimeSinceStartup + 12f;
            while (!PhotonNetwork.inRoom && Time.realtimeSinceStartup < deadline)
                yield return null;
            // Gives up quietly on timeout, with no toast.
            if (!PhotonNetwork.inRoom || PhotonNetwork.room == null) yield break;

            string roomId = PhotonNetwork.room.Name;
            string map = PhotonNetwork.room.CustomProperties["levelName"] as string ?? "";
            string teamName = string.IsNullOrEmpty(_teamName) ? ResolveDisplayNickname() : _teamName;
            // Iterates a snapshot, so party changes during the loop do not affect it. Results only
            // trigger the invite sound.
            foreach (PartySlot slot in _partySlots.ToArray())
            {
                if (slot == null || string.IsNullOrEmpty(slot.UserId)) continue;
                SocialProvider.Current.InviteFriendToRoom(slot.UserId, roomId, map, result =>
                {
                    if (result != null && result.Ok)
                        UiSfxDirector.s?.OnInvite();
                }, teamName);
            }
        }

        private void OnAddTeamFriend(SimpleJson payload)
        {
            string userId = payload?.GetString("userId") ?? "";
            // "nickname" is preferred over "username", and "Friend" is used when neither is sent.
            string nickname = payload?.GetString("nickname") ?? payload?.GetString("username") ?? "Friend";
            // Self, a full party of 4 and duplicates are refused with a toast; an empty user id is
            // ignored silently.
            if (string.IsNullOrEmpty(userId)) return;
            // Defensive client-side guard against adding yourself.
            string selfId = SocialProvider.Current.Session?.UserId ?? "";
            if (!string.IsNullOrEmpty(selfId) && string.Equals(userId, selfId, StringComparison.Ordinal))
            {
                _socialToast = "You cannot add yourself.";
                PublishNow();
                return;
            }
            if (_partySlots.Count >= 4)
            {
                _socialToast = "Team is full.";
                PublishNow();
                return;
            }
            foreach (PartySlot slot in _partySlots)
            {
                if (slot != null && string.Equals(slot.UserId, userId, StringComparison.Ordinal))
                {
                    _socialToast = "Already on the team.";
                    PublishNow();
                    return;
                }
            }
            _partySlots.Add(new PartySlot { UserId = userId, Nickname = nickname });
            PublishNow();
        }

        private void OnRenameTeam(SimpleJson payload)
        {
            string raw = payload?.GetString("name") ?? payload?.GetString("value") ?? "";
            // Trimmed and cut to 24 characters. For example, a 30-character name keeps its first
            // 24; an empty or blank name is ignored.
            string trimmed = raw.Trim();
            if (trimmed.Length == 0) return;
            if (trimmed.Length > 24) trimmed = trimmed.Substring(0, 24);
            _teamName = trimmed;
            // Persisted to PlayerPrefs, so it survives logout and restart.
            PlayerPrefs.SetString("LobbyTeamName", trimmed);
            PublishNow();
        }

        private void RemovePartyMember(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            // Removes every slot with that user id, using ordinal comparison.
            _partySlots.RemoveAll(slot => slot != null
                && string.Equals(slot.UserId, userId, StringComparison.Ordinal));
        }

        private string PartyMembersJson(List<LobbyFriendRows.Row> friends)
        {
            List<string> rows = new List<string>();
            foreach (PartySlot slot in _partySlots)
            {
                if (slot == null || string.IsNullOrEmpty(slot.UserId)) continue;
                string presence = "offline";
                string nick = slot.Nickname;
                bool found = false;
                LobbyFriendRows.Row row = default;
                if (friends != null)
                {
                    foreach (LobbyFriendRows.Row f in friends)
                    {
                        // Friend rows are matched by exact user id.
                        if (f.UserId != slot.UserId) continue;
                        row = f;
                        found = true;
                        break;
                    }
                }
                // A friend with an advertised room, or an in-game status, counts as in a room.
                if (SocialProvider.Current.TryGetFriendRoom(slot.UserId, out SocialRoomPresence roomPresence)
                    || (found && (row.Status == "in-game" || row.Status == "live")))
                {
                    presence = "room";
                }
                else if (found && !row.Offline)
                {
                    presence = "lobby";
                }
                // Placeholder nicknames fall back to the friend row's name, then to "Friend".
                if (GuestNickname.IsUnassigned(nick) && found && !GuestNickname.IsUnassigned(row.Nickname))
                    nick = row.Nickname;
                if (GuestNickname.IsUnassigned(nick)) nick = "Friend";
                rows.Add("{" +
                    $"\"userId\":{EscapeJson(slot.UserId)}," +
                    $"\"nickname\":{EscapeJson(nick)}," +
                    $"\"presence\":{EscapeJson(presence)}" +
                    "}");
            }
            return "[" + string.Join(",", rows) + "]";
        }

        private void OnCreateAccount()
        {
            // Logs out first, so its OnLoggedOut cleanup runs before the form switches to account
            // creation.
            if (phpLogin.logged)
                phpLogin.logout();
            OnSetLoginMode("newAccount");
        }

        private void OnSaveAdminUiSettings(SimpleJson payload)
        {
            // Requires a registered account and a moderator flag in SuperChat.
            if (!phpLogin.IsRegisteredAccount || SuperChat.s == null || !SuperChat.s.isMod)
            {
                _socialToast = "Admin save requires a moderator session.";
                PublishNow();
                return;
            }
            string json = payload?.GetString("json") ?? payload?.GetString("settings") ?? "";
            if (string.IsNullOrWhiteSpace(json))
            {
                _socialToast = "Nothing to save.";
                PublishNow();
                return;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // An expired or missing score key stops the save before any request is made.
            if (phpLogin.scoreKeyExp <= now || string.IsNullOrEmpty(phpLogin.scoreKey))
            {
                _socialToast = "Your login session has expired. Please re-login.";
                PublishNow();
                return;
            }
            StartCoroutine(PostAdminUiSettings(json, now));
        }

        private IEnumerator PostAdminUiSettings(string json, long now)
        {
            string endpoint = phpLogin.phpPath + "saveLobbyUiConfig.php";
            // phpPath plus the script name must form an absolute URI; otherwise only a toast is
            // shown.
            if (!System.Uri.IsWellFormedUriString(endpoint, UriKind.Absolute))
            {
                _socialToast = "Admin persist endpoint is not configured.";
                PublishNow();
                yield break;
            }
            // A "N" Guid string is 32 hex digits, so the Substring keeps the whole value.
            string nonce = Guid.NewGuid().ToString("N").Substring(0, 32);
            string jsonHash;
            using (SHA256 sha256 = SHA256.Create())
            {
                // Lowercase hex of the SHA-256 of the UTF-8 settings JSON; the signed canonical
                // string carries this hash instead of the full JSON.
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(json));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                jsonHash = sb.ToString();
            }
            // The canonical string joins, with "|", the same login, JSON hash, nonce and ts that
            // are posted below, with ts in invariant culture.
            string canonical =
                "lobby-ui-config|" + phpLogin.formLogin + "|" + jsonHash + "|" +
                nonce + "|" + now.ToString(CultureInfo.InvariantCulture);
            // Signed with the account's score key using the HMAC helper from ProfileMediaUpload.
            string sig = ProfileMediaUpload.HmacSha256Hex(phpLogin.scoreKey, canonical);
            WWWForm form = new WWWForm();
            form.AddField("login", phpLogin.formLogin);
            form.AddField("json", json);
            form.AddField("ts", now.ToString(CultureInfo.InvariantCulture));
            form.AddField("nonce", nonce);
            form.AddField("sig", sig);
            using (UnityWebRequest request = UnityWebRequest.Post(endpoint, form))
            {
                yield return request.SendWebRequest();
                // The toast reports success or the request's error text; on a server error it may
                // fall back to the generic message.
                _socialToast = request.result == UnityWebRequest.Result.Success
                    ? "Lobby chrome saved for everyone."
                    : (request.error ?? "Admin save failed.");
                PublishNow();
            }
        }
    }
}
