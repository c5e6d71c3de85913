/*
 * Defines the string keys used to store match state, team scores, flag and base positions and
 * per-player stats in Photon room and player custom properties. Every key is a const, so callers
 * compile the literal in. FlagOwner instead builds a flag-owner key at run time from a flag name.
 */
namespace Zalritor.Core.Keys
{
    /// <summary>
    /// Photon custom room properties, player custom properties, and event keys. Keep string values aligned with existing code.
    /// </summary>
    public static class PhotonPropertyKeys
    {
        public const string CurGameState = "curGameState";
        public const string CurTimeLeft = "curTimeLeft";
        public const string StartTime = "startTime";
        public const string StartTimeRaceCountdown = "startTimeRaceCountdown";
        public const string CountdownToRace = "countdownToRace";
        public const string TimeOfDay = "timeOfDay";
        public const string NetVersion = "netVersion";
        public const string LevelName = "levelName";
        public const string MinLevel = "minLevel";
        public const string MaxLevel = "maxLevel";
        public const string CreatedByLevel = "createdByLevel";
        public const string TreesEnabled = "treesEnabled";
        public const string DisplayId = "displayId";

        /// <summary>
        /// These values must stay equal to the literals in MatchScoreReset.BaseScoreKeys and
        /// GoalScoreKeys. Those arrays repeat the strings instead of referencing these constants,
        /// so renaming a key here alone would leave the zeroing writing the old name.
        /// </summary>
        public const string RedKills = "redKills";
        public const string BlueKills = "blueKills";
        public const string RedGoals = "redGoals";
        public const string BlueGoals = "blueGoals";
        public const string RedFlags = "redFlags";
        public const string BlueFlags = "blueFlags";

        /// <summary>
        /// Each per-team pair differs only in its lowercase _red or _blue suffix.
        /// </summary>
        public const string BasePosNum_Red = "basePosNum_red";
        public const string BasePosNum_Blue = "basePosNum_blue";
        public const string FlagPosNum_Red = "flagPosNum_red";
        public const string FlagPosNum_Blue = "flagPosNum_blue";
        public const string FlagCapturesDropBothFlags = "flagCapturesDropBothFlags";

        public const string RoomNicknames = "roomNicknames";
        public const string RoomLogins = "roomLogins";
        /// <summary>
        /// The leading capital is part of the key. Lookups compare the exact string, so it cannot
        /// be lowercased to match its neighbours.
        /// </summary>
        public const string SoccarBallToucher = "SoccarBallToucher";

        /// <summary>
        /// Nickname, Xp and AvatarConfig reuse the same strings as PlayerPrefsKeys. Here they name
        /// network player properties, which are a separate store from local prefs.
        /// </summary>
        public const string Xp = "xp";
        public const string XpEarned = "xpEarned";
        public const string Nickname = "nickname";
        public const string Login = "login";
        public const string TeamName = "teamName";
        public const string KillsWon = "killsWon";
        public const string GoalsWon = "goalsWon";
        public const string FlagsWon = "flagsWon";
        public const string RankWon = "rankWon";
        public const string RankWonElapsedTime = "rankWonElapsedTime";
        public const string HonorPoints = "honorPoints";
        public const string Upgrades = "upgrades";
        public const string ChosenCarNum = "chosenCarNum";
        public const string DrivingCarID = "drivingCarID";
        public const string AvatarConfig = "avatarConfig";
        public const string IsBot = "isBot";

        /// <summary>
        /// FlagOwner("red") and FlagOwner("blue") produce these same two strings, so a key built
        /// either way reaches the same property.
        /// </summary>
        public const string FlagOwnerRed = "flagOwner_red";
        public const string FlagOwnerBlue = "flagOwner_blue";

        /// <summary>Flag custom property prefix + name, e.g. <c>flagOwner_red</c>.</summary>
        public static string FlagOwner(string flagName) => "flagOwner_" + flagName;
    }
}
