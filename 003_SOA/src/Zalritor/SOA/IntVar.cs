/*
 * Holds one int as an asset; assigning Value notifies OnValueChanged subscribers with the new
 * number.
 */
using System;
using Telsalin.Core.SOA;
using UnityEngine;

namespace Zalritor.SOA
{
    /// <summary>Shared int asset (e.g. the network send rate).</summary>
    public class IntVar : IntVarBase
    {
        [SerializeField] private int value;

        public override event Action<int> OnValueChanged;

        public override int Value
        {
            get => value;
            set
            {
                // Writing the current number again is a no-op and raises nothing.
                if (this.value == value) return;
                this.value = value;
                OnValueChanged?.Invoke(value);
            }
        }
    }
}
