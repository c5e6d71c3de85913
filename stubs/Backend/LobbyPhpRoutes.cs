// Stand-in for the lobby scripts of TankOff's PHP API (under the game's phpPath): chat.php (the lobby chat, its
// moderation, staff mail and lobby presence), chatThreads.php (reply threads), getLeaders.php, callback.php
// (callback=getNews), profileMedia.php (avatar and banner: fetch, score-key-signed upload, the stored files) and
// saveLobbyUiConfig.php (a moderator's signed save of the lobby chrome). The PHP API server hands it the requests for
// these scripts with their fields ($_REQUEST); accounts come from that server's store. State in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TankOff.Backend
{
    /// <summary>An account of the PHP API, as the lobby scripts see it.</summary>
    public interface ILobbyAccount
    {
        string Login { get; }
        string Nickname { get; }
        int Xp { get; }
        string CountryCode { get; }
        string ScoreKey { get; }
        long ScoreKeyExp { get; }
        bool ChatBanned { get; set; }
        ICollection<string> BlockedLogins { get; }
    }

    public interface ILobbyAccounts
    {
        ILobbyAccount Find(string login);
        IEnumerable<ILobbyAccount> All { get; }
    }

    public sealed class PhpReply
    {
        public int Status;
        public string ContentType;
        public byte[] Body;

        public static PhpReply Text(int status, string text) =>
            new PhpReply { Status = status, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };

        public static PhpReply Json(int status, object value) =>
            new PhpReply { Status = status, ContentType = "application/json", Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)) };
    }

    public sealed class LobbyPhpRoutes
    {
        private const int ChatRows = 50;
        private const int LeaderRows = 199;
        private const int SignatureWindowSeconds = 300;
        private static readonly TimeSpan LobbyPresence = TimeSpan.FromSeconds(60);
        private static readonly string[] ImageTypes = { "image/png", "image/jpeg", "image/webp" };

        private sealed class ChatMsg { public int Id; public string Login, Nickname, Ip, Text; public bool ModAuthor, Deleted; public DateTime Created; }
        private sealed class ThreadReply { public int Id, RootId; public string Login, Nickname, Text; public DateTime Created; }
        private sealed class Mail { public int Id; public string To, FromLogin, FromNickname, Text; public DateTime Created; public bool Read; }
        private sealed class StoredFile { public string ContentType; public byte[] Bytes; }
        private sealed class Media { public int AvatarId, BannerId, ApprovedBannerId; }

        private readonly object _gate = new object();
        private readonly ILobbyAccounts _accounts;
        private readonly List<ChatMsg> _chat = new List<ChatMsg>();
        private readonly List<ThreadReply> _replies = new List<ThreadReply>();
        private readonly List<Mail> _mail = new List<Mail>();
        private readonly Dictionary<string, (string Nickname, DateTime Seen)> _lobby = new Dictionary<string, (string, DateTime)>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> _guestBlocks = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _bannedGuests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, StoredFile> _files = new Dictionary<int, StoredFile>();
        private readonly Dictionary<string, Media> _media = new Dictionary<string, Media>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _nonces = new HashSet<string>();
        private int _nextId = 1;

        public LobbyPhpRoutes(ILobbyAccounts accounts)
        {
            _accounts = accounts;
        }

        /// <summary>Chat moderators' logins (the chat's own list; ChatCore's admin by default).</summary>
        public HashSet<string> Moderators { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "zalritor" };

        /// <summary>What callback.php answers getNews with.</summary>
        public string News { get; set; } = "";

        /// <summary>The lobby chrome a moderator saved last (JSON), or null.</summary>
        public string LobbyUiConfig { get; private set; }

        /// <summary>Answers a request for <paramref name="script"/> (the file name under phpPath), or null when the
        /// script is not one of these. <paramref name="scriptUrl"/> is the script's absolute URL (for file links).</summary>
        public PhpReply Handle(string script, IReadOnlyDictionary<string, string> fields, string scriptUrl)
        {
            string Field(string name) => fields.TryGetValue(name, out string v) && v != null ? v : "";
            lock (_gate)
            {
                switch (script)
                {
                    case "chat.php": return Chat(Field);
                    case "chatThreads.php": return Threads(Field);
                    case "getLeaders.php": return Leaders();
                    case "callback.php":
                        return Field("callback") == "getNews" ? PhpReply.Text(200, News) : PhpReply.Text(400, "unknownCallback");
                    case "profileMedia.php": return ProfileMedia(Field, scriptUrl);
                    case "saveLobbyUiConfig.php": return SaveLobbyUiConfig(Field);
                    default: return null;
                }
            }
        }

        // ---- chat.php --------------------------------------------------------------------------------------

        private PhpReply Chat(Func<string, string> field)
        {
            string login = field("formLogin").Trim();
            if (login.Length == 0) return PhpReply.Text(400, "missingLogin");
            string nickname = field("formNickname").Trim();
            bool mod = Moderators.Contains(login);
            DateTime now = DateTime.UtcNow;
            switch (field("command"))
            {
                case "get":
                    if (_lobby.ContainsKey(login)) _lobby[login] = (nickname.Length > 0 ? nickname : _lobby[login].Nickname, now);
                    foreach (string gone in _lobby.Where(p => now - p.Value.Seen > LobbyPresence).Select(p => p.Key).ToList())
                        _lobby.Remove(gone);
                    ICollection<string> blocked = BlocksOf(login);
                    return PhpReply.Json(200, new
                    {
                        isMod = mod ? 1 : 0,
                        msgs = _chat.Where(m => !m.Deleted && !blocked.Contains(m.Login)).TakeLast(ChatRows).Select(m => new
                        {
                            id = m.Id, ip = m.Ip, login = m.Login, nickname = m.Nickname, msg = m.Text,
                            ban = IsBanned(m.Login) ? 1 : 0, msgEn = m.Text, lang = "", translated = 0,
                            isModAuthor = m.ModAuthor ? 1 : 0
                        }),
                        lobbyNicknames = _lobby.Values.Select(p => p.Nickname),
                        mail = _mail.Where(m => !m.Read && string.Equals(m.To, login, StringComparison.OrdinalIgnoreCase)).Select(m => new
                        {
                            id = m.Id.ToString(CultureInfo.InvariantCulture), fromLogin = m.FromLogin, fromNickname = m.FromNickname,
                            msg = m.Text, created = Stamp(m.Created), fromMod = 1
                        })
                    });
                case "send":
                {
                    string text = Clean(field("msg"));
                    if (text.Length == 0) return PhpReply.Text(400, "emptyMessage");
                    if (IsBanned(login)) return PhpReply.Text(403, "chatBanned");
                    _chat.Add(new ChatMsg
                    {
                        Id = _nextId++, Login = login, Nickname = nickname, Ip = IPAddress.TryParse(login, out _) ? login : "",
                        Text = text, ModAuthor = mod, Created = now
                    });
                    return PhpReply.Text(200, "success");
                }
                case "delete":
                {
                    ChatMsg msg = _chat.FirstOrDefault(m => m.Id == ParseInt(field("msgId")) && !m.Deleted);
                    if (msg == null) return PhpReply.Text(404, "noMessage");
                    bool own = string.Equals(msg.Login, login, StringComparison.OrdinalIgnoreCase);
                    if (!own && !mod) return PhpReply.Text(403, "notAllowed");
                    msg.Deleted = true;
                    if (!own) SendMail(msg.Login, login, nickname, "A moderator removed your message: \"" + msg.Text + "\"", now);
                    return PhpReply.Text(200, "success");
                }
                case "block":
                {
                    string target = TargetLogin(field);
                    if (target.Length == 0) return PhpReply.Text(400, "missingLogin");
                    BlocksOf(login).Add(target);
                    return PhpReply.Text(200, "success");
                }
                case "kick":
                case "ban":
                {
                    if (!mod) return PhpReply.Text(403, "notMod");
                    string target = TargetLogin(field);
                    if (target.Length == 0) return PhpReply.Text(400, "missingLogin");
                    if (field("command") == "kick")
                    {
                        _lobby.Remove(target);
                        foreach (ChatMsg m in _chat.Where(m => string.Equals(m.Login, target, StringComparison.OrdinalIgnoreCase)))
                            m.Deleted = true;
                        SendMail(target, login, nickname, "You were kicked from the lobby chat by a moderator.", now);
                    }
                    else
                    {
                        ILobbyAccount account = _accounts.Find(target);
                        if (account != null) account.ChatBanned = true;
                        else _bannedGuests.Add(target);
                        SendMail(target, login, nickname, "You have been banned from the lobby chat.", now);
                    }
                    return PhpReply.Text(200, "success");
                }
                case "addLobbyPlayer":
                    _lobby[login] = (nickname, now);
                    return PhpReply.Text(200, "success");
                case "removeLobbyPlayer":
                    _lobby.Remove(login);
                    return PhpReply.Text(200, "success");
                case "markMailRead":
                    foreach (string id in field("ids").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        foreach (Mail m in _mail.Where(m => m.Id.ToString(CultureInfo.InvariantCulture) == id
                                     && string.Equals(m.To, login, StringComparison.OrdinalIgnoreCase)))
                            m.Read = true;
                    return PhpReply.Text(200, "success");
                default:
                    return PhpReply.Text(400, "unknownCommand");
            }
        }

        private string TargetLogin(Func<string, string> field)
        {
            string target = field("msgLogin").Trim();
            if (target.Length > 0) return target;
            return _chat.FirstOrDefault(m => m.Id == ParseInt(field("msgId")))?.Login ?? "";
        }

        private ICollection<string> BlocksOf(string login)
        {
            ILobbyAccount account = _accounts.Find(login);
            if (account != null) return account.BlockedLogins;
            if (!_guestBlocks.TryGetValue(login, out HashSet<string> blocks))
                _guestBlocks[login] = blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return blocks;
        }

        private bool IsBanned(string login) => _accounts.Find(login)?.ChatBanned ?? _bannedGuests.Contains(login);

        private void SendMail(string to, string fromLogin, string fromNickname, string text, DateTime now) =>
            _mail.Add(new Mail { Id = _nextId++, To = to, FromLogin = fromLogin, FromNickname = fromNickname, Text = text, Created = now });

        // ---- chatThreads.php -------------------------------------------------------------------------------

        private PhpReply Threads(Func<string, string> field)
        {
            string login = field("formLogin").Trim();
            if (login.Length == 0) return PhpReply.Text(400, "missingLogin");
            switch (field("command"))
            {
                case "summaries":
                    return PhpReply.Json(200, new
                    {
                        threads = _replies.Where(r => _chat.Any(m => m.Id == r.RootId && !m.Deleted)).GroupBy(r => r.RootId)
                            .Select(g => new { rootId = g.Key, replies = g.Count() })
                    });
                case "open":
                case "reply":
                {
                    int rootId = ParseInt(field("rootId"));
                    if (!_chat.Any(m => m.Id == rootId && !m.Deleted))
                        return PhpReply.Json(404, new { ok = false, error = "That message is no longer in the chat." });
                    if (field("command") == "reply")
                    {
                        string text = Clean(field("msg"));
                        if (text.Length == 0) return PhpReply.Json(400, new { ok = false, error = "Write a reply first." });
                        if (IsBanned(login)) return PhpReply.Json(403, new { ok = false, error = "You are banned from the lobby chat." });
                        _replies.Add(new ThreadReply
                        {
                            Id = _nextId++, RootId = rootId, Login = login, Nickname = field("formNickname").Trim(), Text = text, Created = DateTime.UtcNow
                        });
                    }
                    ICollection<string> blocked = BlocksOf(login);
                    return PhpReply.Json(200, new
                    {
                        ok = true,
                        replies = _replies.Where(r => r.RootId == rootId && !blocked.Contains(r.Login)).Select(r => new
                        {
                            id = r.Id, login = r.Login, nickname = r.Nickname, msg = r.Text, created = Stamp(r.Created)
                        })
                    });
                }
                default:
                    return PhpReply.Json(400, new { ok = false, error = "unknownCommand" });
            }
        }

        // ---- getLeaders.php ----------------------------------------------------------------------------------

        /// <summary>The top accounts by XP: "nickname,xp,countryCode" rows joined with '~'.</summary>
        private PhpReply Leaders()
        {
            static string Part(string s) => (s ?? "").Replace(",", " ").Replace("~", " ");
            return PhpReply.Text(200, string.Join("~", _accounts.All.OrderByDescending(a => a.Xp).Take(LeaderRows)
                .Select(a => Part(a.Nickname) + "," + a.Xp.ToString(CultureInfo.InvariantCulture) + "," + Part(a.CountryCode))));
        }

        // ---- profileMedia.php --------------------------------------------------------------------------------

        private PhpReply ProfileMedia(Func<string, string> field, string scriptUrl)
        {
            switch (field("action"))
            {
                case "file":
                    return _files.TryGetValue(ParseInt(field("id")), out StoredFile file)
                        ? new PhpReply { Status = 200, ContentType = file.ContentType, Body = file.Bytes }
                        : PhpReply.Text(404, "noFile");
                case "fetch":
                {
                    ILobbyAccount account = _accounts.Find(field("login"));
                    if (account == null) return PhpReply.Json(404, new { ok = false });
                    _media.TryGetValue(account.Login, out Media media);
                    media ??= new Media();
                    bool owner = field("sig").Length > 0 && LiveKey(account) && InWindow(field("ts"))
                        && field("sig") == Hmac(account.ScoreKey, "profile-media-fetch|" + field("login") + "|" + field("ts"));
                    return PhpReply.Json(200, new
                    {
                        ok = true,
                        avatarUrl = FileUrl(scriptUrl, media.AvatarId),
                        bannerUrl = FileUrl(scriptUrl, media.ApprovedBannerId),
                        ownerBannerUrl = owner ? FileUrl(scriptUrl, media.BannerId) : "",
                        bannerUnderReview = owner && media.BannerId != media.ApprovedBannerId
                    });
                }
                case "upload":
                    return Upload(field, scriptUrl);
                default:
                    return PhpReply.Json(400, new { ok = false, error = "unknownAction" });
            }
        }

        private PhpReply Upload(Func<string, string> field, string scriptUrl)
        {
            ILobbyAccount account = _accounts.Find(field("login"));
            string kind = field("kind");
            if (account == null) return PhpReply.Json(404, new { ok = false, error = "No such account." });
            if (kind != "avatar" && kind != "banner") return PhpReply.Json(400, new { ok = false, error = "Unknown media kind." });
            if (!LiveKey(account)) return PhpReply.Json(401, new { ok = false, error = "Your login session has expired. Please re-login." });
            if (!InWindow(field("ts"))) return PhpReply.Json(401, new { ok = false, error = "The upload is out of date." });
            string canonical = "profile-media|" + kind + "|" + field("login") + "|" + field("sha256") + "|" + field("nonce") + "|" + field("ts");
            if (field("sig") != Hmac(account.ScoreKey, canonical)) return PhpReply.Json(401, new { ok = false, error = "The upload signature is invalid." });
            if (!_nonces.Add(field("nonce"))) return PhpReply.Json(409, new { ok = false, error = "This upload was already received." });
            byte[] bytes;
            try { bytes = Convert.FromBase64String(field("data")); }
            catch (FormatException) { return PhpReply.Json(400, new { ok = false, error = "The image is damaged." }); }
            if (Sha256Hex(bytes) != field("sha256")) return PhpReply.Json(400, new { ok = false, error = "The image is damaged." });
            string contentType = field("contentType").ToLowerInvariant();
            if (!ImageTypes.Contains(contentType)) return PhpReply.Json(415, new { ok = false, error = "Choose a PNG, JPEG or WebP image." });
            if (bytes.Length > (kind == "avatar" ? 1 : 3) * 1024 * 1024) return PhpReply.Json(413, new { ok = false, error = "The image is too large." });

            int id = _nextId++;
            _files[id] = new StoredFile { ContentType = contentType, Bytes = bytes };
            if (!_media.TryGetValue(account.Login, out Media media)) _media[account.Login] = media = new Media();
            if (kind == "avatar") media.AvatarId = id;
            else media.BannerId = id;
            return PhpReply.Json(200, new { ok = true, url = FileUrl(scriptUrl, id), underReview = kind == "banner" });
        }

        private static string FileUrl(string scriptUrl, int id) =>
            id == 0 ? "" : scriptUrl + "?action=file&id=" + id.ToString(CultureInfo.InvariantCulture);

        // ---- saveLobbyUiConfig.php ---------------------------------------------------------------------------

        private PhpReply SaveLobbyUiConfig(Func<string, string> field)
        {
            ILobbyAccount account = _accounts.Find(field("login"));
            if (account == null || !Moderators.Contains(account.Login)) return PhpReply.Json(403, new { ok = false, error = "Moderators only." });
            if (!LiveKey(account)) return PhpReply.Json(401, new { ok = false, error = "Your login session has expired. Please re-login." });
            if (!InWindow(field("ts"))) return PhpReply.Json(401, new { ok = false, error = "The save is out of date." });
            string json = field("json");
            string canonical = "lobby-ui-config|" + field("login") + "|" + Sha256Hex(Encoding.UTF8.GetBytes(json)) + "|" + field("nonce") + "|" + field("ts");
            if (field("sig") != Hmac(account.ScoreKey, canonical)) return PhpReply.Json(401, new { ok = false, error = "The save signature is invalid." });
            if (!_nonces.Add(field("nonce"))) return PhpReply.Json(409, new { ok = false, error = "This save was already received." });
            try
            {
                if (!(JToken.Parse(json) is JObject)) return PhpReply.Json(400, new { ok = false, error = "The settings must be a JSON object." });
            }
            catch (JsonReaderException) { return PhpReply.Json(400, new { ok = false, error = "The settings are not JSON." }); }
            LobbyUiConfig = json;
            return PhpReply.Json(200, new { ok = true });
        }

        // ---- helpers -----------------------------------------------------------------------------------------

        private static bool LiveKey(ILobbyAccount account) =>
            !string.IsNullOrEmpty(account.ScoreKey) && account.ScoreKeyExp > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static bool InWindow(string ts) =>
            long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out long t)
            && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t) <= SignatureWindowSeconds;

        private static string Hmac(string key, string message)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
        }

        private static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        private static string Clean(string text) => new string((text ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();

        private static int ParseInt(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

        private static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }
}
