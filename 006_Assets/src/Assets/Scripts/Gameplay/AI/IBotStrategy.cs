namespace Zalritor
{
    /// <summary>
    /// A bot's decision layer: ticked by BotBrain every physics step while the bot is alive; it steers the
    /// bot through the brain's helpers (SetDriveOverride, target, Teammates, IsSeenBy).
    /// </summary>
    public interface IBotStrategy
    {
        void Tick(BotBrain bot);
    }
}
