using System;
using UnityEngine;

namespace Telsalin.Core.SOA
{
    /// <summary>
    /// Base class for integer scriptable object variables.
    /// Provides an integer variable exposed through the generic <see cref="IVar{T}"/> interface.
    /// </summary>
    public abstract class IntVarBase : ScriptableObject, IIntVar
    {
        /// <summary>
        /// Current integer value of this variable.
        /// Implementations should keep this in sync with serialized storage and notify listeners via <see cref="OnValueChanged"/>.
        /// </summary>
        public abstract int Value { get; set; }

        /// <summary>
        /// Event invoked when the variable value changes.
        /// Subscribers will receive the new integer value.
        /// </summary>
        public abstract event Action<int> OnValueChanged;
    }
}
