using System.Collections.Generic;

namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Decides whether an incoming remote spawn duplicates a view the client
    /// already holds, for the same owner, under a different viewId. Pure logic —
    /// no Colyseus or Unity types.
    ///
    /// Dedup runs by ownerActorId. actorId 0 means "unattributed" and matches
    /// nothing.
    /// </summary>
    public static class ViewDedup
    {
        public readonly struct ViewInfo
        {
            public readonly int viewId;
            public readonly int ownerActorId;
            public ViewInfo(int viewId, int ownerActorId)
            {
                this.viewId = viewId;
                this.ownerActorId = ownerActorId;
            }
        }

        /// <summary>
        /// True if <paramref name="incomingViewId"/> is a new viewId for a
        /// spawn whose owner already has a different view installed locally,
        /// and the caller should drop it. A re-delivery of the same viewId
        /// returns false.
        /// </summary>
        public static bool IsDuplicateRemoteSpawn(
            IEnumerable<ViewInfo> existingViews, int incomingViewId, int ownerActorId)
        {
            if (ownerActorId <= 0) return false;           // unattributed: cannot tell
            if (existingViews == null) return false;
            foreach (var v in existingViews)
            {
                if (v.viewId == incomingViewId) continue;  // same view re-delivered
                if (v.ownerActorId == ownerActorId) return true;
            }
            return false;
        }

        /// <summary>
        /// ViewIds of every installed view owned by the given actor.
        /// actorId 0 matches nothing.
        /// </summary>
        public static List<int> ViewIdsOwnedByActor(IEnumerable<ViewInfo> views, int removedActorId)
        {
            var ids = new List<int>();
            if (removedActorId <= 0 || views == null) return ids;
            foreach (var v in views)
            {
                if (v.ownerActorId == removedActorId) ids.Add(v.viewId);
            }
            return ids;
        }
    }
}
