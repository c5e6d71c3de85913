namespace Zalritor
{
    /// <summary>
    /// Every bot for itself: close in on the nearest live enemy, and once it is in sight hold the
    /// combat stand-off ring around it instead of ramming it.
    /// </summary>
    public class DeathmatchStrategy : IBotStrategy
    {
        public void Tick(BotBrain bot)
        {
            PlayerEntity target = bot.target != null ? bot.target : bot.acquireTarget();
            if (target == null || target.tf == null)
                return;

            if (bot.IsSeenBy(target))
                bot.SetDriveOverride(TeamTactics.StandoffPoint(bot.BotPos, target.tf.position, bot.combatStandoff));
            else
                bot.SetDriveOverride(target.tf.position);
        }
    }
}
