// Stand-in for the CrazyGames Unity SDK (v3, namespace CrazyGames; downloaded from CrazyGames, served by no
// registry): the calls the game makes — the user module (auth prompt, current user, user token), rewarded ads and
// the portal's game settings. No portal page is here: nobody signs in and the auth prompt stays open; no ad network
// either: an ad request fails at once as unfilled, unless a test's own call (CrazyGames.StandIn.CrazyPortal) fills it.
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
        private bool _promptOpen;

        /// <summary>Opens the portal's log-in / register popup, which nobody answers here; a second request gets the
        /// error showAuthPromptInProgress.</summary>
        public void ShowAuthPrompt(Action<SdkError, PortalUser> callback)
        {
            if (_promptOpen)
                callback?.Invoke(new SdkError { code = "showAuthPromptInProgress", message = "An auth prompt is already open" }, null);
            _promptOpen = true;
        }

        /// <summary>The user logged in on the portal: nobody.</summary>
        public void GetUser(Action<PortalUser> callback) => callback?.Invoke(null);

        public void GetUserToken(Action<SdkError, string> callback)
            => callback?.Invoke(new SdkError { code = "userNotAuthenticated", message = "The user is not logged in" }, null);
    }

    public class AdModule
    {
        internal bool FillNext;
        internal Action Finished;
        private float _volumeBeforeAd;

        /// <summary>Requests a video ad. No ad network answers here: adError gets "unfilled" at once (the game is not
        /// muted). An ad a test filled plays with the game muted until the test ends it: adFinished. A request made while
        /// another ad is on screen is ignored, as the SDK does.</summary>
        public void RequestAd(CrazyAdType adType, Action adStarted, Action<SdkError> adError, Action adFinished)
        {
            if (Finished != null) return;
            if (!FillNext)
            {
                adError?.Invoke(new SdkError { code = "unfilled", message = "No ad available" });
                return;
            }
            FillNext = false;
            Finished = adFinished ?? (() => { });
            _volumeBeforeAd = AudioListener.volume;
            AudioListener.volume = 0f;
            adStarted?.Invoke();
        }

        internal void End()
        {
            Action finished = Finished;
            if (finished == null) return;
            Finished = null;
            AudioListener.volume = _volumeBeforeAd;
            finished();
        }
    }

    public class GameModule
    {
        public GameSettings Settings { get; } = new GameSettings();
    }
}
