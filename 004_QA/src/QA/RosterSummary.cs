namespace Zalritor.QA
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Pure summarizer for <c>LuaScriptKit.MatchRoster.GetEntries()</c>.
    /// <para>
    /// The bridge <c>RosterDump</c> surfaces the roster in a structured form so QA tooling
    /// can assert on bot count, human count, and any de-dupe surprises without re-walking the
    /// JSON itself.
    /// </para>
    /// </summary>
    public static class RosterSummary
    {
        /// <summary>
        /// One snapshot of summarized roster counts.
        /// </summary>
        public struct Result
        {
            public int total;
            public int humans;
            public int bots;
            public int distinctActors;
            public bool hasDuplicateActor;
            public int distinctNames;
            public bool hasDuplicateName;
        }

        /// <summary>
        /// Walk one roster pass and produce counts. Null input yields a zero-valued
        /// result so QA scripts can call this without a null check.
        /// </summary>
        /// <param name="roster">Roster rows projected as (actor, isBot, login) tuples.</param>
        public static Result Summarize(System.Collections.Generic.IEnumerable<(int actor, bool isBot, string login)> roster)
        {
            var result = new Result();
            if (roster == null) return result;

            var seenActors = new System.Collections.Generic.HashSet<int>();
            var seenNames = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in roster)
            {
                result.total++;
                int actor = entry.actor;
                bool isBot = entry.isBot;
                string login = entry.login;
                if (isBot) result.bots++;
                else result.humans++;

                if (!isBot && actor > 0 && !seenActors.Add(actor))
                {
                    result.hasDuplicateActor = true;
                }
                if (!isBot && !string.IsNullOrWhiteSpace(login) && !seenNames.Add(login))
                {
                    result.hasDuplicateName = true;
                }
            }

            result.distinctActors = seenActors.Count;
            result.distinctNames = seenNames.Count;
            return result;
        }
    }
}
