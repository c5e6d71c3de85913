// Stand-in for the CrazyGames portal page around the game (the side the CrazyGames Unity SDK talks to): an ad that a
// test has the ad network fill, and the player watching it to its end. Called by tests only; the game never calls it.
namespace CrazyGames.StandIn
{
    public static class CrazyPortal
    {
        public static bool AdPlaying => CrazySDK.Ad.Finished != null;

        /// <summary>The ad network fills the next ad request (without this call every request fails at once, unfilled).</summary>
        public static void FillNextAd() => CrazySDK.Ad.FillNext = true;

        /// <summary>The ad on screen plays to its end (the only way a rewarded ad pays).</summary>
        public static void FinishAd() => CrazySDK.Ad.End();
    }
}
