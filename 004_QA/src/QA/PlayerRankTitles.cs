namespace Zalritor.QA
{
    using System.Linq;

    /// <summary>
    /// Level → in-game military rank title, so every client derives the same title
    /// from the same level.
    /// </summary>
    public static class PlayerRankTitles
    {
        // (minLevel, title) ascending; highest entry whose threshold ≤ level wins.
        static readonly (int minLevel, string title)[] Ladder =
        {
            (0, "Recruit"),
            (5, "Private"),
            (10, "Private First Class"),
            (15, "Corporal"),
            (20, "Sergeant"),
            (30, "Staff Sergeant"),
            (40, "Gunnery Sergeant"),
            (50, "Master Sergeant"),
            (60, "Sergeant Major"),
            (70, "Lieutenant"),
            (80, "Captain"),
            (90, "Major"),
            (100, "Colonel"),
            (120, "General"),
        };

        public static string ForLevel(int level)
        {
            string title = Ladder[0].title;
            foreach ((int minLevel, string label) in Ladder)
            {
                if (level < minLevel) break;
                title = label;
            }
            return title;
        }
    }
}
