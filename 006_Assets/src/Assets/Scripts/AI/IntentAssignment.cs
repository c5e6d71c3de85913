namespace Zalritor.AI
{
    /// <summary>One tank's orders: the intent, what it refers to (a tank, contact or landmark id) and why.</summary>
    public struct IntentAssignment
    {
        public string tankId;
        public AgentIntent intent;
        public string targetRef;
        public string rationale;
        /// <summary>Sim time at which the driver took it on.</summary>
        public float appliedSimTime;
        /// <summary>True when it came from the intent broker rather than the director's default.</summary>
        public bool fromBroker;
    }
}
