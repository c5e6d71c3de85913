using System;
using CrazyGames;

namespace Zalritor.UI
{
    /// <summary>
    /// "Sign in with CrazyGames": opens the portal's auth prompt; when the player signs in there, logs in to
    /// the game with the portal identity (phpLogin.startPortalLogin). The message for the login form is
    /// handed to <c>onMessage</c>.
    /// </summary>
    public static class CrazyAuthBridge
    {
        public static void RequestShowAuthPrompt(Action<string> onMessage)
        {
            if (!CrazySDK.IsAvailable)
            {
                onMessage?.Invoke("CrazyGames sign-in is not available here.");
                return;
            }
            CrazySDK.User.ShowAuthPrompt((error, user) =>
            {
                if (error == null)
                    LogInAs(user, onMessage);
                else if (error.code == "userAlreadySignedIn")
                    CrazySDK.User.GetUser(signedIn => LogInAs(signedIn, onMessage));
                else
                    onMessage?.Invoke(MessageFor(error.code));
            });
        }

        private static void LogInAs(PortalUser user, Action<string> onMessage)
        {
            if (user == null) return;
            onMessage?.Invoke("Signed in to CrazyGames as " + user.username + ".");
            if (phpLogin.s != null) phpLogin.s.startPortalLogin(user.username);
        }

        private static string MessageFor(string code)
        {
            switch (code)
            {
                case "userCancelled": return "CrazyGames sign-in was cancelled.";
                case "showAuthPromptInProgress": return "The CrazyGames sign-in is already open.";
                default: return "CrazyGames sign-in failed (" + code + ").";
            }
        }
    }
}
