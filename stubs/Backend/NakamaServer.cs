// Stand-in for the Nakama server the game's social provider talks to through the NakamaClient package: Nakama's
// REST API (JSON) and realtime socket (/ws, JSON envelopes with a "cid" for replies). It serves what the provider
// uses: custom authentication as the game's identity exchange (id "tankoff-exchange-v1", vars["social_token"] a
// token the PHP stand-in issued at login, redeemed in the shared AccountStore) and session refresh; friends
// (GET/POST/DELETE /v2/friend with Nakama's states 0 friends, 1 invite sent, 2 invite received); the RPCs
// get_profile, update_profile, allocate_match and sync_external_friends; leaderboard writes (the game submits
// deltas: scores add up); on the socket, chat channels (rooms and direct messages; as in Nakama a message reaches
// those who joined its channel), status follow and update with status presence events to the followers
// (an update is a leave of the old status and a join of the new one). Everything lives in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TankOff.Backend
{
    /// <summary>
    /// Serves REST calls by reading the body and running Route under the single _gate lock, which
    /// guards every in-memory table, and serves /ws by checking the token, accepting the socket and
    /// adding a Connection whose receive loop handles each envelope under that same lock. Replies
    /// and pushed events are queued on a connection's unbounded Outbox, and one Pump task per
    /// socket writes them out in order, so no handler sends on a socket while holding the lock.
    /// When the receive loop ends, the connection is removed and its status is cleared for its
    /// followers. Its outbox is then completed and drained before the socket is closed and
    /// disposed.
    /// </summary>
    public sealed class NakamaServer : LoopbackServer
    {
        public const int DefaultPort = 7350;
        public const string ServerKey = "defaultkey";
        public const string ExchangeId = "tankoff-exchange-v1";
        private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(2), RefreshLifetime = TimeSpan.FromDays(1);

        private sealed class User
        {
            public string Id, CustomId, Username, DisplayName, CreateTime;
            public readonly JObject Profile = new JObject();
        }

        private sealed class Connection
        {
            public string SessionId;
            public User User;
            public WebSocket Socket;
            public string Status; // null: no status presence (appears offline)
            public readonly HashSet<string> Channels = new HashSet<string>(), Follows = new HashSet<string>();
            public readonly Channel<string> Outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        }

        private sealed class RealtimeError : Exception
        {
            public readonly int Code;
            public RealtimeError(int code, string message) : base(message) { Code = code; }
        }

        private readonly AccountStore _accounts;
        private readonly object _gate = new object();
        private readonly Dictionary<string, User> _users = new Dictionary<string, User>();
        private readonly Dictionary<string, (User User, DateTimeOffset Expires, bool Refresh)> _tokens = new Dictionary<string, (User, DateTimeOffset, bool)>();
        private readonly Dictionary<(string From, string To), (int State, string UpdateTime)> _friends = new Dictionary<(string, string), (int, string)>();
        private readonly Dictionary<string, Dictionary<string, JObject>> _leaderboards = new Dictionary<string, Dictionary<string, JObject>>();
        private readonly List<Connection> _connections = new List<Connection>();

        public NakamaServer(AccountStore accounts) { _accounts = accounts; }

        /// <summary>A user's score on a leaderboard, or null without a record.</summary>
        public long? LeaderboardScore(string leaderboardId, string userId)
        {
            lock (_gate)
                return _leaderboards.TryGetValue(leaderboardId, out var board) && board.TryGetValue(userId, out JObject record) ? (long)record["score"] : (long?)null;
        }

        public override void Dispose()
        {
            base.Dispose();
            lock (_gate)
                foreach (Connection c in _connections) c.Socket.Abort();
        }

        protected override async Task Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest request = ctx.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (path == "/ws" && request.IsWebSocketRequest)
            {
                await Connect(ctx);
                return;
            }
            string body = await ReadBody(request);
            (int Status, JObject Reply) result;
            lock (_gate)
            {
                try { result = Route(request, path, body); }
                catch (JsonException ex) { result = Error(400, 3, "Invalid JSON: " + ex.Message); }
            }
            await Reply(ctx, result.Status, result.Reply.ToString(Formatting.None));
        }

        private (int, JObject) Route(HttpListenerRequest request, string path, string body)
        {
            string method = request.HttpMethod;
            if (method == "POST" && path == "/v2/account/authenticate/custom")
                return HasServerKey(request) ? AuthenticateCustom(request.QueryString, JObject.Parse(body)) : Error(401, 16, "Server key invalid");
            if (method == "POST" && path == "/v2/account/session/refresh")
            {
                if (!HasServerKey(request)) return Error(401, 16, "Server key invalid");
                User owner = TokenUser((string)JObject.Parse(body)["token"], refresh: true);
                return owner == null ? Error(401, 16, "Refresh token invalid or expired") : (200, NewSession(owner, false));
            }

            string auth = request.Headers["Authorization"] ?? "";
            User user = TokenUser(auth.StartsWith("Bearer ") ? auth.Substring(7) : null, refresh: false);
            if (user == null) return Error(401, 16, "Auth token invalid");
            if (path == "/v2/friend" && method == "GET") return (200, ListFriends(user));
            if (path == "/v2/friend" && (method == "POST" || method == "DELETE"))
            {
                List<User> targets = Users(request.QueryString.GetValues("ids"), request.QueryString.GetValues("usernames"));
                if (targets.Contains(user)) return Error(400, 3, method == "POST" ? "Cannot add self as friend." : "Cannot delete self.");
                foreach (User other in targets)
                    if (method == "DELETE") { _friends.Remove((user.Id, other.Id)); _friends.Remove((other.Id, user.Id)); }
                    else if (FriendState(user, other) == 2) { SetFriendState(user, other, 0); SetFriendState(other, user, 0); } // accepts their invite
                    else if (FriendState(user, other) == null) { SetFriendState(user, other, 1); SetFriendState(other, user, 2); }
                return (200, new JObject());
            }
            if (method == "POST" && path.StartsWith("/v2/rpc/"))
                return Rpc(user, Uri.UnescapeDataString(path.Substring("/v2/rpc/".Length)), body.Length == 0 ? "" : JsonConvert.DeserializeObject<string>(body) ?? "");
            if (method == "POST" && path.StartsWith("/v2/leaderboard/"))
                return (200, WriteLeaderboardRecord(user, Uri.UnescapeDataString(path.Substring("/v2/leaderboard/".Length)), JObject.Parse(body)));
            return Error(404, 5, "Not Found");
        }

        private (int, JObject) AuthenticateCustom(System.Collections.Specialized.NameValueCollection query, JObject body)
        {
            if ((string)body["id"] != ExchangeId) return Error(401, 16, "Sign in through the game's identity exchange.");
            AccountStore.SocialToken account = _accounts.RedeemSocialToken((string)body["vars"]?["social_token"]);
            if (account == null) return Error(401, 16, "Social token invalid or expired.");
            User user = _users.Values.FirstOrDefault(u => u.CustomId == account.Login);
            bool created = user == null;
            if (created)
            {
                string username = string.IsNullOrWhiteSpace(query["username"]) ? account.Login : query["username"];
                if (_users.Values.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, 6, "Username is already in use.");
                user = new User { Id = Guid.NewGuid().ToString(), CustomId = account.Login, Username = username, CreateTime = Now() };
                _users[user.Id] = user;
            }
            user.DisplayName = account.Nickname;
            return (200, NewSession(user, created));
        }

        private JObject NewSession(User user, bool created) => new JObject
        {
            ["created"] = created, ["token"] = NewToken(user, SessionLifetime, false), ["refresh_token"] = NewToken(user, RefreshLifetime, true),
        };

        /// <summary>A JWT as Nakama's sessions carry (the client reads uid, usn and exp); the server keeps what it issued.</summary>
        private string NewToken(User user, TimeSpan lifetime, bool refresh)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow, expires = now.Add(lifetime);
            var claims = new JObject { ["tid"] = Guid.NewGuid().ToString(), ["uid"] = user.Id, ["usn"] = user.Username, ["exp"] = expires.ToUnixTimeSeconds(), ["iat"] = now.ToUnixTimeSeconds() };
            // The third segment is a random GUID, not the HMAC-SHA256 signature that Nakama puts
            // on its session tokens; a token is accepted only by looking it up in _tokens, not by
            // checking a signature.
            string token = Base64Url("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Base64Url(claims.ToString(Formatting.None)) + "." + Guid.NewGuid().ToString("N");
            _tokens[token] = (user, expires, refresh);
            return token;
        }

        private User TokenUser(string token, bool refresh)
            => token != null && _tokens.TryGetValue(token, out var t) && t.Refresh == refresh && t.Expires > DateTimeOffset.UtcNow ? t.User : null;

        private static bool HasServerKey(HttpListenerRequest request)
        {
            string auth = request.Headers["Authorization"] ?? "";
            try { return auth.StartsWith("Basic ") && Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':')[0] == ServerKey; }
            catch (FormatException) { return false; }
        }

        private List<User> Users(IEnumerable<string> ids, IEnumerable<string> usernames)
            => _users.Values.Where(u => (ids ?? Enumerable.Empty<string>()).Contains(u.Id) || (usernames ?? Enumerable.Empty<string>()).Contains(u.Username)).ToList();

        // ---- friends ----

        private int? FriendState(User from, User to) => _friends.TryGetValue((from.Id, to.Id), out var edge) ? edge.State : (int?)null;

        private void SetFriendState(User from, User to, int state) => _friends[(from.Id, to.Id)] = (state, Now());

        private JObject ListFriends(User user)
        {
            var friends = new JArray();
            // All of the user's friend edges are returned at once: the limit, state and cursor
            // parameters that Nakama's friend listing takes are ignored, and no cursor is
            // returned.
            foreach (var edge in _friends.Where(e => e.Key.From == user.Id))
                friends.Add(new JObject { ["user"] = ApiUser(_users[edge.Key.To]), ["state"] = edge.Value.State, ["update_time"] = edge.Value.UpdateTime });
            return new JObject { ["friends"] = friends };
        }

        private JObject ApiUser(User u) => new JObject
        {
            ["id"] = u.Id, ["username"] = u.Username, ["display_name"] = u.DisplayName, ["create_time"] = u.CreateTime,
            ["online"] = _connections.Any(c => c.User == u),
        };

        // ---- RPCs and leaderboards ----

        private (int, JObject) Rpc(User user, string id, string payload)
        {
            JObject input = payload.Length == 0 ? new JObject() : JObject.Parse(payload);
            JObject output;
            switch (id)
            {
                case "get_profile":
                case "update_profile":
                    foreach (JProperty field in id == "update_profile" ? input.Properties() : Enumerable.Empty<JProperty>())
                        if (field.Value.Type == JTokenType.Null) user.Profile.Remove(field.Name);
                        else user.Profile[field.Name] = field.Value.DeepClone();
                    output = (JObject)user.Profile.DeepClone();
                    output["userId"] = user.Id;
                    output["username"] = user.Username;
                    output["displayName"] = user.DisplayName;
                    break;
                case "allocate_match":
                    output = new JObject { ["matchId"] = Guid.NewGuid().ToString(), ["roomType"] = (string)input["roomType"] ?? "default" };
                    break;
                case "sync_external_friends":
                    // External ids are the game's account logins (the custom ids behind the Nakama users).
                    var suppressed = new HashSet<string>(input["suppressedExternalIds"]?.Values<string>() ?? Enumerable.Empty<string>());
                    int added = 0;
                    foreach (string login in input["externalFriendIds"]?.Values<string>() ?? Enumerable.Empty<string>())
                    {
                        User other = _users.Values.FirstOrDefault(u => u.CustomId == login);
                        if (other == null || other == user || suppressed.Contains(login) || FriendState(user, other) == 0) continue;
                        SetFriendState(user, other, 0);
                        SetFriendState(other, user, 0);
                        added++;
                    }
                    output = new JObject { ["added"] = added };
                    break;
                default:
                    return Error(404, 5, "RPC function not found");
            }
            return (200, new JObject { ["id"] = id, ["payload"] = output.ToString(Formatting.None) });
        }

        private JObject WriteLeaderboardRecord(User user, string leaderboardId, JObject write)
        {
            // A leaderboard is created on its first write here, whereas Nakama rejects writes to a
            // leaderboard that was not created beforehand; the rank below always treats a higher
            // score as better.
            if (!_leaderboards.TryGetValue(leaderboardId, out var board)) _leaderboards[leaderboardId] = board = new Dictionary<string, JObject>();
            if (!board.TryGetValue(user.Id, out JObject record))
                board[user.Id] = record = new JObject { ["leaderboard_id"] = leaderboardId, ["owner_id"] = user.Id, ["score"] = 0L, ["subscore"] = 0L, ["num_score"] = 0, ["create_time"] = Now() };
            record["score"] = (long)record["score"] + long.Parse((string)write["score"] ?? "0");
            record["subscore"] = (long)record["subscore"] + long.Parse((string)write["subscore"] ?? "0");
            record["num_score"] = (int)record["num_score"] + 1;
            record["metadata"] = (string)write["metadata"] ?? "{}";
            record["username"] = user.Username;
            record["update_time"] = Now();
            var reply = (JObject)record.DeepClone();
            reply["score"] = record["score"].ToString();   // int64s travel as strings
            reply["subscore"] = record["subscore"].ToString();
            reply["rank"] = (1 + board.Values.Count(r => (long)r["score"] > (long)record["score"])).ToString();
            return reply;
        }

        // ---- the realtime socket ----

        private async Task Connect(HttpListenerContext ctx)
        {
            Connection connection;
            lock (_gate)
            {
                User user = TokenUser(ctx.Request.QueryString["token"], refresh: false);
                connection = user == null ? null : new Connection { SessionId = Guid.NewGuid().ToString(), User = user };
            }
            if (connection == null)
            {
                await Reply(ctx, 401, Error(401, 16, "Auth token invalid").Item2.ToString(Formatting.None));
                return;
            }
            connection.Socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            Task pump = Pump(connection);
            lock (_gate)
            {
                _connections.Add(connection);
                if (string.Equals(ctx.Request.QueryString["status"], "true", StringComparison.OrdinalIgnoreCase)) SetStatus(connection, "");
            }
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r;
                try { r = await connection.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); }
                catch (Exception) { break; }
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                string json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                lock (_gate) OnEnvelope(connection, json);
            }
            lock (_gate)
            {
                _connections.Remove(connection);
                SetStatus(connection, null);
            }
            connection.Outbox.Writer.TryComplete();
            await pump;
            try
            {
                if (connection.Socket.State == WebSocketState.CloseReceived)
                    await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception) { }
            connection.Socket.Dispose();
        }

        private static async Task Pump(Connection connection)
        {
            try
            {
                await foreach (string json in connection.Outbox.Reader.ReadAllAsync())
                    await connection.Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception) { /* the connection is gone; its receive loop ends it */ }
        }

        private void OnEnvelope(Connection connection, string json)
        {
            string cid = null;
            JObject reply;
            try
            {
                JObject envelope = JObject.Parse(json);
                cid = (string)envelope["cid"];
                reply = Realtime(connection, envelope) ?? new JObject();
            }
            catch (Exception ex) when (ex is RealtimeError || ex is JsonException)
            {
                reply = new JObject { ["error"] = new JObject { ["code"] = (ex as RealtimeError)?.Code ?? 1, ["message"] = ex.Message } };
            }
            if (cid != null || reply["error"] != null)
            {
                if (cid != null) reply["cid"] = cid;
                Send(connection, reply);
            }
        }

        private JObject Realtime(Connection connection, JObject envelope)
        {
            if (envelope["channel_join"] is JObject join)
            {
                string target = (string)join["target"] ?? "";
                var channel = new JObject();
                string id;
                // Only rooms and direct messages are accepted: Nakama's group channels (type 3)
                // get an error here. The join's persistence and hidden flags are ignored, so no
                // message history is kept.
                switch ((int?)join["type"])
                {
                    case 1: // room
                        if (target.Length == 0) throw new RealtimeError(3, "Invalid room name");
                        id = "2..." + target;
                        break;
                    case 2: // direct message
                        if (!_users.ContainsKey(target) || target == connection.User.Id) throw new RealtimeError(3, "Invalid user ID");
                        id = "4." + string.Join(".", new[] { connection.User.Id, target }.OrderBy(u => u, StringComparer.Ordinal)) + ".";
                        break;
                    default:
                        throw new RealtimeError(3, "Unrecognized channel type");
                }
                connection.Channels.Add(id);
                channel["id"] = id;
                channel["presences"] = new JArray(_connections.Where(c => c != connection && c.Channels.Contains(id)).Select(c => Presence(c, null)));
                channel["self"] = Presence(connection, null);
                DescribeChannel(channel, id);
                return new JObject { ["channel"] = channel };
            }
            if (envelope["channel_leave"] is JObject leave)
            {
                connection.Channels.Remove((string)leave["channel_id"] ?? "");
                return null;
            }
            if (envelope["channel_message_send"] is JObject send)
            {
                string id = (string)send["channel_id"] ?? "", content = (string)send["content"] ?? "";
                if (!connection.Channels.Contains(id)) throw new RealtimeError(3, "Must join channel before sending messages.");
                try { if (!(JToken.Parse(content) is JObject)) throw new JsonReaderException(); }
                catch (JsonReaderException) { throw new RealtimeError(3, "Message content must be a valid JSON object."); }
                string now = Now();
                var ack = new JObject { ["channel_id"] = id, ["message_id"] = Guid.NewGuid().ToString(), ["code"] = 0, ["username"] = connection.User.Username, ["create_time"] = now, ["update_time"] = now };
                DescribeChannel(ack, id);
                var message = (JObject)ack.DeepClone();
                message["sender_id"] = connection.User.Id;
                message["content"] = content;
                foreach (Connection member in _connections.Where(c => c.Channels.Contains(id)))
                    Send(member, new JObject { ["channel_message"] = message });
                return new JObject { ["channel_message_ack"] = ack };
            }
            if (envelope["status_follow"] is JObject follow)
            {
                List<User> followed = Users(follow["user_ids"]?.Values<string>(), follow["usernames"]?.Values<string>());
                followed.Remove(connection.User);
                foreach (User u in followed) connection.Follows.Add(u.Id);
                var online = _connections.Where(c => c.Status != null && followed.Contains(c.User)).Select(c => Presence(c, c.Status));
                return new JObject { ["status"] = new JObject { ["presences"] = new JArray(online) } };
            }
            if (envelope["status_update"] is JObject update)
            {
                SetStatus(connection, (string)update["status"]);
                return null;
            }
            // Envelopes this stub does not handle, Nakama's ping among them, get error code 1
            // here, whereas Nakama answers a ping with a pong.
            throw new RealtimeError(1, "Unrecognized message.");
        }

        /// <summary>Sets a connection's status (null: none) and tells its followers: the old status leaves, the new one joins.</summary>
        private void SetStatus(Connection connection, string status)
        {
            string old = connection.Status;
            connection.Status = status;
            if (old == null && status == null) return;
            var presenceEvent = new JObject
            {
                ["joins"] = status == null ? new JArray() : new JArray(Presence(connection, status)),
                ["leaves"] = old == null ? new JArray() : new JArray(Presence(connection, old)),
            };
            foreach (Connection follower in _connections)
                if (follower != connection && follower.Follows.Contains(connection.User.Id))
                    Send(follower, new JObject { ["status_presence_event"] = presenceEvent });
        }

        private static JObject Presence(Connection c, string status)
        {
            var presence = new JObject { ["user_id"] = c.User.Id, ["session_id"] = c.SessionId, ["username"] = c.User.Username, ["persistence"] = false };
            if (status != null) presence["status"] = status;
            return presence;
        }

        /// <summary>Channel ids are Nakama's "mode.subject.subcontext.label": 2...room or 4.userA.userB.</summary>
        private static void DescribeChannel(JObject into, string channelId)
        {
            string[] parts = channelId.Split('.');
            if (parts[0] == "2") into["room_name"] = channelId.Substring("2...".Length);
            else { into["user_id_one"] = parts[1]; into["user_id_two"] = parts[2]; }
        }

        private static void Send(Connection c, JObject envelope) => c.Outbox.Writer.TryWrite(envelope.ToString(Formatting.None));

        private static (int, JObject) Error(int status, int code, string message) => (status, new JObject { ["error"] = message, ["code"] = code, ["message"] = message });

        private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        private static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
