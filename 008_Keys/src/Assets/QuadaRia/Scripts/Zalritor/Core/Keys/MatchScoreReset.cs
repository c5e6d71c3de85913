using System.Collections.Generic;

namespace Zalritor.Core
{
    public static class MatchScoreReset
    {
        public static readonly string[] BaseScoreKeys = { "blueKills", "redKills", "blueFlags", "redFlags" };
        public static readonly string[] GoalScoreKeys = { "blueGoals", "redGoals" };

        /// <summary>
        /// Zero all score keys. When <paramref name="includeGoals"/> is true the goal keys are zeroed as well.
        /// </summary>
        public static Dictionary<string, object> BuildZeroedRoomProps(bool includeGoals)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            foreach (string key in BaseScoreKeys)
                d[key] = 0;
            if (includeGoals)
            {
                foreach (string key in GoalScoreKeys)
                    d[key] = 0;
            }

            return d;
        }
    }
}
