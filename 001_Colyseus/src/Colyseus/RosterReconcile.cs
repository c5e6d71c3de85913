using System.Collections.Generic;

namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Decides what to do when the server announces a roster entry, given the
    /// players already installed locally. Pure logic — no Colyseus or Unity
    /// types.
    /// </summary>
    public static class RosterReconcile
    {
        public readonly struct RosterEntry
        {
            public readonly int actorId;
            public readonly int photonId;
            public RosterEntry(int actorId, int photonId)
            {
                this.actorId = actorId;
                this.photonId = photonId;
            }
        }

        public readonly struct Decision
        {
            public readonly Action Action;
            /// <summary>The mirror to remove when Action is Rekey.</summary>
            public readonly int StalePhotonId;
            public readonly int NewPhotonId;
            public Decision(Action action, int stalePhotonId, int newPhotonId)
            {
                Action = action;
                StalePhotonId = stalePhotonId;
                NewPhotonId = newPhotonId;
            }
        }

        public enum Action
        {
            /// <summary>No installed player for this actor; create a mirror.</summary>
            Add,
            /// <summary>Already installed under the same photonId; nothing to do.</summary>
            Ignore,
            /// <summary>
            /// The actor is already installed under a different photonId. Remove
            /// the stale mirror before adding.
            /// </summary>
            Rekey,
        }

        public static Decision Decide(
            IEnumerable<RosterEntry> existing, int incomingActorId, int incomingPhotonId)
        {
            // No actorId means nothing to match on.
            if (incomingActorId <= 0 || existing == null)
                return new Decision(Action.Add, 0, incomingPhotonId);

            foreach (var p in existing)
            {
                if (p.actorId != incomingActorId) continue;
                if (p.photonId == incomingPhotonId)
                    return new Decision(Action.Ignore, p.photonId, incomingPhotonId);
                return new Decision(Action.Rekey, p.photonId, incomingPhotonId);
            }

            return new Decision(Action.Add, 0, incomingPhotonId);
        }
    }
}
