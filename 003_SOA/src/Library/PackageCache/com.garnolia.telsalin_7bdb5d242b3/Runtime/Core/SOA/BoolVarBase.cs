using System;
using UnityEngine;

namespace Telsalin.Core.SOA
{
    /// <summary>
    /// Base class for boolean scriptable object variables.
    /// Inherit from this class when you need a lightweight, serializable boolean variable
    /// that can be exposed in the Unity Inspector and shared across scenes.
    /// </summary>
    public abstract class BoolVarBase : ScriptableObject, IBoolVar
    {
        public abstract bool Value { get; set; }

        public abstract event Action<bool> OnValueChanged;
    }

    /// <summary>
    /// Generic base interface for variables.
    /// A variable exposes a typed Value and notifies listeners when that value changes.
    /// </summary>
    public interface IVar<T>
    {
        /// <summary>
        /// Current value of the variable.
        /// Setting the value should invoke <see cref="OnValueChanged"/> if the value actually changes.
        /// </summary>
        T Value { get; set; }

        /// <summary>
        /// Invoked whenever <see cref="Value"/> changes.
        /// Listeners will receive the new value as a parameter.
        /// </summary>
        event Action<T> OnValueChanged;
    }
}
