/*
 * Connects the game's social features to a Nakama server: sign-in, chat, direct messages, room
 * invites, friends, presence, leaderboards and server RPCs. BeginAuth starts AuthAsync, which
 * authenticates, opens a socket, joins a game channel and a lobby channel, and then loads friends.
 * Each public call copies the current session and socket and the auth generation, then starts a
 * fire-and-forget task. After every await the task checks through IsCurrent that those values
 * still match the fields, and drops its result if not. EndAuth bumps the generation and clears all
 * shared state, so tasks still running from an earlier sign-in stop touching fields or invoking
 * callbacks.
 */
using System;
using System.Collections.Generic;
using Zalritor.SOA;
using UnityEngine;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nakama;

namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// Errors are not thrown to callers: each task catches and logs, and when the task is no longer
    /// current it neither logs nor calls back.
    /// </summary>
    public sealed class NakamaSocialProvider : ISocialProvider
    {
        /// <summary>
        /// Never null; the constructor falls back to a default config.
        /// </summary>
        private readonly NakamaConfig _cfg;
        private readonly IClient      _client;
        /// <summary>
        /// Session and socket are set together in AuthAsync and cleared together in EndAuth; most
        /// public calls need both.
        /// </summary>
        private ISession              _session;
        private ISocket               _socket;
        /// <summary>
        /// Target of SendChat. AuthAsync sets it and JoinChat can replace it. Together with the
        /// lobby channel it tells incoming room chat apart from direct-message traffic.
        /// </summary>
        private IChannel              _gameChannel;
        private IChannel              _lobbyChannel;
        /// <summary>
        /// Kept so EndAuth can unsubscribe exactly the delegates that AuthAsync attached to the
        /// socket.
        /// </summary>
        private Action<IApiChannelMessage> _channelMessageHandler;
        private Action<IStatusPresenceEvent> _statusPresenceHandler;
        /// <summary>
        /// Set by BeginAuth and reset only by EndAuth, so a second BeginAuth is ignored until the
        /// session is ended, either explicitly or by an auth failure.
        /// </summary>
        private bool                  _started;
        /// <summary>
        /// Stops RefreshFriends from starting a second listing while one runs; RefreshFriendsAsync
        /// clears it in finally, or EndAuth does.
        /// </summary>
        private bool                  _refreshInFlight;
        /// <summary>
        /// Incremented on each BeginAuth and each EndAuth; async work captures the value at start
        /// and compares it later to find stale results.
        /// </summary>
        private int                   _authGeneration;

        /// <summary>
        /// Also false when the session has expired, so every guard built on this property refuses
        /// calls after expiry even though the fields remain set.
        /// </summary>
        public bool IsAuthenticated => _session != null && !_session.HasExpired(System.DateTime.UtcNow);
        /// <summary>
        /// Builds a new SocialSession on each read; IsGuest is always false here.
        /// </summary>
        public SocialSession Session => _session == null ? null : new SocialSession { UserId = _session.UserId, DisplayName = _session.Username, IsGuest = false };
        public string ProviderId => "nakama";
        public bool SupportsFriends => true;
        public SocialFriendsSnapshot FriendsSnapshot => _friendsSnapshot;
        public event Action<ChatMessage> OnChatMessage;
        public event Action<ChatMessage> DirectMessageReceived;
        public event Action<SocialRoomInvite> RoomInviteReceived;

        /// <summary>
        /// Initial snapshot before any listing; Loaded is left at its default and Friends is not
        /// set, so IsAcceptedFriend returns false until the first refresh.
        /// </summary>
        private SocialFriendsSnapshot _friendsSnapshot = new SocialFriendsSnapshot
        {
            ProviderId = "nakama",
            EmptyMessage = "No friends yet — add friends in Brarivia."
        };
        /// <summary>
        /// User ids seen joining presence; RefreshFriendsAsync uses it to mark a friend online even
        /// when the listed user record says offline.
        /// </summary>
        private readonly HashSet<string> _onlineUserIds = new HashSet<string>();
        /// <summary>
        /// Latest room presence per user, parsed from presence status strings; read by
        /// TryGetFriendRoom.
        /// </summary>
        private readonly Dictionary<string, SocialRoomPresence> _friendRooms = new Dictionary<string, SocialRoomPresence>();

        public NakamaSocialProvider(NakamaConfig cfg)
        {
            // The final true argument and the 10-second Timeout apply to every HTTP call made
            // through this client.
            _cfg = cfg ?? new NakamaConfig();
            _client = new Client(
                _cfg.Scheme,
                _cfg.Endpoint,
                _cfg.Port,
                _cfg.ServerKey,
                UnityWebRequestAdapter.Instance,
                true) { Timeout = 10 };
        }

        public void BeginAuth(string exchangeCredential, string displayName)
        {
            // A blank credential is ignored without touching state, so a caller can retry later
            // with a real credential.
            if (_started || string.IsNullOrWhiteSpace(exchangeCredential))
            {
                return;
            }

            _started = true;
            // The new generation is passed to AuthAsync so that an EndAuth made while it awaits
            // makes it quit.
            var generation = ++_authGeneration;
            _ = AuthAsync(exchangeCredential, displayName, generation);
        }

        /// <summary>
        /// Callable at any time, even with no auth in progress; the generation bump alone makes all
        /// pending tasks stale.
        /// </summary>
        public void EndAuth()
        {
            _authGeneration++;
            _started = false;
            _refreshInFlight = false;
            var socket = _socket;
            if (socket != null)
            {
                // Handlers are removed before the socket is closed so no callback from it reaches
                // this instance afterwards; the close itself is not awaited and its errors are
                // only logged.
                if (_channelMessageHandler != null) socket.ReceivedChannelMessage -= _channelMessageHandler;
                if (_statusPresenceHandler != null) socket.ReceivedStatusPresence -= _statusPresenceHandler;
                _ = CloseSocketAsync(socket);
            }
            _socket = null;
            _session = null;
            _gameChannel = null;
            _lobbyChannel = null;
            _channelMessageHandler = null;
            _statusPresenceHandler = null;
            _onlineUserIds.Clear();
            _friendRooms.Clear();
            // Loaded is true with no friends, so UIs show the sign-in message instead of a loading
            // state.
            _friendsSnapshot = new SocialFriendsSnapshot
            {
                ProviderId = "nakama",
                Loaded = true,
                EmptyMessage = "Sign in to see friends."
            };
        }

        public void FetchProfile(Action<SocialProfile> onResult)
        {
            // When signed out the callback gets an empty profile at once; when a request goes
            // stale the callback is never invoked.
            if (!IsAuthenticated) { onResult?.Invoke(new SocialProfile()); return; }
            var session = _session;
            _ = FetchProfileAsync(session, _authGeneration, onResult);
        }

        public void UpdateProfileField(string field, object value)
        {
            if (!IsAuthenticated || string.IsNullOrWhiteSpace(field)) return;
            // Sends a one-key JSON object, e.g. field "level" and value 5 give {"level":5}, to the
            // update_profile RPC; the outcome is only logged on failure.
            var payload = JsonConvert.SerializeObject(new Dictionary<string, object> { [field] = value });
            var session = _session;
            _ = RpcFireAndForgetAsync(session, _authGeneration, "update_profile", payload, "update_profile");
        }

        public void JoinChat(string gameChannel)
        {
            // Only changes which room channel is the game channel; the lobby channel joined at
            // sign-in is kept.
            if (!IsAuthenticated || _socket == null || string.IsNullOrWhiteSpace(gameChannel)) return;
            var session = _session;
            var socket = _socket;
            _ = JoinGameChatAsync(session, socket, _authGeneration, gameChannel);
        }

        public void SendChat(string text)
        {
            // Needs a game channel, so chat sent before AuthAsync has joined one is dropped
            // silently.
            if (!IsAuthenticated || _socket == null || _gameChannel == null || string.IsNullOrWhiteSpace(text)) return;
            var session = _session;
            var socket = _socket;
            var channel = _gameChannel;
            _ = SendChatAsync(session, socket, channel, _authGeneration, text);
        }

        public void SubmitScore(string leaderboardId, long delta, Dictionary<string,string> metadata = null)
        {
            // delta is written as the record's score with subscore 0; how it combines with earlier
            // scores depends on the leaderboard's server setup.
            if (!IsAuthenticated || string.IsNullOrWhiteSpace(leaderboardId)) return;
            var session = _session;
            _ = SubmitScoreAsync(session, _authGeneration, leaderboardId, delta, metadata);
        }

        public void AllocateMatch(string roomType, Action<MatchAllocation> onResult)
        {
            // Null signals failure both here and when the RPC fails or its payload cannot be
            // parsed.
            if (!IsAuthenticated) { onResult?.Invoke(null); return; }
            var session = _session;
            _ = AllocateMatchAsync(session, _authGeneration, roomType, onResult);
        }

        public void RefreshFriends()
        {
            // Calls made during a running refresh are dropped, not queued, so a change made
            // meanwhile shows up only on a later refresh.
            if (!IsAuthenticated || _refreshInFlight) return;
            _refreshInFlight = true;
            var session = _session;
            var socket = _socket;
            _ = RefreshFriendsAsync(session, socket, _authGeneration);
        }

        public void SyncImportedFriends(
            IReadOnlyCollection<string> externalFriendIds,
            IReadOnlyCollection<string> suppressedExternalIds)
        {
            if (!IsAuthenticated)
            {
                return;
            }

            // Null collections become empty arrays, so the RPC always gets both keys, e.g.
            // {"externalFriendIds":[],"suppressedExternalIds":[]}.
            var friends = externalFriendIds ?? Array.Empty<string>();
            var suppressed = suppressedExternalIds ?? Array.Empty<string>();
            var payload = JsonConvert.SerializeObject(new
            {
                externalFriendIds = friends,
                suppressedExternalIds = suppressed
            });
            var session = _session;
            _ = SyncImportedFriendsAsync(session, _authGeneration, payload);
        }

        /// <summary>
        /// Only accepted friends can be invited; refusals are reported through the callback with
        /// the error code from CanUseDirectSocial.
        /// </summary>
        public void InviteFriendToRoom(string friendUserId, string roomId, string mapName, Action<SocialActionResult> onResult, string teamName = "")
        {
            if (!CanUseDirectSocial(friendUserId, out var error))
            {
                onResult?.Invoke(new SocialActionResult { Ok = false, Error = error });
                return;
            }
            var session = _session;
            var socket = _socket;
            _ = InviteFriendToRoomAsync(session, socket, _authGeneration, friendUserId, roomId, mapName, teamName, onResult);
        }

        public void SendDirectMessage(string friendUserId, string text, Action<SocialActionResult> onResult)
        {
            if (!CanUseDirectSocial(friendUserId, out var error) || string.IsNullOrWhiteSpace(text))
            {
                // If the recipient checks pass but the text is blank, error is still null, so
                // "message-empty" is reported.
                onResult?.Invoke(new SocialActionResult { Ok = false, Error = error ?? "message-empty" });
                return;
            }
            var session = _session;
            var socket = _socket;
            // The text is trimmed before it is wrapped, so leading and trailing spaces never reach
            // the friend.
            _ = SendDirectMessageAsync(session, socket, _authGeneration, friendUserId, text.Trim(), onResult);
        }

        public void AddFriend(string userId, string username, Action<SocialActionResult> onResult)
        {
            // Needs at least one of id or username; a blank field is sent as null, so Nakama gets
            // only the fields that were supplied.
            if (!IsAuthenticated || (string.IsNullOrWhiteSpace(userId) && string.IsNullOrWhiteSpace(username)))
            {
                onResult?.Invoke(new SocialActionResult { Ok = false, Error = IsAuthenticated ? "friend-id-required" : "not-authenticated" });
                return;
            }
            var session = _session;
            _ = AddFriendAsync(session, _authGeneration, userId, username, onResult);
        }

        public void RemoveFriend(string userId, string username, Action<SocialActionResult> onResult)
        {
            if (!IsAuthenticated || (string.IsNullOrWhiteSpace(userId) && string.IsNullOrWhiteSpace(username)))
            {
                onResult?.Invoke(new SocialActionResult { Ok = false, Error = IsAuthenticated ? "friend-id-required" : "not-authenticated" });
                return;
            }
            var session = _session;
            _ = RemoveFriendAsync(session, _authGeneration, userId, username, onResult);
        }

        /// <summary>
        /// A blank roomId clears the published room status instead of setting one.
        /// </summary>
        public void SetRoomPresence(string roomId, string mapName)
        {
            if (!IsAuthenticated || _socket == null) return;
            var session = _session;
            var socket = _socket;
            _ = UpdateRoomPresenceAsync(session, socket, _authGeneration, roomId, mapName);
        }

        public bool TryGetFriendRoom(string friendUserId, out SocialRoomPresence presence)
        {
            presence = null;
            // Reads only presence data already received; it makes no server request.
            return !string.IsNullOrEmpty(friendUserId) && _friendRooms.TryGetValue(friendUserId, out presence);
        }

        private async Task AuthAsync(string exchangeCredential, string displayName, int generation)
        {
            ISession session = null;
            ISocket socket = null;
            try
            {
                // The config turns the raw credential into custom-auth vars; null means no usable
                // exchange token, handled by the catch like any auth error.
                var authVars = _cfg.BuildIdentityExchangeVars(exchangeCredential);
                if (authVars == null)
                {
                    throw new InvalidOperationException("identity-exchange-token-required");
                }

                // create: true lets the server create the account on first sign-in; displayName is
                // passed as the username.
                var nextSession = await _client.AuthenticateCustomAsync(
                    "tankoff-exchange-v1",
                    displayName,
                    create: true,
                    vars: authVars);
                session = nextSession;
                // An EndAuth or new BeginAuth while authenticating makes this session unwanted; it
                // is dropped before any field is set.
                if (generation != _authGeneration)
                    return;
                // The true flag is Nakama's main-thread option, so socket events run on Unity's
                // main thread, where the handlers below change shared collections.
                var nextSocket = _client.NewSocket(true);
                socket = nextSocket;
                // Local handlers capture this attempt's generation, session and socket, so events
                // from a replaced socket are ignored even if they are still delivered.
                void OnChannelMessage(IApiChannelMessage message)
                {
                    if (IsCurrent(generation, session, socket)) OnSocketChannelMessage(message);
                }
                void OnPresence(IStatusPresenceEvent presence)
                {
                    if (IsCurrent(generation, session, socket)) OnStatusPresence(presence);
                }
                nextSocket.ReceivedChannelMessage += OnChannelMessage;
                nextSocket.ReceivedStatusPresence += OnPresence;

                // Fields are published before ConnectAsync so a concurrent EndAuth can find and
                // close this socket while it connects.
                _session = session;
                _socket = socket;
                _channelMessageHandler = OnChannelMessage;
                _statusPresenceHandler = OnPresence;

                await nextSocket.ConnectAsync(session, appearOnline: true, connectTimeout: 30, langTag: "en");
                // A sign-out during connect leaves this socket orphaned, so its handlers are
                // removed and it is closed here.
                if (!IsCurrent(generation, session, socket))
                {
                    nextSocket.ReceivedChannelMessage -= OnChannelMessage;
                    nextSocket.ReceivedStatusPresence -= OnPresence;
                    await nextSocket.CloseAsync();
                    return;
                }

                var game = await nextSocket.JoinChatAsync(
                    target: _cfg.GameChannel,
                    type: ChannelType.Room,
                    persistence: false,
                    hidden: false);
                if (!IsCurrent(generation, session, socket)) return;
                _gameChannel = game;

                // The lobby channel is joined after the game channel; if this join throws, the
                // catch ends the whole session even though the game channel was joined.
                var lobby = await nextSocket.JoinChatAsync("zalritor_lobby", ChannelType.Room, false, false);
                if (!IsCurrent(generation, session, socket)) return;
                _lobbyChannel = lobby;

                Debug.Log($"[NakamaSocial] Authed {session.UserId}; joined {_cfg.GameChannel} + zalritor_lobby");
                // Loading friends is the last step; it also follows accepted friends so their
                // presence events start to arrive.
                RefreshFriends();
            }
            catch (Exception e) // offline/local — swallow, gameplay continues unauthed
            {
                // A failure from a superseded attempt is ignored so it cannot end the newer
                // session.
                if (generation != _authGeneration)
                    return;
                // EndAuth resets _started, so BeginAuth may try again; the snapshot it sets is
                // then replaced by the offline message.
                EndAuth();
                Debug.LogWarning($"[NakamaSocial] auth/socket failed; gameplay continues: {e.Message}");
                _friendsSnapshot = new SocialFriendsSnapshot
                {
                    ProviderId = "nakama",
                    Loaded = true,
                    Error = "Nakama unavailable",
                    EmptyMessage = "Friends unavailable — Nakama offline."
                };
            }
        }

        /// <summary>
        /// Static and without a generation check, because it runs after the socket has already been
        /// removed from the fields.
        /// </summary>
        private static async Task CloseSocketAsync(ISocket socket)
        {
            try
            {
                await socket.CloseAsync();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[NakamaSocial] socket close: {e.Message}");
            }
        }

        /// <summary>
        /// The two-value form is for calls that use only the HTTP client; the three-value form also
        /// requires the socket to be unchanged.
        /// </summary>
        private bool IsCurrent(int generation, ISession session)
            => SocialOperationGuard.IsCurrent(generation, session, _authGeneration, _session);

        private bool IsCurrent(int generation, ISession session, ISocket socket)
            => SocialOperationGuard.IsCurrent(generation, session, socket, _authGeneration, _session, _socket);

        private async Task JoinGameChatAsync(ISession session, ISocket socket, int generation, string gameChannel)
        {
            try
            {
                // Room channels are not persisted and not hidden, so only live messages are
                // received.
                var channel = await socket.JoinChatAsync(
                    target: gameChannel,
                    type: ChannelType.Room,
                    persistence: false,
                    hidden: false);
                // A join that finishes after sign-out or a socket change is discarded and does not
                // replace the channel.
                if (IsCurrent(generation, session, socket))
                {
                    _gameChannel = channel;
                }
            }
            catch (Exception e)
            {
                if (IsCurrent(generation, session, socket))
                {
                    Debug.LogWarning($"[NakamaSocial] join chat {gameChannel}: {e.Message}");
                }
            }
        }

        private void OnSocketChannelMessage(IApiChannelMessage message)
        {
            try
            {
                if (message == null)
                    return;
                // True when the message came on neither the game nor the lobby channel; invite and
                // direct-message payloads are acted on only then, and only from an accepted
                // friend.
                var knownChannel = !string.Equals(message.ChannelId, _gameChannel?.Id, StringComparison.Ordinal)
                    && !string.Equals(message.ChannelId, _lobbyChannel?.Id, StringComparison.Ordinal);
                var knownFriend = IsAcceptedFriend(message.SenderId);

                // Invites are checked before direct messages; content matching neither parser is
                // passed on as chat from any sender on any channel.
                if (SocialRoomInvitePayload.TryParse(message.Content, out var invite))
                {
                    if (!knownChannel || !knownFriend)
                        return;
                    // Sender name and id come from the message envelope and replace any values
                    // carried in the payload.
                    invite.FromNickname = message.Username ?? "Friend";
                    invite.FromUserId   = message.SenderId;
                    RoomInviteReceived?.Invoke(invite);
                    return;
                }

                if (SocialDirectMessagePayload.TryParse(message.Content, out var text))
                {
                    if (!knownChannel || !knownFriend)
                        return;
                    DirectMessageReceived?.Invoke(new ChatMessage
                    {
                        SenderId = message.SenderId,
                        SenderName = message.Username,
                        Channel = message.ChannelId,
                        Text = text
                    });
                    return;
                }

                OnChatMessage?.Invoke(new ChatMessage
                {
                    SenderId   = message.SenderId,
                    SenderName = message.Username,
                    Channel    = message.ChannelId,
                    Text       = UnwrapChatText(message.Content)
                });
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[NakamaSocial] chat parse: {e.Message}");
            }
        }

        /// <summary>
        /// Reverses the wrapping done by SendChatAsync: {"message":"hi"} gives "hi", while "hi" or
        /// JSON without a string "message" key comes back unchanged.
        /// </summary>
        private static string UnwrapChatText(string content)
        {
            if (string.IsNullOrEmpty(content))
                return content;
            try
            {
                // A non-object or non-string JSON value throws a JsonException, caught so plain
                // text still gets through.
                var wrapper = JsonConvert.DeserializeObject<Dictionary<string, string>>(content);
                if (wrapper != null && wrapper.TryGetValue("message", out var text) && text != null)
                    return text;
            }
            catch (JsonException)
            {
            }
            return content;
        }

        /// <summary>
        /// Leaves are applied before joins, so a user listed in both ends up online with the room
        /// from the join's status.
        /// </summary>
        private void OnStatusPresence(IStatusPresenceEvent presenceEvent)
        {
            if (presenceEvent?.Leaves != null)
            {
                foreach (var leave in presenceEvent.Leaves)
                {
                    if (!string.IsNullOrEmpty(leave.UserId))
                    {
                        _onlineUserIds.Remove(leave.UserId);
                        _friendRooms.Remove(leave.UserId);
                    }
                }
            }

            if (presenceEvent?.Joins != null)
            {
                foreach (var join in presenceEvent.Joins)
                {
                    if (!string.IsNullOrEmpty(join.UserId))
                    {
                        _onlineUserIds.Add(join.UserId);
                        // A join whose status does not parse as room presence removes the old room
                        // entry, so the user shows online but not in a room.
                        if (SocialRoomPresencePayload.TryParse(join.Status, out var presence))
                            _friendRooms[join.UserId] = presence;
                        else
                            _friendRooms.Remove(join.UserId);
                    }
                }
            }
        }

        private async Task SendChatAsync(ISession session, ISocket socket, IChannel channel, int generation, string text)
        {
            try
            {
                // Wraps the text as {"message": text} because Nakama chat content must be a JSON
                // object; UnwrapChatText undoes this on receipt.
                var content = JsonConvert.SerializeObject(new Dictionary<string, string> { ["message"] = text });
                await socket.WriteChatMessageAsync(channel, content);
            }
            catch (Exception e)
            {
                if (IsCurrent(generation, session, socket))
                {
                    Debug.LogWarning($"[NakamaSocial] send chat: {e.Message}");
                }
            }
        }

        private async Task SubmitScoreAsync(ISession session, int generation, string leaderboardId, long delta, Dictionary<string, string> metadata)
        {
            try
            {
                // Metadata is sent as a JSON string, or as null when none is given.
                var metaJson = metadata == null ? null : JsonConvert.SerializeObject(metadata);
                await _client.WriteLeaderboardRecordAsync(session, leaderboardId, delta, 0, metaJson);
            }
            catch (Exception e)
            {
                if (IsCurrent(generation, session)) Debug.LogWarning($"[NakamaSocial] submit {leaderboardId}: {e.Message}");
            }
        }

        private async Task FetchProfileAsync(ISession session, int generation, Action<SocialProfile> onResult)
        {
            try
            {
                var rpc = await _client.RpcAsync(session, "get_profile", string.Empty);
                if (!IsCurrent(generation, session))
                    return;
                var profile = new SocialProfile { UserId = session.UserId, DisplayName = session.Username };
                // The RPC payload is stored unparsed under "raw"; only UserId and DisplayName come
                // from the session.
                profile.Metadata["raw"] = rpc.Payload;
                onResult?.Invoke(profile);
            }
            catch (Exception e)
            {
                if (!IsCurrent(generation, session))
                    return;
                Debug.LogWarning($"[NakamaSocial] get_profile: {e.Message}");
                onResult?.Invoke(new SocialProfile());
            }
        }

        private async Task AllocateMatchAsync(ISession session, int generation, string roomType, Action<MatchAllocation> onResult)
        {
            try
            {
                // A blank room type is sent as "default", e.g. null gives {"roomType":"default"}.
                var payload = JsonConvert.SerializeObject(new Dictionary<string, string> { ["roomType"] = string.IsNullOrWhiteSpace(roomType) ? "default" : roomType });
                var rpc = await _client.RpcAsync(session, "allocate_match", payload);
                if (!IsCurrent(generation, session))
                    return;
                onResult?.Invoke(JsonConvert.DeserializeObject<MatchAllocation>(rpc.Payload));
            }
            catch (Exception e)
            {
                if (!IsCurrent(generation, session))
                    return;
                Debug.LogWarning($"[NakamaSocial] allocate_match: {e.Message}");
                onResult?.Invoke(null);
            }
        }

        private async Task RefreshFriendsAsync(ISession session, ISocket socket, int generation)
        {
            try
            {
                // Reads one page of up to 100 entries with no state filter and no cursor, so
                // friends beyond the first page are never listed.
                var list = await _client.ListFriendsAsync(session, null, 100, null);
                if (!IsCurrent(generation, session, socket))
                    return;
                var accepted = new List<string>();
                var entries = new List<SocialFriendEntry>();
                foreach (var f in list.Friends)
                {
                    // Only entries with state 0 are kept and treated as accepted; others, such as
                    // pending requests, are skipped.
                    if (f.State != 0) continue;
                    var uid = f.User?.Id ?? "";
                    if (string.IsNullOrEmpty(uid)) continue;
                    accepted.Add(uid);
                    // Either source is enough: the user record's online flag or a presence join
                    // seen on this socket.
                    var online = f.User.Online || _onlineUserIds.Contains(uid);
                    var statusText = SocialFriendStatus.FromOnlineFlag(online, inGame: false, live: false);
                    entries.Add(new SocialFriendEntry
                    {
                        UserId   = uid,
                        Nickname = ResolveDisplayName(f.User),
                        Status   = statusText,
                        Offline  = !online
                    });
                }

                // Following accepted friends subscribes the socket to their presence, which feeds
                // OnStatusPresence; a failure is logged and the snapshot is still published.
                if (accepted.Count > 0)
                {
                    try
                    {
                        await socket.FollowUsersAsync(accepted);
                        if (!IsCurrent(generation, session, socket))
                            return;
                    }
                    catch (Exception e)
                    {
                        if (!IsCurrent(generation, session, socket))
                            return;
                        Debug.LogWarning($"[NakamaSocial] follow users: {e.Message}");
                    }
                }

                if (!IsCurrent(generation, session, socket))
                    return;
                // A new snapshot object is assigned instead of editing the old one, so readers
                // holding the old one never see partial updates.
                _friendsSnapshot = new SocialFriendsSnapshot
                {
                    ProviderId = "nakama",
                    Loaded = true,
                    Friends = entries,
                    EmptyMessage = entries.Count == 0 ? "No friends yet — add friends in Brarivia." : null
                };
            }
            catch (Exception e)
            {
                if (!IsCurrent(generation, session, socket))
                    return;
                Debug.LogWarning($"[NakamaSocial] list friends: {e.Message}");
                _friendsSnapshot = new SocialFriendsSnapshot
                {
                    ProviderId = "nakama",
                    Loaded = true,
                    Error = e.Message,
                    EmptyMessage = "Could not load friends."
                };
            }
            finally
            {
                // Only the current run clears the flag; after EndAuth it is already false, and a
                // stale run must not clear a newer run's flag.
                if (IsCurrent(generation, session, socket))
                    _refreshInFlight = false;
            }
        }

        private async Task InviteFriendToRoomAsync(ISession session, ISocket socket, int generation, string friendUserId, string roomId,
            string mapName, string teamName, Action<SocialActionResult> onResult)
        {
            try
            {
                // Opens a persisted direct-message channel with the friend; the invite is sent as
                // a chat message that the receiver's OnSocketChannelMessage recognises.
                var dm = await socket.JoinChatAsync(
                    target: friendUserId,
                    type: ChannelType.DirectMessage,
                    persistence: true,
                    hidden: false);
                if (!IsCurrent(generation, session, socket))
                    return;
                var inviteJson = SocialRoomInvitePayload.Build(session.UserId, session.Username, roomId, mapName, teamName);
                await socket.WriteChatMessageAsync(dm, inviteJson);
                if (!IsCurrent(generation, session, socket))
                    return;
                onResult?.Invoke(new SocialActionResult { Ok = true, Message = "Invite sent" });
            }
            catch (Exception e)
            {
                if (!IsCurrent(generation, session, socket))
                    return;
                Debug.LogWarning($"[NakamaSocial] invite friend: {e.Message}");
                onResult?.Invoke(new SocialActionResult { Ok = false, Error = e.Message });
            }
        }

        /// <summary>
        /// Checks run in order and report the first failure, e.g. signed out with a blank id gives
        /// "not-authenticated".
        /// </summary>
        private bool CanUseDirectSocial(string friendUserId, out string error)
        {
            error = null;
            if (!IsAuthenticated || _socket == null)
                error = "not-authenticated";
            else if (string.IsNullOrWhiteSpace(friendUserId))
                error = "friend-id-required";
            else if (string.Equals(friendUserId, _session.UserId, StringComparison.Ordinal))
                error = "cannot-message-self";
            else if (!IsAcceptedFriend(friendUserId))
                error = "accepted-friend-required";
            return error == null;
        }

        /// <summary>
        /// Linear scan of the last published snapshot; returns false before the first successful
        /// refresh or after a failed one.
        /// </summary>
        private bool IsAcceptedFriend(string userId)
        {
            if (string.IsNullOrEmpty(userId) || _friendsSnapshot?.Friends == null)
                return false;
            foreach (var entry in _friendsSnapshot.Friends)
            {
                if (entry != null && string.Equals(entry.UserId, userId, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private async Task SendDirectMessageAsync(
            ISession session,
            ISocket socket,
            int generation,
            string friendUserId,
            string text,
            Action<SocialActionResult> onResult)
        {
            try
            {
                var dm = await socket.JoinChatAsync(
                    target: friendUserId,
                    type: ChannelType.DirectMessage,
                    persistence: true,
                    hidden: false);
                if (!IsCurrent(generation, session, socket))
                    return;
                // The payload is wrapped by SocialDirectMessagePayload so the receiver routes it
                // to DirectMessageReceived instead of plain chat.
                await socket.WriteChatMessageAsync(dm, SocialDirectMessagePayload.Build(text));
                if (!IsCurrent(generation, session, socket))
                    return;
                onResult?.Invoke(new SocialActionResult { Ok = true, Message = "Message sent" });
            }
            catch (Exception e)
            {
                if (!IsCurrent(generation, session, socket))
                    return;
                Debug.LogWarning($"[NakamaSocial] direct message: {e.Message}");
                onResult?.Invoke(new SocialActionResult { Ok = false, Error = e.Message });
            }
        }

        private async Task AddFriendAsync(ISession session, int generation, string userId, string username, Action<SocialActionResult> onResult)
        {
            try
            {
                var ids   = string.IsNullOrWhiteSpace(userId) ? null : new[] { userId.Trim() };
                var names = string.IsNullOrWhiteSpace(username) ? null : new[] { username.Trim() };
                await _client.AddFriendsAsync(session, ids: ids, usernames: names);
                if (!IsCurrent(generation, session))
                    return;
                onResult?.Invoke(new SocialActionResult { Ok = true, Message = "Friend request sent" });
                // A sent request is usually not yet state 0, so the refresh may not list the new
                // friend until it is accepted.
                RefreshFriends();
            }
            catch (Exception e)
            {
                if (!IsCurrent(generation, session))
                    return;
                Debug.LogWarning($"[NakamaSocial] add friend: {e.Message}");
                onResult?.Invoke(new SocialActionResult { Ok = false, Error = e.Message });
            }
        }

        private async Task RemoveFriendAsync(ISession session, int generation, string userId, string username, Action<SocialActionResult> onResult)
        {
            try
            {
                var ids   = string.IsNullOrWhiteSpace(userId) ? null : new[] { userId.Trim() };
                var names = string.IsNullOrWhiteSpace(username) ? null : new[] { username.Trim() };
                await _client.DeleteFriendsAsync(session, ids: ids, usernames: names);
                if (!IsCurrent(generation, session))
                    return;
                // Clears the cached room for a removed id at once; a removal by username alone
                // leaves any room entry in place.
                if (!string.IsNullOrWhiteSpace(userId))
                    _friendRooms.Remove(userId.Trim());
                onResult?.Invoke(new SocialActionResult { Ok = true, Message = "Friend removed" });
                RefreshFriends();
            }
            catch (Exception e)
            {
                if (!IsCurrent(generation, session))
                    return;
                Debug.LogWarning($"[NakamaSocial] remove friend: {e.Message}");
                onResult?.Invoke(new SocialActionResult { Ok = false, Error = e.Message });
            }
        }

        private async Task SyncImportedFriendsAsync(ISession session, int generation, string payload)
        {
            try
            {
                // The RPC's reply is ignored; success only triggers a friends refresh so the
                // imported friends show up.
                await _client.RpcAsync(session, "sync_external_friends", payload);
                if (!IsCurrent(generation, session))
                    return;
                RefreshFriends();
            }
            catch (Exception e)
            {
                if (IsCurrent(generation, session))
                    Debug.LogWarning($"[NakamaSocial] external friend sync: {e.Message}");
            }
        }

        private async Task UpdateRoomPresenceAsync(ISession session, ISocket socket, int generation, string roomId, string mapName)
        {
            try
            {
                // An empty status clears the room; a non-empty one is what friends parse with
                // SocialRoomPresencePayload in OnStatusPresence.
                var status = string.IsNullOrWhiteSpace(roomId)
                    ? string.Empty
                    : SocialRoomPresencePayload.Build(roomId, mapName);
                await socket.UpdateStatusAsync(status);
            }
            catch (Exception e)
            {
                if (IsCurrent(generation, session, socket))
                    Debug.LogWarning($"[NakamaSocial] update room presence: {e.Message}");
            }
        }

        /// <summary>
        /// Prefers display name, then username, then "Player"; whitespace-only names count as
        /// missing.
        /// </summary>
        private static string ResolveDisplayName(IApiUser user)
        {
            if (user == null)
                return "Player";
            if (!string.IsNullOrWhiteSpace(user.DisplayName))
                return user.DisplayName;
            if (!string.IsNullOrWhiteSpace(user.Username))
                return user.Username;
            return "Player";
        }

        /// <summary>
        /// label only names the failure in the log; a successful reply is discarded.
        /// </summary>
        private async Task RpcFireAndForgetAsync(ISession session, int generation, string rpcId, string payload, string label)
        {
            try { await _client.RpcAsync(session, rpcId, payload); }
            catch (Exception e)
            {
                if (IsCurrent(generation, session)) Debug.LogWarning($"[NakamaSocial] {label}: {e.Message}");
            }
        }
    }
}
