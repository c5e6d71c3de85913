namespace Zalritor.UI
{
    /// <summary>A friend the player put on the lobby team (party), invited along to the rooms the player creates.</summary>
    public class PartySlot
    {
        /// <summary>
        /// Plain data with no checks, so either field may be null or empty.
        /// </summary>
        public string UserId;
        public string Nickname;
    }
}
