/*
 * Names the Unity PlayerPrefs keys for local settings and saved player data. Fixed keys are
 * consts. The methods build keys at run time by joining a fixed fragment with a title, map name,
 * id or login, so one entry exists for each such value.
 */
namespace Zalritor.Core.Keys
{
    /// <summary>
    /// PlayerPrefs keys and prefix helpers. Keep string values aligned with existing code.
    /// </summary>
    public static class PlayerPrefsKeys
    {
        public const string CarChoiceNum = "CarChoiceNum";
        public const string Bucks = "bucks";
        public const string NetWorth = "netWorth";
        public const string MuteMusic = "muteMusic";
        public const string Nickname = "nickname";
        public const string SavedLogin = "savedLogin";
        public const string CountryCode = "CountryCode";
        public const string AvatarConfig = "avatarConfig";
        public const string Xp = "xp";
        public const string PL = "PL";
        public const string MusicVol = "musicVol";
        public const string SfxVol = "sfxVol";
        public const string UsedGraphicsPanel = "UsedGraphicsPanel";
        public const string InvertBackwardsSteering = "invertBackwardsSteering";

        /// <summary>Resolution index stored with a small offset: <c>ScreenResIndexPlusOne</c> + title.</summary>
        public static string ScreenResIndex(string title) => "ScreenResIndexPlusOne" + title;
        /// <summary>
        /// There is one entry per map: mapName "Alps" gives "RoomOption-TreesEnabled-Alps".
        /// </summary>
        public static string RoomOptionTreesEnabled(string mapName) => "RoomOption-TreesEnabled-" + mapName;
        /// <summary>
        /// OwnedMap(3) gives "ownedMap3".
        /// </summary>
        public static string OwnedMap(int id) => "ownedMap" + id;
        public static string GraphicsPanel(string name) => "GraphicsPanel." + name;

        /// <summary>
        /// Per-login keys put the login first, so each login saved on the device keeps its own
        /// counters: login "ab" gives "ab-playerRacesWon".
        /// </summary>
        public static string PerLoginRacesWon(string login) => login + "-playerRacesWon";
        public static string PerLoginNumberOfRacesDone(string login) => login + "-numberOfRacesDone";
        /// <summary>
        /// Login and level number are joined with no separator: login "ab" with levelNum 3 gives
        /// "ab3-phasesCompleted".
        /// </summary>
        public static string PerLoginLevelPhasesCompleted(string login, int levelNum) =>
            login + levelNum + "-phasesCompleted";
        public static string PerLoginLevelPrevPhaseSelected(string login, int levelNum) =>
            login + levelNum + "-prevPhaseSelected";
        /// <summary>
        /// The type number goes at the end: login "ab" with typeNum 2 gives "ab-carColor2".
        /// </summary>
        public static string PerLoginCarColor(string login, int typeNum) => login + "-carColor" + typeNum;
    }
}
