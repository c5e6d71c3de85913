// Stand-in servers' shared account state: what one server issues and another redeems. The PHP stand-in issues a
// social token at login (playerLogin.php's socialAuthToken/socialAuthTokenExp); the Nakama stand-in's custom
// authentication redeems it for the account it was issued to. In memory, thread-safe.
using System;
using System.Collections.Concurrent;

namespace TankOff.Backend
{
    public sealed class AccountStore
    {
        public static readonly TimeSpan SocialTokenLifetime = TimeSpan.FromHours(1);

        /// <summary>The account a social token was issued to.</summary>
        public sealed class SocialToken
        {
            public string Login, Nickname;
            public long ExpiresAt; // unix seconds
        }

        private readonly ConcurrentDictionary<string, SocialToken> _socialTokens = new ConcurrentDictionary<string, SocialToken>();

        /// <summary>A new social token for a logged-in account, with its expiry in unix seconds.</summary>
        public (string Token, long ExpiresAt) IssueSocialToken(string login, string nickname)
        {
            string token = Guid.NewGuid().ToString("N");
            long expiresAt = DateTimeOffset.UtcNow.Add(SocialTokenLifetime).ToUnixTimeSeconds();
            _socialTokens[token] = new SocialToken { Login = login, Nickname = nickname, ExpiresAt = expiresAt };
            return (token, expiresAt);
        }

        /// <summary>The account behind a token, or null when the token is unknown or has expired.</summary>
        public SocialToken RedeemSocialToken(string token)
        {
            if (token == null || !_socialTokens.TryGetValue(token, out SocialToken entry)) return null;
            if (entry.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return entry;
            _socialTokens.TryRemove(token, out _);
            return null;
        }
    }
}
