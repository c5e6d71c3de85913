namespace Zalritor.QA
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Static helper that builds the per-tank lock-state rows surfaced to the QA
    /// <c>garage.tanks</c> bridge <c>read</c> query. Mirrors the tank loop in
    /// <c>Garage.InitCarSelection</c>: same gates, same member-bypass, same
    /// demo-build qualification. Extracted so EditMode tests can pin the gating
    /// without standing up the full Garage MonoBehaviour.
    /// </summary>
    public static class GarageTankRows
    {
        /// <summary>
        /// Magic required level that marks the reserved "coming soon" slot.
        /// Kept here so tests can refer to it by name instead of hard-coding 999999.
        /// </summary>
        public const int ComingSoonSentinel = 999999;

        /// <summary>
        /// Per-tank row emitted to the bridge.
        /// </summary>
        public struct Row
        {
            public int Index;
            public bool Selected;
            public bool Locked;
            public bool LockedRank;
            public bool DemoLocked;
            public bool ComingSoon;
            public int ReqLevel;
            public int ReqRank;
            public string LockMessage;
        }

        /// <summary>
        /// Build a row per tank from one set of inputs. Pure function: no
        /// MonoBehaviour, no scene grid, no SessionData access. Caller is
        /// responsible for assembling the inputs from <c>Garage</c> state +
        /// the existing <c>SessionData</c> / <c>LocalPlayerController</c>
        /// singletons.
        /// </summary>
        /// <param name="totalCars">Total tanks rendered. Loop bound.</param>
        /// <param name="reqLevelCars">Per-tank required level (length should be totalCars).</param>
        /// <param name="reqRankCars">Per-tank required rank (0 = no rank lock; length should be totalCars).</param>
        /// <param name="demoUnlockVehicleLevelLimit">SessionData.DemoUnlockVehicleLevelLimit; tanks with reqLevel &gt;= this lock when isDemoBuild.</param>
        /// <param name="curRank">LocalPlayerController.CurRank; 0 = no rank, otherwise rank number.</param>
        /// <param name="curPlayerLevel">LocalPlayerController.CurPlayerLevel.</param>
        /// <param name="login">LocalPlayerController.userData.login (or "" when not logged in).</param>
        /// <param name="selectedIndex">SessionData.SelectedCar; -1 = none selected.</param>
        /// <param name="isDemoBuild">SessionData.IsDemoBuild() result.</param>
        public static List<Row> Build(
            int totalCars,
            IReadOnlyList<int> reqLevelCars,
            IReadOnlyList<int> reqRankCars,
            int demoUnlockVehicleLevelLimit,
            int curRank,
            int curPlayerLevel,
            string login,
            int selectedIndex,
            bool isDemoBuild)
        {
            var rows = new List<Row>(totalCars);

            // "zalritor" is the unlock-everything debug persona. Treat as a
            // member; the bridge surfaces that as locked: false uniformly.
            bool bypassLocks = string.Equals(login, "zalritor", StringComparison.Ordinal);

            for (int i = 0; i < totalCars; i++)
            {
                int reqLevel = GetOrDefault(reqLevelCars, i);
                int reqRank = GetOrDefault(reqRankCars, i);

                bool lockedRank = false;
                bool locked = false;
                bool demoLocked = false;
                bool comingSoon = false;

                // (1) Rank match. Mismatch -> lock. reqRank == 0 means
                // no rank lock at all.
                if (reqRank > 0)
                {
                    if (curRank == 0 || curRank > reqRank)
                    {
                        lockedRank = true;
                        locked = true;
                    }
                }

                // (2) Player-level lock.
                if (curPlayerLevel < reqLevel)
                {
                    locked = true;
                }

                // (3) Demo cap. Cap is INCLUSIVE:
                // tank with reqLevel == limit locks. Tanks below the limit are
                // still gated by (2).
                if (isDemoBuild && reqLevel >= demoUnlockVehicleLevelLimit)
                {
                    demoLocked = true;
                    locked = true;
                }

                // (4) Coming-soon sentinel (reqLevel = 999999 marks the reserved slot).
                if (reqLevel == ComingSoonSentinel)
                {
                    comingSoon = true;
                    locked = true;
                }

                // (5) Member override.
                // Wins over every other flag; emitted as unlocked + clean
                // sub-flags so the bridge user sees the same thing the legacy
                // game-view does.
                if (bypassLocks)
                {
                    locked = false;
                    lockedRank = false;
                    demoLocked = false;
                    comingSoon = false;
                }

                rows.Add(new Row
                {
                    Index = i,
                    Selected = (i == selectedIndex),
                    Locked = locked,
                    LockedRank = lockedRank,
                    DemoLocked = demoLocked,
                    ComingSoon = comingSoon,
                    ReqLevel = reqLevel,
                    ReqRank = reqRank,
                    LockMessage = BuildLockMessage(locked, lockedRank, demoLocked, comingSoon, reqLevel, reqRank),
                });
            }

            return rows;
        }

        /// <summary>
        /// User-facing copy for the lock overlay, by priority:
        /// coming soon > rank > demo > level.
        /// Empty string for unlocked rows.
        /// </summary>
        static string BuildLockMessage(bool locked, bool lockedRank, bool demoLocked, bool comingSoon, int reqLevel, int reqRank)
        {
            if (!locked) return "";
            if (comingSoon) return "Coming Soon!";
            if (lockedRank) return string.Format("Locked Until Rank {0}", reqRank);
            if (demoLocked) return "Requires Full Version";
            return string.Format("Locked Until Level {0}", reqLevel);
        }

        static int GetOrDefault(IReadOnlyList<int> arr, int index)
        {
            if (arr == null || index < 0 || index >= arr.Count) return 0;
            return arr[index];
        }

        /// <summary>
        /// Hand-rolled JSON for the bridge payload (JsonUtility can't serialize
        /// top-level arrays).
        /// </summary>
        public static string ToJsonArray(List<Row> rows)
        {
            var sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"index\":").Append(r.Index)
                  .Append(",\"selected\":").Append(r.Selected ? "true" : "false")
                  .Append(",\"locked\":").Append(r.Locked ? "true" : "false")
                  .Append(",\"lockedRank\":").Append(r.LockedRank ? "true" : "false")
                  .Append(",\"demoLocked\":").Append(r.DemoLocked ? "true" : "false")
                  .Append(",\"comingSoon\":").Append(r.ComingSoon ? "true" : "false")
                  .Append(",\"reqLevel\":").Append(r.ReqLevel)
                  .Append(",\"reqRank\":").Append(r.ReqRank)
                  .Append(",\"lockMessage\":").Append(EscapeJson(r.LockMessage))
                  .Append('}');
            }
            sb.Append(']');
            return sb.ToString();
        }

        static string EscapeJson(string s)
        {
            if (s == null) return "null";
            return "\"" + s
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r") + "\"";
        }
    }
}
