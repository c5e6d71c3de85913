using System;
using UnityEngine;

namespace Telsalin.Core.SOA
{
    /// <summary>
    /// Base class for string scriptable object variables.
    /// Inherit from this to create serializable string variables that can be used in scenes and inspector.
    /// </summary>
    public abstract class StringVarBase : ScriptableObject, IStringVar
    {
        /// <summary>
        /// Current string value of the variable.
        /// Must be implemented by derived classes to return their backing storage and to notify listeners
        /// when the value changes via OnValueChanged.
        /// </summary>
        public abstract string Value { get; set; }

        /// <summary>
        /// Invoked when the stored value changes.
        /// Subscribers receive the new string value as a parameter.
        /// </summary>
        public abstract event Action<string> OnValueChanged;
    }
}
