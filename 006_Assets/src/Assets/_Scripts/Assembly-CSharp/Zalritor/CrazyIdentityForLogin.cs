using System;
using System.Text;
using System.Text.RegularExpressions;
using CrazyGames;

namespace Zalritor.Core
{
    /// <summary>
    /// The CrazyGames portal user, as the CrazyGames SDK reports it (the user signed in on the portal and their
    /// user token, a JWT whose payload names the userId): sent with each login (playerLogin.php
    /// crazyUserId/crazyUserToken) and shown by the lobby. Each read asks the SDK again and keeps its last answer.
    /// </summary>
    public static class CrazyIdentityForLogin
    {
        static PortalUser user;
        static string token = "";

        public static bool IsAuthenticated { get { Refresh(); return user != null; } }
        public static string Username { get { Refresh(); return user != null ? user.username ?? "" : ""; } }
        public static string ProfilePictureUrl { get { Refresh(); return user != null ? user.profilePictureUrl ?? "" : ""; } }
        public static bool HasToken { get { Refresh(); return token.Length > 0; } }

        public static string GetCrazyUserTokenForLoginForm()
        {
            Refresh();
            return token;
        }

        public static string GetCrazyUserIdForLoginForm()
        {
            Refresh();
            string[] jwt = token.Split('.');
            if (jwt.Length != 3) return "";
            try
            {
                string payload = jwt[1].Replace('-', '+').Replace('_', '/');
                payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
                Match userId = Regex.Match(payload, "\"userId\"\\s*:\\s*\"?([^\",}]*)");
                return userId.Success ? userId.Groups[1].Value : "";
            }
            catch (FormatException)
            {
                return "";
            }
        }

        static void Refresh()
        {
            if (!CrazySDK.IsAvailable) return;
            CrazySDK.User.GetUser(u => user = u);
            CrazySDK.User.GetUserToken((error, t) => token = error == null ? t ?? "" : "");
        }
    }
}
