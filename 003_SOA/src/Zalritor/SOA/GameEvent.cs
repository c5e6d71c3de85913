using System;
using Telsalin.Core.SOA;
using UnityEngine;

namespace Zalritor.SOA.Events
{
    /// <summary>Game event asset: <see cref="Raise"/> notifies every subscriber of <see cref="Raised"/>.</summary>
    public class GameEvent : GameEventBase
    {
        public override event Action Raised;

        public override void Raise() => Raised?.Invoke();
    }
}
