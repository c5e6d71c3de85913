/*
 * Four verdict values with implicit numbering, Fire 0 through BurstTap 3.
 */
namespace Zalritor.Core.Math
{
    public enum BotFireVerdict
    {
        Fire,
        StaggerBlocked,
        RollFailed,
        BurstTap,
    }
}
