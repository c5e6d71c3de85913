// Stand-in for the CrazyGames Unity SDK (v3, namespace CrazyGames; downloaded from CrazyGames, served by no
// registry): the calls the game makes — the user module (auth prompt, current user, user token), rewarded ads and
// the portal's game settings. No portal page is here: the auth prompt stays open and an ad keeps playing until
// the portal side (CrazyGames.StandIn.CrazyPortal, driven by a test or host) answers; nothing completes on its own.
using System;
using UnityEngine;

namespace CrazyGames
{
    public static class CrazySDK
    {
        /// <summary>The SDK answers here as it does in the Editor and on the portal.</summary>
        public static bool IsAvailable => true;

        public static UserModule User { get; } = new UserModule();
        public static AdModule Ad { get; } = new AdModule();
        public static GameModule Game { get; } = new GameModule();
    }

    public enum CrazyAdType { Midgame, Rewarded }

    public class SdkError
    {
        public string code;
        public string message;

        public override string ToString() => code + ": " + message;
    }

    public class PortalUser
    {
        public string username;
        public string profilePictureUrl;

        public override string ToString() => username;
    }

    public class GameSettings
    {
        public bool disableChat;
    }

    public class UserModule
    {
        internal PortalUser SignedIn;
        internal string Token;
        internal Action<SdkError, PortalUser> OpenPrompt;

        /// <summary>Opens the portal's log-in / register popup; the callback gets the user, or the error
        /// (showAuthPromptInProgress, userAlreadySignedIn, userCancelled).</summary>
        public void ShowAuthPrompt(Action<SdkError, PortalUser> callback)
        {
            if (OpenPrompt != null)
                callback?.Invoke(new SdkError { code = "showAuthPromptInProgress", message = "An auth prompt is already open" }, null);
            else if (SignedIn != null)
                callback?.Invoke(new SdkError { code = "userAlreadySignedIn", message = "The user is already logged in" }, null);
            else
                OpenPrompt = callback ?? ((e, u) => { });
        }

        /// <summary>The user logged in on the portal, or null.</summary>
        public void GetUser(Action<PortalUser> callback) => callback?.Invoke(SignedIn);

        public void GetUserToken(Action<SdkError, string> callback)
        {
            if (SignedIn == null)
                callback?.Invoke(new SdkError { code = "userNotAuthenticated", message = "The user is not logged in" }, null);
            else
                callback?.Invoke(null, Token);
        }
    }

    public class AdModule
    {
        internal Action Finished;
        internal Action<SdkError> Failed;
        private float _volumeBeforeAd;

        /// <summary>Requests a video ad: the game is muted while it plays; adFinished or adError ends it. A request
        /// made while another ad is on screen is ignored, as the SDK does.</summary>
        public void RequestAd(CrazyAdType adType, Action adStarted, Action<SdkError> adError, Action adFinished)
        {
            if (Finished != null) return;
            Finished = adFinished ?? (() => { });
            Failed = adError ?? (e => { });
            _volumeBeforeAd = AudioListener.volume;
            AudioListener.volume = 0f;
            adStarted?.Invoke();
        }

        internal void End(SdkError error)
        {
            Action finished = Finished;
            Action<SdkError> failed = Failed;
            if (finished == null) return;
            Finished = null;
            Failed = null;
            AudioListener.volume = _volumeBeforeAd;
            if (error == null) finished();
            else failed(error);
        }
    }

    public class GameModule
    {
        public GameSettings Settings { get; } = new GameSettings();
    }
}
