/*
 * Holds one bool as a Resources asset that raises OnValueChanged only when the value actually
 * changes.
 */
using System;
using Telsalin.Core.SOA;
using UnityEngine;

namespace Zalritor.SOA
{
    /// <summary>Shared bool asset (loaded from Resources, e.g. <c>Net/UseColyseusProvider</c>).</summary>
    public class BoolVar : BoolVarBase
    {
        [SerializeField] private bool value;

        public override event Action<bool> OnValueChanged;

        public override bool Value
        {
            get => value;
            set
            {
                // Equal writes return early, so subscribers such as the provider switch see each
                // real change only once.
                if (this.value == value) return;
                this.value = value;
                OnValueChanged?.Invoke(value);
            }
        }

        public void SetValue(bool newValue) => Value = newValue;
    }
}
