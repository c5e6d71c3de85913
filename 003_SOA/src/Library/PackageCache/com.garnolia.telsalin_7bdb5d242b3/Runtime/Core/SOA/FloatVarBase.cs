using System;
using UnityEngine;

namespace Telsalin.Core.SOA
{
    /// <summary>
    /// Base class for float scriptable object variables.
    /// Provides a float variable exposed through the generic <see cref="IVar{T}"/> interface.
    /// </summary>
    public abstract class FloatVarBase : ScriptableObject, IFloatVar
    {
        /// <summary>
        /// The current float value stored by this variable.
        /// Implementations must call <see cref="IVar{T}.OnValueChanged"/> when the value is changed.
        /// </summary>
        public abstract float Value { get; set; }

        /// <summary>
        /// Event invoked when the value changes.
        /// Subscribers can use this to react to variable changes (for example, update UI).
        /// </summary>
        public abstract event Action<float> OnValueChanged;
    }
}
