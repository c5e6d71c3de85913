// Stand-in for TankOff's PHP API (the scripts phpLogin and the game post to under GameData's php path,
// http://127.0.0.1:8080/g/TankOff/ by default): the version gate (its AppID line AES-encrypted with the
// development key the game holds, carrying the ZALRITOR_RT sentinel with the Colyseus endpoint; the newest version
// and its download are this server's settings), playerLogin.php (account login, new account, guest by IP, portal
// account; phpLogin's status words or its PlayerLoginData JSON with a score key and the social token the Nakama
// stand-in redeems), getRank.php, playerSetCountryCode.php, playerUpdate.php, log.php, reportPlayer.php and
// analyzePlayer.php (the match's player reports and moderators' analyses, kept as posted); the lobby scripts are
// LobbyPhpRoutes'. Accounts live in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace TankOff.Backend
{
    public sealed class PhpApiServer : LoopbackServer, ILobbyAccounts
    {
        public const int DefaultPort = 8080;
        public static readonly TimeSpan ScoreKeyLifetime = TimeSpan.FromHours(12);

        public sealed class Account : ILobbyAccount
        {
            public string Login, Password, Nickname = "", CountryCode = "", CrazyUserId = "", ScoreKey = "";
            public int Xp, Kills, Deaths, Flags, Goals;
            public long ScoreKeyExp;
            public bool Banned, ChatBanned;
            public readonly List<string> BlockedLogins = new List<string>(), BlockedIPs = new List<string>();
            public DateTimeOffset? LastLogin;

            string ILobbyAccount.Login => Login;
            string ILobbyAccount.Nickname => Nickname;
            int ILobbyAccount.Xp => Xp;
            string ILobbyAccount.CountryCode => CountryCode;
            string ILobbyAccount.ScoreKey => ScoreKey;
            long ILobbyAccount.ScoreKeyExp => ScoreKeyExp;
            bool ILobbyAccount.ChatBanned { get => ChatBanned; set => ChatBanned = value; }
            ICollection<string> ILobbyAccount.BlockedLogins => BlockedLogins;
        }

        /// <summary>A disconnect cause a client reported (log.php).</summary>
        public sealed class Disconnect
        {
            public string GameVersion, Login, Nickname, Cause;
        }

        private readonly AccountStore _social;
        private readonly object _gate = new object();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Disconnect> _disconnects = new List<Disconnect>();
        private readonly List<Dictionary<string, string>> _reports = new List<Dictionary<string, string>>(), _analyses = new List<Dictionary<string, string>>();
        private readonly Random _random = new Random();

        public PhpApiServer(AccountStore social)
        {
            _social = social;
            Lobby = new LobbyPhpRoutes(this);
        }

        /// <summary>The lobby scripts (chat, threads, leaders, news, profile media, lobby UI config).</summary>
        public LobbyPhpRoutes Lobby { get; }

        /// <summary>The php path the game builds from GameData's settings (host/phpRoot/title/phpFolder/).</summary>
        public string BasePath { get; set; } = "/g/TankOff/";
        /// <summary>The development key and IV the version gate's AppID line is encrypted with (GameData's aesKeyHex/aesIvHex).</summary>
        public string AesKeyHex { get; set; } = "546a82e98a02b3be52e30499e87072b7b07cf8aaa56ca423d0184f6cea0e343c";
        public string AesIvHex { get; set; } = "54616e6b4f66662d6465762d69762121";
        public string ColyseusEndpoint { get; set; } = "http://127.0.0.1:" + ColyseusRoomServer.DefaultPort;
        public string RoomName { get; set; } = "zalritor";
        public string Region { get; set; } = "us";
        /// <summary>The newest build: clients on a lower pcVersion must update (0: every build is current).</summary>
        public int NewestVersion { get; set; }
        /// <summary>The newest build's zip, served at &lt;BasePath&gt;download/&lt;file name&gt; and named with its SHA-256 by the gate.</summary>
        public string DownloadZip { get; set; }
        /// <summary>When set, the gate answers only this message ("inform-" + text).</summary>
        public string Inform { get; set; }

        public string Url => "http://127.0.0.1:" + Port + BasePath;

        public Account FindAccount(string login)
        {
            lock (_gate) return login != null && _accounts.TryGetValue(login, out Account a) ? a : null;
        }

        ILobbyAccount ILobbyAccounts.Find(string login) => FindAccount(login);

        IEnumerable<ILobbyAccount> ILobbyAccounts.All
        {
            get { lock (_gate) return _accounts.Values.ToList(); }
        }

        public IReadOnlyList<Disconnect> Disconnects
        {
            get { lock (_gate) return _disconnects.ToList(); }
        }

        /// <summary>The reports posted to reportPlayer.php and the analyses to analyzePlayer.php, each its form fields.</summary>
        public IReadOnlyList<Dictionary<string, string>> Reports
        {
            get { lock (_gate) return _reports.ToList(); }
        }

        public IReadOnlyList<Dictionary<string, string>> Analyses
        {
            get { lock (_gate) return _analyses.ToList(); }
        }

        protected override async Task Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (!path.StartsWith(BasePath, StringComparison.Ordinal))
            {
                await Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("no route " + path));
                return;
            }
            string script = path.Substring(BasePath.Length);
            NameValueCollection form = HttpUtility.ParseQueryString(ctx.Request.Url.Query);
            // A field sent both in the query string and in the body reads here as both values
            // joined by a comma, because NameValueCollection.Add appends to the existing key and
            // the indexer joins its values; PHP's $_REQUEST, by contrast, holds a single value for
            // such a field.
            form.Add(HttpUtility.ParseQueryString(await ReadBody(ctx.Request)));
            string ip = ctx.Request.RemoteEndPoint.Address.ToString();
            string answer;
            switch (script)
            {
                case "getPhotonAppIDregion.php": answer = VersionGate(); break;
                case "playerLogin.php": answer = PlayerLogin(form, ip); break;
                case "getRank.php": answer = Rank(form["loginName"]); break;
                case "playerSetCountryCode.php": answer = SetCountryCode(form["login"], form["countryCode"]); break;
                case "playerUpdate.php": answer = PlayerUpdate(form); break;
                case "log.php": answer = Log(form); break;
                case "reportPlayer.php": answer = Keep(_reports, form, "type", "reportLogin"); break;
                case "analyzePlayer.php": answer = Keep(_analyses, form, "analyzeLogin", "analysis"); break;
                default:
                    if (DownloadZip != null && script == "download/" + Path.GetFileName(DownloadZip))
                    {
                        await Reply(ctx, 200, "application/zip", File.ReadAllBytes(DownloadZip));
                        return;
                    }
                    PhpReply lobby = Lobby.Handle(script, form.AllKeys.Where(k => k != null).ToDictionary(k => k, k => form[k]),
                        "http://127.0.0.1:" + Port + path);
                    if (lobby != null)
                    {
                        await Reply(ctx, lobby.Status, lobby.ContentType, lobby.Body);
                        return;
                    }
                    await Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("no route " + path));
                    return;
            }
            await Reply(ctx, 200, "text/plain", Encoding.UTF8.GetBytes(answer));
        }

        /// <summary>cipher~region~newestVersion~downloadUrl~sha256, the cipher being the ZALRITOR_RT sentinel.</summary>
        private string VersionGate()
        {
            if (!string.IsNullOrEmpty(Inform)) return "inform-" + Inform;
            using Aes aes = Aes.Create();
            aes.Key = Convert.FromHexString(AesKeyHex);
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes("ZALRITOR_RT~" + ColyseusEndpoint + "~" + RoomName), Convert.FromHexString(AesIvHex));
            string url = "", sha = "";
            if (DownloadZip != null)
            {
                url = Url + "download/" + Uri.EscapeDataString(Path.GetFileName(DownloadZip));
                using FileStream zip = File.OpenRead(DownloadZip);
                sha = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
            }
            return string.Join("~", Convert.ToBase64String(cipher), Region, NewestVersion, url, sha);
        }

        private string PlayerLogin(NameValueCollection form, string ip)
        {
            string login = (form["formLogin"] ?? "").Trim(), password = form["formPassword"] ?? "";
            string nickname = (form["formNickname"] ?? "").Trim(), mode = form["guiMode"] ?? "login";
            lock (_gate)
            {
                Account account;
                if (login == "Guest" && password == "Guest" && form["requestNickname"] == "1")
                {
                    // A guest plays on the account of its IP, which is also its login.
                    if (!_accounts.TryGetValue(ip, out account))
                        account = Add(new Account { Login = ip, Nickname = NewGuestNickname() });
                }
                else if (mode == "portalAccount")
                {
                    string crazyUserId = form["crazyUserId"] ?? "";
                    if (crazyUserId.Length == 0 || string.IsNullOrEmpty(form["crazyUserToken"])) return "crazyTokenInvalid";
                    account = _accounts.Values.FirstOrDefault(a => a.CrazyUserId == crazyUserId);
                    if (account == null)
                    {
                        if (login.Length == 0) return "missingLoginOrPass";
                        if (_accounts.ContainsKey(login)) return "accountAlreadyExists";
                        account = Add(new Account { Login = login, Nickname = nickname, CrazyUserId = crazyUserId });
                    }
                }
                else
                {
                    if (login.Length == 0 || password.Length == 0) return "missingLoginOrPass";
                    _accounts.TryGetValue(login, out account);
                    if (mode == "newAccount")
                    {
                        if (account != null) return "accountAlreadyExists";
                        if (nickname.Length > 0 && _accounts.Values.Any(a => string.Equals(a.Nickname, nickname, StringComparison.OrdinalIgnoreCase)))
                            return "nicknameTaken";
                        Add(new Account { Login = login, Password = password, Nickname = nickname });
                        return "createdAccount";
                    }
                    if (account == null) return "noAccount";
                    if (account.Password != password) return "wrongPassword";
                }
                if (account.Banned) return "banned";

                DateTimeOffset now = DateTimeOffset.UtcNow;
                long sinceLast = account.LastLogin.HasValue ? (long)(now - account.LastLogin.Value).TotalSeconds : 0;
                account.LastLogin = now;
                account.ScoreKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                account.ScoreKeyExp = now.Add(ScoreKeyLifetime).ToUnixTimeSeconds();
                var (socialToken, socialTokenExp) = _social.IssueSocialToken(account.Login, account.Nickname);
                return new JObject
                {
                    ["ip"] = ip, ["xp"] = account.Xp, ["nickname"] = account.Nickname, ["timeSinceLastLogin"] = sinceLast,
                    ["chatBanned"] = account.ChatBanned, ["blockedLogins"] = string.Join("~", account.BlockedLogins),
                    ["blockedIPs"] = string.Join("~", account.BlockedIPs), ["useOldGameLogin"] = false,
                    ["scoreKey"] = account.ScoreKey, ["scoreKeyExp"] = account.ScoreKeyExp,
                    ["socialAuthToken"] = socialToken, ["socialAuthTokenExp"] = socialTokenExp,
                    ["kills"] = account.Kills, ["flagsCaptured"] = account.Flags, ["deaths"] = account.Deaths,
                }.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>1 + the accounts with more XP; 0 for an unknown login.</summary>
        private string Rank(string login)
        {
            lock (_gate)
            {
                if (login == null || !_accounts.TryGetValue(login, out Account account)) return "0";
                return (1 + _accounts.Values.Count(a => a.Xp > account.Xp)).ToString();
            }
        }

        private string SetCountryCode(string login, string countryCode)
        {
            lock (_gate)
            {
                if (login == null || !_accounts.TryGetValue(login, out Account account)) return "noAccount";
                if (countryCode == null || countryCode.Length != 2 || !countryCode.All(char.IsLetter)) return "badCountryCode";
                account.CountryCode = countryCode.ToUpperInvariant();
                return "success";
            }
        }

        /// <summary>A client saving its XP (its new total) and this save's kills, deaths, flags and goals, signed with its score key.</summary>
        private string PlayerUpdate(NameValueCollection form)
        {
            lock (_gate)
            {
                if (form["loginName"] == null || !_accounts.TryGetValue(form["loginName"], out Account account)) return "noAccount";
                if (account.ScoreKey.Length == 0 || form["scoreKey"] != account.ScoreKey
                    || account.ScoreKeyExp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return "badScoreKey";
                if (!int.TryParse(form["xp"], out int xp) || xp < 0) return "badXp";
                account.Xp = xp;
                account.Kills += Int(form["kills"]);
                account.Deaths += Int(form["deaths"]);
                account.Flags += Int(form["flags"]);
                account.Goals += Int(form["goals"]);
                return "ok";
            }
        }

        private string Log(NameValueCollection form)
        {
            lock (_gate)
                _disconnects.Add(new Disconnect { GameVersion = form["gameVersion"], Login = form["formLogin"], Nickname = form["formNickname"], Cause = form["cause"] });
            Console.WriteLine("PhpApiServer: disconnect of " + form["formLogin"] + " (" + form["formNickname"] + "): " + form["cause"]);
            return "success";
        }

        /// <summary>Keeps a posted form that has the fields it needs: "success", else "missing" + the first absent field.</summary>
        private string Keep(List<Dictionary<string, string>> kept, NameValueCollection form, params string[] needed)
        {
            string absent = needed.FirstOrDefault(f => string.IsNullOrEmpty(form[f]));
            if (absent != null) return "missing " + absent;
            lock (_gate) kept.Add(form.AllKeys.Where(k => k != null).ToDictionary(k => k, k => form[k]));
            return "success";
        }

        /// <summary>Adds an account (replacing one of the same login), as if it had been made earlier.</summary>
        public Account Add(Account account)
        {
            lock (_gate) _accounts[account.Login] = account;
            return account;
        }

        private string NewGuestNickname()
        {
            string nickname;
            do nickname = "Noob " + _random.Next(1000, 10000);
            while (_accounts.Values.Any(a => a.Nickname == nickname));
            return nickname;
        }

        private static int Int(string value) => int.TryParse(value, out int i) && i > 0 ? i : 0;

        private static async Task Reply(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }
}
