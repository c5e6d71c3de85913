using CrazyGames;

namespace Zalritor.UI
{
    /// <summary>What the hosting portal asks of the game: on the CrazyGames build, chat is off while the portal's
    /// game settings say disableChat.</summary>
    public static class PortalPolicy
    {
        public static bool ChatDisabled =>
            GameData.s != null && GameData.s.settings != null
            && GameData.s.settings.targetPublisher == Publisher.CrazyGames
            && CrazySDK.IsAvailable && CrazySDK.Game.Settings.disableChat;
    }
}
