namespace Zalritor
{
    public enum TeamName { Red, Blue }

    /// <summary>Stored in the room property "curGameState" as an int.</summary>
    public enum GameState : int { None, Countdown, Battle, Racing, FlagCaptured, GoalWon, Results }

    public enum PlayMode { None, Arena, Defend, Race }

    public enum ArenaMode { CaptureTheFlag }

    public enum PentityType { Car, Jet }

    public enum Axis { Forward, Right, Up }

    public enum NetStatus { NotConnected, LoggedIn, LoggedOut }

    /// <summary>Same order as <see cref="Sponsor"/>: SponsorExclusiveObj compares the two as ints.</summary>
    public enum Publisher { None, ZalritorGames, CrazyGames, Poki, Y8, GameDistribution }
}
