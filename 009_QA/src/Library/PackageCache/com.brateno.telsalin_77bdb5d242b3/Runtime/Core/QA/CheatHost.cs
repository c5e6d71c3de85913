/*
 * Exposes one static, replaceable cheat registry that every caller shares.
 */
namespace Telsalin.Core.QA
{
    public static class CheatHost
    {
        public static ICheatRegistry Current { get; set; }
    }
}
