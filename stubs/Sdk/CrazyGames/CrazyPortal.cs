// Stand-in for the CrazyGames portal page around the game (the side the CrazyGames Unity SDK talks to): what the
// player does there — answers the auth prompt, watches or abandons an ad, has chat turned off. Called by tests or a
// host only; the game never calls it.
namespace CrazyGames.StandIn
{
    public static class CrazyPortal
    {
        public static bool AuthPromptOpen => CrazySDK.User.OpenPrompt != null;
        public static bool AdPlaying => CrazySDK.Ad.Finished != null;

        /// <summary>The player logs in on the portal (answering an open auth prompt, if any).</summary>
        public static void SignIn(string username, string profilePictureUrl, string token)
        {
            var user = new PortalUser { username = username, profilePictureUrl = profilePictureUrl };
            CrazySDK.User.SignedIn = user;
            CrazySDK.User.Token = token;
            var prompt = CrazySDK.User.OpenPrompt;
            CrazySDK.User.OpenPrompt = null;
            prompt?.Invoke(null, user);
        }

        /// <summary>The player closes the auth prompt without logging in.</summary>
        public static void CancelAuthPrompt()
        {
            var prompt = CrazySDK.User.OpenPrompt;
            CrazySDK.User.OpenPrompt = null;
            prompt?.Invoke(new SdkError { code = "userCancelled", message = "The user closed the auth prompt" }, null);
        }

        /// <summary>The ad on screen plays to its end (the only way a rewarded ad pays).</summary>
        public static void FinishAd() => CrazySDK.Ad.End(null);

        /// <summary>The ad on screen fails (reason "unfilled" or "other").</summary>
        public static void FailAd(string reason) => CrazySDK.Ad.End(new SdkError { code = reason, message = "No ad available" });

        public static void SetChatDisabled(bool disabled) => CrazySDK.Game.Settings.disableChat = disabled;

        /// <summary>Back to a fresh page: nobody signed in, nothing open, chat allowed.</summary>
        public static void Reset()
        {
            CrazySDK.User.SignedIn = null;
            CrazySDK.User.Token = null;
            CrazySDK.User.OpenPrompt = null;
            CrazySDK.Ad.Finished = null;
            CrazySDK.Ad.Failed = null;
            CrazySDK.Game.Settings.disableChat = false;
        }
    }
}
