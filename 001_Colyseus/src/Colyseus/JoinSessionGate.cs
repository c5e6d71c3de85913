namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Tracks whether a room join is in flight and which session it belongs
    /// to, so a join that finishes after its session was torn down is not
    /// installed.
    /// </summary>
    public sealed class JoinSessionGate
    {
        /// <summary>True while a join is in flight.</summary>
        public bool JoinInFlight { get; private set; }

        /// <summary>
        /// Bumped by <see cref="InvalidateSession"/> whenever a connection is
        /// torn down. A join captures it at start; the install is dropped if it
        /// changed.
        /// </summary>
        public int SessionEpoch { get; private set; }

        /// <summary>
        /// Marks a join started. False if one is already in flight.
        /// </summary>
        public bool TryBeginJoin()
        {
            if (JoinInFlight) return false;
            JoinInFlight = true;
            return true;
        }

        /// <summary>Clears the in-flight flag however the join resolved.</summary>
        public void EndJoin() => JoinInFlight = false;

        /// <summary>Invalidates any in-flight join's session.</summary>
        public void InvalidateSession() => SessionEpoch++;

        /// <summary>True if a join that began at this epoch may still install.</summary>
        public bool ShouldInstall(int epochAtJoinStart) => SessionEpoch == epochAtJoinStart;
    }
}
