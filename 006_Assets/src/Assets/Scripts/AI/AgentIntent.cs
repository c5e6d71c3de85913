namespace Zalritor.AI
{
    /// <summary>What a squad member is told to do; AgentTankDriver turns it into a destination.</summary>
    public enum AgentIntent
    {
        Push,
        Hold,
        EscortCarrier,
        InterceptCarrier,
        Flank,
        Regroup,
        RetreatRepair,
        SuppressLastKnown,
    }

    /// <summary>The intents' names on the wire to and from the intent broker.</summary>
    public static class AgentIntents
    {
        private static readonly string[] Wire =
        {
            "push", "hold", "escort_carrier", "intercept_carrier", "flank", "regroup", "retreat_repair", "suppress_last_known",
        };

        public static string ToWire(AgentIntent intent)
        {
            return Wire[(int)intent];
        }

        public static bool TryFromWire(string wire, out AgentIntent intent)
        {
            int i = System.Array.IndexOf(Wire, wire);
            intent = i >= 0 ? (AgentIntent)i : AgentIntent.Push;
            return i >= 0;
        }
    }
}
